/*
 * Builds the NPC, quest, guild and server panels of the admin window. Each Build clears its panel
 * and redraws it from client-side data in Client. Filter text, the selected tab and the pending
 * confirmation live in static fields, so they survive the rebuild callback the caller passes in.
 * Buttons teleport the local player and close the window, open another editor window, or send a
 * named message to the server. The guild panel also requests its own list from the server and puts
 * destructive actions behind a two-click confirmation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace ValheimNPCs.UI
{
  // Administration of every NPC, wherever it is (configuration only for the loaded ones).
  internal static class AdminNpcs
  {
    /// <summary>
    /// Search text kept across rebuilds. The input writes it on every change, but the list is only
    /// redrawn when editing ends.
    /// </summary>
    private static string _search = "";

    /// <summary>
    /// Maps role ids to translation keys. Any id missing from this table is shown by RoleName as
    /// the "role_none" text.
    /// </summary>
    private static readonly Dictionary<int, string> RoleKeys = new Dictionary<int, string>
    {
      {0, "role_none"},         {NpcComponent.RoleQuest, "role_quest"},
      {NpcComponent.RoleBank, "role_bank"},         {NpcComponent.RoleAuction, "role_auction"},
      {NpcComponent.RoleMail, "role_mail"},         {NpcComponent.RoleVip, "role_vip"},
      {NpcComponent.RoleGuild, "role_guild"},       {NpcComponent.RoleRank, "role_rank"},
      {NpcComponent.RoleTerritory, "role_territory"},  {NpcComponent.RoleShop, "role_shop"},
      {NpcComponent.RoleBoard, "role_board"},      {NpcComponent.RoleTravel, "role_travel"},
      {NpcComponent.RoleTransmog, "role_transmog"},  {NpcComponent.RoleGuard, "role_guard"}
    };

    // Display name of a role.
    internal static string RoleName(int function)
    {
      string key;
      // An unknown function id falls back to "role_none" instead of failing the lookup.
      return Translations.Get(RoleKeys.TryGetValue(function, out key) ? key : "role_none");
    }

    internal static void Build(RectTransform panel, Action rebuild)
    {
      V.Clear(panel);
      var player = Player.m_localPlayer;
      // Without a local player there is no position to measure distances from, so the panel is
      // left empty.
      if (player == null) return;

      var head = V.Row(panel, 8f, 40f);
      V.Label(head, Translations.F("admin_npcs_all", Client.Npcs.Count), 20f, V.Gold);
      V.Flex(head);
      V.Label(head, Translations.Get("search"), 17f);
      var filter = V.Input(head, _search, v => _search = v, 260f, 36f);
      // Redrawing on end of edit instead of on each change keeps the list from being rebuilt on
      // every keystroke.
      filter.onEndEdit.AddListener(_ => rebuild());

      V.Label(panel, Translations.Get("admin_npcs_hint"), 15f, V.Muted, TextAlignmentOptions.Left, true);
      // A blank or whitespace-only search matches every NPC. Otherwise the name is matched
      // case-insensitively as a substring. Sorting by squared distance gives the same order as
      // real distance without a square root: an NPC at (3,0,4) with the player at the origin sorts
      // by 25 and is labelled 5 m.
      string q = (_search ?? "").Trim();
      var here = player.transform.position;
      var list = Client.Npcs.Where(n =>
        q.Length == 0 || (n.name ?? "").IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0)
        .OrderBy(n => (new Vector3(n.x, n.y, n.z) - here).sqrMagnitude).ToList();
      if (list.Count == 0) V.Label(panel, "-", 17f, V.Muted);
      foreach (var info in list)
      {
        var row = V.BoxRow(panel, 46f, 10);
        float dist = Vector3.Distance(new Vector3(info.x, info.y, info.z), here);
        V.Size(V.Label(row, string.Format("<b>{0}</b>  <color=#999>{1} · X {2:0} Z {3:0} · {4:0} m</color>",
          info.name, RoleName(info.function), info.x, info.z, dist), 17f, null,
          TextAlignmentOptions.Left), -1f, -1f, 1f, -1f);
        V.Button(row, Translations.Get("btn_terr_goto"), () => {
          // Turns the NPC's yaw into a forward vector. The player lands 2.5 m in front of the NPC
          // and 0.5 m up, turned 180° to face it. For example, rot = 90 gives dir ≈ (1,0,0), so
          // the player lands at x + 2.5.
          var dir = Quaternion.Euler(0f, info.rot, 0f) * Vector3.forward;
          Player.m_localPlayer?.TeleportTo(new Vector3(info.x, info.y + 0.5f, info.z) + dir * 2.5f,
            Quaternion.Euler(0f, info.rot + 180f, 0f), true);
          AdminWindow.Close();
        }, -1f, 34f);
        // Only NPCs that have a live component in the loaded world, matched by uid, get a config
        // button. Distant NPCs only offer teleport.
        var loaded = NpcComponent.All.FirstOrDefault(c =>
          c != null && c.Uid == info.uid);
        if (loaded != null)
          V.Button(row, Translations.Get("admin_npc_config"), () => ConfigWindow.Open(loaded),
            -1f, 34f);
      }
    }
  }

  // Quest list for every NPC (including out of radius), filtered by kind, NPC and search,
  // with access to the quest editor and the event quests.
  internal static class AdminQuests
  {
    private static string _search = "";
    /// <summary>
    /// An empty string selects every kind; otherwise it holds one of the non-empty entries of
    /// Kinds.
    /// </summary>
    private static string _kind = "";
    /// <summary>
    /// An empty string is a separate filter from null: it selects quests that have no NPC.
    /// </summary>
    private static string _npc; // null = all
    /// <summary>
    /// Tab order. The leading empty entry is the "all" tab and uses the "admin_qkind_all" key.
    /// </summary>
    private static readonly string[] Kinds = {"", "principal", "secundaria", "diaria", "guild", "event"};

    /// <summary>
    /// Event takes precedence over guild, and guild over kind. Any kind other than principal or
    /// diaria counts as secundaria, so each quest falls into exactly one non-empty tab; a guild
    /// quest of kind diaria shows under "guild".
    /// </summary>
    private static string KindOf(QuestDef d)
    {
      if (d.isEvent) return "event";
      if (d.guild) return "guild";
      return d.kind == "principal" ? "principal" : d.kind == "diaria" ? "diaria" : "secundaria";
    }

    /// <summary>
    /// NPC key used by both the filter and the picker. It is empty when the quest has no NPC, which
    /// matches the "" picker option.
    /// </summary>
    private static string NpcOf(QuestDef d) =>
      string.IsNullOrEmpty(d.npc) ? "" : QuestRules.FirstTarget(d.npc);

    internal static void Build(RectTransform panel, Action rebuild)
    {
      V.Clear(panel);
      var head = V.Row(panel, 8f, 40f);
      V.Label(head, Translations.F("admin_quests_all", Client.Quests.Count), 20f, V.Gold);
      V.Flex(head);
      V.Label(head, Translations.Get("search"), 17f);
      var filter = V.Input(head, _search, v => _search = v, 260f, 36f);
      filter.onEndEdit.AddListener(_ => rebuild());
      V.Button(head, "+ " + Translations.Get("qe_new"),
        () => QuestEditorWindow.Open(null, null), -1f, 36f);
      V.Button(head, Translations.Get("admin_ev_edit_quests"), QuestEditorWindow.OpenEvents, -1f, 36f);

      var tabs = V.Row(panel, 6f, 38f);
      foreach (var k in Kinds)
      {
        string kind = k;
        // Tab counts are taken over all quests and ignore the NPC and search filters.
        int count = Client.Quests.Count(d => kind.Length == 0 || KindOf(d) == kind);
        V.Tab(tabs, string.Format("{0} ({1})", Translations.Get("admin_qkind_" + (kind.Length == 0 ? "all" : kind)), count),
          _kind == kind, () => { _kind = kind; rebuild(); });
      }
      V.Flex(tabs);
      string npcLabel = _npc == null ? Translations.Get("admin_qnpc_all")
        : _npc.Length == 0 ? Translations.Get("admin_quest_no_npc") : _npc;
      V.Button(tabs, "NPC: " + npcLabel, () => {
        var opts = new List<PickerWindow.Option>
        {
          new PickerWindow.Option { Key = "*", Label = Translations.Get("admin_qnpc_all") },
          new PickerWindow.Option { Key = "", Label = Translations.Get("admin_quest_no_npc") }
        };
        // Picker keys: "*" means all, "" means no NPC, and after those come the distinct NPC
        // names, compared and sorted case-insensitively.
        opts.AddRange(Client.Quests.Select(NpcOf).Where(x => x.Length > 0)
          .Distinct(StringComparer.OrdinalIgnoreCase)
          .OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
          .Select(x => new PickerWindow.Option { Key = x, Label = x }));
        PickerWindow.Open("NPC", opts, key => {
          // A null key is treated as no choice, so the current filter and the panel are left
          // unchanged.
          if (key == null) return;
          // "*" maps back to null, the field's value for all NPCs.
          _npc = key == "*" ? null : key;
          rebuild();
        });
      }, -1f, 36f);

      string q = (_search ?? "").Trim();
      // All three filters must pass. Search text matches the localized title, the raw npc field or
      // the quest id; results are sorted by npc and then by title.
      var list = Client.Quests
        .Where(d => _kind.Length == 0 || KindOf(d) == _kind)
        .Where(d => _npc == null || string.Equals(NpcOf(d), _npc, StringComparison.OrdinalIgnoreCase))
        .Where(d => q.Length == 0 || QuestText.Loc(d.title).IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0
                    || (d.npc ?? "").IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0
                    || d.id.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0)
        .OrderBy(d => d.npc ?? "").ThenBy(d => QuestText.Loc(d.title)).ToList();
      if (list.Count == 0) V.Label(panel, "-", 17f, V.Muted);
      foreach (var d in list)
      {
        var def = d;
        string label, color;
        Client.KindTag(def, out label, out color);
        var row = V.BoxRow(panel, 44f, 10);
        // Event quests show the event label in place of an NPC name.
        string npc = def.isEvent ? Translations.Get("admin_quest_event")
          : string.IsNullOrEmpty(def.npc) ? Translations.Get("admin_quest_no_npc")
          : QuestRules.FirstTarget(def.npc);
        V.Size(V.Label(row, string.Format("<color={0}>[{1}]</color> <b>{2}</b>  <color=#999>{3} · {4}</color>",
          color, label, QuestText.Loc(def.title), npc, def.id), 17f, null, TextAlignmentOptions.Left), -1f, -1f, 1f, -1f);
        V.Button(row, Translations.Get("btn_quest_edit"), () => {
          // Event quests are edited in the event editor instead of the single-quest editor.
          if (def.isEvent) QuestEditorWindow.OpenEvents();
          else QuestEditorWindow.Open(null, def);
        }, -1f, 34f);
      }
    }
  }

  // Administration of guilds: running wars and the whole list of guilds.
  internal static class AdminGuilds
  {
    /// <summary>
    /// Key of the button waiting for its second click; empty means none. Only one button can be
    /// armed at a time.
    /// </summary>
    private static string _confirm = "";
    /// <summary>
    /// Starting at -100 makes the first build request the list right away, since Time.time minus
    /// -100 is well over 10.
    /// </summary>
    private static float _asked = -100f;

    internal static void Build(RectTransform panel, Action rebuild)
    {
      V.Clear(panel);
      // The guild list only exists in the client when it has asked for it; it is asked
      // again at most every 10 seconds while the tab is built.
      if (Time.time - _asked > 10f)
      {
        _asked = Time.time;
        Client.Send("g_list");
      }

      var wars = Client.Wars.Where(w => !w.done).ToList();
      var wcard = V.Box(panel, 12, 6f);
      V.Label(wcard, Translations.F("admin_wars_all", wars.Count), 20f, V.Gold);
      if (wars.Count == 0) V.Label(wcard, Translations.Get("war_none"), 17f, V.Muted);
      foreach (var w in wars)
      {
        string id = w.id;
        var row = V.Row(wcard, 8f, 40f);
        // Remaining time is clamped at zero and treated as seconds. For example, 5400 is shown as
        // 1 h and 30 min.
        long left = Math.Max(0L, w.endsAt - Client.Now);
        V.Size(V.Label(row, string.Format("<b>{0} {1} x {2} {3}</b>  <color=#999>{4} · {5}</color>",
          w.attackerName, w.attackerScore, w.defenderScore, w.defenderName,
          Translations.F("war_left", left / 3600, left % 3600 / 60),
          Translations.F("war_pot", w.pot, ItemUtil.ItemName(Client.Currency))), 17f, null, TextAlignmentOptions.Left),
          -1f, -1f, 1f, -1f);
        // The teleport button appears only for wars that have a zone radius above zero.
        if (w.zoneRadius > 0f)
          V.Button(row, Translations.Get("btn_terr_goto"), () => {
            // Lands one unit above the ground height at the zone centre and keeps the player's
            // current facing.
            var at = new Vector3(w.zoneX, V.GroundY(w.zoneX, w.zoneZ) + 1f, w.zoneZ);
            Player.m_localPlayer?.TeleportTo(at,
              Player.m_localPlayer.transform.rotation, true);
            AdminWindow.Close();
          }, -1f, 34f);
        // Keys are prefixed with "war_" or "guild_", so a war and a guild that share an id don't
        // arm each other's confirmation.
        Confirm(row, "war_" + id, Translations.Get("btn_admin_war_cancel"),
          () => Client.Send("admin_war_cancel", w2 => w2.Write(id)), rebuild);
      }

      var card = V.Box(panel, 12, 6f);
      V.Label(card, Translations.F("admin_guilds_all", Client.GuildList.Count), 20f, V.Gold);
      // An empty list is shown as waiting, because the list only arrives from the server after
      // "g_list" is sent.
      if (Client.GuildList.Count == 0) V.Label(card, Translations.Get("waiting_server"), 17f, V.Muted);
      // Highest level first; guilds of equal level are ordered by name.
      foreach (var gb in Client.GuildList.OrderByDescending(g => g.level).ThenBy(g => g.name))
      {
        string id = gb.id;
        var row = V.Row(card, 8f, 40f);
        // Shows the tag in brackets, or the name when the guild has no tag.
        string mark = string.IsNullOrEmpty(gb.tag) ? gb.name : gb.tag;
        V.Size(V.Label(row, string.Format("<color={0}>[{1}]</color> <b>{2}</b>  <color=#999>{3} · {4}/{5} · {6}</color>",
          Client.SafeColor(gb.color, "#9AE3FF"), mark, gb.name,
          Translations.F("g_level", gb.level), gb.members, gb.maxMembers,
          Translations.F("g_leader_name", gb.leader)), 17f, null, TextAlignmentOptions.Left),
          -1f, -1f, 1f, -1f);
        Confirm(row, "guild_" + id, Translations.Get("btn_admin_disband"),
          () => Client.Send("admin_guild_disband", w => w.Write(id)), rebuild);
      }
      V.Label(panel, Translations.Get("admin_guilds_hint"), 15f, V.Muted, TextAlignmentOptions.Left, true);
    }

    // Destructive actions wait for a second click on the same button.
    private static void Confirm(Transform row, string key, string label, Action action, Action rebuild)
    {
      // on is captured when the button is built. The first click stores the key and redraws, so
      // the button shows the confirm text. Arming a different button moves the confirmation there.
      // The second click clears the key and runs the action without a redraw.
      bool on = _confirm == key;
      V.Button(row, on ? Translations.Get("btn_confirm") : label, () => {
        if (!on) { _confirm = key; rebuild(); }
        else { _confirm = ""; action(); }
      }, -1f, 34f);
    }
  }

  // Server settings: the PvP mode (Free/PvP/PvE).
  internal static class AdminServer
  {
    internal static void Build(RectTransform panel)
    {
      V.Clear(panel);
      var pvp = V.Box(panel, 12, 8f);
      V.Label(pvp, Translations.Get("admin_pvp_title"), 20f, V.Gold);
      var tabs = V.Row(pvp, 8f, 42f);
      // The mode string is sent to the server as written, and its lower-cased form picks the
      // translation key ("PvE" gives "pvp_mode_pve"). The active tab is found by a
      // case-insensitive comparison with Client.PvpMode.
      foreach (var m in new[] { "Livre", "PvP", "PvE" })
      {
        string mode = m;
        V.Tab(tabs, Translations.Get("pvp_mode_" + mode.ToLowerInvariant()),
          string.Equals(Client.PvpMode, mode, StringComparison.OrdinalIgnoreCase),
          () => Client.Send("admin_pvp_mode", w => w.Write(mode)), 200f);
      }
      V.Label(pvp, Translations.Get("admin_pvp_hint"), 15f, V.Muted, TextAlignmentOptions.Left, true);
    }
  }
}
