/*
 * Runs the NPC service window. A static Open is called when the player talks to an NPC. It hands
 * dialogue, rank and guild NPCs to other windows; for any other NPC it points the one window at
 * that NPC, picks a screen from the NPC's function and sends the server its opening requests. Each
 * frame, Update closes the window when the player dies, walks away or presses Escape. Otherwise it
 * rebuilds the body when a click set the dirty flag or Client.Version changed, or it runs a
 * number-key hotkey. A rebuild clears the body and calls one Build* method for the bank, auction,
 * mail, VIP, territory, shop, order board, travel or transmog screen, which draws from Client's
 * cached data. The buttons on those screens check locally, take items or coins from the bag, then
 * send a named message to the server. All state is static and outlives a visit, except what Open
 * and Close reset.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ValheimNPCs.UI;

/// One window, every function. Opened by talking to an NPC; it keeps
/// following that NPC until you walk away.
internal class NpcWindow : MonoBehaviour
{
    /// <summary>
    /// One screen per non-dialogue NPC function. The player never picks it: TabFor derives it from
    /// Npc.Function on Open and again on every Rebuild.
    /// </summary>
    private enum Tab
    {
        Bank,
        Auction,
        Mail,
        Vip,
        Territory,
        Shop,
        Board,
        Travel,
        Transmog,
    }

    /// <summary>
    /// Sub-screens of the auction. SetATab switches between them and fetches their data. The field
    /// is static and Open does not reset it, so the last sub-tab stays selected when another
    /// auction NPC is opened.
    /// </summary>
    private enum ATab
    {
        Buy,
        Sell,
        Mine,
        Mail,
    }

    /// <summary>
    /// Inbox or send form on the mail NPC's screen. The auction's mail sub-tab always shows the
    /// inbox and ignores this value.
    /// </summary>
    private enum MTab
    {
        Inbox,
        Send,
    }

    /// <summary>
    /// Client.Version as of the last Rebuild. Update compares it with Client.Version every frame,
    /// and any difference marks the window dirty. New client data therefore redraws the open screen
    /// without each request having to set _dirty.
    /// </summary>
    private static int _lastVersion = -1;

    /// <summary>
    /// The NPC being served; null means the window is closed, which is what IsOpen reports. Open
    /// sets it and Close clears it. The builders read the NPC's name, function, dialogue, uid and
    /// travel list from it.
    /// </summary>
    internal static NpcComponent Npc;
    /// <summary>
    /// Created by Build on the first Open; after that it is only shown or hidden here. Update,
    /// Close and Open each check it for null before use.
    /// </summary>
    private static RectTransform _root;
    /// <summary>
    /// Holds the NPC's dialogue box; Rebuild clears and refills it.
    /// </summary>
    private static RectTransform _head;
    /// <summary>
    /// Holds the function screen. Every Build* method adds to it, and Rebuild clears it using the
    /// current ScreenKey.
    /// </summary>
    private static RectTransform _body;
    /// <summary>
    /// Content of the auction buy list. FillBuyList refills only this list when the search text
    /// changes or a buy is armed. Rebuild sets it to null, so a FillBuyList call made while another
    /// screen is shown does nothing.
    /// </summary>
    private static RectTransform _list;
    private static TMP_Text _title;
    /// <summary>
    /// Shows the seller's net amount on the sell form. UpdateReceive rewrites it as the price is
    /// typed, and does nothing while it is null.
    /// </summary>
    private static TMP_Text _receive;

    private static Tab _tab;
    private static ATab _atab;
    /// <summary>
    /// Set by Open and by most click handlers. Update rebuilds on the first frame where it is set
    /// and nothing is being typed, so several changes in one frame cost a single rebuild.
    /// </summary>
    private static bool _dirty;

    internal static bool IsOpen => Npc != null;

    // --- tab state ---
    private static bool _guild;
    /// <summary>
    /// Text of the bank amount field, kept exactly as typed. Amount parses it only when a bank
    /// button is pressed.
    /// </summary>
    private static string _amount = "10";
    /// <summary>
    /// Position in Client.ListingDays of the chosen listing duration. It is clamped before each use
    /// because the server's list can change length between visits.
    /// </summary>
    private static int _daysIdx;
    private static string _price = "100";
    /// <summary>
    /// Auction search text; FillBuyList trims it and Matches tests listings against it.
    /// </summary>
    private static string _search = "";
    private static int _sort; // 0 newest, 1 cheapest, 2 most expensive
    /// <summary>
    /// Selected main category. The empty string is the entry labelled "all" in the category list,
    /// and is also the starting value.
    /// </summary>
    private static string _cat = "";
    /// <summary>
    /// Selected sub-category under _cat; empty means the whole main category. Any click on a main
    /// category clears it.
    /// </summary>
    private static string _sub = "";
    /// <summary>
    /// Whether the selected category's sub-categories are listed. Clicking the already selected
    /// category flips this value.
    /// </summary>
    private static bool _catOpen = true;
    /// <summary>
    /// The inventory item picked on the sell tab. It is cleared when it leaves the inventory, after
    /// it is listed, and on Open and Close.
    /// </summary>
    private static ItemDrop.ItemData _sellItem;
    /// <summary>
    /// Id of the listing whose buy button has turned into a confirm button; -1 means none. Open, a
    /// sub-tab change and a sent purchase each reset it.
    /// </summary>
    private static long _confirmBuy = -1;
    /// <summary>
    /// Mail sub-tab. It is static and Open does not touch it, so it is kept between visits.
    /// </summary>
    private static MTab _mtab;
    /// <summary>
    /// Display name of the chosen recipient. The id that is actually sent is held in _mailTo.
    /// </summary>
    private static string _mailToName = "";
    /// <summary>
    /// Letter text and money as typed. SendMail trims and parses both, then resets them after
    /// sending.
    /// </summary>
    private static string _mailText = "";
    private static string _mailMoney = "0";
    /// <summary>
    /// Actions for number keys 1 to 9, in the order rows register them. Rebuild empties the list
    /// before building, so the keys match the rows currently shown.
    /// </summary>
    private static readonly List<Action> _hotkeys = [];

    /// <summary>
    /// Nothing opens unless V.CanBuild is true. Function 0, quest and guard NPCs are handed to
    /// QuestDialog. Rank and guild NPCs show their dialogue as a message and open their own
    /// windows. Only the remaining functions use this window, and only they set Npc.
    /// </summary>
    internal static void Open(NpcComponent npc)
    {
        if (npc == null || !V.CanBuild) return;

        // Dropping the VIP picks makes VipNameStyle reload the colour, gradient and font from the
        // server the next time the VIP screen is built.
        _vipFontPick = null;
        _vipColor2Pick = null;
        _vipColorPick = null;

        if (npc.Function == 0 || npc.Function == NpcComponent.RoleQuest || npc.Function == NpcComponent.RoleGuard)
        {
            QuestDialog.Open(npc);
            return;
        }

        if (npc.Function == NpcComponent.RoleRank)
        {
            // Dialogue stores each line break as the two characters backslash and n. They are
            // replaced with real newlines before localising, the same way Rebuild treats the head
            // box.
            if (!string.IsNullOrEmpty(npc.Dialog)) Client.Show(QuestText.Loc(npc.Dialog.Replace("\\n", "\n")));
            RankWindow.Open();
            return;
        }

        if (npc.Function == NpcComponent.RoleGuild)
        {
            if (!string.IsNullOrEmpty(npc.Dialog)) Client.Show(QuestText.Loc(npc.Dialog.Replace("\\n", "\n")));
            GuildWindow.Open(true);
            return;
        }

        // Both of these windows are closed before this one takes the screen.
        ConfigWindow.Close();
        DressWindow.Close();

        Npc = npc;
        // Build runs only once; every later open reuses the same root.
        if (_root == null) Build();
        _root.gameObject.SetActive(true);

        // The tab is set here as well as in Rebuild, so the requests below ask for the data of the
        // screen that is opening.
        _tab = TabFor(npc.Function);
        // Per-visit reset: the territory page is chosen afresh on the first build, any picked sell
        // item and armed buy are dropped, and _dirty makes the next Update build the screen.
        _terrHow = null;
        _sellItem = null;
        _confirmBuy = -1;
        _dirty = true;

        // With no server connection the window still opens, and Rebuild shows the waiting text
        // instead of a screen. None of the requests below are sent.
        if (!Client.Ready) return;

        // Tell the server who we are talking to.
        Client.Send("talk", w =>
        {
            // The server learns which NPC this is, by uid and name, before the state and screen
            // requests that follow.
            w.Write(npc.Uid);
            w.Write(npc.Name);
        });
        Client.Send("state");

        // Only the opening screen's own data is fetched. Territory, VIP, Travel and Transmog ask
        // for nothing extra here.
        if (_tab == Tab.Auction) Client.Send("auc_browse");
        if (_tab == Tab.Mail) Client.Send("mail_players");
        if (_tab == Tab.Shop) Client.RequestShop(npc.Name);
        if (_tab == Tab.Bank) RequestVault();
        if (_tab == Tab.Board) Client.Send("ord_list");
    }

    private static Tab TabFor(int function)
    {
        // Maps a function id to its screen. Any id not listed falls back to the bank screen.
        return function switch
        {
            NpcComponent.RoleBank => Tab.Bank,
            NpcComponent.RoleAuction => Tab.Auction,
            NpcComponent.RoleMail => Tab.Mail,
            NpcComponent.RoleVip => Tab.Vip,
            NpcComponent.RoleTerritory => Tab.Territory,
            NpcComponent.RoleShop => Tab.Shop,
            NpcComponent.RoleBoard => Tab.Board,
            NpcComponent.RoleTravel => Tab.Travel,
            NpcComponent.RoleTransmog => Tab.Transmog,
            _ => Tab.Bank,
        };
    }

    internal static void Close()
    {
        // The closing frame is recorded only when the window was open, so closing an already
        // closed window leaves UiState.ClosedFrame unchanged.
        if (Npc != null) UiState.ClosedFrame = Time.frameCount;
        Npc = null;
        _sellItem = null;
        SplitPopup.Close();
        // Stops the transmog preview and forgets pending look choices, so the next visit starts
        // from what is currently worn.
        CloseTransmog();
        if (_root != null) _root.gameObject.SetActive(false);
    }

    private static void Build()
    {
        // Builds a 1020 by 790 window on V.Canvas whose close action is Close; the title label is
        // returned through the out parameter.
        _root = V.Window(V.Canvas, "ValheimNPCs_NpcWindow", new Vector2(1020, 790),
            Vector2.zero, Close, out _title);

        // Head: the NPC's dialogue. The rest is function-specific.
        _head = V.Column(_root, 4, 0);
        _body = V.Body(_root);
    }

    // ------------------------------------------------------------ tick

    private void Update()
    {
        // While the window is closed, Update only keeps the root hidden and returns.
        if (Npc == null)
        {
            if (_root != null && _root.gameObject.activeSelf) _root.gameObject.SetActive(false);
            return;
        }

        // Stay only while the NPC is here and you are too.
        Player player = Player.m_localPlayer;
        // The window closes when the root is missing, when the player is gone or dead, when the
        // NPC's ZDO is gone, or when the player is more than 8 units from the NPC. It also closes
        // on Escape, except while the split dialog is open, so one press of Escape closes only the
        // dialog.
        if (_root == null || player == null || player.IsDead() || Npc.Zdo == null
            || Vector3.Distance(player.transform.position, Npc.transform.position) > 8f
            || (Input.GetKeyDown(KeyCode.Escape) && !SplitPopup.IsOpen))
        {
            Close();
            return;
        }

        // The split dialog is driven from here: Escape closes it, and otherwise it ticks once per
        // frame.
        if (SplitPopup.IsOpen)
        {
            if (Input.GetKeyDown(KeyCode.Escape)) SplitPopup.Close();
            else SplitPopup.Tick();
        }

        // The character preview is ticked only while the transmog screen is shown.
        if (_tab == Tab.Transmog) NpcPreview.Tick(player);

        if (Client.Version != _lastVersion) _dirty = true;

        // Rebuilding waits while UiState.Typing is set. _dirty stays true, so the rebuild runs on
        // the first frame after typing stops.
        if (_dirty && !UiState.Typing)
        {
            Rebuild();
        }
        else if (!UiState.Typing && !SplitPopup.IsOpen)
        {
            // Hotkeys are read only on frames with no rebuild, no typing and no split dialog, so
            // digits typed into a field or the dialog never fire a row.
            CheckHotkeys();
        }
    }

    /// Gives a row a number key, up to nine. Rows register as the window
    /// rebuilds.
    private static int Hotkey(Action action)
    {
        // Returns the 1-based key number, or 0 once nine keys are taken. The first row gets 1, the
        // ninth gets 9, and a tenth row gets 0 and no key.
        if (_hotkeys.Count >= 9) return 0;
        _hotkeys.Add(action);
        return _hotkeys.Count;
    }

    private static void CheckHotkeys()
    {
        // Key i+1 on the top row or the keypad runs _hotkeys[i]. The return stops at the first
        // match, so if two keys are pressed in the same frame only the lower one fires.
        for (int i = 0; i < _hotkeys.Count; i++)
            if (Input.GetKeyDown(KeyCode.Alpha1 + i) || Input.GetKeyDown(KeyCode.Keypad1 + i))
            {
                V.PlayClick();
                _hotkeys[i]();
                return;
            }
    }

    private static void SetATab(ATab t)
    {
        // Picking the sub-tab that is already open does nothing, so repeated clicks send no
        // requests.
        if (_atab == t) return;
        _atab = t;
        _confirmBuy = -1;
        // Buy and Mine both show listings, so both refresh them, and the mail sub-tab asks for
        // state. Sell works from the local inventory and sends nothing.
        if (t == ATab.Buy || t == ATab.Mine) Client.Send("auc_browse");
        if (t == ATab.Mail) Client.Send("state");
        _dirty = true;
    }

    private static void Rebuild()
    {
        // The flag is cleared and the version recorded before building. Any change that arrives
        // during or after the build therefore marks the window dirty again for a later frame.
        _dirty = false;
        _lastVersion = Client.Version;

        V.Clear(_head);
        // The body is cleared with the ScreenKey. For NPC instance id 512 with function 4, on the
        // Buy and Inbox sub-tabs, with the personal vault and no territory page chosen yet, the
        // key is "512|4|Buy|Inbox|False|"; the null bool? adds nothing.
        V.Clear(_body, ScreenKey());
        // These references point into the old body, so they are reset before the new screen builds
        // and registers its own.
        _list = null;
        _receive = null;
        _hotkeys.Clear();

        _title.text = Npc.Name;
        // Re-derived on every build, so the screen follows the NPC's function if it changes while
        // the window is open.
        _tab = TabFor(Npc.Function);

        if (!string.IsNullOrEmpty(Npc.Dialog))
            V.Label(V.Box(_head, 12, 2), QuestText.Loc(Npc.Dialog.Replace("\\n", "\n")), 19f, V.TextColor, TextAlignmentOptions.TopLeft, true);

        // Without a connection the head still shows the dialogue, but the body shows only the
        // waiting text.
        if (!Client.Ready)
        {
            V.Label(_body, Translations.Get("waiting_server"), 18f, V.Muted, TextAlignmentOptions.TopLeft, true);
        }
        else
        {
            switch (_tab)
            {
                case Tab.Bank: BuildBank(); break;
                case Tab.Auction: BuildAuction(); break;
                case Tab.Mail: BuildMailTab(); break;
                case Tab.Vip: BuildVip(); break;
                case Tab.Territory: BuildTerritory(); break;
                case Tab.Shop: BuildShop(); break;
                case Tab.Board: BuildBoard(); break;
                case Tab.Travel: BuildTravel(); break;
                case Tab.Transmog: BuildTransmog(); break;
            }
        }

        // Forces Unity to lay out the new content in this frame, so sizes are ready before it is
        // drawn.
        LayoutRebuilder.ForceRebuildLayoutImmediate(_root);
    }

    /// Which screen the body shows: the NPC, its function and the open tabs.
    private static string ScreenKey() =>
        $"{Npc.GetInstanceID()}|{Npc.Function}|{_atab}|{_mtab}|{_guild}|{_terrHow}";

    /// One line that says what this NPC's service costs.
    internal static void CostLine(string text)
    {
        // Adds to _body, so it only has an effect while a screen is being built. The given text
        // follows a coloured dollar sign.
        V.Label(V.Box(_body, 8, 0), "<color=#FFD54A>$</color>  " + text, 16f, V.TextColor, TextAlignmentOptions.Left, true);
    }

    // ------------------------------------------------------ territory

    private static bool? _terrHow;

    private static void BuildTerritory()
    {
        // The first build of a visit picks the page: the how-to page when the player owns no
        // territory, the buy page otherwise. Only Open resets the field to null, so the player's
        // choice holds until the next Open.
        _terrHow ??= !System.Linq.Enumerable.Any(Client.MyTerritories);

        RectTransform tabs = V.Row(_body, 8, 40);
        // Both tabs only set _terrHow and rebuild. ScreenKey includes _terrHow, so the body key
        // changes too.
        V.Tab(tabs, Translations.Get("terr_tab_buy"), _terrHow == false, () => { _terrHow = false; _dirty = true; }, 200);
        V.Tab(tabs, Translations.Get("terr_tab_how"), _terrHow == true, () => { _terrHow = true; _dirty = true; }, 200);
        V.Flex(tabs);

        if (_terrHow == true) { BuildTerritoryHow(); return; }

        RectTransform top = V.Row(_body, 8, 40);
        // Owned territories against the maximum the client reports.
        V.Label(top, Translations.F("terr_count", System.Linq.Enumerable.Count(Client.MyTerritories), Client.MyMaxTerritories), 18f);
        V.Flex(top);
        V.Label(top, Translations.F("auc_balance", Client.Balance(Client.Currency, false),
            ItemUtil.ItemName(Client.Currency), ItemUtil.Count(Client.Currency)), 18f, V.Gold);

        V.Label(_body, Translations.F("terr_buy_hint", Plugin.TerritoryKey.Value), 16f, V.Muted, TextAlignmentOptions.Left, true);

        // The VIP upkeep discount; a player without a VIP tier passes 0 to VipOff.
        var vip = Client.MyVip?.Upkeep ?? 0;
        CostLine(Translations.Get("cost_territory") + Client.VipOff(vip));

        RectTransform scroll = V.Scroll(_body, false, default, 120f);
        // With no sizes configured, only this notice is shown, because the loop below adds
        // nothing.
        if (Client.TerritorySizes.Count == 0)
            V.Label(scroll, Translations.Get("terr_no_sizes"), 18f, V.Muted);
        foreach (var size in Client.TerritorySizes)
            TerritoryWindow.SizeRow(scroll, size, true);

        // The full map lives where you stand, not in this window.
        RectTransform actions = V.Row(_body, 8, 44);
        V.Flex(actions);
        // This window closes before TerritoryWindow opens, so the two never show together.
        V.Button(actions, Translations.F("btn_terr_open", Plugin.TerritoryKey.Value),
            () => { Close(); TerritoryWindow.Open(); }, 320, 42);
    }

    private static void BuildTerritoryHow()
    {
        RectTransform scroll = V.Scroll(_body, false, default, 120f);
        string key = Plugin.TerritoryKey.Value.ToString();
        // Seven fixed sections. Section i reads the keys terr_how_i_t and terr_how_i_b, with the
        // body formatted using the territory key, so i=3 reads terr_how_3_t and terr_how_3_b.
        // Adding a section needs both keys and a higher loop bound.
        for (int i = 1; i <= 7; i++)
        {
            RectTransform box = V.Box(scroll, 12, 4);
            V.Label(box, Translations.Get("terr_how_" + i + "_t"), 20f, V.Gold);
            V.Label(box, Translations.F("terr_how_" + i + "_b", key), 17f, V.TextColor, TextAlignmentOptions.TopLeft, true);
        }

        RectTransform actions = V.Row(_body, 8, 44);
        V.Flex(actions);
        // Does the same as the buy tab above.
        V.Button(actions, Translations.Get("terr_tab_buy"), () => { _terrHow = false; _dirty = true; }, 260, 42);
    }

    // --------------------------------------------------------- section

    /// The typed amount as a positive whole number, or 0.
    private static int Amount => int.TryParse((_amount ?? "").Trim(), out int n) && n > 0 ? n : 0;

    /// Puts at most what the bag holds into the bank.
    private static void Deposit(string prefab, int amount)
    {
        // The request is clamped to what the bag holds. Asking for 50 with 30 in the bag deposits
        // 30; with none in the bag it shows a message and sends nothing.
        int n = Mathf.Min(amount, ItemUtil.Count(prefab));
        if (n <= 0) { Client.Show(Translations.Get("msg_nothing")); return; }
        bool guild = _guild;
        // The items leave the bag here, before the request is sent. _guild was copied into a local
        // that the write callback captures, so the value at click time is what gets written.
        ItemUtil.Remove(prefab, n);
        Client.Send("deposit", w => { w.Write(prefab); w.Write((long)n); w.Write(guild); });
    }

    private static void Withdraw(string prefab, int amount)
    {
        // Checks run in order, each stopping either silently or with a message: a positive amount,
        // enough balance in the vault that _guild selects, then bag space. Nothing is added to the
        // bag here; only the request goes out.
        if (amount <= 0) return;
        if (Client.Balance(prefab, _guild) < amount) { Client.Show(Translations.Get("msg_no_bank_funds")); return; }
        if (!ItemUtil.CheckSpace(prefab, amount)) return;
        bool guild = _guild;
        Client.Send("withdraw", w => { w.Write(prefab); w.Write((long)amount); w.Write(guild); });
    }

    // -------------------------------------------------------- auction

    private static void BuildAuction()
    {
        // The sub-tab row shows the listing and mail counts, followed by the balance. The cost
        // line is built from the listing fee (or the free text when the fee is 0), the sale tax
        // and the VIP auction discount.
        RectTransform tabs = V.Row(_body, 8, 40);
        V.Tab(tabs, Translations.Get("auc_buy_tab"), _atab == ATab.Buy, () => SetATab(ATab.Buy));
        V.Tab(tabs, Translations.Get("auc_sell_tab"), _atab == ATab.Sell, () => SetATab(ATab.Sell));
        V.Tab(tabs, Translations.F("auc_mine_tab", Client.MyListings), _atab == ATab.Mine, () => SetATab(ATab.Mine));
        V.Tab(tabs, Translations.F("auc_mail_tab", Client.Mail.Count), _atab == ATab.Mail, () => SetATab(ATab.Mail));
        V.Flex(tabs);
        V.Label(tabs, Translations.F("auc_balance", Client.Balance(Client.Currency, false),
            ItemUtil.ItemName(Client.Currency), ItemUtil.Count(Client.Currency)), 18f, V.Gold);

        string fee = Client.ListingFee > 0
            ? $"{Client.ListingFee} {ItemUtil.ItemName(Client.Currency)}"
            : Translations.Get("cost_free");
        var vip = Client.MyVip?.AucTax ?? 0;
        CostLine(Translations.F("cost_auction", fee, Client.MySaleTax) + Client.VipOff(vip));

        switch (_atab)
        {
            case ATab.Buy: BuildBuy(); break;
            case ATab.Sell: BuildSell(); break;
            case ATab.Mine: BuildMine(); break;
            case ATab.Mail: BuildMail(); break;
        }
    }

    private static string ListingName(Listing l)
    {
        // A stack of 20 at quality 2 reads as the name, " x20" and the quality text in brackets. A
        // single item at quality 1 shows the name alone.
        string n = QuestText.Loc(l.itemName);
        if (l.stack > 1) n += $" x{l.stack}";
        if (l.quality > 1) n += "  (" + Translations.F("quality", l.quality) + ")";
        return n;
    }

    private static void BuildBuy()
    {
        // Two columns: categories on the left; search, sort and the listing list on the right.
        RectTransform body = V.Row(_body, 10, -1);
        V.Size(body, -1, -1, -1, 1);

        HorizontalLayoutGroup hg = body.GetComponent<HorizontalLayoutGroup>();
        hg.childForceExpandHeight = true;
        hg.childAlignment = UnityEngine.TextAnchor.UpperLeft;

        RectTransform cat = V.Scroll(body, false, default, 200f);
        V.Size((RectTransform)cat.parent.parent, 250, -1, 0, -1);

        // Category counts include only listings whose expiry is later than Client.Now.
        long now = Client.Now;
        List<Listing> open = Client.Listings.Where(l => l.expiresAt > now).ToList();

        // Every main category gets a row with its count. Those with sub-categories are prefixed
        // "+" when closed and "-" when open.
        foreach (string main in ItemCategories.Main)
        {
            int n = open.Count(l => ItemCategories.Matches(l.prefab, main, ""));
            // The loop value is copied into a local, because each click callback keeps its own
            // copy.
            string name = main;
            bool hasSubs = main.Length > 0 && ItemCategories.Subs.ContainsKey(main);
            bool expanded = hasSubs && _cat == main && _catOpen;
            string prefix = hasSubs ? (expanded ? "- " : "+ ") : "";
            // Clicking a category other than the selected one selects and opens it; clicking the
            // selected one flips _catOpen. Either way the sub-category is cleared. Example: with A
            // selected and open, clicking A computes false || false and closes it, while clicking
            // B computes true.
            CategoryButton(cat, prefix + Translations.Get("cat_" + (main.Length == 0 ? "all" : main)), n,
                _cat == main && _sub.Length == 0,
                () => { _catOpen = _cat != name || !_catOpen; _cat = name; _sub = ""; _dirty = true; }, 0);

            // Sub-categories are listed only under the selected, expanded category, indented by
            // 18.
            if (expanded && ItemCategories.Subs.TryGetValue(main, out var subs))
                foreach (string sub in subs)
                {
                    int m = open.Count(l => ItemCategories.Matches(l.prefab, main, sub));
                    string s = sub;
                    CategoryButton(cat, Translations.Get("cat_" + sub), m, _sub == sub,
                        () => { _sub = s; _dirty = true; }, 18);
                }
        }

        RectTransform right = V.Column(body, 8, 0);
        V.Size(right, -1, -1, 1, -1);

        RectTransform search = V.Row(right, 8, 40);
        V.Label(search, Translations.Get("search"), 17f);
        // Typing refills only the list instead of marking the window dirty, so the search field
        // itself stays in place.
        V.Input(search, _search, v => { _search = v; FillBuyList(); }, -1, 36, false, 40);
        // Refresh only sends the browse request; it does not rebuild the window.
        V.Button(search, Translations.Get("btn_refresh"), () => Client.Send("auc_browse"), 110, 38);
        // Each sort choice rebuilds the whole screen; _sort 0 is the starting order.
        V.Tab(search, Translations.Get("sort_new"), _sort == 0, () => { _sort = 0; _dirty = true; }, 110);
        V.Tab(search, Translations.Get("sort_cheap"), _sort == 1, () => { _sort = 1; _dirty = true; }, 120);
        V.Tab(search, Translations.Get("sort_expensive"), _sort == 2, () => { _sort = 2; _dirty = true; }, 110);

        // Kept in _list so FillBuyList and the buy buttons can refill the list on its own.
        _list = V.Scroll(right, false, default, 120f);
        FillBuyList();

        V.Label(_body, Translations.F("auc_pay_hint", ItemUtil.ItemName(Client.Currency)), 15f, V.Muted);
    }

    /// One category row, with how many open offers it holds.
    private static void CategoryButton(Transform parent, string text, int count, bool selected, Action click, float indent)
    {
        // Sub-category rows (indent above 0) are 32 high with a 15 font; main rows are 36 high
        // with a 16 font. The left text margin grows by the indent, and the right margin of 40
        // leaves room for the count badge.
        Button b = V.Button(parent, text, click, -1, indent > 0 ? 32 : 36);
        V.Mark(b, selected);
        TMP_Text t = b.GetComponentInChildren<TMP_Text>();
        if (t != null)
        {
            t.alignment = TextAlignmentOptions.Left;
            t.overflowMode = TextOverflowModes.Ellipsis;
            t.fontSize = indent > 0 ? 15f : 16f;
            t.margin = new Vector4(12 + indent, 0, 40, 0);
        }

        // No badge is drawn for an empty category. The badge ignores raycasts, so clicks on it
        // reach the button.
        if (count <= 0) return;
        TMP_Text badge = V.Label(b.transform, count.ToString(), 14f, V.Gold, TextAlignmentOptions.Right, false);
        V.Stretch(badge.rectTransform, 0, 0, 12, 0);
        badge.raycastTarget = false;
    }

    /// <summary>
    /// Case-insensitive substring search over the localised item name, the prefab name and the
    /// seller's name. An empty query matches every listing.
    /// </summary>
    private static bool Matches(Listing l, string s) =>
        string.IsNullOrEmpty(s)
        || QuestText.Loc(l.itemName).IndexOf(s, StringComparison.OrdinalIgnoreCase) >= 0
        || l.prefab.IndexOf(s, StringComparison.OrdinalIgnoreCase) >= 0
        || l.sellerName.IndexOf(s, StringComparison.OrdinalIgnoreCase) >= 0;

    private static void FillBuyList()
    {
        // Does nothing unless the buy screen's list exists in the current body.
        if (_list == null) return;
        V.Clear(_list);

        long now = Client.Now;
        string q = _search.Trim();
        // A listing passes when it is unexpired, matches the search, and is in the selected
        // category and sub-category.
        IEnumerable<Listing> rows = Client.Listings
            .Where(l => l.expiresAt > now && Matches(l, q) && ItemCategories.Matches(l.prefab, _cat, _sub));
        // Sort 1 is cheapest first and 2 is dearest first. Any other value orders by id
        // descending, which the sort label presents as newest.
        rows = _sort == 1 ? rows.OrderBy(l => l.price)
            : _sort == 2 ? rows.OrderByDescending(l => l.price)
            : rows.OrderByDescending(l => l.id);
        List<Listing> open = rows.ToList();

        // Bank balance and bag coins together, as the payment (SplitPayment) takes them.
        long have = Client.Balance(Client.Currency, false) + ItemUtil.Count(Client.Currency);
        string currency = ItemUtil.ItemName(Client.Currency);

        // The empty notice goes inside the list; the loop below then adds nothing.
        if (open.Count == 0)
            V.Label(_list, Translations.Get("auc_empty"), 19f, V.Muted);

        foreach (Listing l in open)
        {
            RectTransform box = V.BoxRow(_list, 66, 8);
            V.Icon(box, ItemUtil.Icon(l.prefab), 52);

            RectTransform mid = V.Column(box, 2, 0);
            V.Label(mid, ListingName(l), 19f, V.TextColor);
            // The seller, and how long the offer has left.
            V.Label(mid, Translations.F("auc_seller", Client.Styled(l.sellerName)) + "      " + Client.LeftText("auc_time_left", l.expiresAt), 15f, V.Muted);

            V.Flex(box);
            V.Size(V.Label(box, $"{l.price} {currency}", 20f, V.Gold, TextAlignmentOptions.Right, false), 170, -1, -1, -1);

            // The player's own listings get a marker instead of a buy button.
            if (l.sellerId == Client.MyId)
            {
                V.Size(V.Label(box, Translations.Get("auc_yours"), 16f, V.Muted, TextAlignmentOptions.Center, false), 140, -1, -1, -1);
                continue;
            }

            long id = l.id;
            // Buying takes two clicks. The first stores the id and refills only the list, where
            // the same row now shows a marked confirm button.
            bool confirm = _confirmBuy == id;

            Button buy = confirm
                ? V.Button(box, Translations.Get("btn_confirm"), () =>
                {
                    // On confirm, bag space for the stack at its quality is checked first.
                    // SplitPayment then decides how much of the price comes from the bag, and
                    // those coins are taken before the request is sent with the listing id and the
                    // bag share. Finally the confirm state is dropped; the list is not refilled
                    // here.
                    if (!ItemUtil.CheckSpace(l.prefab, l.stack, l.quality)) return;
                    if (!Client.SplitPayment(l.price, out long fromBag)) { Client.Show(Translations.Get("msg_no_funds")); return; }
                    Client.TakeFromBag(fromBag);
                    Client.Send("auc_buy", w => { w.Write(id); w.Write(fromBag); });
                    _confirmBuy = -1;
                }, 140, 38)
                : V.Button(box, Translations.Get("btn_buy"), () => { _confirmBuy = id; FillBuyList(); }, 140, 38);

            if (confirm) V.Mark(buy, true);
            // Disabled unless bank balance and bag coins together cover the price. For example, 60
            // in the bank and 30 carried make 90, so a listing at 100 stays disabled.
            buy.interactable = have >= l.price;
        }
    }

    // ------------------------------------------------- sell

    private static void BuildSell()
    {
        // Nothing is built without a local player.
        Player player = Player.m_localPlayer;
        if (player == null) return;

        Inventory inv = player.GetInventory();
        // The picked item may have been moved, used or dropped since it was picked. If the
        // inventory no longer holds it, the pick is cleared.
        if (_sellItem != null && !inv.ContainsItem(_sellItem)) _sellItem = null;

        RectTransform body = V.Row(_body, 12, -1);
        V.Size(body, -1, -1, -1, 1);
        body.GetComponent<HorizontalLayoutGroup>().childAlignment = UnityEngine.TextAnchor.UpperLeft;
        body.GetComponent<HorizontalLayoutGroup>().childForceExpandHeight = true;

        // left: pick the item
        RectTransform left = V.Column(body, 6, 0);
        V.Size(left, 440, -1, -1, -1);
        V.Label(left, Translations.Get("auc_select_item"), 18f, V.Gold);

        // One row per item that is not worn, sorted by name.
        List<ItemDrop.ItemData> items = inv.GetAllItems()
            .Where(i => !i.m_equipped && i.m_dropPrefab != null)
            .OrderBy(i => QuestText.Loc(i.m_shared.m_name))
            .ToList();

        RectTransform reel = V.Scroll(left, false, default, 120f);
        foreach (ItemDrop.ItemData item in items)
        {
            RectTransform row = V.Row(reel, 6, 46);
            V.Icon(row, item.GetIcon(), 40);

            // A stack is one offer.
            string text = QuestText.Loc(item.m_shared.m_name)
                          + (item.m_stack > 1 ? $" x{item.m_stack}" : "")
                          + (item.m_quality > 1 ? "  (" + Translations.F("quality", item.m_quality) + ")" : "");
            // Picking an item rebuilds the screen so the form on the right shows it. The marked
            // button is the current pick.
            V.Mark(V.Button(row, text, () => { _sellItem = item; _dirty = true; }, 360, 42), item == _sellItem);
        }

        // right: price
        RectTransform right = V.Box(body, 16, 8);
        V.Size(right, -1, -1, 1, -1);

        // Without a pick, the right side shows only a prompt.
        if (_sellItem == null)
        {
            V.Label(right, Translations.Get("auc_no_item"), 19f, V.Muted, TextAlignmentOptions.TopLeft, true);
            return;
        }

        BuildSellForm(right, inv);
    }

    private static void BuildSellForm(Transform parent, Inventory inv)
    {
        // The form reads the pick once. Its button acts through Sell, which checks the item again.
        ItemDrop.ItemData item = _sellItem;
        string currency = ItemUtil.ItemName(Client.Currency);

        RectTransform head = V.Row(parent, 10, 72);
        V.Icon(head, item.GetIcon(), 68);
        RectTransform col = V.Column(head, 2, 0);
        V.Label(col, QuestText.Loc(item.m_shared.m_name), 24f, V.Gold);
        V.Label(col, $"x{item.m_stack}" + (item.m_quality > 1 ? "   " + Translations.F("quality", item.m_quality) : ""), 16f, V.Muted);

        V.Label(parent, Translations.F("auc_price", currency), 18f);
        // Price changes only rewrite the receive line, which leaves the input field in place.
        V.Input(parent, _price, v => { _price = v; UpdateReceive(); }, 220, 36, false, 10).contentType = TMP_InputField.ContentType.IntegerNumber;

        // The duration stepper appears only when the server offers durations; otherwise Sell uses
        // 1 day.
        if (Client.ListingDays.Count > 0)
        {
            RectTransform days = V.Row(parent, 8, 40);
            V.Size(V.Label(days, Translations.Get("auc_duration"), 18f), 120, -1, -1, -1);
            _daysIdx = Mathf.Clamp(_daysIdx, 0, Client.ListingDays.Count - 1);
            // The label is declared before the minus button so both step callbacks can update it
            // in place. The callbacks clamp the index to 0 through Count-1 and do not rebuild.
            TMP_Text value = null;
            V.Button(days, "-", () => { _daysIdx = Math.Max(0, _daysIdx - 1); value.text = Client.DaysText(Client.ListingDays[_daysIdx]); }, 40, 38);
            value = V.Label(days, Client.DaysText(Client.ListingDays[_daysIdx]), 18f, V.TextColor, TextAlignmentOptions.Center, false);
            V.Size(value, 160, -1, -1, -1);
            V.Button(days, "+", () => { _daysIdx = Math.Min(Client.ListingDays.Count - 1, _daysIdx + 1); value.text = Client.DaysText(Client.ListingDays[_daysIdx]); }, 40, 38);
            V.Flex(days);
        }

        V.Space(parent, -1, 6);
        V.Label(parent, Client.ListingFee > 0
            ? Translations.F("auc_fee", Client.ListingFee, currency)
            : Translations.Get("auc_fee_free"), 16f, V.Muted);
        // Sale tax, with the VIP auction discount text appended.
        V.Label(parent, Translations.F("auc_tax", Client.MySaleTax) + Client.VipOff(Client.MyVip?.AucTax ?? 0), 16f, V.Muted);

        _receive = V.Label(parent, "", 19f, V.Gold);
        UpdateReceive();

        // Current listings against the player's listing limit.
        V.Label(parent, Translations.F("auc_limit", Client.MyListings, Client.MyMaxListings), 16f, V.Muted);

        V.Space(parent, -1, 6);
        V.Button(parent, Translations.Get("btn_list"), () => Sell(inv), 220, 44);
    }

    private static void UpdateReceive()
    {
        if (_receive == null) return;
        // The net price is the typed price minus the tax percentage, rounded down by integer
        // division and never below 0. A price of 250 at 5% tax gives 250 - 1250/100 = 250 - 12 =
        // 238. Text that does not parse counts as 0.
        long.TryParse(_price.Trim(), out long total);
        long price = Math.Max(0, total - total * Client.MySaleTax / 100);
        _receive.text = Translations.F("auc_receive", price, ItemUtil.ItemName(Client.Currency));
    }

    private static void Sell(Inventory inv)
    {
        ItemDrop.ItemData item = _sellItem;
        // Guards run in this order, each returning before anything changes: the item is still
        // held, the price is at least 1, the listing limit is not reached, the fee can be paid,
        // and the item serialises.
        if (item == null || !inv.ContainsItem(item)) return;

        long.TryParse(_price.Trim(), out long price);
        if (price < 1) { Client.Show(Translations.Get("msg_auc_bad_price")); return; }

        if (Client.MyListings >= Client.MyMaxListings)
        { Client.Show(Translations.F("msg_auc_max", Client.MyMaxListings)); return; }

        // Fee and item may both be currency.
        bool itemIsMoney = item.m_dropPrefab != null && item.m_dropPrefab.name == Client.Currency;
        if (!Client.SplitPayment(Client.ListingFee, out long feeFromBag, itemIsMoney ? item.m_stack : 0))
        { Client.Show(Translations.F("msg_auc_fee", ItemUtil.ItemName(Client.Currency))); return; }

        string b64 = ItemUtil.Serialize(item);
        // A failed serialisation stops here, before the item is removed or the fee taken.
        if (string.IsNullOrEmpty(b64)) return;

        // The item's details are copied now, because the item is removed from the inventory below
        // and the write callback reads these copies.
        string prefab = item.m_dropPrefab.name;
        string token = item.m_shared.m_name;
        int stack = item.m_stack;
        int quality = item.m_quality;

        int days = Client.ListingDays.Count > 0
            ? Client.ListingDays[Mathf.Clamp(_daysIdx, 0, Client.ListingDays.Count - 1)] : 1;

        // Only after every check passes does the item leave the inventory. Then a save is
        // scheduled, the fee's bag share is taken, and the pick is cleared before the request is
        // sent.
        inv.RemoveItem(item);
        ItemUtil.SaveSoon();
        Client.TakeFromBag(feeFromBag);

        _sellItem = null;
        _dirty = true;

        // The request carries the serialised item, its prefab, name token, stack, quality, price,
        // duration in days and the fee's bag share.
        Client.Send("auc_sell", w =>
        {
            w.Write(b64);
            w.Write(prefab);
            w.Write(token);
            w.Write(stack);
            w.Write(quality);
            w.Write(price);
            w.Write(days);
            w.Write(feeFromBag);
        });
    }

    // -------------------------------------------------- my listings

    private static void BuildMine()
    {
        // Only the player's own unexpired listings, newest id first.
        long now = Client.Now;
        List<Listing> mine = Client.Listings
            .Where(l => l.sellerId == Client.MyId && l.expiresAt > now)
            .OrderByDescending(l => l.id).ToList();

        string currency = ItemUtil.ItemName(Client.Currency);
        RectTransform list = V.Scroll(_body, false, default, 120f);

        if (mine.Count == 0)
            V.Label(list, Translations.Get("auc_no_mine"), 19f, V.Muted);

        foreach (Listing l in mine)
        {
            long id = l.id;
            RectTransform box = V.BoxRow(list, 66, 8);
            V.Icon(box, ItemUtil.Icon(l.prefab), 52);

            RectTransform mid = V.Column(box, 2, 0);
            V.Label(mid, ListingName(l), 19f);
            V.Label(mid, Client.LeftText("auc_time_left", l.expiresAt), 15f, V.Muted);

            V.Flex(box);
            V.Size(V.Label(box, $"{l.price} {currency}", 20f, V.Gold, TextAlignmentOptions.Right, false), 170, -1, -1, -1);

            // The listing is copied for the cancel callback. That callback checks bag space for
            // the listing's stack and quality, and sends nothing if it does not fit.
            Listing snapshot = l;
            V.Button(box, Translations.Get("btn_cancel"), () =>
            {
                if (!ItemUtil.CheckSpace(snapshot.prefab, snapshot.stack, snapshot.quality)) return;
                Client.Send("auc_cancel", w => w.Write(id));
            }, 140, 38);
        }
    }

    // ---------------------------------------------------- mail

    private static ItemDrop.ItemData _mailItem;
    /// <summary>
    /// Id of the recipient chosen in PickRecipient; 0 means none, and SendMail refuses to send
    /// without one.
    /// </summary>
    private static long _mailTo;

    private static void BuildMail()
    {
        // The auction's mail sub-tab reuses the mail inbox, without the send form.
        BuildInbox(_body);
    }

    // --------------------------------------------------------- vip

    private static string _vipColorPick;   // only while the picker is open
    /// <summary>
    /// Second gradient colour, loaded together with _vipColorPick.
    /// </summary>
    private static string _vipColor2Pick;
    private static string _vipFontPick;    // the font you can see selected here
    private static bool? _vipGradient;     // null until the picker opens

    /// What the server gets: one colour, or "a>b".
    internal static string VipColorValue() => _vipGradient == true ? _vipColorPick + ">" + _vipColor2Pick : _vipColorPick;

    /// <summary>
    /// Builds a status box first. For a VIP it shows the tier name, the expiry in local time with
    /// the time left, and the kit and colour extras; for anyone else, a plain notice. Then comes
    /// one box per distinct pack level in ascending order, each with the tier's perks followed by
    /// its packs.
    /// </summary>
    private static void BuildVip()
    {
        string currency = ItemUtil.ItemName(Client.Currency);

        RectTransform status = V.Box(_body, 16, 6);
        if (Client.IsVip)
        {
            // MyVipUntil is in Unix seconds; QuestText.Time is given the seconds left until then.
            DateTimeOffset until = DateTimeOffset.FromUnixTimeSeconds(Client.MyVipUntil).ToLocalTime();
            V.Label(status, Translations.F("vip_you_are_level", VipRules.LevelName(Client.VipLevels, Client.MyVipLevel)), 24f, V.Gold);
            V.Label(status, Translations.F("vip_until", until.ToString("dd/MM/yyyy HH:mm"),
                QuestText.Time(Client.MyVipUntil - Client.Now)), 18f);
            VipExtras(status, Client.MyVip);
        }
        else
        {
            V.Label(status, Translations.Get("vip_not"), 22f, V.TextColor);
        }
        V.Label(status, Translations.F("auc_balance", Client.Balance(Client.Currency, false),
            currency, ItemUtil.Count(Client.Currency)), 17f, V.Gold);

        RectTransform body = V.Scroll(_body, false, default, 120f);
        if (Client.VipPacks.Count == 0)
            V.Label(body, Translations.Get("vip_no_packs"), 18f, V.Muted);

        IEnumerable<int> tiers = Client.VipPacks.Select(p => p.Level).Distinct().OrderBy(l => l);
        foreach (int level in tiers)
        {
            // Pack levels index VipLevels from 1, so level 2 reads VipLevels[1]. A level beyond
            // the list gets a new VipLevel named "VIP" with default values.
            VipLevel cfg = level <= Client.VipLevels.Count
                ? Client.VipLevels[level - 1]
                : new VipLevel { Name = "VIP" };
            bool current = Client.IsVip && level == Client.MyVipLevel;

            // One tier per box: its perks, then its packs.
            RectTransform box = V.Box(body, 14, 6);

            RectTransform head = V.Row(box, 8, 34);
            // The tier name is wrapped in Client.VipColor, passed through SafeColor with a
            // fallback colour.
            V.Label(head, "<color=" + Client.SafeColor(Client.VipColor, "#FFD54A") + ">" + cfg.Name + "</color>", 24f, V.Gold);
            if (current) V.Label(head, Translations.Get("vip_current"), 16f, new Color(0.55f, 0.95f, 0.45f));
            V.Flex(head);

            foreach (string perk in VipPerks(cfg))
                V.Label(box, "•  " + perk, 17f, V.TextColor, TextAlignmentOptions.Left, true);

            for (int i = 0; i < Client.VipPacks.Count; i++)
            {
                VipPack pack = Client.VipPacks[i];
                if (pack.Level != level) continue;
                // idx is the pack's position in the whole Client.VipPacks list, not within its
                // tier, and that position is what vip_buy sends.
                int idx = i;

                // Packs of a tier below the player's current one are disabled. A non-VIP sees the
                // plain label; a VIP sees the extend label for their own level and the upgrade
                // label for a higher one. At level 2, a level 1 pack is locked, a level 2 pack
                // extends and a level 3 pack upgrades.
                bool locked = Client.IsVip && pack.Level < Client.MyVipLevel;
                string label = !Client.IsVip
                    ? Translations.F("vip_pack", pack.Days)
                    : pack.Level == Client.MyVipLevel
                        ? Translations.F("vip_pack_extend", pack.Days)
                        : pack.Level > Client.MyVipLevel
                            ? Translations.F("vip_pack_upgrade", pack.Days)
                            : Translations.F("vip_pack", pack.Days);

                RectTransform row = V.BoxRow(box, 48, 8);
                V.Label(row, label, 19f);
                V.Flex(row);
                V.Label(row, $"{pack.Price} {currency}", 20f, V.Gold);

                Button buy = V.Button(row, Translations.Get("btn_buy"), () =>
                {
                    // SplitPayment splits the price between bank and bag. The bag share is removed
                    // before the request is sent with the pack index.
                    if (!Client.SplitPayment(pack.Price, out long fromBag)) { Client.Show(Translations.Get("msg_no_funds")); return; }
                    Client.TakeFromBag(fromBag);
                    Client.Send("vip_buy", w => { w.Write(idx); w.Write(fromBag); });
                }, 150, 38);
                // Enabled when the pack is not locked and bank plus bag coins reach its price.
                buy.interactable = !locked && Client.Balance(Client.Currency, false) + ItemUtil.Count(Client.Currency) >= pack.Price;
            }
        }

        V.Label(_body, Translations.F("auc_pay_hint", currency), 15f, V.Muted);
    }

    /// What the tier gives beyond time: the kit, and the name colour when the
    /// tier allows one.
    private static void VipExtras(Transform box, VipLevel vip)
    {
        if (vip == null) return;

        // The kit string is split on commas, each entry trimmed, and empty entries dropped, so "A,
        // B,,C" gives three items.
        List<string> kit = (vip.Kit ?? "").Split(',').Select(s => s.Trim()).Where(s => s.Length > 0).ToList();
        // Kit items still owed at the player's level, as VipRules.KitMissing reports them. An
        // empty list shows the taken notice instead of a button.
        List<string> missing = VipRules.KitMissing(Client.VipLevels, Client.MyVipLevel, Client.VipKitLevel);
        if (kit.Count > 0)
        {
            RectTransform row = V.Row(box, 8, 42);
            var names = string.Join(", ", kit.Select(ItemUtil.ItemName));
            V.Label(row, Translations.F("vip_kit_line", names), 17f, V.TextColor, TextAlignmentOptions.Left, true);
            V.Flex(row);

            if (missing.Count == 0)
            {
                V.Label(row, Translations.Get("vip_kit_taken"), 16f, V.Muted);
            }
            else
            {
                // When a kit was claimed at some level before (VipKitLevel above 0), the button
                // says how many items are new.
                string take = Client.VipKitLevel > 0
                    ? Translations.F("btn_vip_kit_new", missing.Count)
                    : Translations.Get("btn_vip_kit");
                V.Mark(V.Button(row, take, () =>
                {
                    Player player = Player.m_localPlayer;
                    Inventory inv = player?.GetInventory();
                    if (inv == null) return;

                    // Claiming needs at least one empty slot per missing item. With three items
                    // missing and two empty slots, a message is shown and nothing is sent.
                    if (inv.GetEmptySlots() < missing.Count)
                    {
                        Client.Show(Translations.F("msg_vip_kit_space", missing.Count));
                        return;
                    }
                    // The kit request carries no data.
                    Client.Send("vip_kit", _ => { });
                }, 200, 40), true);
            }
        }

        // The colour section appears only for tiers that allow their own colour. NameStyle decides
        // whether the gradient and fonts are offered.
        if (vip.OwnColor) VipNameStyle(box, vip.NameStyle);
    }

    private static void VipNameStyle(Transform box, bool styled)
    {
        // Without a local player the name is empty, and the tag lookup below then searches for the
        // empty name.
        string myName = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerName() : "";

        // The tag the server holds now, for the font already chosen.
        Client.Tags.TryGetValue(myName, out PlayerTag mine);

        // The player's own saved colour takes priority over the server's default VIP colour.
        string current = string.IsNullOrEmpty(Client.MyVipColor) ? Client.VipColor : Client.MyVipColor;
        // The picks are loaded only when null, which is after Open, after a reset, or before the
        // section is first shown. Edits therefore survive rebuilds.
        if (_vipColorPick == null)
        {
            string[] parts = (current ?? "").Split('>');
            _vipColorPick = parts[0].Trim();
            _vipColor2Pick = parts.Length > 1 ? parts[1].Trim() : "#FFFFFF";
            // A value "c1>c2" loads c1 as the first colour and c2 as the second, with the gradient
            // on only for a styled tier. A single "c1" loads c1 and "#FFFFFF" with the gradient
            // off.
            _vipGradient = parts.Length > 1 && styled;
        }

        // No NAME style, no gradient: the second colour means nothing there.
        if (!styled) { _vipGradient = false; _vipFontPick = ""; }
        // And the font belongs to the same grant.
        _vipFontPick ??= mine?.VipFont ?? "";

        V.Label(box, Translations.Get("vip_color_title"), 17f, V.Gold);
        TMP_Text preview = V.Label(box, "", 22f, V.TextColor);
        // The preview label is rewritten in place by the colour callbacks, without a rebuild.
        void showPreview() => preview.text = Translations.Get("vip_preview") + " "
            + NameStyle.Apply(myName, VipColorValue(), _vipFontPick, "#FFD54A");
        void pickFrom(string c) { _vipColorPick = c; showPreview(); }
        void pickTo(string c) { _vipColor2Pick = c; showPreview(); }
        showPreview();

        RectTransform row = V.Row(box, 8, 40);
        if (_vipGradient == true) V.Label(row, Translations.Get("vip_color_from"), 16f, V.Muted);
        V.RgbPicker(row, _vipColorPick, pickFrom, 120);
        V.Flex(row);
        if (styled)
        {
            // Toggling the gradient rebuilds the screen, because the second colour row appears or
            // disappears.
            V.Mark(V.Button(row, Translations.Get(_vipGradient == true ? "btn_vip_gradient_on" : "btn_vip_gradient_off"),
                () => { _vipGradient = _vipGradient != true; _dirty = true; }, 190, 38), _vipGradient == true);
        }

        if (_vipGradient == true)
        {
            RectTransform row2 = V.Row(box, 8, 40);
            V.Label(row2, Translations.Get("vip_color_to"), 16f, V.Muted);
            V.RgbPicker(row2, _vipColor2Pick, pickTo, 120);
            V.Flex(row2);
        }

        RectTransform btns = V.Row(box, 8, 40);
        V.Flex(btns);
        // Save sends VipColorValue, or an empty string when no colour is loaded.
        V.Button(btns, Translations.Get("btn_save"), () =>
        {
            Client.Send("vip_color", w => w.Write(VipColorValue() ?? ""));
        }, 120, 38);
        V.Button(btns, Translations.Get("btn_vip_color_reset"), () =>
        {
            // Reset sends an empty colour and nulls the pick, so the next build reloads whatever
            // the server then holds.
            _vipColorPick = null;
            Client.Send("vip_color", w => w.Write(""));
        }, 120, 38);

        if (!styled) return;

        V.Label(box, Translations.Get("vip_font_title"), 17f, V.Gold);
        RectTransform fontRow = V.Row(box, 6, 40);
        // The first choice, "", means no font and uses the reset label. Buttons wrap every four,
        // so the reset choice plus six fonts make rows of four and three.
        List<string> choices = new() { "" };
        choices.AddRange(NameStyle.Fonts.Select(f => f.name));
        int shown = 0;
        foreach (string font in choices)
        {
            if (shown == 4) { fontRow = V.Row(box, 6, 40); shown = 0; }
            shown++;
            string f = font;
            string text = f == "" ? Translations.Get("btn_vip_color_reset") : "<font=\"" + f + "\">" + NameStyle.Label(f) + "</font>";
            V.Mark(V.Button(fontRow, text, () =>
            {
                // Unlike colours, which wait for Save, a font choice is sent at once.
                _vipFontPick = f;
                Client.Send("vip_font", w => w.Write(f));
                _dirty = true;
            }, 170, 38), _vipFontPick == f);
        }
    }

    /// What a tier buys, one line per perk.
    private static List<string> VipPerks(VipLevel lvl)
    {
        // Lines appear in a fixed order, and optional ones only when their value is positive or
        // their flag is set. The territory line needs a VIP maximum above the normal one, the mail
        // line needs a mail fee to waive, and the vault-ore line needs a vault that blocks
        // non-teleportable items.
        var perks = new List<string>();

        // Shows the slots added and the resulting total: with a base of 16 and 8 added slots, it
        // reads 8 and 24.
        if (lvl.Slots > 0)
            perks.Add(Translations.F("vip_perk_slots", lvl.Slots, Client.VaultBase + lvl.Slots));

        if (Client.MaxTerritoriesVip > Client.MaxTerritories)
            perks.Add(Translations.F("vip_perk_territories", Client.MaxTerritoriesVip, Client.MaxTerritories));

        // Shown in the colour it reads in.
        perks.Add(string.IsNullOrEmpty(Client.VipTag)
            ? Translations.F("vip_perk_color", Client.SafeColor(Client.VipColor, "#FFD54A"))
            : Translations.F("vip_perk_tag", Client.SafeColor(Client.VipColor, "#FFD54A"), Client.VipTag));

        if (lvl.ShopOff > 0) perks.Add(Translations.F("vip_perk_shop", lvl.ShopOff));
        // At 100 or more, the free wording is used instead of a percentage.
        if (lvl.AucTax > 0) perks.Add(Translations.F(lvl.AucTax >= 100 ? "vip_perk_auc_free" : "vip_perk_auc", lvl.AucTax));
        if (lvl.Listings > 0) perks.Add(Translations.F("vip_perk_listings", lvl.Listings));
        if (lvl.Quests > 0) perks.Add(Translations.F("vip_perk_quests", lvl.Quests));
        if (lvl.Reward > 0) perks.Add(Translations.F("vip_perk_reward", lvl.Reward));
        if (lvl.Upkeep > 0) perks.Add(Translations.F("vip_perk_upkeep", lvl.Upkeep));
        if (lvl.MailFree && Client.MailFee > 0) perks.Add(Translations.Get("vip_perk_mail"));
        if (lvl.Orders > 0) perks.Add(Translations.F("vip_perk_orders", lvl.Orders));
        // The travel line likewise switches to the free wording at 100 or more.
        if (lvl.Travel > 0) perks.Add(Translations.F(lvl.Travel >= 100 ? "vip_perk_travel_free" : "vip_perk_travel", lvl.Travel));
        if (lvl.VaultOre && Client.VaultBlockNonTeleport) perks.Add(Translations.Get("vip_perk_vault_ore"));
        // When both flags are set, the name-style perk is shown in place of the own-colour line.
        if (lvl.NameStyle) perks.Add(Translations.Get("vip_perk_name_style"));
        else if (lvl.OwnColor) perks.Add(Translations.Get("vip_perk_own_color"));

        var kit = (lvl.Kit ?? "").Split(',').Select(s => s.Trim()).Where(s => s.Length > 0).ToList();
        if (kit.Count > 0)
            perks.Add(Translations.F("vip_perk_kit", string.Join(", ", kit.Select(ItemUtil.ItemName))));

        // These two lines are added for every tier.
        perks.Add(Translations.Get("vip_perk_npcs"));
        perks.Add(Translations.Get("vip_perk_keep"));

        // Desc adds free-text lines split on ';', each trimmed and tinted; empty pieces are
        // skipped.
        foreach (string line in (lvl.Desc ?? "").Split(';'))
            if (line.Trim().Length > 0) perks.Add("<color=#FFE9A8>" + line.Trim() + "</color>");
        return perks;
    }

    private static void BuildMailTab()
    {
        // Switching to Send also asks the server for the player list.
        RectTransform tabs = V.Row(_body, 8, 40);
        V.Tab(tabs, Translations.F("mail_inbox", Client.Mail.Count), _mtab == MTab.Inbox,
            () => { _mtab = MTab.Inbox; _dirty = true; });
        V.Tab(tabs, Translations.Get("mail_send_tab"), _mtab == MTab.Send,
            () => { _mtab = MTab.Send; Client.Send("mail_players"); _dirty = true; });
        V.Flex(tabs);
        V.Label(tabs, Translations.F("auc_balance", Client.Balance(Client.Currency, false),
            ItemUtil.ItemName(Client.Currency), ItemUtil.Count(Client.Currency)), 18f, V.Gold);

        // Cost: the player's own fee when it is above 0; otherwise the VIP notice when a base fee
        // exists; otherwise the free text.
        CostLine(Client.MyMailFee > 0 ? Translations.F("cost_mail", Client.MyMailFee, ItemUtil.ItemName(Client.Currency))
            : Client.MailFee > 0 ? Translations.Get("cost_mail_vip")
            : Translations.Get("cost_mail_free"));

        if (_mtab == MTab.Inbox) BuildInbox(_body);
        else BuildSend();
    }

    private static void BuildInbox(Transform parent)
    {
        // Letters are listed newest first. Each row shows the item's icon, or the currency icon
        // for money-only mail.
        RectTransform list = V.Scroll(parent, false, default, 120f);
        if (Client.Mail.Count == 0)
            V.Label(list, Translations.Get("mail_empty"), 19f, V.Muted);

        string currency = ItemUtil.ItemName(Client.Currency);

        foreach (MailItem mail in Client.Mail.OrderByDescending(m => m.sentAt))
        {
            RectTransform box = V.BoxRow(list, -1, 10);
            box.GetComponent<HorizontalLayoutGroup>().padding = new RectOffset(10, 10, 8, 8);

            V.Icon(box, mail.HasItem ? ItemUtil.Icon(mail.prefab) : ItemUtil.Icon(Client.Currency), 52);

            RectTransform mid = V.Column(box, 2, 0);
            V.Size(mid, -1, -1, 1, -1);

            // Who sent it, or why the system sent it back.
            string from = mail.reason == "mail" ? Translations.F("mail_from", Client.Styled(mail.from))
                : Translations.Get(mail.reason == "cancelled" ? "mail_cancelled" : "mail_expired");
            // Ordinary mail shows its sender. Reason "cancelled" uses the cancelled text, and any
            // other reason uses the expired text.
            V.Label(mid, from, 19f, V.Gold);
            if (mail.HasItem) V.Label(mid, QuestText.Loc(mail.label), 18f);
            if (mail.currency > 0) V.Label(mid, $"{mail.currency} {currency}", 18f, V.Gold);
            if (!string.IsNullOrEmpty(mail.text)) V.Label(mid, "<i>\"" + QuestText.Loc(mail.text) + "\"</i>", 17f, V.TextColor, TextAlignmentOptions.TopLeft, true);

            // Each letter is claimed on its own through Claim.
            V.Button(box, Translations.Get("btn_claim"), () => Claim(mail), 140, 38);
        }

        // Claim every letter at once; what does not fit stays.
        if (Client.Mail.Count > 1)
        {
            // The claim-all footer appears only with two or more letters.
            RectTransform foot = V.Row(parent, 8, 40);
            V.Flex(foot);
            V.Button(foot, Translations.Get("btn_claim_all"), ClaimAll, -1, 38);
        }
    }

    /// <summary>
    /// Money-only letters always fit. An item fits when free space for its prefab at its quality
    /// holds the stack (counted as at least 1), or, when no drop prefab is found for it, when any
    /// slot is empty.
    /// </summary>
    private static bool Fits(MailItem m)
    {
        // Money takes no slot.
        return !m.HasItem || ItemUtil.FreeSpace(m.prefab, m.quality) >= Math.Max(1, m.stack)
            || (ItemUtil.Drop(m.prefab) == null && ItemUtil.EmptySlots() > 0);
    }

    private static void Claim(MailItem m)
    {
        // Item letters need room for their stack, counted as at least 1; money-only letters go
        // straight through.
        if (m.HasItem && !ItemUtil.CheckSpace(m.prefab, Math.Max(1, m.stack), m.quality)) return;
        long id = m.id;
        Client.Send("mail_claim", w => w.Write(id));
    }

    private static void ClaimAll()
    {
        // Empty slots are budgeted, and each item letter that passes costs one slot even if it
        // would stack. With 2 empty slots and three item letters, the first two are claimed and
        // the third is skipped with a message. Money-only letters use no budget.
        int free = ItemUtil.EmptySlots();
        bool blocked = false;

        // Iterate over a copy: the list may change while claiming.
        foreach (MailItem m in Client.Mail.ToList())
        {
            if (m.HasItem)
            {
                if (free <= 0 || !Fits(m)) { blocked = true; continue; }
                free--;
            }
            long id = m.id;
            Client.Send("mail_claim", w => w.Write(id));
        }

        if (blocked) Client.Show(Translations.Get("msg_no_space"));
    }

    private static void BuildSend()
    {
        Player player = Player.m_localPlayer;
        if (player == null) return;

        Inventory inv = player.GetInventory();
        // As on the sell tab, a picked item that is no longer held is dropped.
        if (_mailItem != null && !inv.ContainsItem(_mailItem)) _mailItem = null;

        RectTransform body = V.Row(_body, 12, -1);
        V.Size(body, -1, -1, -1, 1);
        body.GetComponent<HorizontalLayoutGroup>().childAlignment = UnityEngine.TextAnchor.UpperLeft;
        body.GetComponent<HorizontalLayoutGroup>().childForceExpandHeight = true;

        // left: what to send
        RectTransform items = V.Column(body, 6, 0);
        V.Size(items, 420, -1, -1, -1);
        V.Label(items, Translations.Get("mail_item"), 17f, V.Gold);
        RectTransform scroll = V.Scroll(items, false, default, 120f);
        // Same item rules as the sell tab: not equipped, has a drop prefab, sorted by localised
        // name.
        foreach (ItemDrop.ItemData item in inv.GetAllItems().Where(i => !i.m_equipped && i.m_dropPrefab != null).OrderBy(i => QuestText.Loc(i.m_shared.m_name)))
        {
            RectTransform row = V.Row(scroll, 6, 46);
            V.Icon(row, item.GetIcon(), 40);
            string text = QuestText.Loc(item.m_shared.m_name)
                          + (item.m_stack > 1 ? $" x{item.m_stack}" : "")
                          + (item.m_quality > 1 ? "  (" + Translations.F("quality", item.m_quality) + ")" : "");
            // Clicking the picked item again unpicks it.
            V.Mark(V.Button(row, text, () => { _mailItem = _mailItem == item ? null : item; _dirty = true; }, 340, 42), item == _mailItem);
        }

        // right: letter
        RectTransform right = V.Box(body, 16, 8);
        V.Size(right, -1, -1, 1, -1);
        string currency = ItemUtil.ItemName(Client.Currency);

        V.Label(right, Translations.Get("mail_to"), 18f, V.Gold);
        // The recipient button shows the chosen name and is marked once a recipient is set.
        V.Mark(V.Button(right, string.IsNullOrEmpty(_mailToName) ? Translations.Get("mail_pick_player") : _mailToName, PickRecipient, -1, 40), !string.IsNullOrEmpty(_mailToName));

        V.Label(right, Translations.Get("mail_message"), 18f, V.Gold);
        V.Input(right, _mailText, v => _mailText = v, -1, 110, true, 500);

        V.Label(right, Translations.F("mail_money", currency), 18f, V.Gold);
        V.Input(right, _mailMoney, v => _mailMoney = v, 200, 36, false, 9).contentType = TMP_InputField.ContentType.IntegerNumber;

        // An attached item is shown with a button that only takes it off the letter.
        if (_mailItem != null)
        {
            RectTransform row = V.Row(right, 8, 48);
            V.Icon(row, _mailItem.GetIcon(), 44);
            V.Label(row, QuestText.Loc(_mailItem.m_shared.m_name) + (_mailItem.m_stack > 1 ? $" x{_mailItem.m_stack}" : ""), 19f);
            V.Flex(row);
            V.Button(row, Translations.Get("btn_remove_item"), () => { _mailItem = null; _dirty = true; }, -1, 38);
        }

        // Same fee wording as the cost line, repeated under the form.
        V.Label(right, Client.MyMailFee > 0 ? Translations.F("mail_fee", Client.MyMailFee, currency)
            : Client.MailFee > 0 ? Translations.Get("cost_mail_vip")
            : Translations.Get("cost_mail_free"), 16f, V.Muted);

        V.Space(right, -1, 6);
        V.Button(right, Translations.Get("btn_send"), () => SendMail(inv), 220, 44);
    }

    /// Who to send to, from the players the server lists.
    private static void PickRecipient()
    {
        // An empty list triggers a fetch and a message; the player has to open the picker again
        // once the list arrives.
        if (Client.MailPlayers.Count == 0)
        {
            Client.Send("mail_players");
            Client.Show(Translations.Get("mail_no_players"));
            return;
        }

        // Picker keys are player ids written as strings; the labels are the players' names.
        List<PickerWindow.Option> rows = Client.MailPlayers
            .Select(kv => new PickerWindow.Option { Key = kv.Key.ToString(), Label = kv.Value })
            .ToList();

        PickerWindow.Open(Translations.Get("mail_pick_player"), rows, key =>
        {
            // A numeric key picks that player; any other key clears the recipient. The name is
            // looked up again by id, and an id not in the list leaves the name empty.
            if (long.TryParse(key, out long id))
            {
                _mailTo = id;
                _mailToName = Client.MailPlayers.FirstOrDefault(kv => kv.Key == id).Value ?? "";
            }
            else { _mailTo = 0; _mailToName = ""; }
            _dirty = true;
        });
    }

    private static void SendMail(Inventory inv)
    {
        // Nothing is sent without a recipient.
        if (_mailTo == 0)
        {
            Client.Show(Translations.Get("msg_mail_no_player"));
            return;
        }

        // Money that does not parse counts as 0, and negative amounts become 0.
        long.TryParse(_mailMoney.Trim(), out long money);
        money = Math.Max(0, money);
        string text = _mailText.Trim();

        // An item is attached only while it is still held.
        ItemDrop.ItemData item = _mailItem != null && inv.ContainsItem(_mailItem) ? _mailItem : null;
        if (item == null && money == 0 && text.Length == 0) { Client.Show(Translations.Get("msg_mail_empty")); return; }

        // The letter's money and its fee may both be currency.
        bool itemIsMoney = item != null && item.m_dropPrefab != null && item.m_dropPrefab.name == Client.Currency;
        // The charge is the letter's money plus the player's mail fee, split between bank and bag
        // by SplitPayment.
        if (!Client.SplitPayment(money + Client.MyMailFee, out long fromBag, itemIsMoney ? item.m_stack : 0))
        { Client.Show(Translations.Get("msg_no_funds")); return; }

        // Values sent for a letter without an item: empty strings, stack 0 and quality 1.
        string b64 = "";
        string prefab = "";
        string token = "";
        int stack = 0;
        int quality = 1;

        if (item != null)
        {
            b64 = ItemUtil.Serialize(item);
            // A failed serialisation stops here, before the item is removed or anything is paid.
            if (string.IsNullOrEmpty(b64)) return;

            prefab = item.m_dropPrefab.name;
            token = item.m_shared.m_name;
            stack = item.m_stack;
            quality = item.m_quality;

            // The item leaves the inventory only after the payment check has passed.
            inv.RemoveItem(item);
            ItemUtil.SaveSoon();
        }

        Client.TakeFromBag(fromBag);

        // The recipient id is copied for the callback. The form is cleared below, but the
        // recipient stays picked for another letter.
        long to = _mailTo;
        Client.Send("mail_send", w =>
        {
            w.Write(to);
            w.Write(text);
            w.Write(b64);
            w.Write(prefab);
            w.Write(token);
            w.Write(stack);
            w.Write(quality);
            w.Write(money);
            w.Write(fromBag);
        });

        _mailItem = null;
        _mailText = "";
        _mailMoney = "0";
        _dirty = true;
    }

    // ------------------------------------------------------- shop

    private static string _shopAmount = "1";

    /// <summary>
    /// The typed amount clamped to 1 through 1000: "5000" gives 1000, "0" gives 1, and text that
    /// does not parse gives 1.
    /// </summary>
    private static int ShopAmount => int.TryParse(_shopAmount, out int n) ? Mathf.Clamp(n, 1, 1000) : 1;

    private static void BuildShop()
    {
        ShopView shop = Client.Shop;

        RectTransform tabs = V.Row(_body, 8, 40);
        V.Label(tabs, Translations.F("auc_balance", Client.Balance(Client.Currency, false),
            ItemUtil.ItemName(Client.Currency), ItemUtil.Count(Client.Currency)), 18f, V.Gold);
        V.Flex(tabs);
        V.Label(tabs, Translations.Get("amount"), 18f);
        V.Input(tabs, _shopAmount, v => _shopAmount = v, 100, 36, false, 4).contentType = TMP_InputField.ContentType.IntegerNumber;

        // Shop data is shown only when it belongs to this NPC, matched by name case-insensitively;
        // until then the waiting text is shown.
        if (shop == null || !string.Equals(shop.npc, Npc.Name, StringComparison.OrdinalIgnoreCase))
        {
            V.Label(_body, Translations.Get("waiting_server"), 18f, V.Muted);
            return;
        }

        V.Label(_body, Translations.Get("shop_hint"), 15f, V.Muted, TextAlignmentOptions.Left, true);

        // The VIP shop discount percentage; 0 without a tier.
        var vip = Client.MyVip?.ShopOff ?? 0;
        CostLine(vip > 0 ? Translations.F("cost_shop_vip", vip) : Translations.Get("cost_shop"));

        // Open items sort first with key 0. A locked item unlocked by the first boss gets 1, and
        // one with an unknown key gets 1 plus the number of bosses, so it comes last. Locked items
        // appear only when the shop shows them or the player is an admin.
        RectTransform list = V.Scroll(_body, false, default, 120f);
        if (shop.items.Count == 0)
            V.Label(list, Translations.Get("shop_empty"), 18f, V.Muted);

        // Open items first; locked ones follow in boss order.
        foreach (ShopViewItem it in shop.items
            .Where(i => !i.locked || shop.showLocked || Client.IsAdmin)
            .OrderBy(i => i.locked ? 1 + BossOrder(i.unlock) : 0))
            ShopRow(list, it, shop.salePercent);
    }

    /// <summary>
    /// Each row: an icon (faded when locked), the name with quality and sale tag, a stock or unlock
    /// line, the price chart, then buy and sell buttons for prices above 0.
    /// </summary>
    private static void ShopRow(Transform parent, ShopViewItem it, int salePercent)
    {
        RectTransform row = V.BoxRow(parent, 70f, 8);

        Image icon = V.Icon(row, ItemUtil.Icon(it.prefab), 52);
        if (it.locked && icon != null) icon.color = new Color(1, 1, 1, 0.35f);

        RectTransform mid = V.Column(row, 2, 0);
        V.Size(mid, -1, -1, 1, -1);

        string n = ItemUtil.ItemName(it.prefab);
        if (it.quality > 1) n += " <size=80%>(" + Translations.F("quality", it.quality) + ")</size>";
        if (it.sale) n += "  <color=#8CF272><size=80%>" + Translations.F("shop_sale", salePercent) + "</size></color>";
        V.Label(mid, n, 20f, it.locked ? V.Muted : V.Gold);

        // A negative stock means unlimited. A locked item shows its unlock condition instead of
        // its stock.
        string stock = it.stock < 0 ? Translations.Get("shop_stock_inf") : StockText(it);
        if (it.locked) stock = "<color=#ff8a7a>" + UnlockText(it.unlock) + "</color>";
        // The player's current count of the item follows.
        V.Label(mid, stock + "      " + Translations.F("bank_inventory", ItemUtil.Count(it.prefab)), 15f, V.Muted);

        Spark(row, it);

        string prefab = it.prefab;

        if (it.buy > 0)
        {
            Button buy = V.Button(row, Translations.F("btn_shop_buy", it.buy),
                () => Buy(prefab, it.buy), 170, 38);
            // Buying needs the item unlocked and its stock not at 0, meaning either negative
            // (unlimited) or positive.
            buy.interactable = !it.locked && (it.stock < 0 || it.stock > 0);
        }
        if (it.sell > 0)
        {
            Button sell = V.Button(row, Translations.F("btn_shop_sell", it.sell),
                () => SellToShop(prefab), 170, 38);
            // Selling needs at least one in the bag and the item unlocked.
            sell.interactable = ItemUtil.Count(prefab) > 0 && !it.locked;
        }
    }

    /// Where a key sits in the game's boss order; any other key comes last.
    private static int BossOrder(string key)
    {
        // Matches case-insensitively against the first column of PickerWindow.Bosses. A miss
        // returns the array's Length, which sorts after every boss.
        for (int i = 0; i < PickerWindow.Bosses.Length; i++)
            if (string.Equals(PickerWindow.Bosses[i][0], key, StringComparison.OrdinalIgnoreCase))
                return i;
        return PickerWindow.Bosses.Length;
    }

    private static string UnlockText(string key)
    {
        // A known boss key gives the boss's localised name, any other non-empty key is shown as it
        // is, and an empty key gives the plain locked text.
        int order = BossOrder(key);
        if (order < PickerWindow.Bosses.Length)
        {
            string name = PickerWindow.Bosses[order][1];
            if (Localization.instance != null) name = Localization.instance.Localize(name);
            return Translations.F("shop_unlock_boss", name);
        }
        if (!string.IsNullOrEmpty(key)) return Translations.F("shop_unlock_key", key);
        return Translations.Get("shop_locked");
    }

    /// Stock against its cap, coloured by how full it is.
    private static string StockText(ShopViewItem it)
    {
        // Fullness is stock over its cap, or 1 when there is no cap. Below 0.34 takes the first
        // colour, above 1.2 the second, and anything else the third: 3 of 10 is 0.3, 13 of 10 is
        // 1.3, 7 of 10 is 0.7.
        float full = it.maxStock > 0 ? (float)it.stock / it.maxStock : 1f;
        string colour = full < 0.34f ? "#ff8a7a" : full > 1.2f ? "#9AE3FF" : "#c8bca8";
        return $"<color={colour}>{Translations.F("shop_stock", it.stock, it.maxStock)}</color>";
    }

    /// A small bar chart of the recent prices.
    private static void Spark(Transform row, ShopViewItem it)
    {
        RectTransform box = V.Column(row, 1, 0);
        V.Size(box, 120, -1, -1, -1);

        // A chart needs at least three prices that are not all equal; otherwise a notice is shown.
        if (it.history == null || it.history.Count < 3 || it.history.Min() == it.history.Max())
        {
            V.Label(box, Translations.Get("shop_no_history"), 13f, V.Muted, TextAlignmentOptions.Center, false);
            return;
        }

        V.Label(box, Translations.Get("shop_price_24h"), 12f, V.Muted, TextAlignmentOptions.Center, false);
        RectTransform spark = V.Rect(box, "Spark");
        V.Size(spark, 120, 30, -1, -1);

        // hi is kept at least lo plus 1, so the divisor below is never 0.
        long lo = it.history.Min(), hi = Math.Max(it.history.Max(), lo + 1);
        float step = 5f;
        // There is room for 24 bars spaced 5 apart, and the bars are right-aligned. With 10
        // prices, pad is 14 and the first bar sits at 70.
        int pad = 24 - it.history.Count;

        for (int i = 0; i < it.history.Count; i++)
        {
            RectTransform bar = V.Rect(spark, "Bar");
            bar.anchorMin = bar.anchorMax = bar.pivot = new Vector2(0, 0);
            // Bar height scales from 4 to 30 with the price. With lo 100 and hi 200, a price of
            // 150 gives 17.
            float h = Mathf.Lerp(4, 30, (float)(it.history[i] - lo) / (hi - lo));
            bar.anchoredPosition = new Vector2((pad + i) * step, 0);
            bar.sizeDelta = new Vector2(step - 1, h);

            Image im = bar.gameObject.AddComponent<Image>();
            // Colour follows the change from the previous price; the first bar counts as
            // unchanged.
            bool up = i > 0 && it.history[i] > it.history[i - 1];
            bool down = i > 0 && it.history[i] < it.history[i - 1];
            im.color = up ? new Color(1f, 0.55f, 0.45f, 0.9f)
                     : down ? new Color(0.55f, 0.95f, 0.5f, 0.9f)
                     : new Color(0.85f, 0.75f, 0.5f, 0.8f);
            im.raycastTarget = false;
        }
    }

    private static void Buy(string prefab, long price)
    {
        // The amount is read at click time. Bag space for all n items is checked before the price
        // times n is paid.
        int n = ShopAmount;
        if (!ItemUtil.CheckSpace(prefab, n)) return;
        if (!Client.SplitPayment(price * n, out long fromBag)) { Client.Show(Translations.Get("msg_no_funds")); return; }

        // The bag share is removed before the request, which carries the NPC's name, the prefab,
        // the amount and the bag share.
        Client.TakeFromBag(fromBag);

        string npc = Npc.Name;
        Client.Send("shop_buy", w => { w.Write(npc); w.Write(prefab); w.Write(n); w.Write(fromBag); });
    }

    private static void SellToShop(string prefab)
    {
        // Clamped to what the bag holds. The items leave the bag before the request is sent.
        int n = Mathf.Min(ShopAmount, ItemUtil.Count(prefab));
        if (n <= 0) { Client.Show(Translations.Get("msg_nothing")); return; }
        ItemUtil.Remove(prefab, n);

        string npc = Npc.Name;
        Client.Send("shop_sell", w => { w.Write(npc); w.Write(prefab); w.Write(n); });
    }

    // ---------------------------------------------------- orders board

    private static string _ordItem = "";
    private static string _ordAmount = "10";
    private static string _ordReward = "100";
    private static string _ordNote = "";
    /// <summary>
    /// Order lifetime in days. 0 means no time limit, and is allowed only when Client.OrderNoLimit
    /// is set.
    /// </summary>
    private static int _ordDays = 3;
    /// <summary>
    /// Whether the board shows the post form instead of the order list.
    /// </summary>
    private static bool _postOrder;

    private static void BuildBoard()
    {
        RectTransform tabs = V.Row(_body, 8, 40);
        V.Tab(tabs, Translations.Get("ord_tab_list"), !_postOrder, () => { _postOrder = false; _dirty = true; });
        V.Tab(tabs, Translations.Get("ord_tab_post"), _postOrder, () => { _postOrder = true; _dirty = true; });
        V.Flex(tabs);
        V.Label(tabs, Translations.F("auc_balance", Client.Balance(Client.Currency, false),
            ItemUtil.ItemName(Client.Currency), ItemUtil.Count(Client.Currency)), 18f, V.Gold);

        if (_postOrder) BuildPostOrder();
        else BuildOrderList();
    }

    private static void BuildOrderList()
    {
        V.Label(_body, Translations.Get("ord_hint"), 15f, V.Muted, TextAlignmentOptions.Left, true);

        RectTransform list = V.Scroll(_body, false, default, 120f);

        // Only unexpired orders are listed: the player's own first, then by highest reward.
        List<PlayerOrder> mine = Client.Orders.Where(o => o.expiresAt > Client.Now).ToList();
        if (mine.Count == 0) V.Label(list, Translations.Get("ord_none"), 18f, V.Muted);

        foreach (PlayerOrder o in mine.OrderByDescending(o => o.ownerId == Client.MyId).ThenByDescending(o => o.reward))
        {
            RectTransform row = V.BoxRow(list, 70f, 8);

            V.Icon(row, ItemUtil.Icon(o.prefab), 52);

            RectTransform mid = V.Column(row, 2, 0);
            V.Size(mid, -1, -1, 1, -1);
            V.Label(mid, $"{o.amount}x {ItemUtil.ItemName(o.prefab)}   <color=#FFD54A>→ {o.reward} {ItemUtil.ItemName(Client.Currency)}</color>", 20f, V.TextColor);
            string note = string.IsNullOrEmpty(o.note) ? "" : $"  ·  <i>\"{o.note}\"</i>";
            // Orders that never expire read as forever; others show the time left, never negative.
            V.Label(mid, Translations.F("ord_by", o.ownerName) + "  ·  "
                + (Expiry.IsNever(o.expiresAt) ? Translations.Get("time_forever") : Translations.F("ord_left", TimeText(Math.Max(0, o.expiresAt - Client.Now)))) + note, 15f, V.Muted);

            PlayerOrder order = o;

            // Owners and admins can cancel an order.
            if (o.ownerId == Client.MyId || Client.IsAdmin)
                V.Button(row, Translations.Get("btn_cancel"), () => Client.Send("ord_cancel", w => w.Write(order.id)), 130, 38);

            if (o.ownerId != Client.MyId)
            {
                int have = ItemUtil.Count(o.prefab);
                Button fill = V.Button(row, Translations.F("btn_ord_fill", have, o.amount),
                    () => Client.FillOrder(order), 200, 38);
                // Filling is enabled only when the bag holds the full amount.
                fill.interactable = have >= o.amount;
            }
        }
    }

    private static string TimeText(long seconds)
    {
        // Whole units, rounded down: 90000 seconds is 1 day, 7200 is 2 hours, and 30 is shown as 1
        // minute.
        if (seconds >= 86400) return Translations.F("time_days", seconds / 86400);
        if (seconds >= 3600) return Translations.F("time_hours", seconds / 3600);
        return Translations.F("time_minutes", Math.Max(1, seconds / 60));
    }

    private static void BuildPostOrder()
    {
        // Counts all of the player's orders in Client.Orders, both for the limit shown and for
        // enabling Post.
        int mine = Client.Orders.Count(o => o.ownerId == Client.MyId);

        RectTransform box = V.Box(_body, 14, 8);
        V.Label(box, Translations.F("ord_post_title", mine, Client.MyMaxOrders), 20f, V.Gold);

        RectTransform row = V.Row(box, 8, 52);
        V.Size(V.Label(row, Translations.Get("ord_item"), 18f), 150, -1, -1, -1);
        if (!string.IsNullOrEmpty(_ordItem)) V.Icon(row, ItemUtil.Icon(_ordItem), 44);
        // The picker writes the chosen prefab key, or "" when it returns null.
        V.Button(row, string.IsNullOrEmpty(_ordItem) ? Translations.Get("qe_choose") + "..." : ItemUtil.ItemName(_ordItem), () => PickerWindow.Open(Translations.Get("qe_pick_item"), PickerWindow.Items(), key => { _ordItem = key ?? ""; _dirty = true; }), 300, 38);
        V.Flex(row);

        row = V.Row(box, 8, 40);
        V.Size(V.Label(row, Translations.Get("amount"), 18f), 150, -1, -1, -1);
        V.Input(row, _ordAmount, v => _ordAmount = v, 120, 36, false, 5).contentType = TMP_InputField.ContentType.IntegerNumber;
        V.Space(row, 20, -1);
        V.Label(row, Translations.F("ord_reward", ItemUtil.ItemName(Client.Currency)), 18f);
        V.Input(row, _ordReward, v => _ordReward = v, 140, 36, false, 9).contentType = TMP_InputField.ContentType.IntegerNumber;
        V.Flex(row);

        row = V.Row(box, 8, 40);
        V.Size(V.Label(row, Translations.Get("ord_days"), 18f), 150, -1, -1, -1);
        // Normalised before display: a value above the maximum becomes the maximum, and 0 becomes
        // the maximum when no-limit orders are not allowed.
        if (_ordDays > Client.OrderMaxDays || (_ordDays == 0 && !Client.OrderNoLimit)) _ordDays = Client.OrderMaxDays;
        // Minus from 0 goes to the maximum, and otherwise steps down to no less than 1. Plus does
        // nothing at 0; at the maximum it goes to 0 when allowed or stays put; otherwise it adds
        // one. With a maximum of 7 and no-limit allowed: 6, 7, 0, then plus holds at 0 and minus
        // returns to 7.
        V.Button(row, "-", () => { _ordDays = _ordDays == 0 ? Client.OrderMaxDays : Math.Max(1, _ordDays - 1); _dirty = true; }, 40, 38);
        V.Size(V.Label(row, Client.DaysText(_ordDays), 18f, V.TextColor, TextAlignmentOptions.Center, false), 160, -1, -1, -1);
        V.Button(row, "+", () => { if (_ordDays != 0) _ordDays = _ordDays >= Client.OrderMaxDays ? (Client.OrderNoLimit ? 0 : Client.OrderMaxDays) : _ordDays + 1; _dirty = true; }, 40, 38);
        V.Flex(row);

        V.Label(box, Translations.Get("ord_note"), 18f);
        V.Input(box, _ordNote, v => _ordNote = v, -1, 38, false, 120);

        V.Label(box, Translations.Get("ord_post_hint"), 15f, V.Muted, TextAlignmentOptions.Left, true);

        RectTransform foot = V.Row(_body, 8, 44);
        V.Flex(foot);
        Button post = V.Button(foot, Translations.Get("btn_ord_post"), PostOrder, 240, 42);
        V.Mark(post, true);
        post.interactable = mine < Client.MyMaxOrders;
    }

    private static void PostOrder()
    {
        // An amount or reward that does not parse counts as 0, which the check below refuses.
        int amount = int.TryParse(_ordAmount, out int a) ? a : 0;
        long reward = long.TryParse(_ordReward, out long r) ? r : 0;

        if (string.IsNullOrEmpty(_ordItem) || amount < 1 || reward < 1)
        {
            Client.Show(Translations.Get("msg_ord_fill_form"));
            return;
        }

        // The reward is paid up front, split between bank and bag, and its bag share is removed
        // before posting.
        if (!Client.SplitPayment(reward, out long fromBag)) { Client.Show(Translations.Get("msg_no_funds")); return; }
        Client.TakeFromBag(fromBag);

        string item = _ordItem;
        string note = _ordNote;
        int days = _ordDays;

        Client.Send("ord_post", w =>
        {
            w.Write(item);
            w.Write(amount);
            w.Write(reward);
            w.Write(days);
            w.Write(note);
            w.Write(fromBag);
        });

        // Returns to the list with the note cleared. Item, amount, reward and days stay filled for
        // the next order.
        _postOrder = false;
        _ordNote = "";
        _dirty = true;
    }

    // ---------------------------------------------------------- transmog

    private static ItemDrop.ItemData _tmItem;
    private static string _tmLook;
    private static string _tmColor = "#FFFFFF";     // what the rgb fields hold
    /// <summary>
    /// Bought colours, newest first, at most eight, stored without '#'.
    /// </summary>
    private static readonly List<string> _tmRecent = [];
    /// <summary>
    /// Whether the colour panel is shown instead of the look grid.
    /// </summary>
    private static bool _tmTint;
    /// <summary>
    /// Whether the look grid lists guild capes.
    /// </summary>
    private static bool _tmGuildCapes;
    private static bool _tmPicked;                  // the first piece you own is shown, once

    /// <summary>
    /// Sixteen six-digit hex colours without '#', which Swatches lays out as two rows of eight.
    /// </summary>
    private static readonly string[] Presets = { "FFFFFF", "C8C8C8", "6E6E6E", "2A2A2A", "E04040", "FF8C3C", "FFD24A", "8CD250",
        "3CA05A", "46C8C8", "4A7CFF", "283C9C", "9650DC", "E650AA", "8C5A32", "D2B48C" };

    /// Slot indices shown in the left and right columns.
    private static readonly int[] LeftSlots = new int[] { 0, 3, 1, 2 };   // head, shoulder, chest, legs
    private static readonly int[] RightSlots = new int[] { 5, 6, 4 };     // right, left, utility
    /// <summary>
    /// Indexed by slot number, using the same numbers as LeftSlots and RightSlots.
    /// </summary>
    private static readonly string[] SlotNames = { "tm_slot_helmet", "tm_slot_chest",
        "tm_slot_legs", "tm_slot_shoulder", "tm_slot_utility", "tm_slot_right", "tm_slot_left" };

    /// Drops the preview and what was picked.
    private static void CloseTransmog()
    {
        // Called from Close. Clearing the pick here means the next visit auto-selects a piece
        // again.
        Looks.ClearPreview();
        NpcPreview.Stop();
        _tmItem = null;
        _tmLook = null;
        _tmTint = false;
        _tmPicked = false;
    }

    private static void BuildTransmog()
    {
        Player player = Player.m_localPlayer;
        string currency = ItemUtil.ItemName(Client.Currency);

        RectTransform head = V.Row(_body, 10, 34);
        V.Label(head, Translations.Get("tm_title"), 22f, V.Gold);
        V.Flex(head);
        V.Label(head, Translations.F("auc_balance", Client.Balance(Client.Currency, false), currency, ItemUtil.Count(Client.Currency)), 17f, V.Gold);

        // The tint price is added only when tinting is enabled.
        CostLine(Translations.F("cost_transmog", Client.TransmogCost, currency)
            + (Looks.TintEnabled ? " " + Translations.F("cost_tint", Client.TintCost, currency) : ""));

        // Without transmog rights a notice names the VIP level needed, and the screen still
        // builds. Paid looks and tints then stay disabled, while revert, hide and guild capes
        // remain available.
        if (!Client.CanTransmog)
        {
            string level = VipRules.LevelName(Client.VipLevels, Client.TransmogVipLevel);
            V.Label(_body, Translations.F("tm_vip_only", level), 16f, new Color(1f, 0.6f, 0.45f), TextAlignmentOptions.Left, true);
        }

        if (player == null) return;

        // Worn items that cannot take a look become null, so their cells show empty and disabled.
        ItemDrop.ItemData[] slots = Looks.SlotItems(player).Select(i => i != null && Looks.HasLook(i) ? i : null).ToArray();
        // A pick that is no longer worn or no longer lookable is dropped together with its
        // preview.
        if (_tmItem != null && !slots.Contains(_tmItem))
        {
            _tmItem = null;
            Looks.ClearPreview();
        }

        // Pick the first piece worn, once.
        if (_tmItem == null && !_tmPicked)
        {
            // The search runs down the left column, then the right. _tmPicked is set only when
            // something is found, so with nothing worn, later builds try again.
            _tmItem = LeftSlots.Concat(RightSlots).Select(i => slots[i]).FirstOrDefault(i => i != null);
            _tmPicked = _tmItem != null;
            if (_tmItem != null) Looks.Preview(_tmItem, null, null);
        }

        // Four columns: left slots, preview, right slots, then the options.
        RectTransform cols = V.Row(_body, 10, -1);
        V.Size(cols, -1, -1, -1, 1);
        cols.GetComponent<HorizontalLayoutGroup>().childAlignment = UnityEngine.TextAnchor.UpperLeft;
        cols.GetComponent<HorizontalLayoutGroup>().childForceExpandHeight = true;

        SlotColumn(cols, slots, LeftSlots);
        BuildPreview(cols);
        SlotColumn(cols, slots, RightSlots);

        // The right column: the looks on offer, then the way to put one on.
        RectTransform right = V.Column(cols, 6, 0);
        V.Size(right, -1, -1, 1, 1);

        if (_tmItem == null)
        {
            V.Label(right, Translations.Get("tm_nothing"), 16f, V.Muted, TextAlignmentOptions.Left, true);
            V.Label(right, Translations.F("tm_wardrobe_hint", Looks.Wardrobe.Count), 15f, V.Muted, TextAlignmentOptions.Left, true);
            return;
        }

        BuildPieceHeader(right);

        // Without tinting there is no colour tab.
        if (!Looks.TintEnabled) _tmTint = false;
        else
        {
            // The look/colour switch appears only when tinting is enabled; otherwise the look grid
            // is forced.
            RectTransform tabs = V.Row(right, 6, 38);
            V.Tab(tabs, Translations.Get("tm_tab_look"), !_tmTint, () => PickMode(false), 150);
            V.Tab(tabs, Translations.Get("tm_tab_color"), _tmTint, () => PickMode(true), 120);
        }

        if (_tmTint) BuildTint(right, currency);
        else BuildLooks(right, currency);
    }

    /// Switches between look and colour for the chosen piece.
    private static void PickMode(bool tint)
    {
        // Choosing the current mode does nothing. Switching drops the pending look and loads the
        // piece's tint into the colour field. The preview shows the current tint in colour mode
        // and no tint in look mode.
        if (_tmItem == null || _tmTint == tint) return;
        _tmTint = tint;
        _tmLook = null;
        _tmColor = "#" + (Looks.TintOf(_tmItem) ?? "FFFFFF");
        Looks.Preview(_tmItem, null, tint ? Looks.TintOf(_tmItem) : null);
        _dirty = true;
    }

    private static void SlotColumn(Transform cols, ItemDrop.ItemData[] slots, int[] which)
    {
        RectTransform col = V.Column(cols, 6, 0);
        V.Size(col, 92, -1, -1, 1);

        foreach (int index in which)
        {
            // Cells for empty slots are disabled.
            ItemDrop.ItemData it = slots[index];
            string name = Translations.Get(SlotNames[index]);

            Button cell = V.ItemCell(col, it != null ? it.GetIcon() : null, name, it != null && it == _tmItem,
                () =>
                {
                    // Picking a new piece drops its pending look, opens the guild-cape grid when
                    // its current look is a guild cape, loads its tint and previews it.
                    if (it == null || it == _tmItem) return;
                    _tmItem = it;
                    _tmLook = null;
                    _tmGuildCapes = Looks.IsGuildCape(Looks.LookOf(it));
                    _tmColor = "#" + (Looks.TintOf(it) ?? "FFFFFF");
                    Looks.Preview(it, null, _tmTint ? Looks.TintOf(it) : null);
                    _dirty = true;
                }, null);

            V.Size(cell, 92, 96, -1, -1);
            cell.interactable = it != null;

            // A corner mark for a look, and one for a tint.
            if (it != null)
            {
                // A look marker goes in the top-left corner. When tinting is on and the tint
                // parses, a marker in that colour goes in the top-right.
                if (Looks.LookOf(it) != null) Corner(cell.transform, new Vector2(0, 1), V.Gold, "◆");
                string tint = Looks.TintEnabled ? Looks.TintOf(it) : null;
                if (tint != null && ColorUtility.TryParseHtmlString("#" + tint, out Color c))
                    Corner(cell.transform, new Vector2(1, 1), c, "■");
            }
        }
    }

    private static void Corner(Transform cell, Vector2 corner, Color color, string glyph)
    {
        // A 20 by 20 glyph anchored at the given corner, inset 4 units inward horizontally and 3
        // down; it ignores clicks.
        TMP_Text t = V.Label(cell, glyph, 15f, color, TextAlignmentOptions.Center, false);
        RectTransform r = t.rectTransform;
        r.anchorMin = r.anchorMax = r.pivot = corner;
        r.sizeDelta = new Vector2(20, 20);
        r.anchoredPosition = new Vector2(corner.x > 0.5f ? -4 : 4, -3);
        t.raycastTarget = false;
    }

    private static void BuildPreview(RectTransform cols)
    {
        // The preview is started on every build of this screen; Close stops it through
        // CloseTransmog.
        NpcPreview.Start();

        RectTransform col = V.Column(cols, 4, 0);
        V.Size(col, 290, -1, -1, 1);

        RectTransform frame = V.Box(col, 3, 0);
        V.Size(frame, -1, -1, -1, 1);

        RectTransform img = V.Rect(frame, "Preview");
        img.gameObject.AddComponent<RawImage>().texture = NpcPreview.Texture;
        img.gameObject.AddComponent<NpcPreviewDrag>();
        LayoutElement le = img.gameObject.AddComponent<LayoutElement>();
        le.preferredWidth = 284;
        le.preferredHeight = 426;
        le.flexibleHeight = 1;

        // The hint reports an active preview when a look is pending, or, in colour mode, when the
        // previewed tint differs from the piece's tint, with no tint treated as FFFFFF.
        string hint = _tmLook != null || (_tmTint && Looks.PreviewTint != null && Looks.PreviewTint != (Looks.TintOf(_tmItem) ?? "FFFFFF"))
            ? "tm_preview_on" : "preview_drag";
        TMP_Text txt = V.Label(img, Translations.Get(hint), 13f, V.Muted, TextAlignmentOptions.BottomRight, false);
        V.Stretch(txt.rectTransform, 4, 4, 4, 6);
        txt.raycastTarget = false;

        RectTransform turns = V.Row(col, 4, 34);
        // The arrows turn the preview 45 degrees per click. The face/body toggle rebuilds the
        // screen so the button is relabelled.
        V.Button(turns, "<", () => NpcPreview.Yaw -= 45f, 48, 32);
        V.Button(turns, Translations.Get(NpcPreview.Face ? "preview_body" : "preview_face"),
            () => { NpcPreview.Face = !NpcPreview.Face; _dirty = true; }, 182, 32);
        V.Button(turns, ">", () => NpcPreview.Yaw += 45f, 48, 32);
    }

    /// What is being dressed up, and how it sits now.
    private static void BuildPieceHeader(RectTransform right)
    {
        ItemDrop.ItemData item = _tmItem;

        RectTransform head = V.BoxRow(right, 58, 8);
        V.Icon(head, item.GetIcon(), 44);

        RectTransform col = V.Column(head, 0, 0);
        V.Size(col, -1, -1, 1, -1);

        V.Label(col, Localization.instance.Localize(item.m_shared.m_name), 18f, V.Gold, TextAlignmentOptions.Left, false);

        // Shows the piece's current look and, when tinting is on, its tint. A piece with neither
        // reads as its own look, in muted text.
        string look = Looks.LookOf(item);
        string tint = Looks.TintEnabled ? Looks.TintOf(item) : null;
        string taken = look == null ? Translations.Get("tm_look_own") : Translations.F("tm_look_as", LookName(look));
        if (tint != null) taken += "   <color=#" + tint + ">■</color> #" + tint;
        V.Label(col, taken, 13f, look == null && tint == null ? V.Muted : new Color(0.55f, 0.85f, 1f), TextAlignmentOptions.Left, false);
    }

    private static void BuildLooks(RectTransform right, string currency)
    {
        ItemDrop.ItemData item = _tmItem;

        // Guild capes only on a shoulder piece, for a guild member who owns them.
        bool canGuild = item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shoulder
                        && Looks.GuildCapeOwned && Client.MyGuild != null;
        // Guild capes need a shoulder piece, an owned guild cape and membership of a guild;
        // otherwise the guild grid is switched off.
        if (!canGuild) _tmGuildCapes = false;

        RectTransform tabs = V.Row(right, 6, 34);
        if (canGuild)
        {
            V.Tab(tabs, Translations.Get("tm_tab_normal"), !_tmGuildCapes,
                () => { _tmGuildCapes = false; _dirty = true; }, 120);
            V.Tab(tabs, Translations.Get("tm_tab_guild"), _tmGuildCapes,
                () => { _tmGuildCapes = true; _dirty = true; }, 150);
        }
        V.Flex(tabs);

        // A filter over the cells shown; it does not survive a rebuild.
        List<(GameObject cell, string name)> cells = [];
        // The filter hides cells whose lowercase name does not contain the lowercase text, and
        // shows all cells for empty text. A rebuild starts it empty.
        TMP_InputField filter = V.Input(tabs, "", text =>
        {
            string s = (text ?? "").Trim().ToLowerInvariant();
            foreach ((GameObject cell, string n) in cells)
                cell.SetActive(s.Length == 0 || n.Contains(s));
        }, canGuild ? 130f : 220, 32, false, 30);
        filter.placeholder?.GetComponent<TMP_Text>()?.SetText(Translations.Get("search"));

        // Guild capes, or what of the wardrobe fits the piece, with the hoods
        // of capes owned.
        List<string> looks = _tmGuildCapes
            ? Looks.GuildCapeLooks().OrderBy(LookName).ToList()
            : Looks.Wardrobe.Where(w => Looks.Fits(item, w))
                .Concat(Looks.HoodLooks().Where(h => Looks.Fits(item, h) && Looks.Wardrobe.Contains(Looks.HoodCapeOf(h))))
                .OrderBy(LookName).ToList();

        RectTransform grid = V.Scroll(right, true, new Vector2(86, 98), 120f);
        string own = Looks.LookOf(item);

        if (!_tmGuildCapes)
        {
            // "" marks a pending revert. With no choice pending, the original cell is marked only
            // when the piece has no look.
            bool original = _tmLook == "" || (_tmLook == null && own == null);
            Button orig = V.ItemCell(grid, item.GetIcon(), Translations.Get("tm_original"), original,
                () => { _tmLook = ""; Looks.Preview(item, item.m_dropPrefab.name, null); _dirty = true; }, null);
            cells.Add((orig.gameObject, Translations.Get("tm_original").ToLowerInvariant()));

            // Only a piece that can be hidden.
            if (Looks.CanHide(item))
            {
                // The hidden cell uses the "@none" key and a faded icon.
                Button hid = V.ItemCell(grid, item.GetIcon(), Translations.Get("tm_hidden"),
                    _tmLook == "@none" || (_tmLook == null && own == "@none"),
                    () => { _tmLook = "@none"; Looks.Preview(item, "@none", null); _dirty = true; }, null);
                Image hiddenIcon = hid.transform.Find("Icon")?.GetComponent<Image>();
                if (hiddenIcon != null) hiddenIcon.color = new Color(1, 1, 1, 0.22f);
                cells.Add((hid.gameObject, Translations.Get("tm_hidden").ToLowerInvariant()));
            }
        }

        foreach (string look in looks)
        {
            string l = look;
            // A cell is marked when it is the pending look, or, with nothing pending, when it is
            // the piece's current look.
            bool sel = l == _tmLook || (_tmLook == null && l == own);
            // A guild cape shows the cloth it is made from.
            string name = _tmGuildCapes && Looks.IsGuildCape(l) ? CapeName(l) : LookName(l);
            Button cell = V.ItemCell(grid, LookIcon(l), name, sel,
                () => { _tmLook = l; Looks.Preview(item, l, null); _dirty = true; }, null);
            // Filter names use LookName even for guild capes that are displayed under CapeName.
            cells.Add((cell.gameObject, LookName(l).ToLowerInvariant()));
        }

        // An empty guild list says nothing fits; an empty normal list repeats the wardrobe hint.
        if (looks.Count == 0 && _tmGuildCapes)
            V.Label(right, Translations.Get("tm_none_fit"), 14f, V.Muted, TextAlignmentOptions.Left, true);
        else if (looks.Count == 0)
            V.Label(right, Translations.F("tm_wardrobe_hint", Looks.Wardrobe.Count), 13f, V.Muted, TextAlignmentOptions.Left, true);

        // The button follows the choice; picking what is already on buys nothing.
        bool revert = _tmLook == "" && own != null;
        // Example: a piece with look X and "" pending counts as a revert. A piece with no look and
        // "" pending enables nothing, since reverting would change nothing.
        bool hide = _tmLook == "@none" && own != "@none";
        bool show = _tmLook != null && _tmLook != "" && _tmLook != "@none" && _tmLook != own;

        // The label reads revert, hide, or the priced apply text.
        string label = revert ? Translations.Get("btn_tm_original")
                     : _tmLook == "@none" ? Translations.Get("btn_tm_hide")
                     : Translations.F("btn_tm_apply", Client.TransmogCost, currency);

        Button apply = V.Button(right, label, () =>
        {
            if (_tmItem == null) return;
            // Revert and hide clear the pending choice; buying a look leaves it set.
            if (_tmLook == "") { _tmLook = null; Looks.Clear(_tmItem); }
            else if (_tmLook == "@none") { _tmLook = null; Looks.Hide(_tmItem); }
            else if (_tmLook != null) Looks.Buy(_tmItem, _tmLook);
        }, -1, 42);
        // Revert and hide need no transmog rights. A new look needs them unless it is a guild
        // cape.
        apply.interactable = revert || hide || ((Client.CanTransmog || Looks.IsGuildCape(_tmLook)) && show);
        V.Mark(apply, true);
    }

    // ------------------------------------------------- tint

    private static void BuildTint(RectTransform right, string currency)
    {
        ItemDrop.ItemData item = _tmItem;
        // The fields start from _tmColor, or from white when it does not parse.
        Color start = ColorUtility.TryParseHtmlString(_tmColor ?? "", out Color parsed) ? parsed : Color.white;
        // The three channels, shared by the local functions and callbacks below, which edit them
        // in place.
        float[] rgb = { start.r, start.g, start.b };

        RectTransform panel = V.Box(right, 10, 6);

        RectTransform top = V.Row(panel, 8, 40);
        RectTransform swatch = V.Rect(top, "Swatch");
        V.Size(swatch, 70, 34, -1, -1);
        Image swatchImg = swatch.gameObject.AddComponent<Image>();
        swatchImg.color = start;

        TMP_InputField input = null;
        Slider[] sliders = new Slider[3];
        TMP_Text[] values = new TMP_Text[3];

        // Six hex digits without '#', made from the current channels.
        string hex() => ColorUtility.ToHtmlStringRGB(new Color(rgb[0], rgb[1], rgb[2]));

        // Every change updates the swatch, and the sliders and numbers without firing their
        // callbacks. It also updates the hex field (unless the change came from that field),
        // _tmColor and the preview.
        void refresh(bool fromInput)
        {
            Color c = new(rgb[0], rgb[1], rgb[2]);
            swatchImg.color = c;
            for (int i = 0; i < 3; i++)
            {
                sliders[i]?.SetValueWithoutNotify(rgb[i]);
                if (values[i] != null) values[i].text = Mathf.RoundToInt(rgb[i] * 255).ToString();
            }
            if (!fromInput) input?.SetTextWithoutNotify("#" + hex());
            // what Apply buys, shown on the preview
            _tmColor = "#" + hex();
            Looks.Preview(item, null, hex());
        }

        void pick(Color c) { rgb[0] = c.r; rgb[1] = c.g; rgb[2] = c.b; refresh(false); }

        input = V.Input(top, "#" + hex(), v =>
        {
            // Typed text gains a leading '#' if it lacks one, and is used only when it is seven
            // characters and parses. "12ab34" becomes "#12ab34"; shorter text is ignored until
            // complete.
            v = (v ?? "").Trim();
            if (v.Length > 0 && v[0] != '#') v = "#" + v;
            if (v.Length != 7 || !ColorUtility.TryParseHtmlString(v, out Color c)) return;
            rgb[0] = c.r; rgb[1] = c.g; rgb[2] = c.b;
            refresh(true);
        }, 110, 34, false, 7);

        // R, G, B each a row of its own
        string[] axes = { "R", "G", "B" };
        Color[] tints = { new(0.9f, 0.3f, 0.3f), new(0.35f, 0.85f, 0.35f), new(0.35f, 0.55f, 1f) };
        for (int i = 0; i < 3; i++)
        {
            int axis = i;
            RectTransform row = V.Row(panel, 8, 28);
            V.Size(V.Label(row, axes[i], 16f, tints[i]), 16, -1, -1, -1);
            // Each slider runs from 0 to 1, and the number beside it shows 0 to 255, so 0.5 shows
            // 128.
            sliders[i] = V.Slider(row, rgb[i], v => { rgb[axis] = v; refresh(false); }, 250);
            if (sliders[i].fillRect != null)
                sliders[i].fillRect.GetComponent<Image>().color = tints[i];
            values[i] = V.Label(row, Mathf.RoundToInt(rgb[i] * 255).ToString(), 14f, V.Muted);
            V.Size(values[i], 34, -1, -1, -1);
        }

        V.Label(panel, Translations.Get("tm_presets"), 14f, V.Muted);
        // Preset and recent swatches set all three channels through pick.
        Swatches(panel, Presets, pick);

        // colours bought lately
        if (_tmRecent.Count > 0)
        {
            V.Label(panel, Translations.Get("tm_recent"), 14f, V.Muted);
            Swatches(panel, _tmRecent.ToArray(), pick);
        }

        V.Label(right, Translations.Get("tm_color_hint"), 13f, V.Muted, TextAlignmentOptions.Left, true);

        RectTransform spacer = V.Rect(right, "Space");
        V.Size(spacer, -1, -1, -1, 1);

        // clear the tint, or buy the chosen one
        RectTransform acts = V.Row(right, 6, 42);
        // Clearing is offered only when the piece already has a tint.
        if (Looks.TintOf(item) != null)
            V.Button(acts, Translations.Get("btn_tm_color_clear"), () =>
            {
                _tmColor = "#FFFFFF";
                Looks.Preview(item, null, null);
                Looks.ClearTint(item);
            }, 150, 42);

        Button apply = V.Button(acts, Translations.F("btn_tm_color_apply", Client.TintCost, currency), () =>
        {
            // The colour is normalised to six uppercase digits without '#', and anything else is
            // ignored. It moves to the front of the recent list with duplicates removed, and the
            // list keeps at most eight.
            string h = (_tmColor ?? "").TrimStart('#').ToUpperInvariant();
            if (h.Length != 6) return;

            _tmRecent.Remove(h);
            _tmRecent.Insert(0, h);
            if (_tmRecent.Count > 8) _tmRecent.RemoveAt(8);

            Looks.BuyTint(item, h);
        }, -1, 42);
        V.Size(apply, -1, -1, 1, -1);
        // Tinting is enabled only with transmog rights.
        apply.interactable = Client.CanTransmog;
        V.Mark(apply, true);
    }

    /// Hex colours as swatch buttons, eight to a row.
    private static void Swatches(Transform parent, string[] hexes, Action<Color> pick)
    {
        RectTransform row = null;

        for (int i = 0; i < hexes.Length; i++)
        {
            // A new row starts every eight entries. An entry that fails to parse is skipped but
            // still counts, so rows break by position.
            if (i % 8 == 0) row = V.Row(parent, 4, 28);
            if (!ColorUtility.TryParseHtmlString("#" + hexes[i], out Color c)) continue;

            GameObject sw = V.Rect(row, "Swatch").gameObject;
            V.Size(sw.GetComponent<RectTransform>(), 34, 26, -1, -1);

            Image img = sw.AddComponent<Image>();
            img.color = c;

            Button b = sw.AddComponent<Button>();
            b.targetGraphic = img;
            V.ClickSound(b);

            b.onClick.AddListener(() => pick(c));
        }
    }

    /// The name shown for a look.
    internal static string LookName(string look)
    {
        // Checked in order: hidden, hood, guild cape, then the plain item name.
        if (look == "@none") return Translations.Get("tm_hidden");
        if (Looks.IsHoodLook(look)) return Translations.F("tm_hooded", ItemUtil.ItemName(Looks.HoodCapeOf(look)));
        if (Looks.IsGuildCape(look)) return Translations.F("tm_guild_cape_of", CapeName(look));
        return ItemUtil.ItemName(look);
    }

    /// A cape under its own name, with its hood's if it has one.
    private static string CapeName(string look)
    {
        // A guild cape is named after its base cape, with the hooded wording when it has a mage
        // hood.
        string name = ItemUtil.ItemName(Looks.CapeBaseOf(look));
        return Looks.HasMageHood(look) ? Translations.F("tm_hooded", name) : name;
    }

    /// The icon of the piece a look is drawn from.
    private static Sprite LookIcon(string look) => look == "@none" ? null : Crest.IconOf(
        Looks.IsGuildCape(look) ? Looks.CapeBaseOf(look) : Looks.IsHoodLook(look) ? Looks.HoodCapeOf(look) : look);

    // ------------------------------------------------------ carrier

    private static void BuildTravel()
    {
        // Destinations come from the NPC's own travel text, parsed again on each build.
        List<TravelDest> dests = TravelRules.Parse(Npc.Travel);
        Player player = Player.m_localPlayer;
        // Carrying metal is blocked only when the server disallows it, a player is present and
        // CanCarry fails for that player.
        bool noMetal = !Client.TravelAllowMetal && player != null && !Client.CanCarry(player);

        RectTransform head = V.Row(_body, 8, 40);
        V.Label(head, Translations.Get("travel_title"), 20f, V.Gold);
        V.Flex(head);
        V.Label(head, Translations.F("auc_balance", Client.Balance(Client.Currency, false),
            ItemUtil.ItemName(Client.Currency), ItemUtil.Count(Client.Currency)), 18f, V.Gold);

        if (noMetal) V.Label(_body, Translations.Get("msg_travel_metal"), 17f, new Color(1f, 0.55f, 0.45f), TextAlignmentOptions.Left, true);

        var vip = Client.MyVip?.Travel ?? 0;
        CostLine(Translations.Get("cost_travel") + Client.VipOff(vip));

        RectTransform list = V.Scroll(_body, false, default, 120f);
        if (dests.Count == 0)
        {
            V.Label(list, Translations.Get("travel_none"), 18f, V.Muted, TextAlignmentOptions.TopLeft, true);
            return;
        }

        string uid = Npc.Uid;
        string currency = ItemUtil.ItemName(Client.Currency);
        // Bank balance plus bag coins, compared with each destination's price.
        long have = Client.Balance(Client.Currency, false) + ItemUtil.Count(Client.Currency);

        for (int i = 0; i < dests.Count; i++)
        {
            TravelDest d = dests[i];
            int index = i;
            // A missing position means the destination is gone: it gets no key, a notice, and a
            // disabled button.
            Vector3? where = Client.TravelPos(d);
            long price = Client.TravelPrice(d);
            bool can = where.HasValue && !noMetal && have >= price;

            // Only a place that still exists gets a number key.
            int key = where.HasValue
                ? Hotkey(() => Client.Travel(uid, index, d))
                : 0;

            RectTransform row = V.BoxRow(list, 64, 8);

            // The key number, if there is one, is shown before the name.
            V.Size(V.Label(row, key > 0 ? $"{key}." : "", 20f, V.Gold, TextAlignmentOptions.Center, false), 28, -1, -1, -1);

            RectTransform mid = V.Column(row, 0, 0);
            V.Size(mid, -1, -1, 1, -1);
            V.Label(mid, Client.TravelName(d), 21f, V.TextColor);

            string line = !where.HasValue
                ? Translations.Get("travel_gone")
                : Translations.F(d.IsNpc ? "travel_to_npc" : "travel_to_place", Distance(player, where.Value));
            V.Label(mid, line, 16f, V.Muted);

            // A discounted price shows the base price struck through before it. A price of 0 shows
            // the free text instead.
            string cost = price < d.price ? $"<s><color=#999>{d.price}</color></s> {price} {currency}" : $"{price} {currency}";
            V.Size(V.Label(row, price > 0 ? cost : Translations.Get("travel_free"), 20f, V.Gold, TextAlignmentOptions.Right, false), 200, -1, -1, -1);

            // Enabled when the destination exists, metal is not blocking, and the player can pay.
            V.Button(row, Translations.Get("btn_travel"), () => Client.Travel(uid, index, d), 140, 38)
                .interactable = can;
        }
    }

    private static string Distance(Player me, Vector3 pos)
    {
        if (me == null) return "?";
        float d = Vector3.Distance(me.transform.position, pos);
        // 1530 units reads "1.5 km" and 742.6 reads "743 m"; without a player the result is "?".
        return d >= 1000f ? $"{d / 1000f:0.0} km" : $"{d:0} m";
    }

    // ---------------------------------------------------------- bank

    private const int Columns = 8;
    /// <summary>
    /// Cell size and gap; one grid row takes 62 units, which the heights below use.
    /// </summary>
    private const float Cell = 56f;
    private const float Gap = 6f;
    /// <summary>
    /// Width of the left column, shared by the vault and bag grids.
    /// </summary>
    private const float GridWidth = 520f;

    private static void RequestVault()
    {
        // The vault choice is copied for the callback, so the request asks for the vault selected
        // when RequestVault was called.
        bool guild = _guild;
        Client.Send("vault_view", w => w.Write(guild));
    }

    /// Moves the whole stack; with Shift held a dialog asks how many.
    private static void Move(Sprite icon, string name, int stack, Action<int> move)
    {
        // A plain click moves the whole stack. Shift on a stack above 1 opens the split dialog,
        // which calls the same move with the chosen count.
        if (V.Shift && stack > 1) { SplitPopup.Show(icon, name, stack, move); return; }
        move(stack);
    }

    private static void BuildBank()
    {
        // Without a guild, the personal vault is forced.
        if (string.IsNullOrEmpty(Client.Guild)) _guild = false;
        VaultView vault = _guild ? Client.GuildVault : Client.Vault;
        bool guild = _guild;

        RectTransform tabs = V.Row(_body, 8, 40);
        // Switching vaults asks for that vault's contents and rebuilds.
        V.Tab(tabs, Translations.Get("bank_personal"), !_guild, () => { _guild = false; RequestVault(); _dirty = true; }, 160);

        if (Client.GuildEnabled)
        {
            bool inGuild = !string.IsNullOrEmpty(Client.Guild);
            // The guild tab appears only when guilds are enabled, and is disabled for players
            // without a guild.
            V.Tab(tabs, inGuild ? Translations.F("bank_guild", Client.Guild) : Translations.Get("bank_no_guild"), _guild,
                () => { _guild = true; RequestVault(); _dirty = true; }, 220).interactable = inGuild;
        }

        V.Flex(tabs);

        RectTransform body = V.Row(_body, 14, -1);
        V.Size(body, -1, -1, -1, 1);
        HorizontalLayoutGroup hg = body.GetComponent<HorizontalLayoutGroup>();
        hg.childForceExpandHeight = true;
        hg.childAlignment = UnityEngine.TextAnchor.UpperLeft;

        RectTransform left = V.Column(body, 6, 0);
        V.Size(left, GridWidth, -1, 0, -1);
        // The vault grid sits above the bag in the left column.
        BuildVaultGrid(left, vault, guild);
        BuildBag(left, guild);

        // Coins, VIP slots and the hover note on the right.
        RectTransform right = V.Column(body, 10, 0);
        V.Size(right, -1, -1, 1, -1);
        BuildCoins(right);

        // Storage belongs to the personal vault only; the guild
        // vault is provided by the guild and stays ungated.
        if (!guild) BuildVipHint(right);

        // Hovered slots write into this label through Hover; leaving a slot restores the hint.
        _hoverInfo = V.Label(V.Box(right, 10, 4), Translations.Get("vault_hint"), 15f, V.TextColor, TextAlignmentOptions.TopLeft, true);
        V.Flex(right);
    }

    /// <summary>
    /// Set by each bank build; Hover does nothing while it is null.
    /// </summary>
    private static TMP_Text _hoverInfo;

    /// The vault as a grid, eight to a row. Cells beyond its size are marked,
    /// and the slots a VIP tier would add are shown dim.
    private static void BuildVaultGrid(RectTransform parent, VaultView vault, bool guild)
    {
        RectTransform head = V.Row(parent, 8, 34);
        V.Label(head, Translations.Get(guild ? "vault_title_guild" : "vault_title"), 19f, V.Gold);
        V.Flex(head);
        if (vault != null)
            V.Label(head, Translations.F("vault_used", vault.slots.Count, vault.size), 16f,
                vault.slots.Count >= vault.size ? new Color(1f, 0.55f, 0.45f) : V.Muted);
        V.Button(head, Translations.Get("btn_vault_sort"), () => Client.Send("vault_sort", w => w.Write(guild)), 120, 32);

        // Number of cells drawn for the vault: its size, or more when items sit past it, up to the
        // highest used slot plus 1. With size 16 and slots 0 to 17 in use, 18 cells are drawn.
        int used = vault == null ? 0 : Mathf.Max(vault.size, vault.slots.Count == 0 ? 0 : vault.slots.Max(s => s.slot) + 1);
        int over = 0;
        // The largest slot bonus that any tier gives.
        int vipMax = Client.VipLevels.Count == 0 ? 0 : Client.VipLevels.Max(l => l.Slots);

        // Dim VIP cells are added only for the personal vault, covering the gap between the cells
        // drawn and base plus the largest bonus. With base 16, a bonus of 8 and 16 cells drawn, 8
        // are added.
        if (!guild && vault != null) over = Math.Max(0, Client.VaultBase + vipMax - used);

        int cells = used + over;
        // The height shows 1 to 4 rows of 62, plus 10. 24 cells make 3 rows, 196 high; 33 or more
        // cells still show 4 rows, 258 high.
        float height = Mathf.Min(Mathf.Max(1, Mathf.CeilToInt(cells / 8f)), 4) * 62 + 10;

        RectTransform scroll = V.Scroll(parent, true, new Vector2(Cell, Cell), height);
        V.Size((RectTransform)scroll.parent.parent, GridWidth, height, 0, 0);

        GridLayoutGroup grid = scroll.GetComponent<GridLayoutGroup>();
        grid.spacing = new Vector2(Gap, Gap);
        // Fixed at eight columns.
        grid.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
        grid.constraintCount = Columns;

        if (vault == null)
        {
            V.Label(scroll, Translations.Get("waiting_server"), 15f, V.Muted);
            return;
        }

        for (int i = 0; i < used; i++)
        {
            int at = i;
            // Each cell looks up the item stored at its slot number. An empty cell past the vault
            // size is drawn marked.
            VaultSlot slot = vault.slots.Find(x => x.slot == at);

            if (slot == null)
            {
                V.Slot(scroll, null, 0, 0, i >= vault.size, null, null);
                continue;
            }

            Sprite icon = ItemUtil.Icon(slot.prefab);
            // Items stored past the size can still be taken, but they are tinted and labelled as
            // over.
            bool beyondSize = i >= vault.size;

            Button b = V.Slot(scroll, icon, slot.stack, slot.quality, false,
                () => Move(icon, ItemUtil.ItemName(slot.prefab), slot.stack,
                    n => Client.VaultTake(slot, n, guild)),
                on => Hover(on ? ItemLine(ItemUtil.ItemName(slot.prefab), slot.quality, slot.stack,
                    Translations.Get(beyondSize ? "vault_over" : "vault_click_take")) : null));

            if (beyondSize) b.targetGraphic.color = new Color(0.45f, 0.08f, 0.06f, 0.85f);
        }

        // Slots a VIP tier would add, shown dim.
        for (int j = 0; j < over; j++)
        {
            // need is how many bonus slots this cell requires: with base 16 and 16 cells drawn,
            // j=0 needs 1 and j=7 needs 8. The first tier giving at least that many names the
            // cell; if none does, the last tier names it.
            int need = used + j - Client.VaultBase + 1;
            VipLevel tier = Client.VipLevels.FirstOrDefault(l => l.Slots >= need) ?? Client.VipLevels.LastOrDefault();
            string name = tier?.Name ?? "VIP";
            V.Slot(scroll, null, 0, 0, true, null, on => Hover(on ? Translations.F("vault_vip_slot", name) : null), name);
        }
    }

    /// The player's bag under the vault: a click puts a stack into the vault,
    /// or a bank item onto the balance.
    private static void BuildBag(Transform parent, bool guild)
    {
        Player player = Player.m_localPlayer;
        if (player == null) return;
        Inventory inv = player.GetInventory();

        V.Space(parent, -1, 4);
        V.Label(parent, Translations.Get("vault_bag"), 19f, V.Gold);

        RectTransform bag = V.Rect(parent, "Bag");
        GridLayoutGroup grid = bag.gameObject.AddComponent<GridLayoutGroup>();
        grid.cellSize = new Vector2(Cell, Cell);
        grid.spacing = new Vector2(Gap, Gap);
        grid.padding = new RectOffset(4, 4, 4, 4);
        grid.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
        // The bag grid copies the inventory's width and height.
        grid.constraintCount = inv.GetWidth();
        grid.childAlignment = TextAnchor.UpperLeft;
        V.Size(bag, GridWidth, inv.GetHeight() * 62 + 8, 0, 0);

        for (int y = 0; y < inv.GetHeight(); y++)
        {
            for (int x = 0; x < inv.GetWidth(); x++)
            {
                ItemDrop.ItemData it = inv.GetItemAt(x, y);
                if (it == null) { V.Slot(bag, null, 0, 0, false, null, null); continue; }

                string prefab = it.m_dropPrefab != null ? it.m_dropPrefab.name : "";
                // Bank items are matched by prefab name, case-insensitively.
                bool isBank = Client.BankItems.Any(b => string.Equals(b, prefab, StringComparison.OrdinalIgnoreCase));

                // The VIP ore allowance applies to the personal vault only.
                bool ore = !guild && Client.MyVip is { VaultOre: true };
                // Equipped items can never be moved. A non-bank item is also blocked when the
                // vault refuses non-teleportable items, the item is not teleportable, and no ore
                // allowance applies.
                bool stuck = it.m_equipped || (!isBank && Client.VaultBlockNonTeleport && !ore && !it.m_shared.m_teleportable);
                // The hover text gives the reason, checked in this order: equipped, blocked, bank
                // item, plain item.
                string why = it.m_equipped ? "vault_equipped" : stuck ? "vault_no_teleport" : isBank ? "vault_click_coin" : "vault_click_put";

                // Bank items go onto the balance through Deposit; other items go into the vault
                // through Client.VaultPut. Blocked cells get no click action.
                Action click = stuck ? null
                    : isBank ? new Action(() => Move(it.GetIcon(), QuestText.Loc(it.m_shared.m_name), it.m_stack, n => Deposit(prefab, n)))
                    : new Action(() => Move(it.GetIcon(), QuestText.Loc(it.m_shared.m_name), it.m_stack, n => Client.VaultPut(it, n, guild)));

                V.Slot(bag, it.GetIcon(), it.m_stack, it.m_quality, stuck, click,
                    on => Hover(on ? ItemLine(QuestText.Loc(it.m_shared.m_name), it.m_quality, it.m_stack, Translations.Get(why)) : null));
            }
        }
    }

    /// <summary>
    /// Produces, for example, the name, "★3" and "x20" on one line with the action below. Quality 1
    /// leaves the star out.
    /// </summary>
    private static string ItemLine(string name, int quality, int stack, string action) =>
        $"<color=#FFD54A>{name}</color>{(quality > 1 ? $"  <color=#c8bca8>★{quality}</color>" : "")}  x{stack}\n<color=#c8bca8>{action}</color>";

    private static void Hover(string text)
    {
        // A null text restores the default hint.
        if (_hoverInfo != null) _hoverInfo.text = text ?? Translations.Get("vault_hint");
    }

    /// The bank item chosen for the deposit and withdraw buttons.
    private static string _coin;

    /// One row per bank item: what you hold, what the bank holds, and the buttons.
    private static void BuildCoins(Transform parent)
    {
        // The box is always added; without bank items it stays empty.
        RectTransform panel = V.Box(parent, 12, 6);

        // Nothing to show without bank items.
        if (Client.BankItems.Count == 0) return;

        // Keep the chosen item while it is still a bank item.
        if (_coin == null || !Client.BankItems.Contains(_coin)) _coin = Client.BankItems[0];

        // Many items scroll.
        Transform rows = panel;
        // More than four bank items scroll inside a 232-high area.
        if (Client.BankItems.Count > 4)
        {
            rows = V.Scroll(panel, false, default, 232f);
            V.Size((RectTransform)rows.parent.parent, -1, 232, -1, 0);
        }

        foreach (string coin in Client.BankItems)
        {
            string c = coin;
            // Highlighting and click-to-choose apply only when there are two or more bank items.
            bool chosen = c == _coin && Client.BankItems.Count > 1;

            RectTransform row = V.BoxRow(rows, 52, 6);
            if (chosen) row.GetComponent<Image>().color = new Color(0.62f, 0.42f, 0.16f, 0.55f);
            V.Icon(row, ItemUtil.Icon(c), 40);

            V.Size(V.Label(row, ItemUtil.ItemName(c) + "\n<size=78%><color=#c8bca8>" + Translations.F("vault_coin_bag", ItemUtil.Count(c)) + "</color></size>", 18f, V.TextColor, TextAlignmentOptions.Left, true), -1, -1, 1, -1);

            // The balance in the vault that _guild selects, with thousands separators.
            V.Label(row, Client.Balance(c, _guild).ToString("N0"), 24f, V.Gold, TextAlignmentOptions.Right, false);

            if (Client.BankItems.Count > 1)
            {
                Button pick = row.gameObject.AddComponent<Button>();
                pick.targetGraphic = row.GetComponent<Image>();
                pick.onClick.AddListener(() => { _coin = c; _dirty = true; });
                V.ClickSound(pick);
            }
        }

        RectTransform amount = V.Row(panel, 6, 36);
        // The buttons act on the chosen item: deposit and withdraw use Amount, and deposit-all
        // uses the whole bag count.
        V.Button(amount, Translations.Get("btn_deposit"), () => Deposit(_coin, Amount), -1, 34);
        V.Button(amount, Translations.Get("btn_withdraw"), () => Withdraw(_coin, Amount), -1, 34);
        V.Button(amount, Translations.Get("btn_deposit_all"), () => Deposit(_coin, ItemUtil.Count(_coin)), -1, 34);

        RectTransform numRow = V.Row(panel, 8, 36);
        V.Label(numRow, Translations.Get("amount"), 16f, V.Muted);
        V.Flex(numRow);
        V.Input(numRow, _amount, v => _amount = v, 120, 34, false, 9).contentType = TMP_InputField.ContentType.IntegerNumber;
    }

    /// Only while there is something to say: how many slots the tiers add.
    private static void BuildVipHint(Transform parent)
    {
        // Hidden when no tier adds slots.
        if (Client.VipLevels.Count == 0 || Client.VipLevels.All(l => l.Slots <= 0)) return;

        RectTransform box = V.Box(parent, 10, 4);
        V.Label(box, Translations.Get("vault_vip_title"), 17f, V.Gold);

        foreach (VipLevel lvl in Client.VipLevels)
        {
            // The player's own tier, found by its 1-based position in the list, is marked with a
            // tick.
            bool mine = Client.IsVip && Client.VipLevels.IndexOf(lvl) + 1 == Client.MyVipLevel;
            string line = Translations.F("vault_vip_line", lvl.Name, Client.VaultBase + lvl.Slots);
            V.Label(box, mine ? "<color=#8CF272>" + line + "  ✔</color>" : line, 15f, V.TextColor);
        }
    }
}
