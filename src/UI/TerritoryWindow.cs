/*
 * Shows and edits territories: the local player's own, or a single one picked by an administrator.
 * It is one window whose state lives in static fields. Update toggles it on a key and rebuilds the
 * whole body whenever Client.Version changes or a local action sets _dirty, but waits while the
 * user is typing. The name and guild/public permission fields are copied from the selected
 * territory only when the selection changes, so unsaved edits survive rebuilds until "terr_edit"
 * sends them. Buying, paying, upgrading, placing, per-player changes and abandoning only send
 * messages. The data shown changes once Client's data and version change.
 */
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ValheimNPCs.UI;

/// <summary>Edição do território do jogador.</summary>
internal class TerritoryWindow : MonoBehaviour
{
  internal static bool IsOpen;

  private static RectTransform _root;
  private static RectTransform _body;
  private static TMP_Text      _title;

  /// <summary>
  /// Id of the selected territory; Rebuild falls back to the first shown territory when this id is
  /// not among them.
  /// </summary>
  private static string _selected = "";
  /// <summary>
  /// Id of the territory whose values are loaded into _name, _guildPerms and _publicPerms; when it
  /// differs from the current territory those fields are reloaded and any unsaved edits are
  /// dropped.
  /// </summary>
  private static string _formId   = "";
  private static string _name     = "";
  private static string _addPlayer = "";
  /// <summary>
  /// Id of the territory whose abandon button is armed for the second click; cleared on open, on
  /// selection change and after sending.
  /// </summary>
  private static string _confirm  = "";
  private static int    _guildPerms;
  private static int    _publicPerms;
  /// <summary>Se definido, mostra esse território (abertura por administrador) em vez do do jogador.</summary>
  private static string _adminFor;
  /// <summary>
  /// Set by local actions that need a redraw; Update rebuilds on it only when nobody is typing.
  /// </summary>
  private static bool   _dirty;
  /// <summary>
  /// Client.Version seen at the last rebuild; -1 forces a rebuild on the first Update after
  /// opening.
  /// </summary>
  private static int    _lastVersion = -1;

  /// <summary>
  /// In admin mode the list has at most the one territory with that id, and it is empty if that
  /// territory no longer exists, which shows the empty view.
  /// </summary>
  private static List<TerritoryData> Shown =>
    _adminFor == null ? Client.MyTerritories.ToList()
                      : Client.Territories.Where(t => t.id == _adminFor).ToList();

  /// <summary>O território selecionado que ainda não foi posicionado (null fora da edição do próprio jogador).</summary>
  internal static TerritoryData Pending =>
    IsOpen && _adminFor == null ? Client.MyTerritories.FirstOrDefault(t => t.id == _selected && !t.placed)
                                : null;

  /// <summary>
  /// The player path passes null, which also leaves admin mode if it was set.
  /// </summary>
  internal static void Open() => Open(null);

  /// <summary>Abre esta janela sobre o território de outro, para o administrador gerir.</summary>
  internal static void OpenFor(string territoryId)
  {
    if (!Client.IsAdmin || string.IsNullOrEmpty(territoryId)) return;
    Open(territoryId);
  }

  /// <summary>
  /// _adminFor and _selected are set before CloseAll; Close does not reset them, so Rebuild sees
  /// them.
  /// </summary>
  private static void Open(string adminFor)
  {
    if (!V.CanBuild) return;
    _adminFor = adminFor;
    if (adminFor != null) _selected = adminFor;
    // This also closes this window, so a window already open records ClosedFrame before reopening.
    UiState.CloseAll();
    // The window is built once and then reused; later opens only show it and rebuild the body.
    if (_root == null)
    {
      _root = V.Window(V.Canvas, "ValheimNPCs_Territory", new Vector2(1320f, 820f), Vector2.zero,
                       Close, out _title);
      _body = V.Body(_root);
    }
    // If the id is not found, the title falls back to the player's own title.
    var owner = adminFor == null ? null : Client.Territories.Find(t => t.id == adminFor);
    _title.text = owner == null ? Translations.Get("terr_title")
                                : Translations.F("terr_title_admin", owner.ownerName);
    _confirm    = "";
    // Lista de jogadores para o seletor de pessoas.
    if (Client.Ready) Client.Send("mail_players", null);
    _root.gameObject.SetActive(true);
    IsOpen = true;
    Rebuild();
  }

  internal static void Close()
  {
    // ClosedFrame is recorded only on a real close, so the same Escape press does not also close
    // another window in that frame.
    if (IsOpen) UiState.ClosedFrame = Time.frameCount;
    IsOpen = false;
    if (_root != null) _root.gameObject.SetActive(false);
  }

