/*
 * Shows a toggleable party window whose state is all static. Update handles the party key and
 * Escape. While the window is open, Update asks the server for the online list every five seconds
 * and rebuilds the window when Client.Version changes or a search control sets _dirty. Open
 * creates the window once and afterwards only re-activates it. Rebuild clears the body and
 * regenerates both columns from Client's party, invite and player data. Buttons only send
 * requests, so the view updates only after Client.Version changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace ValheimNPCs.UI
{
internal class PartyWindow : MonoBehaviour
{
    internal static bool IsOpen;
    private static RectTransform _root, _body;
    private static TMPro.TMP_Text _title;
    /// <summary>
    /// Set by a version change or the search controls, and cleared at the start of Rebuild.
    /// </summary>
    private static bool _dirty;
    /// <summary>
    /// Time at which the next automatic player-list request is due; RequestPlayers moves it five
    /// seconds ahead.
    /// </summary>
    private static float _nextList;
    private static int _lastVersion = -1;
    /// <summary>
    /// Kept across rebuilds and reopenings because each Rebuild recreates the input field from this
    /// value.
    /// </summary>
    private static string _search = "";

    internal static void Open()
    {
        if (!V.CanBuild) return;
        UiState.CloseAll();
        // The window is built only on the first open; later opens reuse it and just re-activate
        // it.
        if (_root == null)
        {
            _root = V.Window(V.Canvas, "ValheimNPCs_Party", new Vector2(1000, 680), Vector2.zero,
                Close, out _title);
            _body = V.Body(_root);
        }
        _title.text = Translations.Get("party_title");
        _root.gameObject.SetActive(true);
        IsOpen = true;
        RequestPlayers();
        Rebuild();
    }
    internal static void Close()
    {
        // Only an actual open-to-closed change stamps UiState.ClosedFrame, so repeated Close calls
        // leave it untouched.
        if (IsOpen) UiState.ClosedFrame = Time.frameCount;
        IsOpen = false;
        if (_root != null) _root.gameObject.SetActive(false);
    }
    private static void RequestPlayers()
    {
        // The timer moves forward even when Client is not ready, so a skipped request is retried
        // only five seconds later.
        _nextList = Time.time + 5f;
        if (Client.Ready) Client.Send("p_players", null);
    }

    private void Update()
    {
        // The key is ignored while typing or while the inventory or map is showing. It is also
        // ignored when another window is open, unless the open window is this one.
        if (Player.m_localPlayer != null && Plugin.PartyKey.Value.IsDown() && !UiState.Typing
            && (IsOpen || !UiState.AnyOpen) && !InventoryGui.IsVisible() && !Minimap.IsOpen())
        {
            if (IsOpen) Close(); else Open();
            // Returning here keeps the toggle frame from also handling Escape or a rebuild.
            return;
        }
        if (!IsOpen) return;
        if (_root == null || Player.m_localPlayer == null || Input.GetKeyDown(KeyCode.Escape))
        { Close(); return; }
        if (Time.time > _nextList) RequestPlayers();
        if (Client.Version != _lastVersion) _dirty = true;
        // While the user is typing, the rebuild waits so the focused input is not destroyed;
        // _dirty stays set until typing ends.
        if (_dirty && !UiState.Typing) Rebuild();
    }

    private static void Rebuild()
    {
        _dirty = false;
        // The current version is stored here so Update marks the window dirty only after
        // Client.Version changes again.
        _lastVersion = Client.Version;
        V.Clear(_body);
        V.Label(_body, Translations.Get("party_hint"), 16f, V.Muted, TMPro.TextAlignmentOptions.Left, true);

        RectTransform cols = V.Row(_body, 16f, -1f);
        V.Size(cols, flexH: 1f);
        HorizontalLayoutGroup h = cols.GetComponent<HorizontalLayoutGroup>();
        h.childForceExpandHeight = true;
        h.childAlignment = TextAnchor.UpperLeft;

        BuildMine(cols);
        BuildOnline(cols);
        // Forcing layout now gives rows their correct sizes in this same frame.
        LayoutRebuilder.ForceRebuildLayoutImmediate(_root);
    }

    /// <summary>
    /// Left column: the local player's party — the groupmates, whom the leader may promote
    /// or kick, plus a leave button — and any pending invitations addressed to them, each
    /// accepted or declined independently.
    /// </summary>
    private static void BuildMine(Transform parent)
    {
        RectTransform col = V.Column(parent, 8f);
        V.Size(col, 470, flexW: 0);
        V.Label(col, Translations.F("party_mine", Client.Party.Count, Client.PartyMax), 22f, V.Gold);

        if (!Client.InParty)
            V.Label(col, Translations.Get("party_none"), 17f, V.Muted, TMPro.TextAlignmentOptions.Left, true);
        else
        {
            bool lead = Client.IsPartyLeader;
            foreach (Client.PartyMember m in Client.Party)
            {
                RectTransform row = V.BoxRow(col, 46f);
                bool self = m.Id == Client.MyId;
                // The leader's name gets a star, the local player's name is tinted green, and
                // offline members get a suffix.
                string nm = m.Id == Client.PartyLeader ? "<color=#FFD54A>★</color> " + Client.Styled(m.Name)
                    : Client.Styled(m.Name);
                if (self) nm = "<color=#8CF272>" + nm + "</color>";
                if (!m.Online) nm += "  <size=14><color=#a89878>(" + Translations.Get("party_offline") + ")</color></size>";
                V.Size(V.Label(row, nm, 19f, V.TextColor), flexW: 1f);
                // Promote and kick buttons appear only for the leader and never on the leader's
                // own row.
                if (lead && !self)
                {
                    // The id is copied into a loop-local variable so each button's lambda sends
                    // its own member's id.
                    long id = m.Id;
                    V.Button(row, Translations.Get("btn_party_lead"),
                        () => Client.Send("p_lead", w => w.Write(id)), -1f, 34f);
                    V.Button(row, Translations.Get("btn_party_kick"),
                        () => Client.Send("p_kick", w => w.Write(id)), -1f, 34f);
                }
            }
            RectTransform acts = V.Row(col, 8f, 40f);
            V.Flex(acts);
            V.Button(acts, Translations.Get("btn_party_leave"),
                () => Client.Send("p_leave", null), -1f, 38f);
        }

        // With no pending invites, the invitations heading is not drawn at all.
        if (Client.PartyInvites.Count == 0) return;
        V.Space(col, h: 6f);
        V.Label(col, Translations.Get("party_invites"), 22f, V.Gold);
        // The loop runs over a copy, so changes to PartyInvites cannot disturb it.
        foreach (Client.PartyInvite inv in Client.PartyInvites.ToList())
        {
            RectTransform row = V.BoxRow(col, 46f);
            V.Size(V.Label(row, Translations.F("party_invite_from", inv.Name),
                18f, V.TextColor), flexW: 1f);
            Client.PartyInvite captured = inv;
            V.Button(row, Translations.Get("btn_accept"),
                () => Client.AnswerPartyInvite(captured, true), -1f, 34f);
            V.Button(row, Translations.Get("btn_decline"),
                () => Client.AnswerPartyInvite(captured, false), -1f, 34f);
        }
    }

    /// <summary>
    /// Right column: the current online-players list, filterable by name typed in the
    /// search box — refreshable on demand too. Players already in the local player's
    /// party are marked as such; everyone else is offered an invitation as long as there
    /// is still room.
    /// </summary>
    private static void BuildOnline(Transform parent)
    {
        RectTransform col = V.Column(parent, 8f);
        V.Size(col, flexW: 1);
        V.Label(col, Translations.Get("party_online"), 22f, V.Gold);

        RectTransform bar = V.Row(col, 8f, 38f);
        // Typing only updates _search; the list filters again when editing ends or Search is
        // pressed.
        V.Input(bar, _search, v => _search = v, -1, 36f).onEndEdit.AddListener(_ => _dirty = true);
        V.Button(bar, Translations.Get("search"), () => _dirty = true, -1, 38f);
        V.Button(bar, Translations.Get("btn_refresh"), RequestPlayers, -1, 38f);

        RectTransform list = V.Scroll(col, false, default, 300f);
        if (!Client.PlayersLoaded)
        {
            V.Label(list, Translations.Get("waiting_server"), 18f, V.Muted);
            return;
        }
        // For example, " ann " trims to "ann" and matches "Joanna" without regard to case. An
        // empty query shows everyone, and a null name is treated as empty.
        string q = (_search ?? "").Trim();
        List<Client.OnlinePlayer> shown = Client.OnlinePlayers
            .Where(p => q.Length == 0 || (p.Name ?? "").IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0)
            .ToList();
        if (shown.Count == 0)
        {
            V.Label(list, Translations.Get("party_online_empty"), 18f, V.Muted);
            return;
        }
        // A player outside any party can always invite. In a party only the leader can, and only
        // below the cap: with PartyMax 4, a party of 3 allows invites and a party of 4 does not.
        bool canInvite = !Client.InParty || (Client.IsPartyLeader && Client.Party.Count < Client.PartyMax);
        foreach (Client.OnlinePlayer p in shown)
        {
            RectTransform row = V.BoxRow(list, 44f);
            V.Size(V.Label(row, Client.Decorate(p.Name, false), 18f, V.TextColor), flexW: 1f);
            // The checks go in order: the in-party label wins over busy, and busy wins over the
            // invite button.
            if (Client.Party.Any(m => m.Id == p.Id))
                V.Label(row, Translations.Get("party_in_mine"), 15f, V.Green);
            else if (p.Busy)
                V.Label(row, Translations.Get("party_busy"), 15f, V.Muted);
            else if (canInvite)
            {
                long id = p.Id;
                V.Button(row, Translations.Get("btn_party_invite"),
                    () => Client.Send("p_invite", w => w.Write(id)), -1f, 34f);
            }
        }
    }
}

}