  private void Update()
  {
    // The toggle key works only outside typing and debug mode, with the inventory and map closed,
    // and, when opening, with no other window open.
    if (Player.m_localPlayer != null &&
        Plugin.TerritoryKey.Value.IsDown() && !UiState.Typing && !Client.InDebugMode &&
        (IsOpen || !UiState.AnyOpen) &&
        !InventoryGui.IsVisible() && !Minimap.IsOpen())
    {
      if (IsOpen) Close();
      else        Open();
      // Returning here keeps the Escape check below from running in the frame of a toggle.
      return;
    }
    if (!IsOpen) return;
    // Escape is left to the picker when it is open, and is ignored in the frame some window was
    // already closed.
    if (_root == null || Player.m_localPlayer == null ||
        (Input.GetKeyDown(KeyCode.Escape) && !PickerWindow.IsOpen && UiState.ClosedFrame != Time.frameCount))
    {
      Close();
      return;
    }
    if (Client.Version != _lastVersion) _dirty = true;
    // Rebuilding destroys and recreates the input fields, so it waits until the user stops typing.
    if (_dirty && !UiState.Typing) Rebuild();
  }

  private static void Rebuild()
  {
    // Both markers are reset first, so any change that comes in later triggers another rebuild.
    _dirty       = false;
    _lastVersion = Client.Version;
    V.Clear(_body, "t:" + _selected);

    List<TerritoryData> shown = Shown;
    if (!Client.Ready)
    {
      V.Label(_body, Translations.Get("waiting_server"), 18f, V.Muted, TextAlignmentOptions.Left);
      return;
    }
    // With no territories, the sizes are listed without buy buttons, because SizeRow gets buy =
    // false.
    if (shown.Count == 0)
    {
      V.Label(_body, Translations.Get("terr_none"), 22f, V.Gold, TextAlignmentOptions.Left);
      V.Label(_body, Translations.Get("terr_none_hint"), 18f, V.Muted, TextAlignmentOptions.Left, true);
      RectTransform offers = V.Scroll(_body, false, default, 120f);
      foreach (var size in Client.TerritorySizes) SizeRow(offers, size, false);
      LayoutRebuilder.ForceRebuildLayoutImmediate(_root);
      return;
    }

    if (shown.All(t => t.id != _selected)) _selected = shown[0].id;
    var current = shown.First(t => t.id == _selected);
    // Switching from territory A to B loads B's name and permissions; rebuilding while staying on
    // A keeps what was typed.
    if (_formId != current.id)
    {
      _formId      = current.id;
      _name        = current.name;
      _guildPerms  = current.guildPerms;
      _publicPerms = current.publicPerms;
    }

    var root = V.Row(_body, 12f, -1f);
    V.Size(root, -1f, -1f, -1f, 1f);
    root.GetComponent<HorizontalLayoutGroup>().childAlignment = TextAnchor.UpperLeft;

    var side = V.Column(root, 6f);
    V.Size(side, 250f, -1f, 0f, -1f);
    V.Label(side, Translations.F("terr_count", shown.Count, Client.MyMaxTerritories),
            17f, V.Muted, TextAlignmentOptions.Left);
    var sideList = V.Scroll(side, false, default, 120f);
    foreach (var t in shown)
    {
      // A local copy keeps each button's closure bound to its own territory id.
      string tid = t.id;
      var btn = V.Button(sideList, t.name, () => { _selected = tid; _confirm = ""; _dirty = true; },
                         -1f, 44f);
      V.Mark(btn, tid == _selected);
      // Com TextOverflow.Ellipsis o TMP usa o IncludeInvisibleCharacters
      // e o nome perde as letras do meio.
      var label = btn.GetComponentInChildren<TMP_Text>(true);
      if (label != null)
      {
        label.textWrappingMode = TextWrappingModes.NoWrap;
        label.overflowMode     = TextOverflowModes.Truncate;
        label.margin           = new Vector4(10f, 0f, 10f, 0f);
      }
    }

    var main = V.Column(root, 6f);
    V.Size(main, -1f, -1f, 1f, -1f);
    BuildDetail(V.Scroll(main, false, default, 120f), current);
    LayoutRebuilder.ForceRebuildLayoutImmediate(_root);
  }

  /// <summary>
  /// Lists a size with its radius, price, currency and upkeep after the VIP discount; the buy
  /// button is added only when buy is true, and is disabled once the player owns MyMaxTerritories
  /// or more.
  /// </summary>
  internal static void SizeRow(Transform parent, TerritorySize s, bool buy)
  {
    var row = V.BoxRow(parent, 56f);
    string currency = ItemUtil.ItemName(Client.Currency);
    V.Size(V.Label(row, s.Name, 21f, V.Gold, TextAlignmentOptions.Left), 200f, -1f, -1f, -1f);
    // Without a VIP entry the discount is 0.
    int vipOff = Client.MyVip?.Upkeep ?? 0;
    V.Label(row, Translations.F("terr_size_info", s.Radius.ToString("0"), s.Price, currency,
                                VipRules.Off(s.Upkeep, vipOff)) + Client.VipOff(vipOff),
            17f, null, TextAlignmentOptions.Left);
    V.Flex(row);
    if (!buy) return;
    string size = s.Name;
    bool full = Client.MyTerritories.Count() >= Client.MyMaxTerritories;
    var b = V.Button(row, Translations.Get("btn_buy"), () =>
    {
      // SplitPayment decides at click time whether the price can be paid; on success the bag
      // amount is taken locally and the same amount is sent with the request.
      if (!Client.SplitPayment(s.Price, out long bag))
      {
        Client.Show(Translations.Get("msg_no_funds"));
        return;
      }
      Client.TakeFromBag(bag);
      Client.Send("terr_buy", w => { w.Write(size); w.Write(bag); });
    }, 150f, 38f);
    b.interactable = !full;
  }

  private static void BuildDetail(Transform parent, TerritoryData t)
  {
    var head = V.Box(parent, pad: 12, spacing: 4f);
    var nameRow = V.Row(head, 8f, 40f);
    V.Label(nameRow, Translations.Get("terr_name"), 18f, null, TextAlignmentOptions.Left);
    // Typing only updates _name and does not set _dirty, so the field is not rebuilt while the
    // user edits it.
    V.Input(nameRow, _name, v => _name = v, 360f, 36f, false, 32);
    V.Flex(nameRow);
    V.Label(nameRow, Translations.F("terr_size_short", t.size, t.radius.ToString("0")), 17f, V.Muted);
    // An unplaced territory gets a place button; the centre is the player's position at the moment
    // of the click.
    if (!t.placed)
    {
      V.Label(head, Translations.Get("terr_not_placed"), 18f, V.Gold, TextAlignmentOptions.Left, true);
      var placeRow = V.Row(head, 8f, 44f);
      // O centro fica onde o jogador está quando aperta o botão.
      V.Mark(V.Button(placeRow, Translations.Get("btn_terr_place"), () =>
      {
        var me = Player.m_localPlayer.transform.position;
        // O administrador pode criar o seu território onde quiser.
        if (!Client.IsAdmin && TerritoryRules.Overlaps(Client.Territories, me.x, me.z, t.radius, t.id))
        {
          Client.Show(Translations.Get("msg_terr_overlap"));
          return;
        }
        // Administrators skip the POI check; for others a non-null message stops the placement and
        // is shown.
        string blocked = Client.IsAdmin ? null : TerritoryPoi.Message(TerritoryPoi.Blocker(me.x, me.z, t.radius));
        if (blocked != null) { Client.Show(blocked); return; }
        Client.Send("terr_place", w => { w.Write(t.id); w.Write(me.x); w.Write(me.y); w.Write(me.z); });
      }, 260f, 42f), true);
    }
    else
      V.Label(head, Translations.F("terr_where", Mathf.RoundToInt(t.x), Mathf.RoundToInt(t.z)),
              16f, V.Muted);

    // The level row appears only for the owner's own territories that are not admin zones.
    if (!t.adminZone && t.ownerId == Client.MyId) LevelRow(head, t);

    if (!t.free)
    {
      long upkeep = Client.UpkeepOf(t);
      var upkeepRow = V.Row(head, 8f, 40f);
      // paidUntil holds Unix seconds and is shown in local time as day/month hour:minute.
      string paid = System.DateTimeOffset.FromUnixTimeSeconds(t.paidUntil).ToLocalTime()
                                          .ToString("dd/MM HH:mm");
      if (t.overdue)
        V.Label(upkeepRow, Translations.F("terr_overdue", Client.TerritoryGraceDays),
                17f, new Color(1f, 0.45f, 0.4f));
      else
        V.Label(upkeepRow, Translations.F("terr_paid_until", paid, upkeep, ItemUtil.ItemName(Client.Currency))
                    + (t.ownerId == Client.MyId ? Client.VipOff(Client.MyVip?.Upkeep ?? 0) : ""),
                17f);
      V.Flex(upkeepRow);
      // With an upkeep of 0 there is nothing to pay and no button is shown.
      if (upkeep > 0)
        V.Button(upkeepRow, Translations.F("btn_terr_pay", upkeep), () =>
        {
          if (!Client.SplitPayment(upkeep, out long bag))
          {
            Client.Show(Translations.Get("msg_no_funds"));
            return;
          }
          Client.TakeFromBag(bag);
          Client.Send("terr_pay", w => { w.Write(t.id); w.Write(bag); });
        }, 240f, 38f);
    }
    else
      V.Label(head, Translations.Get("terr_free"), 16f, V.Green, TextAlignmentOptions.Left);

    // Permissões de convidados e público.
    var permsBox = V.Box(parent, pad: 12, spacing: 4f);
    V.Label(permsBox, Translations.Get("terr_perms_title"), 20f, V.Gold, TextAlignmentOptions.Left);
    // These rows change only local fields and redraw; nothing reaches the server until Save.
    PermRow(permsBox, Translations.Get("terr_guild"), _guildPerms, p => { _guildPerms = p; _dirty = true; });
    PermRow(permsBox, Translations.Get("terr_everyone"), _publicPerms, p => { _publicPerms = p; _dirty = true; });
    var saveRow = V.Row(permsBox, 8f, 42f);
    V.Flex(saveRow);
    V.Mark(V.Button(saveRow, Translations.Get("btn_save"), () =>
      Client.Send("terr_edit", w =>
      {
        // Save sends the trimmed name together with both local permission values.
        w.Write(t.id); w.Write(_name.Trim()); w.Write(_guildPerms); w.Write(_publicPerms);
      }), 180f, 40f), true);

    // Permissões individuais.
    var playersBox = V.Box(parent, pad: 12, spacing: 4f);
    V.Label(playersBox, Translations.Get("terr_players"), 20f, V.Gold, TextAlignmentOptions.Left);
    // Unlike the guild and public rows, each change here is sent at once: changes by player name,
    // removal by player id.
    foreach (var perm in t.players)
    {
      var who = perm;
      PermRow(playersBox, who.name, who.perms, v =>
        Client.Send("terr_player", w => { w.Write(t.id); w.Write(who.name); w.Write(v); }),
        () => Client.Send("terr_player_del", w => { w.Write(t.id); w.Write(who.id); }));
    }
    var addRow = V.Row(playersBox, 8f, 40f);
    V.Label(addRow, Translations.Get("g_invite_player"), 17f, null, TextAlignmentOptions.Left);
    V.Input(addRow, _addPlayer, v => _addPlayer = v, 240f, 36f, false, 40);
    V.Button(addRow, Translations.Get("btn_terr_add"), () =>
    {
      string who = _addPlayer.Trim();
      // The field is cleared before the add, so the next rebuild shows it empty.
      _addPlayer = "";
      AddPlayer(t, who);
    }, 150f, 38f);
    V.Button(addRow, Translations.Get("btn_terr_pick_player"), () =>
    {
      // The options skip the local player and anyone already listed, are sorted by name ignoring
      // case, and use the name as key because AddPlayer works by name.
      var opts = Client.MailPlayers
        .Where(kv => kv.Key != Client.MyId && !t.players.Exists(a => a.id == kv.Key))
        .Select(kv => kv.Value).OrderBy(s => s, System.StringComparer.OrdinalIgnoreCase)
        .Select(nm => new PickerWindow.Option { Key = nm, Label = nm }).ToList();
      PickerWindow.Open(Translations.Get("terr_players"), opts, key => AddPlayer(t, key));
    }, 200f, 38f);

    // Tipos de semente.
    string seeds = t.seeds.Count > 0
      ? string.Join(", ", t.seeds.Select(SeedName))
      : string.IsNullOrEmpty(Client.TerritorySeedsDefault) ? Translations.Get("terr_seeds_all")
        : string.Join(", ", Client.TerritorySeedsDefault.Split(',')
                                  .Select(s => SeedName(s.Trim())));
    V.Label(parent, Translations.F("terr_seeds", seeds), 16f, V.Muted, TextAlignmentOptions.Left, true);

    // Abandono.
    var abandonRow = V.Row(parent, 8f, 44f);
    V.Flex(abandonRow);
    // The first click arms the confirmation and redraws the button as "confirm"; the second click
    // sends the abandon request and disarms it.
    bool confirm = _confirm == t.id;
    V.Button(abandonRow, Translations.Get(confirm ? "btn_confirm" : "btn_terr_abandon"), () =>
    {
      if (!confirm) { _confirm = t.id; _dirty = true; return; }
      _confirm = "";
      Client.Send("terr_abandon", w => w.Write(t.id));
    }, 240f, 42f);
  }

  /// <summary>Nível do território e o progresso da melhoria.</summary>
  private static void LevelRow(Transform parent, TerritoryData t)
  {
    var r = V.Row(parent, 8f, 40f);
    string perks = "";
    // When no level entry matches, the perks text stays empty.
    var level = TerritoryRules.Current(Client.TerritoryLevels, t.level);
    if (level != null)
      perks = Translations.F("terr_level_perks", level.RadiusBonus.ToString("0"),
                             level.UpkeepCut.ToString("0"));
    // With RaidProtectLevel 3, a territory at level 3 or higher shows the no-raids perk; a value
    // of 0 turns this off.
    if (Client.RaidProtectLevel > 0 && t.level >= Client.RaidProtectLevel)
      perks += "  ·  " + Translations.Get("terr_no_raids");
    V.Label(r, "<color=#FFD54A>" +
               Translations.F("terr_level", t.level) + "</color>  " + perks, 17f,
            null, TextAlignmentOptions.Left);
    V.Flex(r);
    var next = TerritoryRules.Next(Client.TerritoryLevels, t.level);
    // Without a next level, the row shows the max-level text and no upgrade button.
    if (next == null)
    {
      V.Label(r, Translations.Get("terr_level_max"), 16f, V.Muted);
      return;
    }
    string want = Translations.F("terr_level_next", next.RadiusBonus.ToString("0"),
                                 next.UpkeepCut.ToString("0"));
    // The no-raids note is added only when the upgrade crosses the threshold: with threshold 3,
    // level 2 to 3 shows it, but level 3 to 4 does not.
    if (Client.RaidProtectLevel > 0 && next.Level >= Client.RaidProtectLevel
        && t.level < Client.RaidProtectLevel)
      want += ", " + Translations.Get("terr_no_raids");
    V.Label(r, want, 15f, V.Muted);
    V.Button(r, Translations.F("btn_terr_upgrade", next.Level, next.Price), () =>
    {
      if (!Client.SplitPayment(next.Price, out long bag))
      {
        Client.Show(Translations.Get("msg_no_funds"));
        return;
      }
      Client.TakeFromBag(bag);
      Client.Send("terr_upgrade", w => { w.Write(t.id); w.Write(bag); });
    }, 260f, 38f);
  }

  private static void AddPlayer(TerritoryData t, string name)
  {
    // Null and blank names are ignored.
    name = (name ?? "").Trim();
    if (name.Length == 0) return;
    // A new player starts with every permission flag set.
    Client.Send("terr_player", w => { w.Write(t.id); w.Write(name);
                                     w.Write(TerritoryRules.Everything); });
    _dirty = true;
  }

  /// <summary>Nome de exibição de uma semente pelo prefab dela.</summary>
  internal static string SeedName(string prefab)
  {
    // Falls back to the prefab name when the scene, the prefab or its Piece is missing.
    var go    = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
    var piece = go != null ? go.GetComponent<Piece>() : null;
    return piece != null ? QuestText.Loc(piece.m_name) : prefab;
  }

  /// <summary>Uma linha de permissões com bandeiras; <paramref name="remove"/> só nas pessoas.</summary>
  internal static void PermRow(Transform parent, string label, int perms,
                               System.Action<int> change,
                               System.Action remove = null)
  {
    // The header has All, None and, only for listed players, Remove; below it the flag tabs run
    // six to a row.
    var col = V.Column(parent, 4f);
    var head = V.Row(col, 6f, 34f);
    V.Label(head, label, 18f, V.Gold, TextAlignmentOptions.Left);
    V.Flex(head);
    int all = TerritoryRules.Everything;
    V.Button(head, Translations.Get("btn_terr_all"), () => change(all), 110f, 32f);
    V.Button(head, Translations.Get("btn_terr_none"), () => change(0), 110f, 32f);
    if (remove != null) V.Button(head, Translations.Get("btn_remove"), remove, 120f, 32f);
    RectTransform flags = null;
    for (int i = 0; i < TerritoryRules.AllPerms.Length; i++)
    {
      // At i = 0 the first row is created, so flags is never null when a tab is added.
      if (i % 6 == 0) flags = V.Row(col, 4f, 36f);
      int bit = TerritoryRules.AllPerms[i];
      bool on = (perms & bit) != 0;
      // Each tab flips its own bit in the perms value from the last build. For example, perms 5
      // with bit 4 on sends 1, and perms 1 with bit 4 off sends 5.
      V.Tab(flags!, (on ? "✔ " : "✖ ") + Translations.Get(TerritoryRules.PermKey(bit)), on,
            () => change(on ? perms & ~bit : perms | bit), 158f);
    }
    V.Space(col, h: 6f);
  }
}
