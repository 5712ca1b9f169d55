/*
 * Keeps the client's copy of everything the mod's server owns and is the only path this side uses
 * to talk to it. Tick drives the handshake: until a reply arrives it sends "hello" every 10
 * seconds, at most six times. ReadHello then loads the server config and sets Ready, and from then
 * on Tick runs the per-feature ticks instead. Incoming packages reach Handle, which reads an op
 * string and dispatches first through HandleExtras and then through its own switch; each reader
 * consumes fields in exactly the order the server wrote them. Outgoing requests go through Send to
 * the "VNPC_C2S" routed RPC on the server peer. All state lives in static fields, times are kept
 * in server seconds through _offset, and Reset clears the session when the network goes away.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using ValheimNPCs.UI;

namespace ValheimNPCs
{
    /// <summary>
    /// Every member is static, so UI and patch code read these fields directly; the readers below
    /// replace whole collections rather than merging, so any reference held across a packet may
    /// become stale.
    /// </summary>
    internal static class Client
    {
        /// <summary>
        /// Becomes true only at the very end of ReadHello and false again in Reset; most ticks and
        /// every admin request are gated on it.
        /// </summary>
        internal static bool Ready;
        /// <summary>
        /// Comes from the hello reply; combined with AdminIgnoresTerritory it lets territory checks
        /// pass without asking.
        /// </summary>
        internal static bool IsAdmin;
        /// <summary>
        /// Change counter, bumped by Reset, by quest lists, by most incoming ops and by local
        /// answers to invites, so a changed value tells screens that what they show may be out of
        /// date.
        /// </summary>
        internal static int Version;

        /// <summary>
        /// Any positive count is formatted through "time_days" (7 gives the seven-day text); zero
        /// or a negative count means the listing never ends and yields the forever label.
        /// </summary>
        internal static string DaysText(int days)
        {
            return days > 0 ? Translations.F("time_days", days) : Translations.Get("time_forever");
        }

        /// <summary>"Faltam X" ou "para sempre", para quem vende/aluga.</summary>
        internal static string LeftText(string key, long expiresAt)
        {
            // The remaining time is expiresAt minus the server-corrected Now; for example, an
            // expiry one hour ahead passes 3600 seconds to QuestText.Time before it is inserted
            // into the caller's key.
            return Expiry.IsNever(expiresAt)
                ? Translations.Get("time_forever")
                : Translations.F(key, QuestText.Time(expiresAt - Now));
        }

        /// <summary>
        /// Compares against the server clock, so a wrong local clock does not grant or remove VIP;
        /// MyVipUntil is 0 after Reset, which always reads as not VIP.
        /// </summary>
        internal static bool IsVip => MyVipUntil > Now;

        /// <summary>
        /// The level is clamped into 1..Count before the zero-based lookup: with three levels
        /// defined, level 5 reads index 2 and level 0 reads index 0; without VIP or without any
        /// levels the result is null, and every bonus below then falls back to 0.
        /// </summary>
        internal static VipLevel MyVip =>
            !IsVip || VipLevels.Count <= 0 ? null : VipLevels[Mathf.Clamp(MyVipLevel, 1, VipLevels.Count) - 1];

        /// <summary>
        /// Server base plus the VIP level's extra; for example, a base of 10 listings and a level
        /// granting 5 allows 15.
        /// </summary>
        internal static int MyMaxListings => MaxListings + (MyVip?.Listings ?? 0);
        internal static int MyMaxActive => MaxActive + (MyVip?.Quests ?? 0);
        /// <summary>
        /// VipRules.Tax receives the server tax and the level (null when not VIP) and decides the
        /// reduced rate.
        /// </summary>
        internal static int MySaleTax => VipRules.Tax(SaleTax, MyVip);
        /// <summary>
        /// A VIP level with MailFree zeroes the fee entirely; everyone else pays the server's
        /// MailFee.
        /// </summary>
        internal static int MyMailFee => (MyVip?.MailFree ?? false) ? 0 : MailFee;

        /// <summary>
        /// Falls back to a fixed default crest string when the guild id is empty, unknown, or
        /// mapped to an empty crest, so callers always get something to paint.
        /// </summary>
        internal static string CrestOf(string guildId)
        {
            return string.IsNullOrEmpty(guildId) || !Crests.TryGetValue(guildId, out var crest) || string.IsNullOrEmpty(crest)
                ? "7A1E14;plain;D4AF37;;D4AF37"
                : crest;
        }

        /// <summary>
        /// A threshold of zero or less opens transmog to everyone; otherwise the player needs VIP
        /// at or above that level, or admin. With the default of 2, a level-1 VIP is refused and a
        /// level-2 VIP passes.
        /// </summary>
        internal static bool CanTransmog =>
            TransmogVipLevel <= 0 || (IsVip && MyVipLevel >= TransmogVipLevel) || IsAdmin;

        /// <summary>
        /// Replaces the whole crest map from a count followed by id/crest pairs, then marks crests
        /// as loaded and asks CrestPainter to repaint.
        /// </summary>
        private static void ReadCrests(ZPackage pkg)
        {
            Crests.Clear();
            var n = pkg.ReadInt();
            for (int i = 0; i < n; i++)
                Crests[pkg.ReadString()] = pkg.ReadString();
            CrestsLoaded = true;
            CrestPainter.Kick();
        }

        /// <summary>
        /// Builds the coloured discount suffix for price labels; zero or negative percentages
        /// produce an empty string so callers can append it unconditionally.
        /// </summary>
        internal static string VipOff(int percent)
        {
            if (percent <= 0) return "";
            return " <color=#FFD54A>(" + Translations.F("cost_vip_off", percent) + ")</color>";
        }

        /// <summary>
        /// Prefab name of the coin item; it doubles as the bank key in Balance and as the inventory
        /// item SplitPayment counts, and the hello reply replaces this default.
        /// </summary>
        internal static string Currency = "Coins";

        /// <summary>
        /// Prefab names the server accepts in the bank, refilled on every hello.
        /// </summary>
        internal static readonly List<string> BankItems = new List<string>();
        /// <summary>
        /// Day counts offered when listing an item, in the order the server sent them.
        /// </summary>
        internal static readonly List<int> ListingDays = new List<int>();
        internal static int SaleTax;
        internal static int ListingFee;
        internal static int MailFee;
        /// <summary>
        /// Defaults used only until the hello reply overwrites them; VIP bonuses are added on top
        /// in MyMaxListings and MyMaxActive.
        /// </summary>
        internal static int MaxListings = 10;
        internal static int MaxActive = 5;
        /// <summary>
        /// Server switch for the guild feature, read from the hello reply.
        /// </summary>
        internal static bool GuildEnabled;
        /// <summary>
        /// Server switch read from the hello reply; the separate TraderBank type's Pending counter
        /// is what HandleExtras lowers on "trader_paid".
        /// </summary>
        internal static bool TraderBank;
        /// <summary>
        /// Seconds the server clock is ahead of local UTC (negative when behind); Now adds it to
        /// the local time.
        /// </summary>
        private static long _offset;
        /// <summary>
        /// Time.time before which Tick will not send another hello.
        /// </summary>
        private static float _nextHello;
        /// <summary>
        /// Hello attempts made; six stops the handshake, "msg_version" jumps straight to six, and
        /// TerritoryPending stops blocking once it reaches six.
        /// </summary>
        private static int _tries;
        /// <summary>
        /// Quest definitions in server order; SetQuests rebuilds it together with QuestById.
        /// </summary>
        internal static readonly List<QuestDef> Quests = new List<QuestDef>();
        /// <summary>
        /// Case-insensitive index over Quests; both are cleared and refilled together, so lookups
        /// never see a definition missing from the list.
        /// </summary>
        private static readonly Dictionary<string, QuestDef> QuestById =
            new Dictionary<string, QuestDef>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Personal bank balances as prefab/amount pairs, replaced on every "state" package.
        /// </summary>
        internal static readonly List<BankEntry> MyBank = new List<BankEntry>();
        /// <summary>
        /// Guild bank balances, read from the same "state" package right after the guild id.
        /// </summary>
        internal static readonly List<BankEntry> GuildBank = new List<BankEntry>();
        /// <summary>
        /// Guild id of the local player from the "state" package; empty means none.
        /// </summary>
        internal static string Guild = "";
        /// <summary>
        /// Server default for whether collect objectives take the items on turn-in; TakesItems uses
        /// it when a quest leaves the choice open.
        /// </summary>
        internal static bool CollectTakesItems;
        /// <summary>
        /// Personal quest progress from the "state" package; guild and event quests keep their
        /// state elsewhere.
        /// </summary>
        internal static readonly List<QuestState> States = new List<QuestState>();
        internal static readonly List<MailItem> Mail = new List<MailItem>();
        internal static readonly List<Listing> Listings = new List<Listing>();
        /// <summary>
        /// Player id and name pairs for the mail recipient list, kept in the order received.
        /// </summary>
        internal static readonly List<KeyValuePair<long, string>> MailPlayers = new List<KeyValuePair<long, string>>();
        /// <summary>
        /// Badge data keyed by player name, case-insensitively; Decorate and Styled only restyle
        /// names found here.
        /// </summary>
        internal static readonly Dictionary<string, PlayerTag> Tags =
            new Dictionary<string, PlayerTag>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Unix seconds, in server time, until VIP ends.
        /// </summary>
        internal static long MyVipUntil;
        internal static readonly List<VipPack> VipPacks = new List<VipPack>();
        internal static readonly List<VipLevel> VipLevels = new List<VipLevel>();
        /// <summary>
        /// Default vault size; the hello reply overwrites it.
        /// </summary>
        internal static int VaultBase = 8;
        internal static int VipKitLevel;
        /// <summary>
        /// Level index sent by the server; MyVip clamps it into the defined range before use.
        /// </summary>
        internal static int MyVipLevel = 1;
        /// <summary>
        /// Badge text and colour drawn before VIP names; changing either requires clearing the name
        /// caches, which ReadHello does.
        /// </summary>
        internal static string VipTag = "VIP";
        internal static string VipColor = "#FFD54A";
        /// <summary>
        /// Local player's own tag from the "state" package, cleared on Reset.
        /// </summary>
        internal static string MyTag = "";
        internal static string MyVipColor = "";
        /// <summary>
        /// Minimum VIP level for transmog; zero or less opens it to everyone in CanTransmog.
        /// </summary>
        internal static int TransmogVipLevel = 2;
        internal static int TransmogCost = 100;
        internal static int TintCost = 50;
        internal static int GuildCapeCost = 500;
        internal static int GuildBannerCost = 1000;
        /// <summary>
        /// Guild id to crest string, with the default case-sensitive comparer, replaced only by
        /// ReadCrests.
        /// </summary>
        internal static readonly Dictionary<string, string> Crests =
            new Dictionary<string, string>();
        /// <summary>
        /// Set only by ReadCrests and cleared by Reset.
        /// </summary>
        internal static bool CrestsLoaded;
        /// <summary>
        /// Player list for admin screens; its package also carries a clock sample.
        /// </summary>
        internal static readonly List<PlayerData> AdminPlayers = new List<PlayerData>();
        internal static readonly List<NpcInfo> Npcs = new List<NpcInfo>();
        internal static readonly List<NpcTemplate> Templates = new List<NpcTemplate>();

        /// <summary>
        /// Looked up by name through reflection; AccessTools yields null when the method is
        /// missing, which ServerPeer tolerates with a null-conditional call.
        /// </summary>
        private static readonly MethodInfo GetServerPeer =
            AccessTools.Method(typeof(ZNet), "GetServerPeer");

        /// <summary>Mensagens que vão só para o chat, não para o centro da tela.</summary>
        private static readonly HashSet<string> ChatOnly = new HashSet<string>
        {
            "msg_auc_expired", "msg_auc_sold", "msg_mail_new", "msg_ord_received", "msg_quest_abandoned",
            "msg_vip_given", "msg_g_app_rejected", "msg_g_disbanded", "msg_g_guest_expired",
            "msg_g_guest_joined", "msg_g_guest_removed", "msg_g_joined", "msg_g_kicked",
            "msg_g_kicked_other", "msg_g_left", "msg_g_level_up", "msg_g_new_app", "msg_g_new_leader",
            "msg_g_quest_accepted", "msg_g_quest_done", "msg_p_declined", "msg_p_disbanded",
            "msg_p_joined", "msg_p_left", "msg_p_new_leader", "msg_p_kicked", "msg_p_you_left",
            "msg_terr_auto_paid", "msg_terr_given", "msg_terr_lost", "msg_terr_overdue",
            "msg_terr_removed", "msg_war_point", "msg_war_staked", "msg_war_result",
            "msg_war_result_nocount", "msg_war_cancelled", "msg_hunt_part", "msg_war_point_leader",
            "msg_war_point_taken", "msg_war_banner", "msg_war_live", "msg_war_prep", "msg_war_paused",
            "msg_war_peace_offer", "msg_war_peace_refused", "msg_war_peace_done", "msg_war_joined",
            "msg_war_merc_joined", "msg_war_merc_refused", "msg_war_merc_paid", "msg_ally_asked",
            "msg_ally_done", "msg_ally_refused", "msg_ally_broken"
        };

        /// <summary>Hora do servidor, acertada pelo relógio que ele manda.</summary>
        internal static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds() + _offset;
        /// <summary>
        /// Zero while no local player exists, which also makes every "is this mine" comparison
        /// below false.
        /// </summary>
        internal static long MyId => Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;
        /// <summary>
        /// Counts only the local player's listings that have not expired on the server clock.
        /// </summary>
        internal static int MyListings => Listings.Count(l => l.sellerId == MyId && l.expiresAt > Now);

        /// <summary>
        /// Returns the session to its pre-connection state and bumps Version so open screens redraw
        /// empty; zeroing _tries and _nextHello makes the next connection send hello at once.
        /// </summary>
        internal static void Reset()
        {
            Ready = IsAdmin = false;
            _seen.Clear();
            _exploreSent.Clear();
            ValheimNPCs.TraderBank.Pending = 0;
            // Runs after the pending trader counter is cleared and before Ready is used again, so
            // the recipe reflects the disconnected state.
            NpcHammer.UpdateRecipe();
            _tries = 0;
            _nextHello = 0;
            States.Clear();
            MyBank.Clear();
            GuildBank.Clear();
            Mail.Clear();
            Listings.Clear();
            MailPlayers.Clear();
            Tags.Clear();
            ClearNames();
            Npcs.Clear();
            Templates.Clear();
            // Templates is cleared first so the hammer rebuilds from an empty list.
            NpcHammer.RefreshTemplates();
            AdminPlayers.Clear();
            // Called before the quest list empties, matching the order used in SetQuests.
            QuestRules.PoolChanged();
            Quests.Clear();
            QuestById.Clear();
            Guild = MyTag = "";
            ResetGuild();
            ResetParty();
            Looks.Reset();
            ExploreStat.Reset();
            Crests.Clear();
            CrestsLoaded = false;
            Event = null;
            WarZoneHere = null;
            Territories.Clear();
            TerritoriesLoaded = false;
            MyVipUntil = 0;
            ItemUtil.ClearWaiting();
            // Bumped last so anything redrawing sees every field already reset.
            Version++;
        }

        /// <summary>
        /// Called every frame; has three phases: no network means reset once, ready means run the
        /// feature ticks, otherwise keep trying the handshake.
        /// </summary>
        internal static void Tick()
        {
            if (ZNet.instance == null)
            {
                // The guard makes the reset happen once after a disconnect instead of every frame
                // while sitting in menus.
                if (Ready || _tries > 0) Reset();
                return;
            }
            if (Ready)
            {
                // entregas que chegaram com a mochila cheia entram aqui
                ItemUtil.FlushWaiting();
                // Runs right after the waiting items are flushed, so anything just added is
                // included in the periodic save.
                ItemUtil.SaveTick();
                GuildTick();
                PartyTick();
                VipKit.Tick(Time.time);
                Looks.Tick(Time.time);
                QuestTick();
                WarTick();
                ExploreStat.Tick(Time.time);
                return;
            }
            // Hello carries the player id and name, so it waits until a player and the routed RPC
            // exist.
            if (Player.m_localPlayer == null || ZRoutedRpc.instance == null) return;
            // One hello every 10 seconds and six at most: attempts go out at about 0, 10, 20, 30,
            // 40 and 50 seconds, then Tick stays silent until Reset.
            if (Time.time < _nextHello || _tries >= 6) return;
            _tries++;
            _nextHello = Time.time + 10f;
            // The payload is the client's version string after the standard op, id and name
            // header.
            Send("hello", w => w.Write("1.2.10"));
            // Logged once, when the sixth attempt goes out, because _tries never passes 6.
            if (_tries == 6)
                Plugin.Log.LogWarning("O servidor não respondeu: ele precisa ter o ValheimNPCs instalado.");
        }

        /// <summary>
        /// Quietly ignores empty text and the absence of a player.
        /// </summary>
        internal static void Show(string text)
        {
            if (Player.m_localPlayer != null && !string.IsNullOrEmpty(text))
                Player.m_localPlayer.Message(MessageHud.MessageType.Center, text);
        }

        /// <summary>
        /// Every request shares one layout: op string, sender player id (0 without a player),
        /// sender name ("" without a player), then whatever the caller writes. The caller's writes
        /// must match the order the server reads them; nothing is sent before the routed RPC
        /// exists.
        /// </summary>
        internal static void Send(string op, Action<ZPackage> args = null)
        {
            if (ZRoutedRpc.instance == null) return;
            var me = Player.m_localPlayer;
            var pkg = new ZPackage();
            pkg.Write(op);
            pkg.Write(me != null ? me.GetPlayerID() : 0L);
            pkg.Write(me != null ? me.GetPlayerName() : "");
            args?.Invoke(pkg);
            // The target is resolved on every call, so a host and a joined client both work; an
            // unresolved server yields 0.
            ZRoutedRpc.instance.InvokeRoutedRPC(ServerPeer(), "VNPC_C2S", pkg);
        }

        /// <summary>Relatório de bicho morto para o servidor.</summary>
        internal static void SendKill(long killerId, string prefab, float maxHp)
        {
            // Same header as Send, but the id slot holds the killer passed in and the name slot is
            // empty, so the report can credit a player other than the local one.
            if (ZRoutedRpc.instance == null) return;
            var pkg = new ZPackage();
            pkg.Write("kill");
            pkg.Write(killerId);
            pkg.Write("");
            pkg.Write(prefab);
            pkg.Write(maxHp);
            ZRoutedRpc.instance.InvokeRoutedRPC(ServerPeer(), "VNPC_C2S", pkg);
        }

        /// <summary>
        /// Finds the peer id to route to: on a host it is the local session id; on a client it
        /// comes from the server peer found through reflection.
        /// </summary>
        private static long ServerPeer()
        {
            if (ZNet.instance == null) return 0L;
            if (ZNet.instance.IsServer()) return ZDOMan.GetSessionID();
            try
            {
                // Any exception from the reflective call, a null peer or a zero uid falls through
                // to 0.
                var peer = GetServerPeer?.Invoke(ZNet.instance, null) as ZNetPeer;
                if (peer != null && peer.m_uid != 0L) return peer.m_uid;
            }
            catch { }
            return 0L;
        }

        /// <summary>
        /// Entry for every server package. Only "quests" is accepted before the player spawns;
        /// everything else is dropped until then. Any read error is caught and logged, and the
        /// remaining fields are discarded, although fields already read may have updated state.
        /// </summary>
        internal static void Handle(long sender, ZPackage pkg)
        {
            try
            {
                var op = pkg.ReadString();
                // Quest definitions may arrive before the player exists, so this op is handled
                // ahead of the player check and always bumps Version.
                if (op == "quests")
                {
                    SetQuests(pkg.ReadString());
                    Version++;
                    return;
                }
                if (Player.m_localPlayer == null) return;
                // pacotes frequentes não forçam redesenho das telas
                if (op != "msg" && op != "p_st" && op != "war_st" && op != "g_pos") Version++;
                // Ops consumed by HandleExtras never reach the switch below, so an op listed in
                // both would run only in HandleExtras.
                if (HandleExtras(op, pkg)) return;
                switch (op)
                {
                    case "hello":
                        ReadHello(pkg);
                        break;
                    case "state":
                        ReadState(pkg);
                        break;
                    case "auc_list":
                        ReadListings(pkg);
                        break;
                    case "mail_players":
                        ReadPlayers(pkg);
                        break;
                    case "tags":
                        ReadTags(pkg);
                        break;
                    case "npcs":
                        ReadNpcs(pkg);
                        break;
                    case "templates":
                        ReadTemplates(pkg.ReadString());
                        break;
                    case "guild":
                        ReadGuild(pkg.ReadString());
                        break;
                    case "g_chat":
                        ReadGuildChat(pkg);
                        break;
                    case "g_pos":
                        ReadGuildPositions(pkg);
                        break;
                    case "g_list":
                        ReadGuildList(pkg.ReadString());
                        break;
                    case "event":
                        ReadEvent(pkg.ReadString());
                        break;
                    case "announce":
                        ReadAnnounce(pkg);
                        break;
                    case "rank":
                        ReadRank(pkg);
                        break;
                    case "chat_global":
                        ReadGlobalChat(pkg);
                        break;
                    case "territories":
                        ReadTerritories(pkg);
                        break;
                    case "admin_players":
                        ReadAdminPlayers(pkg);
                        break;
                    case "give":
                        // Plain gives always use quality 1; "give_q" in HandleExtras carries its
                        // own quality.
                        ItemUtil.Give(pkg.ReadString(), pkg.ReadInt(), 1);
                        break;
                    case "give_item":
                        ItemUtil.GiveSerialized(pkg.ReadString());
                        break;
                    case "turnin_ok":
                        OnTurnInOk(pkg.ReadString(), pkg.ReadBool());
                        break;
                    case "msg":
                        var msg = pkg.ReadString();
                        // This key sets _tries to 6, which stops Tick from sending further hellos
                        // and lets TerritoryPending stop blocking.
                        if (msg == "msg_version") _tries = 6;
                        // Each argument is expanded through MsgArg before formatting, so the
                        // server can pass translation keys or quest reward references.
                        var arg1 = MsgArg(pkg.ReadString());
                        var arg2 = MsgArg(pkg.ReadString());
                        // Keys in ChatOnly go to the chat log, gold-coloured and with line breaks
                        // flattened to spaces; all others appear in the centre of the screen.
                        if (ChatOnly.Contains(msg))
                            ShowInChat("<color=#FFD54A>" + Translations.F(msg, arg1, arg2).Replace("\n", " ") + "</color>");
                        else
                            Show(Translations.F(msg, arg1, arg2));
                        break;
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Pacote do servidor inválido: " + e.Message); }
        }

        /// <summary>Argumentos de mensagem: "#chave" é rótulo de tradução, "@rw:id" é a recompensa
        /// oficial da missão.</summary>
        private static string MsgArg(string s)
        {
            // Empty gives "". "#kind_daily" becomes the translation of "kind_daily"; "@rw:q1"
            // becomes the reward text of quest "q1" in the current currency, or "" when that quest
            // is unknown; anything else is localised by QuestText.Loc.
            if (string.IsNullOrEmpty(s)) return "";
            if (s[0] == '#') return Translations.Get(s.Substring(1));
            if (s.StartsWith("@rw:", StringComparison.Ordinal))
            {
                var d = Quest(s.Substring(4));
                return d != null ? QuestText.Rewards(d, Currency) : "";
            }
            return QuestText.Loc(s);
        }

        /// <summary>
        /// Reads the whole server config in the exact order written; each list is cleared before
        /// refilling so a repeated hello replaces instead of appending. Ready is set only after the
        /// last field, so a failed read leaves the handshake open and Tick retries while attempts
        /// remain.
        /// </summary>
        private static void ReadHello(ZPackage pkg)
        {
            IsAdmin = pkg.ReadBool();
            Currency = pkg.ReadString();
            BankItems.Clear();
            var n = pkg.ReadInt();
            for (int i = 0; i < n; i++) BankItems.Add(pkg.ReadString());
            ListingDays.Clear();
            n = pkg.ReadInt();
            for (int i = 0; i < n; i++) ListingDays.Add(pkg.ReadInt());
            SaleTax = pkg.ReadInt();
            ListingFee = pkg.ReadInt();
            MailFee = pkg.ReadInt();
            MaxListings = pkg.ReadInt();
            MaxActive = pkg.ReadInt();
            GuildEnabled = pkg.ReadBool();
            VipLevels.Clear();
            n = pkg.ReadInt();
            // Object initializers evaluate in written order, so the level fields are consumed in
            // exactly the order listed here.
            for (int i = 0; i < n; i++)
                VipLevels.Add(new VipLevel
                {
                    Name = pkg.ReadString(), Slots = pkg.ReadInt(),
                    Desc = pkg.ReadString(), ShopOff = pkg.ReadInt(),
                    AucTax = pkg.ReadInt(), Listings = pkg.ReadInt(), Quests = pkg.ReadInt(),
                    Upkeep = pkg.ReadInt(), Orders = pkg.ReadInt(), Reward = pkg.ReadInt(),
                    Travel = pkg.ReadInt(), MailFree = pkg.ReadBool(),
                    OwnColor = pkg.ReadBool(), NameStyle = pkg.ReadBool(),
                    VaultOre = pkg.ReadBool(), Kit = pkg.ReadString()
                });
            VipPacks.Clear();
            n = pkg.ReadInt();
            for (int i = 0; i < n; i++)
                VipPacks.Add(new VipPack { Level = pkg.ReadInt(), Days = pkg.ReadInt(), Price = pkg.ReadLong() });
            VaultBase = pkg.ReadInt();
            VipTag = pkg.ReadString();
            VipColor = pkg.ReadString();
            // VipTag and VipColor may have changed and both are baked into cached decorated names,
            // so the caches are dropped.
            ClearNames();
            SetQuests(pkg.ReadString());
            // Eight guild ints sit in the middle of this package; ReadGuildConfig must keep its
            // own order for the reads that follow to line up.
            ReadGuildConfig(pkg);
            PoolPerDay = pkg.ReadInt();
            VaultBlockNonTeleport = pkg.ReadBool();
            TravelAllowMetal = pkg.ReadBool();
            CollectTakesItems = pkg.ReadBool();
            PartyMax = pkg.ReadInt();
            PvpMode = pkg.ReadString();
            TraderBank = pkg.ReadBool();
            // From this point Tick stops sending hello and runs the feature ticks.
            Ready = true;
            // Asks the server for a party sync as soon as the session is ready.
            Send("p_sync");
            NpcHammer.UpdateRecipe();
            // The spawn catalog is started only for admins.
            if (IsAdmin) SpawnCatalog.Begin();
            RaceMods.LogDetected();
            Plugin.Log.LogInfo($"Conectado ao servidor de NPCs ({Quests.Count} missões, admin: {IsAdmin}).");
        }

        /// <summary>
        /// Notifies the pool first, then clears both the list and the index, so invalid JSON leaves
        /// an empty quest set rather than a stale one. Null entries and entries without an id are
        /// skipped; a repeated id appears twice in the list but the index keeps the later one.
        /// </summary>
        private static void SetQuests(string json)
        {
            QuestRules.PoolChanged();
            Quests.Clear();
            QuestById.Clear();
            try
            {
                var file = Json.Deserialize<QuestFile>(json);
                if (file?.quests == null) return;
                foreach (var q in file.quests)
                    if (q != null && !string.IsNullOrEmpty(q.id))
                    {
                        // Normalised before it is stored, so every reader sees the normalised
                        // definition.
                        q.Normalize();
                        Quests.Add(q);
                        QuestById[q.id] = q; // O(1) em todo HUD e mapa, em vez de varrer a lista
                    }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Missões inválidas vindas do servidor: " + e.Message); }
        }

        /// <summary>
        /// Count, then prefab/amount pairs with amounts as longs; the target list is replaced, not
        /// merged.
        /// </summary>
        private static void ReadBank(ZPackage pkg, List<BankEntry> bank)
        {
            bank.Clear();
            var n = pkg.ReadInt();
            for (int i = 0; i < n; i++)
                bank.Add(new BankEntry { prefab = pkg.ReadString(), amount = pkg.ReadLong() });
        }

        /// <summary>
        /// The first field is the server's current time: a server reading 1000 while local UTC
        /// reads 990 sets _offset to 10, and Now then runs 10 seconds ahead of the local clock.
        /// </summary>
        private static void ReadState(ZPackage pkg)
        {
            // relógio do servidor
            _offset = pkg.ReadLong() - DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            ReadBank(pkg, MyBank);
            Guild = pkg.ReadString();
            ReadBank(pkg, GuildBank);
            States.Clear();
            var n = pkg.ReadInt();
            for (int i = 0; i < n; i++)
            {
                // The status is an int compared against QuestRules.Active elsewhere; per-objective
                // progress follows as a counted list of ints.
                var q = new QuestState { id = pkg.ReadString(), status = pkg.ReadInt() };
                int p = pkg.ReadInt();
                for (int k = 0; k < p; k++) q.progress.Add(pkg.ReadInt());
                q.completedAt = pkg.ReadLong();
                q.timesDone = pkg.ReadInt();
                States.Add(q);
            }
            Mail.Clear();
            n = pkg.ReadInt();
            for (int i = 0; i < n; i++)
                Mail.Add(new MailItem {
                    id = pkg.ReadLong(), item = pkg.ReadBool() ? "1" : "",
                    label = pkg.ReadString(), reason = pkg.ReadString(),
                    from = pkg.ReadString(), text = pkg.ReadString(),
                    currency = pkg.ReadLong(), prefab = pkg.ReadString(),
                    stack = pkg.ReadInt(), quality = pkg.ReadInt(), sentAt = pkg.ReadLong()
                });
            MyTag = pkg.ReadString();
            // One string is read and discarded so the VIP fields after it stay aligned.
            pkg.ReadString();
            MyVipUntil = pkg.ReadLong();
            MyVipLevel = pkg.ReadInt();
            VipKitLevel = pkg.ReadInt();
            MyVipColor = pkg.ReadString();
            // Last field of the state package; it tells Looks whether the guild cape is owned.
            Looks.GuildCapeOwned = pkg.ReadBool();
        }

        /// <summary>
        /// Replaces every tag and clears the name caches, because decorated names depend on these
        /// entries; a name repeated in the package keeps its last entry.
        /// </summary>
        private static void ReadTags(ZPackage pkg)
        {
            Tags.Clear();
            ClearNames();
            var n = pkg.ReadInt();
            for (int i = 0; i < n; i++)
                Tags[pkg.ReadString()] = new PlayerTag {
                    Tag = pkg.ReadString(), Color = pkg.ReadString(),
                    Vip = pkg.ReadBool(), VipColor = pkg.ReadString(), VipFont = pkg.ReadString(),
                    Title = pkg.ReadString(), Guild = pkg.ReadString(), GuildColor = pkg.ReadString()
                };
        }

        /// <summary>
        /// Replaces the registered NPC list that NeedsRegister, TravelPos and TravelName search.
        /// </summary>
        private static void ReadNpcs(ZPackage pkg)
        {
            Npcs.Clear();
            var n = pkg.ReadInt();
            for (int i = 0; i < n; i++)
                Npcs.Add(new NpcInfo
                {
                    uid = pkg.ReadString(), name = pkg.ReadString(),
                    x = pkg.ReadSingle(), y = pkg.ReadSingle(), z = pkg.ReadSingle(),
                    function = pkg.ReadInt(), quests = pkg.ReadString(),
                    travel = pkg.ReadString()
                });
        }

        /// <summary>
        /// Clears first so invalid JSON leaves no templates, then keeps only entries with an id;
        /// the hammer is refreshed even when parsing failed.
        /// </summary>
        private static void ReadTemplates(string json)
        {
            Templates.Clear();
            try
            {
                var file = Json.Deserialize<TemplateFile>(json);
                if (file?.templates != null)
                    Templates.AddRange(file.templates.Where(t => t != null && !string.IsNullOrEmpty(t.id)));
            }
            catch (Exception e) { Plugin.Log.LogWarning("Modelos de NPC inválidos: " + e.Message); }
            NpcHammer.RefreshTemplates();
        }

        /// <summary>
        /// Only admins after the handshake may save; the template goes out as a JSON string.
        /// </summary>
        internal static void SaveTemplate(NpcTemplate t)
        {
            if (!Ready || !IsAdmin || t == null) return;
            var json = Json.Serialize(t, false);
            Send("tpl_save", w => w.Write(json));
        }

        /// <summary>
        /// Admin-only; an empty id is ignored.
        /// </summary>
        internal static void DeleteTemplate(string id)
        {
            if (!Ready || !IsAdmin || string.IsNullOrEmpty(id)) return;
            Send("tpl_delete", w => w.Write(id));
        }

        /// <summary>
        /// Admin-only; needs a ZDO and a uid. Position, yaw, comma-joined quest ids, look and
        /// travel data are gathered first, then written in the order the server expects for
        /// "npc_reg".
        /// </summary>
        internal static void RegisterNpc(NpcComponent npc)
        {
            if (!Ready || !IsAdmin || npc == null || npc.Zdo == null || string.IsNullOrEmpty(npc.Uid)) return;
            var pos = npc.HomePos;
            // Only the yaw is sent; pitch and roll are dropped.
            var rot = npc.transform.eulerAngles.y;
            var quests = string.Join(",", npc.QuestIds);
            var look = ValheimNPCs.UI.NpcEditor.LookOf(npc.Zdo);
            var travel = npc.Travel;
            Send("npc_reg", w =>
            {
                w.Write(npc.Uid);
                w.Write(npc.Name);
                w.Write(pos.x);
                w.Write(pos.y);
                w.Write(pos.z);
                w.Write(rot);
                w.Write(npc.Function);
                w.Write(quests);
                w.Write(npc.Dialog);
                w.Write(npc.Access);
                w.Write(look);
                w.Write(travel);
            });
        }

        /// <summary>
        /// Admin-only; an empty uid is ignored.
        /// </summary>
        internal static void UnregisterNpc(string uid)
        {
            if (!Ready || !IsAdmin || string.IsNullOrEmpty(uid)) return;
            Send("npc_unreg", w => w.Write(uid));
        }

        /// <summary>O registro do NPC no servidor falta ou está desatualizado?</summary>
        internal static bool NeedsRegister(NpcComponent npc)
        {
            // An NPC the server has no record of always needs registering.
            var saved = Npcs.Find(n => n.uid == npc.Uid);
            if (saved == null) return true;
            var home = npc.HomePos;
            // The tolerance is 10 m when the NPC stands exactly at its home and 1 m otherwise: a
            // saved point 3 m from home passes in the first case (9 < 100) but not in the second
            // (9 > 1).
            var tol = home == npc.transform.position ? 10f : 1f;
            // Any change in name, function, quest list or travel data forces a new registration;
            // because && binds tighter than ||, the position test is a single term that needs both
            // a changed home and a distance beyond the tolerance.
            return saved.name != npc.Name || saved.function != npc.Function || saved.quests != string.Join(",", npc.QuestIds)
                || (saved.travel ?? "") != npc.Travel
                || new Vector3(saved.x, saved.y, saved.z) != home && (new Vector3(saved.x, saved.y, saved.z) - home).sqrMagnitude > tol * tol;
        }

        /// <summary>A missão tira da mochila os itens coletados ao entregar?
        /// takeItems 1: sempre; outro valor diferente de 0: nunca; 0: segue a
        /// config do servidor.</summary>
        internal static bool TakesItems(QuestDef d) =>
            d.takeItems != 0 ? d.takeItems == 1 : CollectTakesItems;

        /// <summary>Prioridade do tipo de missão: principal, guilda, diária, as demais.</summary>
        internal static int KindRank(QuestDef d) =>
            d.kind == "principal" ? 3 :
            d.guild ? 2 :
            d.kind == "diaria" ? 1 : 0;

        /// <summary>
        /// Declaration order is the priority order: MarkFor compares with &lt; and &gt;, so Ready
        /// outranks Talk, Talk outranks Available, and Available outranks InProgress.
        /// </summary>
        internal enum Mark { None, InProgress, Available, Talk, Ready }

        /// <summary>O marcador do NPC: pronta, em andamento, disponível ou conversar.</summary>
        internal static Mark MarkFor(string uid, string name, int function, List<string> questIds)
        {
            // Same result with the colour discarded.
            return MarkFor(uid, name, function, questIds, out _);
        }

        /// <summary>O marcador e a cor do tipo mais importante junto.</summary>
        internal static Mark MarkFor(string uid, string name, int function, List<string> questIds, out string color)
        {
            // Grey is what callers get when nothing applies or when the best mark is InProgress.
            color = "#9a9a9a";
            // Before the handshake no quest data exists, so no mark is shown.
            if (!Ready) return Mark.None;
            var best = Mark.None;
            QuestDef bestDef = null;
            // A target matches when it names either the NPC's uid or its display name.
            bool Is(string target) => QuestRules.Match(target, uid) || QuestRules.Match(target, name);
            // Keeps the highest mark; on an equal mark a later quest replaces the kept one only
            // when its KindRank is strictly higher. Two Available quests, daily (1) then main (3):
            // main wins; main first then daily: main stays.
            void Take(Mark m, QuestDef def)
            {
                if (m < best || (m == best && bestDef != null && KindRank(def) <= KindRank(bestDef))) return;
                best = m;
                bestDef = def;
            }
            foreach (var d in Quests)
            {
                // Event quests are shared by everyone and never mark an NPC.
                if (d.isEvent) continue;
                // Only quest-giver NPCs and those with function 0 can offer quests.
                bool offers = (function == NpcComponent.RoleQuest || function == 0) && Offers(d, uid, name, questIds);
                // Without a named turn-in NPC, quests are handed in where they were offered.
                bool turnInHere = string.IsNullOrEmpty(d.turnInNpc) ? offers : Is(d.turnInNpc);
                if (IsActive(d))
                {
                    // At the turn-in NPC an active quest shows Ready when complete and InProgress
                    // otherwise.
                    if (turnInHere) Take(IsComplete(d) ? Mark.Ready : Mark.InProgress, d);
                    for (int i = 0; i < d.objectives.Count; i++)
                    {
                        var o = d.objectives[i];
                        // Talk objectives aimed at this NPC mark it while unfinished and unlocked;
                        // deliverable objectives here mark it too.
                        if (o.IsTalk && Is(o.target) && Progress(d, i) < o.amount && Unlocked(d, i)) Take(Mark.Talk, d);
                        if (DeliverIndexOk(d, i, uid, name)) Take(Mark.Talk, d);
                    }
                }
                else if (offers && CanAccept(d) == null) Take(Mark.Available, d);
            }
            // InProgress keeps the grey default; every other mark takes the colour of the winning
            // quest's kind.
            if (bestDef != null && best != Mark.InProgress) KindTag(bestDef, out _, out color);
            return best;
        }

        /// <summary>
        /// Unlike SyncClock, this updates the offset even when the server time field is zero or
        /// negative.
        /// </summary>
        private static void ReadAdminPlayers(ZPackage pkg)
        {
            _offset = pkg.ReadLong() - DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            AdminPlayers.Clear();
            var n = pkg.ReadInt();
            for (int i = 0; i < n; i++)
                AdminPlayers.Add(new PlayerData
                {
                    id = pkg.ReadLong(), name = pkg.ReadString(),
                    tag = pkg.ReadString(), tagColor = pkg.ReadString(),
                    vipUntil = pkg.ReadLong(), vipLevel = pkg.ReadInt()
                });
        }

        /// <summary>
        /// Styled results by name; the three caches are cleared together whenever tags or VIP badge
        /// settings change, and on Reset.
        /// </summary>
        private static readonly Dictionary<string, string> NameCache =
            new Dictionary<string, string>();
        /// <summary>
        /// Decorate results for the single-line layout; kept apart from the two-line layout because
        /// both produce different text for the same name.
        /// </summary>
        private static readonly Dictionary<string, string> DecoratedCache = new Dictionary<string, string>();
        private static readonly Dictionary<string, string> DecoratedTwoLineCache = new Dictionary<string, string>();

        /// <summary>
        /// Needed whenever Tags, VipTag or VipColor change, because the cached strings embed them.
        /// </summary>
        private static void ClearNames()
        {
            NameCache.Clear();
            DecoratedCache.Clear();
            DecoratedTwoLineCache.Clear();
        }

        /// <summary>O nome pronto para pôr no HoverText: VIP, tag e título nas cores
        /// do jogador, o jogador no estilo comprado. Em duas linhas, as etiquetas
        /// ficam menores, em cima do nome.</summary>
        internal static string Decorate(string name, bool twoLines = false)
        {
            // Names starting with '<' already carry markup and pass through untouched, as do names
            // without a tag entry.
            if (string.IsNullOrEmpty(name) || name[0] == '<' || !Tags.ContainsKey(name)) return name;
            var cache = twoLines ? DecoratedTwoLineCache : DecoratedCache;
            if (cache.TryGetValue(name, out var hit)) return hit;
            // When the cache exceeds 500 entries it is emptied before the insert, so it grows to
            // 501 entries and then starts over.
            if (cache.Count > 500) cache.Clear();
            return cache[name] = BuildDecorated(name, twoLines);
        }

        /// <summary>
        /// Badges are ordered VIP tag, player tag, title, then guild and name. For a VIP with tag
        /// "ABC" in guild "G": one line gives "[VIP] [ABC] [G] Name"; two lines put "[VIP] [ABC]"
        /// at 80% size above "[G] Name". Server colours pass through SafeColor first.
        /// </summary>
        private static string BuildDecorated(string name, bool twoLines)
        {
            var p = Tags[name];
            var parts = new List<string>();
            if (p.Vip && !string.IsNullOrEmpty(VipTag))
                parts.Add("<color=" + SafeColor(VipColor, "#FFD54A") + ">[" + VipTag + "]</color>");
            if (!string.IsNullOrEmpty(p.Tag))
                parts.Add("<color=" + SafeColor(p.Color, "#FFFFFF") + ">[" + p.Tag + "]</color>");
            if (!string.IsNullOrEmpty(p.Title))
                parts.Add("<color=#FF9F43>[" + p.Title + "]</color>");
            // a guilda vem logo antes do nome
            var head = (string.IsNullOrEmpty(p.Guild) ? "" :
                "<color=" + SafeColor(p.GuildColor, "#9AE3FF") + ">[" + p.Guild + "]</color> ")
                + (p.Vip
                    ? NameStyle.Apply(name, string.IsNullOrEmpty(p.VipColor) ? VipColor : p.VipColor,
                        p.VipFont, "#FFD54A")
                    : name);
            // Without badges both layouts return the same head.
            if (parts.Count == 0) return head;
            var tags = string.Join(" ", parts);
            if (!twoLines) return tags + " " + head;
            return "<size=80%>" + tags + "</size>\n" + head;
        }

        /// <summary>Só o nome do jogador no estilo comprado.</summary>
        internal static string Styled(string name)
        {
            // Nomes já enfeitados e nomes sem VIP passam direto.
            if (string.IsNullOrEmpty(name) || name[0] == '<'
                || !Tags.TryGetValue(name, out var p) || !p.Vip) return name;
            // Cached under the same 500-entry rule as Decorate.
            if (NameCache.TryGetValue(name, out var hit)) return hit;
            if (NameCache.Count > 500) NameCache.Clear();
            return NameCache[name] = NameStyle.Apply(name, string.IsNullOrEmpty(p.VipColor) ? VipColor : p.VipColor, p.VipFont, "#FFD54A");
        }

        /// <summary>Cor válida que o servidor mandou, ou o padrão.</summary>
        internal static string SafeColor(string c, string fallback)
        {
            // Accepts anything Unity's HTML colour parser accepts, such as "#RRGGBB" or a colour
            // name, so a bad value cannot break the rich-text tag it is inserted into.
            return !string.IsNullOrEmpty(c) && UnityEngine.ColorUtility.TryParseHtmlString(c, out _) ? c : fallback;
        }

        /// <summary>
        /// Replaces the recipient list with id/name pairs in server order.
        /// </summary>
        private static void ReadPlayers(ZPackage pkg)
        {
            MailPlayers.Clear();
            var n = pkg.ReadInt();
            for (int i = 0; i < n; i++)
                MailPlayers.Add(new KeyValuePair<long, string>(pkg.ReadLong(), pkg.ReadString()));
        }

        /// <summary>
        /// Starts with a clock sample because MyListings and expiry texts compare expiresAt with
        /// Now.
        /// </summary>
        private static void ReadListings(ZPackage pkg)
        {
            _offset = pkg.ReadLong() - DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            Listings.Clear();
            var n = pkg.ReadInt();
            for (int i = 0; i < n; i++)
                Listings.Add(new Listing
                {
                    id = pkg.ReadLong(), sellerId = pkg.ReadLong(), sellerName = pkg.ReadString(),
                    prefab = pkg.ReadString(), itemName = pkg.ReadString(), stack = pkg.ReadInt(), quality = pkg.ReadInt(),
                    price = pkg.ReadLong(), expiresAt = pkg.ReadLong()
                });
        }

        /// <summary>O servidor aceitou a entrega: encerra a missão aqui, no cliente,
        /// tirando os itens coletados e dando as recompensas.</summary>
        private static void OnTurnInOk(string id, bool mailed)
        {
            // Unknown quests and guild quests are ignored here; only personal quests are finished
            // on this side.
            var def = Quest(id);
            if (def == null || def.guild) return;
            // Collected items are removed only when TakesItems says so, taking each objective's
            // amount of its first target prefab.
            if (TakesItems(def))
                foreach (var o in def.objectives)
                    if (o.IsCollect) ItemUtil.Remove(QuestRules.FirstTarget(o.target), o.amount);
            // When the server mailed the rewards, no items are given here; XP and skill gains
            // still are.
            if (!mailed)
                foreach (var r in def.rewardItems) ItemUtil.Give(r.prefab, r.amount, r.quality);
            if (def.rewardXp > 0) LevelXp.Quest(def.rewardXp, "ValheimNPCs: " + def.id);
            // Raised by name through CheatRaiseSkill; a failure is logged at debug level and the
            // rest of the completion still runs.
            if (def.rewardSkillLevels > 0 && ParseSkill(def.rewardSkill, out var sk) && Player.m_localPlayer != null)
                try { Player.m_localPlayer.GetSkills().CheatRaiseSkill(sk.ToString(), def.rewardSkillLevels, true); }
                catch (Exception e) { Plugin.Log.LogDebug("Treino da missão: " + e.Message); }
            // The API event fires before the message, whatever was mailed.
            ValheimNPCsAPI.FireQuestCompleted(def.id);
            var msg = Translations.F("msg_quest_complete", QuestText.Loc(def.title));
            if (!string.IsNullOrEmpty(def.completeText)) msg += "\n" + QuestText.Loc(def.completeText);
            if (mailed) msg += "\n" + Translations.Get("msg_rewards_mailed");
            Show(msg);
        }

        // ----- leitura de estado -----

        internal static QuestDef Quest(string id)
        {
            // Null for an empty or unknown id; the lookup ignores case.
            return string.IsNullOrEmpty(id) || !QuestById.TryGetValue(id, out var q) ? null : q;
        }

        /// <summary>
        /// State has three homes: none for events, the guild view for guild quests, and States for
        /// everything else.
        /// </summary>
        internal static QuestState State(string id)
        {
            var def = Quest(id);
            if (def != null && def.isEvent) return null; // evento: estado mora em Event, não em States
            if (def != null && def.guild) return GuildQuestState(def.id);
            return QuestRules.Find(States, id);
        }

        /// <summary>
        /// True only when a state exists and its status is Active.
        /// </summary>
        internal static bool IsActive(QuestDef def)
            => State(def.id) is QuestState s && s.status == QuestRules.Active;

        /// <summary>
        /// Personal collect objectives count the items in the inventory right now, so dropping
        /// items lowers progress; skill objectives read the current skill level; all others use
        /// stored progress, and only while the quest is active and the index is within the list.
        /// </summary>
        internal static int Progress(QuestDef def, int i)
        {
            var o = def.objectives[i];
            if (o.IsCollect && !def.guild) return ItemUtil.Count(QuestRules.FirstTarget(o.target));
            if (o.IsSkill) return SkillLevel(o.target);
            var s = State(def.id);
            return s != null && s.status == QuestRules.Active && i < s.progress.Count ? s.progress[i] : 0;
        }

        /// <summary>
        /// A quest without objectives counts as complete.
        /// </summary>
        internal static bool IsComplete(QuestDef def)
        {
            for (int i = 0; i < def.objectives.Count; i++)
                if (Progress(def, i) < def.objectives[i].amount) return false;
            return true;
        }

        /// <summary>
        /// Returns null when the quest can be taken, otherwise the translation key of the first
        /// failing check: event, branch already taken, race condition, any other condition, today's
        /// pool, then the personal or guild limits.
        /// </summary>
        internal static string CanAccept(QuestDef def)
        {
            if (def != null && def.isEvent) return "msg_quest_unknown";
            if (def != null && BranchTaken(def)) return "msg_quest_done";
            if (def != null && def.conditions.Any(c => RaceMods.IsRaceCondition(c.key) && !ValheimNPCsAPI.Check(c)))
                return "msg_quest_race";
            if (def != null && def.conditions.Any(c => !ValheimNPCsAPI.Check(c))) return "msg_quest_condition";
            // Fora do sorteio de hoje ninguém pega — e
            // quem já a tem termina e entrega do mesmo jeito.
            if (def != null && !QuestRules.InPoolToday(def, Quests, Now, PoolPerDay) && !IsActive(def))
                return "msg_quest_not_today";
            // Personal quests and a null definition are settled by QuestRules against the personal
            // limit, VIP bonus included.
            if (def == null || !def.guild) return QuestRules.CanAccept(def, States, Now, MyMaxActive);
            // Guild quests need full membership, not guest access, and the manage-quests right;
            // the limit is GuildMaxQuests over the guild's own quest list.
            if (MyGuild == null || GuestOnly) return "msg_no_guild";
            if (!CanGuild(GuildRights.ManageQuests)) return "msg_g_no_perm";
            return QuestRules.CanAccept(def, MyGuild.quests.Cast<QuestState>().ToList(), Now, GuildMaxQuests);
        }

        /// <summary>Ramo já escolhido: outra missão que é escolha desta já tem estado.
        /// Ninguém faz o mesmo caminho duas vezes.</summary>
        private static bool BranchTaken(QuestDef def)
        {
            // True when any choice that is neither a reply nor an end points to another existing
            // quest that already has a state; choices naming this same quest are excluded.
            return def.choices.Any(c =>
                !c.IsReply && !c.IsEnd && !string.Equals(c.action, def.id, StringComparison.OrdinalIgnoreCase)
                && Quest(c.action) != null && State(c.action) != null);
        }

        /// <summary>
        /// Reads the personal or guild bank through Bank.Get.
        /// </summary>
        internal static long Balance(string prefab, bool guild = false)
        {
            var bank = guild ? GuildBank : MyBank;
            return Bank.Get(bank, prefab);
        }

        // ----- evento do mapa: missão de todo mundo -----

        internal static EventView Event;
        /// <summary>
        /// ZDO keys stamped on hunt creatures by SpawnHunt; KHunt holds the hunt id that
        /// IsHuntTarget checks.
        /// </summary>
        internal const string KHunt = "vnpc_hunt";
        /// <summary>
        /// Position of the creature within its spawn group, reported back by HuntDied.
        /// </summary>
        internal const string KHuntIndex = "vnpc_hunt_i";
        /// <summary>
        /// Bonus fractions and scale are written only when they differ from the plain creature.
        /// </summary>
        internal const string KHuntHp = "vnpc_hunt_hp";
        internal const string KHuntDmg = "vnpc_hunt_dmg";
        internal const string KHuntDef = "vnpc_hunt_def";
        internal const string KHuntScale = "vnpc_hunt_scale";
        /// <summary>
        /// Set to 1 on creatures whose XP reward was rolled for the hunt.
        /// </summary>
        internal const string KHuntXp = "vnpc_hunt_xp";
        /// <summary>
        /// Hashes of the same key strings, precomputed for ZDO lookups by hash; each must stay
        /// identical to its string constant above.
        /// </summary>
        internal static readonly int HHuntHp = ("vnpc_hunt_hp").GetStableHashCode();
        internal static readonly int HHuntDmg = ("vnpc_hunt_dmg").GetStableHashCode();
        internal static readonly int HHuntDef = ("vnpc_hunt_def").GetStableHashCode();
        internal static readonly int HHuntScale = ("vnpc_hunt_scale").GetStableHashCode();

        /// <summary>
        /// Null unless an event exists, names a quest, and that quest is known.
        /// </summary>
        internal static QuestDef EventDef => Event != null && !string.IsNullOrEmpty(Event.quest) ? Quest(Event.quest) : null;

        /// <summary>
        /// Zero when no event exists or the index lies beyond the progress list.
        /// </summary>
        internal static int EventProgress(int i)
            => Event != null && i < Event.progress.Count ? Event.progress[i] : 0;

        /// <summary>
        /// Missing lists are replaced with empty ones so readers can iterate without null checks;
        /// invalid JSON leaves no event at all.
        /// </summary>
        private static void ReadEvent(string json)
        {
            try
            {
                Event = Json.Deserialize<EventView>(json);
                if (Event != null)
                {
                    if (Event.progress == null) Event.progress = new List<int>();
                    if (Event.finishers == null) Event.finishers = new List<string>();
                    if (Event.schedules == null) Event.schedules = new List<EventSchedule>();
                    if (Event.history == null) Event.history = new List<EventResult>();
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Evento inválido vindo do servidor: " + e.Message);
                Event = null;
            }
        }

        /// <summary>
        /// Always goes to chat, with three expanded arguments and line breaks flattened.
        /// </summary>
        private static void ReadAnnounce(ZPackage pkg)
        {
            var msg = pkg.ReadString();
            var a1 = MsgArg(pkg.ReadString());
            var a2 = MsgArg(pkg.ReadString());
            var a3 = MsgArg(pkg.ReadString());
            ShowInChat("<color=#FFD54A>" + Translations.F(msg, a1, a2, a3).Replace("\n", " ") + "</color>");
        }

        /// <summary>
        /// Gives as much as held, up to what is still missing: needing 50 with 30 done and 12 held
        /// sends 12; holding 40 sends 20. The items leave the inventory before the request is sent.
        /// </summary>
        internal static void EventContribute(int index)
        {
            var d = EventDef;
            if (d == null || index < 0 || index >= d.objectives.Count) return;
            var o = d.objectives[index];
            var prefab = QuestRules.FirstTarget(o.target);
            var n = Math.Min(ItemUtil.Count(prefab), o.amount - EventProgress(index));
            if (n <= 0) return;
            ItemUtil.Remove(prefab, n);
            Send("ev_contrib", w =>
            {
                w.Write(index);
                w.Write(n);
            });
        }

        // ----- comércio entre jogadores -----

        internal static ShopView Shop;
        /// <summary>
        /// Personal vault view; ReadVault routes each package here or to GuildVault by its guild
        /// flag.
        /// </summary>
        internal static VaultView Vault;
        internal static VaultView GuildVault;

        /// <summary>
        /// Clears the old view first, so screens show nothing until the server answers; a null NPC
        /// is sent as "".
        /// </summary>
        internal static void RequestShop(string npc)
        {
            Shop = null;
            Send("shop_view", w => w.Write(npc ?? ""));
        }

        /// <summary>
        /// A failed parse leaves no shop view.
        /// </summary>
        private static void ReadShop(string json)
        {
            try { Shop = Json.Deserialize<ShopView>(json); }
            catch (Exception e) { Shop = null; Plugin.Log.LogWarning("Loja inválida vinda do servidor: " + e.Message); }
        }

        /// <summary>
        /// Reads direction, item, amount and coins, shows the result, then raises the matching
        /// bought or sold API event.
        /// </summary>
        private static void ReadShopDone(ZPackage pkg)
        {
            bool buy = pkg.ReadBool();
            var item = pkg.ReadString();
            int amount = pkg.ReadInt();
            long coins = pkg.ReadLong();
            Show(Translations.F(buy ? "msg_shop_bought" : "msg_shop_sold",
                $"{amount}x {ItemUtil.ItemName(item)}", $"{coins} {ItemUtil.ItemName(Currency)}"));
            if (buy) ValheimNPCsAPI.FireItemBought(item, amount);
            else ValheimNPCsAPI.FireItemSold(item, amount);
        }

        /// <summary>
        /// A null result changes neither view; an empty slot list is filled in so readers can
        /// iterate.
        /// </summary>
        private static void ReadVault(string json)
        {
            try
            {
                var v = Json.Deserialize<VaultView>(json);
                if (v == null) return;
                if (v.slots == null) v.slots = new List<VaultSlot>();
                if (v.guild) GuildVault = v; else Vault = v;
            }
            catch (Exception e) { Plugin.Log.LogWarning("Banco inválido vindo do servidor: " + e.Message); }
        }

        /// <summary>Guarda um item da mochila no banco. O servidor decide se cabe.</summary>
        internal static void VaultPut(ItemDrop.ItemData item, int amount, bool guild)
        {
            // The item must still be in the inventory; equipped items are refused with a message.
            var me = Player.m_localPlayer;
            if (me == null || item == null || amount <= 0 || !me.GetInventory().ContainsItem(item)) return;
            if (item.m_equipped) { Show(Translations.Get("msg_vault_equipped")); return; }
            // The amount is capped at the stack, and a clone carrying that amount is serialised;
            // empty serialisation aborts before anything is removed.
            amount = Math.Min(amount, item.m_stack);
            var copy = item.Clone();
            copy.m_stack = amount;
            var b64 = ItemUtil.Serialize(copy);
            if (string.IsNullOrEmpty(b64)) return;
            var prefab = item.m_dropPrefab != null ? item.m_dropPrefab.name : "";
            // some da mochila agora; o item volta se o servidor não guardar
            me.GetInventory().RemoveItem(item, amount);
            // Schedules an inventory save because items were just removed.
            ItemUtil.SaveSoon();
            Send("vault_put", w =>
            {
                w.Write(guild);
                w.Write(b64);
                w.Write(prefab);
                w.Write(amount);
            });
        }

        /// <summary>
        /// The amount is capped at the slot's stack, and zero or less sends nothing.
        /// </summary>
        internal static void VaultTake(VaultSlot s, int amount, bool guild)
        {
            amount = Math.Min(amount, s.stack);
            if (amount <= 0) return;
            // cabe na mochila antes de pedir
            if (!ItemUtil.CheckSpace(s.prefab, amount, s.quality)) return;
            Send("vault_take", w =>
            {
                w.Write(guild);
                w.Write(s.slot);
                w.Write(amount);
            });
        }

        // ----- pedidos de farm entre jogadores -----

        internal static readonly List<PlayerOrder> Orders = new List<PlayerOrder>();
        /// <summary>
        /// Order limits default here and are replaced whenever an "orders" package arrives.
        /// </summary>
        internal static int MaxOrders = 5;
        internal static int OrderMaxDays = 7;
        internal static bool OrderNoLimit = true;
        /// <summary>
        /// Size of the daily quest pool, from the hello reply; used by InPoolToday checks.
        /// </summary>
        internal static int PoolPerDay = 3;
        /// <summary>
        /// Server switch read from the hello reply.
        /// </summary>
        internal static bool VaultBlockNonTeleport = true;

        /// <summary>
        /// Server limit plus the VIP level's extra orders.
        /// </summary>
        internal static int MyMaxOrders => MaxOrders + (MyVip?.Orders ?? 0);

        /// <summary>
        /// A negative price is treated as 0 before the VIP travel discount is applied.
        /// </summary>
        internal static long TravelPrice(TravelDest d) => VipRules.Off(System.Math.Max(0L, d.price), MyVip?.Travel ?? 0);

        /// <summary>
        /// The JSON string is read before parsing starts, so even when parsing throws, the three
        /// config fields after it are still read in line.
        /// </summary>
        private static void ReadOrders(ZPackage pkg)
        {
            SyncClock(pkg.ReadLong());
            Orders.Clear();
            try
            {
                var file = Json.Deserialize<OrderFile>(pkg.ReadString());
                if (file?.orders != null) Orders.AddRange(file.orders.Where(o => o != null));
            }
            catch (Exception e) { Plugin.Log.LogWarning("Pedidos inválidos vindos do servidor: " + e.Message); }
            MaxOrders = pkg.ReadInt();
            OrderMaxDays = pkg.ReadInt();
            OrderNoLimit = pkg.ReadBool();
        }

        /// <summary>
        /// Requires the whole amount; the items leave the inventory before the request is sent.
        /// </summary>
        internal static void FillOrder(PlayerOrder o)
        {
            if (ItemUtil.Count(o.prefab) < o.amount)
            {
                Show(Translations.Get("msg_ord_not_enough"));
                return;
            }
            ItemUtil.Remove(o.prefab, o.amount);
            Send("ord_fill", w =>
            {
                w.Write(o.id);
                w.Write(o.prefab);
                w.Write(o.amount);
            });
        }

        // ----- guerra de guildas 1 contra 1 -----

        internal static readonly List<GuildWar> Wars = new List<GuildWar>();
        /// <summary>
        /// War settings below keep these defaults until an "wars" package overwrites them in
        /// ReadWars order.
        /// </summary>
        internal static int WarCost;
        internal static int WarMinutes = 30;
        internal static bool WarForcePvp = true;
        internal static int WarBonus = 20;
        internal static bool WarKeepLoot = true;
        internal static bool WarRespawn = true;
        internal static int WarBannerSeconds = 20;
        /// <summary>
        /// Reads the player's debug flag through reflection, handling a static or an instance
        /// field; false when the field is missing, or when it is per instance and no player exists.
        /// </summary>
        internal static bool InDebugMode
        {
            get
            {
                var me = Player.m_localPlayer;
                if (DebugModeField == null || (!DebugModeField.IsStatic && me == null)) return false;
                return (bool)DebugModeField.GetValue(DebugModeField.IsStatic ? null : me);
            }
        }
        /// <summary>
        /// Resolved once at type initialisation; the property above only reads it when called.
        /// </summary>
        private static readonly FieldInfo DebugModeField = AccessTools.Field(typeof(Player), "m_debugMode");
        internal static int WarMaxMercs;
        internal static int WarMercPercent;
        internal static int WarMaxAllies;
        internal static int WarPrepMinutes;
        internal static int WarPtsKill;
        internal static int WarPtsLeader;
        internal static int WarPtsBanner;
        internal static int WarPtsPoint;
        internal static int WarPtsSmaller;
        internal static int WarPoints;
        internal static int WarSameVictim;
        internal static int WarMinKills;
        internal static int WarTruceDays;
        internal static int WarTitleDays;
        internal static string WarTitle = "";
        internal static float WarZoneRadius;
        /// <summary>
        /// Compared in lower case by WarTick: "pvp" keeps PvP on, "pve" keeps it off, anything
        /// else, including this default, leaves the choice to the player.
        /// </summary>
        internal static string PvpMode = "Livre";
        internal static int WarBannerDown;

        /// <summary>
        /// Parses the war list, fills missing member lists so MySide can call Contains, then reads
        /// the war settings that follow the JSON in a fixed order.
        /// </summary>
        private static void ReadWars(ZPackage pkg)
        {
            SyncClock(pkg.ReadLong());
            Wars.Clear();
            try
            {
                var file = Json.Deserialize<WarFile>(pkg.ReadString());
                if (file?.wars != null) Wars.AddRange(file.wars.Where(w => w != null));
                foreach (var w in Wars)
                {
                    if (w.attackerMembers == null) w.attackerMembers = new List<long>();
                    if (w.defenderMembers == null) w.defenderMembers = new List<long>();
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Guerras inválidas vindas do servidor: " + e.Message); }
            WarCost = pkg.ReadInt();
            WarMinutes = pkg.ReadInt();
            WarForcePvp = pkg.ReadBool();
            WarBonus = pkg.ReadInt();
            WarKeepLoot = pkg.ReadBool();
            WarRespawn = pkg.ReadBool();
            WarBannerSeconds = pkg.ReadInt();
            WarMaxMercs = pkg.ReadInt();
            WarMercPercent = pkg.ReadInt();
            WarMaxAllies = pkg.ReadInt();
            WarPrepMinutes = pkg.ReadInt();
            WarPtsKill = pkg.ReadInt();
            WarPtsLeader = pkg.ReadInt();
            WarPtsBanner = pkg.ReadInt();
            WarPtsPoint = pkg.ReadInt();
            WarPtsSmaller = pkg.ReadInt();
            WarPoints = pkg.ReadInt();
            WarSameVictim = pkg.ReadInt();
            WarMinKills = pkg.ReadInt();
            WarTruceDays = pkg.ReadInt();
            WarTitleDays = pkg.ReadInt();
            WarTitle = pkg.ReadString();
            WarZoneRadius = pkg.ReadSingle();
            WarBannerDown = pkg.ReadInt();
        }

        /// <summary>Placar, capturas e bandeiras de cada guerra, a cada instante.</summary>
        private static void ReadWarStatus(ZPackage pkg)
        {
            // Every field of an entry is read before the war is looked up, so an unknown id is
            // skipped without shifting the entries after it.
            var n = pkg.ReadInt();
            for (int i = 0; i < n; i++)
            {
                var id = pkg.ReadString();
                var aScore = pkg.ReadInt();
                var dScore = pkg.ReadInt();
                var aKills = pkg.ReadInt();
                var dKills = pkg.ReadInt();
                var aCapture = pkg.ReadSingle();
                var dCapture = pkg.ReadSingle();
                var aDown = pkg.ReadLong();
                var dDown = pkg.ReadLong();
                var count = pkg.ReadInt();
                var owners = new int[count];
                for (int k = 0; k < count; k++) owners[k] = pkg.ReadInt();
                var w = Wars.Find(x => x.id == id);
                if (w == null) continue;
                w.attackerScore = aScore;
                w.defenderScore = dScore;
                w.attackerKills = aKills;
                w.defenderKills = dKills;
                w.aCapture = aCapture;
                w.dCapture = dCapture;
                w.aBannerDown = aDown;
                w.dBannerDown = dDown;
                // Capture owners are copied only up to the shorter of the two lists.
                if (w.points != null)
                    for (int k = 0; k < count && k < w.points.Count; k++) w.points[k].owner = owners[k];
            }
        }

        /// <summary>
        /// Pending mercenary offers, at most one per war; WarTick drops expired ones.
        /// </summary>
        internal static readonly List<MercInvite> MercInvites = new List<MercInvite>();

        /// <summary>
        /// Until is in Time.time seconds, set 120 seconds after arrival.
        /// </summary>
        internal class MercInvite
        {
            public string War;
            public string Guild;
            public string Enemy;
            public int Percent;
            public float Until;
        }

        /// <summary>
        /// Unfinished wars where the local player is on either side.
        /// </summary>
        internal static System.Collections.Generic.IEnumerable<GuildWar> MyWars => Wars.Where(w => !w.done && MySide(w) != 0);

        /// <summary>
        /// 1 for attacker, 2 for defender, 0 for neither; the attacker list is checked first.
        /// </summary>
        internal static int MySide(GuildWar w)
            => w.attackerMembers.Contains(MyId) ? 1 : w.defenderMembers.Contains(MyId) ? 2 : 0;

        /// <summary>
        /// A newer offer for the same war replaces the old one; the chat line includes the
        /// configured guild key.
        /// </summary>
        private static void ReadMercInvite(ZPackage pkg)
        {
            var inv = new MercInvite
            {
                War = pkg.ReadString(), Guild = pkg.ReadString(), Enemy = pkg.ReadString(),
                Percent = pkg.ReadInt(), Until = Time.time + 120f
            };
            MercInvites.RemoveAll(i => i.War == inv.War);
            MercInvites.Add(inv);
            ShowInChat("<color=#FF8A7A>" + Translations.F("msg_war_merc_in", inv.Guild, inv.Enemy, Plugin.GuildKey.Value.ToString()) + "</color>");
        }

        /// <summary>
        /// Removes the offer locally before answering and bumps Version so the list redraws.
        /// </summary>
        internal static void AnswerMerc(MercInvite inv, bool yes)
        {
            MercInvites.Remove(inv);
            Send("war_merc_answer", w =>
            {
                w.Write(inv.War);
                w.Write(yes);
            });
            Version++;
        }

        /// <summary>Marca do troféu de guerra no item.</summary>
        internal const string WarTrophyKey = "ValheimNPCs.WarTrophy";

        /// <summary>
        /// Builds one trophy item from the prefab's item data and tags it with the war id; an
        /// unknown prefab gives nothing.
        /// </summary>
        private static void GiveWarTrophy(ZPackage pkg)
        {
            var prefab = pkg.ReadString();
            var war = pkg.ReadString();
            var src = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            var drop = src != null ? src.GetComponent<ItemDrop>() : null;
            if (drop == null) return;
            var item = drop.m_itemData.Clone();
            item.m_dropPrefab = src;
            item.m_stack = 1;
            // A new dictionary is built from the existing entries plus the trophy key, so the key
            // is never added to the dictionary the clone started with.
            item.m_customData = new Dictionary<string, string>(item.m_customData ?? new Dictionary<string, string>())
            {
                [WarTrophyKey] = war
            };
            // A true result shows the dropped notice.
            if (ItemUtil.AddOrDrop(item)) Show(Translations.Get("msg_dropped"));
            ShowInChat("<color=#FFD54A>" + Translations.F("msg_war_trophy", ItemUtil.ItemName(prefab), war) + "</color>");
        }

        /// <summary>Anota o último jogador que acertou o jogador local.</summary>
        internal static void NoteHitBy(long playerId)
        {
            // OnLocalDeath uses these two values when no direct killer is known.
            _lastPlayerHitBy = playerId;
            _lastPlayerHitAt = Time.time;
        }

        /// <summary>Morte na zona de guerra: pode ficar sem túmulo e voltar na bandeira
        /// do próprio lado. Sem matador direto, vale quem acertou nos últimos 15 segundos.</summary>
        internal static long OnLocalDeath(Player me, Player killer)
        {
            // Cleared at every death so a previous war death does not carry over.
            WarDeath = false;
            _respawnWar = null;
            // Uses the direct killer, else whoever hit within the last 15 seconds, else 0: a hit
            // at 100 s with death at 110 s credits that player; death at 120 s credits no one.
            var killerId = killer != null ? killer.GetPlayerID()
                : Time.time - _lastPlayerHitAt < 15f ? _lastPlayerHitBy : 0L;
            // Killing oneself counts as no killer.
            if (me != null && killerId == me.GetPlayerID()) killerId = 0L;
            // Deaths without a player killer never get war handling.
            if (killerId == 0L || me == null) return killerId;
            var pos = me.transform.position;
            // Prefers an own war whose zone contains the death point, falling back to the zone
            // WarTick last saw.
            var w = MyWars.FirstOrDefault(x => !x.done && x.zoneRadius > 0 && x.InZone(pos.x, pos.z)) ?? WarZoneHere;
            if (w == null || w.done) return killerId;
            // The no-grave flag copies WarKeepLoot; the respawn at the banner is armed only when
            // respawn is enabled and the war is live.
            WarDeath = WarKeepLoot;
            if (WarRespawn && w.live) { _respawnWar = w.id; _deadBody = me; }
            Plugin.Log.LogInfo($"Morte na zona de guerra ({w.attackerName} x {w.defenderName}): sem túmulo = {WarDeath}.");
            return killerId;
        }

        /// <summary>Volta na bandeira do próprio lado assim que o jogador respawna.</summary>
        private static void RespawnTick(Player me)
        {
            // Waits until the local player is a different, living object than the one that died,
            // which is the state after respawning.
            if (_respawnWar == null || me == null || me == _deadBody || me.IsDead()) return;
            var w = Wars.Find(x => x.id == _respawnWar);
            // The pending respawn is cleared before the war is checked, so there is only ever one
            // attempt.
            _respawnWar = null;
            _deadBody = null;
            var side = w != null && w.live ? MySide(w) : 0;
            if (side == 0) return;
            // Side 1 uses the attacker banner, side 2 the defender banner; the point is lifted 0.5
            // m above the ground.
            var bx = side == 1 ? w.aBannerX : w.dBannerX;
            var bz = side == 1 ? w.aBannerZ : w.dBannerZ;
            var pos = new Vector3(bx, V.GroundY(bx, bz) + 0.5f, bz);
            me.TeleportTo(pos, me.transform.rotation, true);
            ShowInChat("<color=#FF8A7A>" + Translations.Get("msg_war_respawn") + "</color>");
        }

        private static string _respawnWar;
        private static Player _deadBody;
        private static long _lastPlayerHitBy;
        /// <summary>
        /// Starts far in the past so no hit counts before the first one is noted.
        /// </summary>
        private static float _lastPlayerHitAt = -100f;
        /// <summary>
        /// Set by OnLocalDeath from WarKeepLoot for a death inside a war zone.
        /// </summary>
        internal static bool WarDeath;
        /// <summary>
        /// True only while PvP is on because WarTick turned it on, outside "pvp" mode.
        /// </summary>
        internal static bool PvpByWar;
        /// <summary>
        /// Rebuilt on every WarTick from the opposing member lists of the player's wars.
        /// </summary>
        internal static readonly HashSet<long> WarEnemies = new HashSet<long>();
        /// <summary>
        /// The zone war the player stands in, or null.
        /// </summary>
        internal static GuildWar WarZoneHere;
        /// <summary>
        /// When false, Travel refuses while the inventory holds items that cannot be teleported.
        /// </summary>
        internal static bool TravelAllowMetal;

        /// <summary>
        /// The player's wars that have a zone radius.
        /// </summary>
        internal static System.Collections.Generic.IEnumerable<GuildWar> MyWarZones => MyWars.Where(w => w.zoneRadius > 0);

        // A zona de guerra liga o PvP, e o modo do servidor manda no resto:
        // PvP mantém ligado, PvE desliga, e o livre devolve o que o jogador fez na mão.
        private static bool _pvpWarned;
        /// <summary>
        /// Time.time before which WarTick does nothing.
        /// </summary>
        private static float _nextWarCheck;
        /// <summary>
        /// true forces PvP on, false forces it off, null leaves it to the player.
        /// </summary>
        internal static bool? PvpForced;

        /// <summary>
        /// Runs once per second: expires offers, handles a pending respawn, rebuilds the enemy
        /// list, finds the zone, announces entering or leaving, then applies the PvP rule for war
        /// zones and the server mode.
        /// </summary>
        private static void WarTick()
        {
            if (Time.time < _nextWarCheck) return;
            _nextWarCheck = Time.time + 1f;
            var me = Player.m_localPlayer;
            // convite de mercenário vence em 2 minutos
            MercInvites.RemoveAll(i => Time.time > i.Until);
            // Runs before the death check below, so it gets its chance on the first tick after
            // respawning.
            RespawnTick(me);
            if (me == null || me.IsDead()) return;
            var pos = me.transform.position;
            WarEnemies.Clear();
            GuildWar zone = null;
            bool inZone = false;
            // Zone wars count by position, but only live ones force PvP; wars without a zone force
            // it when a listed enemy is within 80 m (6400 is 80 squared).
            foreach (var w in MyWars)
            {
                var enemies = MySide(w) == 1 ? w.defenderMembers : w.attackerMembers;
                foreach (var id in enemies) WarEnemies.Add(id);
                if (w.zoneRadius > 0)
                {
                    if (w.InZone(pos.x, pos.z)) { zone = w; inZone |= w.live; }
                }
                else if (w.live && Player.GetAllPlayers().Any(p => p != me && enemies.Contains(p.GetPlayerID())
                    && (p.transform.position - pos).sqrMagnitude < 6400f)) inZone = true;
            }
            // Entering or leaving is detected by war id, not by object, because the war list is
            // replaced on every update.
            if (zone?.id != WarZoneHere?.id)
            {
                // 3 - side names the opposing side: 1 gives 2 and 2 gives 1.
                if (zone != null) ShowInChat("<color=#FF8A7A>" + Translations.F("msg_war_zone_in", zone.SideName(3 - MySide(zone))) + "</color>");
                else if (WarZoneHere != null) ShowInChat("<color=#FF8A7A>" + Translations.Get("msg_war_zone_out") + "</color>");
            }
            WarZoneHere = zone;
            // With WarForcePvp off, wars never force PvP.
            inZone &= WarForcePvp;
            var mode = (PvpMode ?? "").ToLowerInvariant();
            // PvpByWar is set only when this code switched PvP on, and stays false in "pvp" mode,
            // where PvP is held anyway.
            if (inZone)
            {
                PvpForced = true;
                if (!me.IsPVPEnabled())
                {
                    me.SetPVP(true);
                    // Livre: PvP da zona de guerra é da guerra, não do jogador — ao sair
                    // volta ao que estava.
                    PvpByWar = mode != "pvp";
                }
                if (!_pvpWarned)
                {
                    _pvpWarned = true;
                    ShowInChat("<color=#FF8A7A>" + Translations.Get("msg_war_pvp_on") + "</color>");
                }
            }
            else
            {
                // The warning can appear again on the next entry.
                _pvpWarned = false;
                var heldByWar = PvpByWar;
                PvpByWar = false;
                if (mode == "pvp") PvpForced = true;
                else if (mode == "pve") PvpForced = false;
                else
                {
                    // Free mode only undoes PvP that the war switched on, then leaves the player's
                    // own setting alone.
                    PvpForced = null;
                    if (heldByWar && me.IsPVPEnabled()) me.SetPVP(false);
                    return;
                }
                // In "pvp" or "pve" mode the setting is corrected every tick.
                if (me.IsPVPEnabled() != PvpForced.Value) me.SetPVP(PvpForced.Value);
            }
        }

        // ----- caça mundial -----

        internal static readonly List<Hunt> Hunts = new List<Hunt>();
        /// <summary>
        /// Hunts that are unfinished and already spawned.
        /// </summary>
        internal static IEnumerable<Hunt> ActiveHunts => Hunts.Where(h => !h.done && h.spawned);

        /// <summary>
        /// Same shape as orders: clock sample, then the hunts as JSON.
        /// </summary>
        private static void ReadHunts(ZPackage pkg)
        {
            SyncClock(pkg.ReadLong());
            Hunts.Clear();
            try
            {
                var file = Json.Deserialize<HuntFile>(pkg.ReadString());
                if (file?.hunts != null) Hunts.AddRange(file.hunts.Where(h => h != null));
            }
            catch (Exception e) { Plugin.Log.LogWarning("Caçadas inválidas vindas do servidor: " + e.Message); }
        }

        /// <summary>
        /// Used for level-1 creatures so their maximum health is recomputed.
        /// </summary>
        private static readonly MethodInfo SetupMaxHealth =
            AccessTools.Method(typeof(Character), "SetupMaxHealth");

        /// <summary>
        /// Spawns a hunt group at the server's request on this client, stamps each creature's ZDO
        /// with the hunt keys and bonuses, then reports the group's centre back with
        /// "hunt_spawned".
        /// </summary>
        private static void SpawnHunt(ZPackage pkg)
        {
            var id = pkg.ReadString();
            var prefab = pkg.ReadString();
            var level = pkg.ReadInt();
            var wild = pkg.ReadBool();
            var at = new Vector3(pkg.ReadSingle(), pkg.ReadSingle(), pkg.ReadSingle());
            // The group size is kept between 1 and 50.
            var count = Mathf.Clamp(pkg.ReadInt(), 1, 50);
            var mmoLevel = pkg.ReadInt();  // nível MMO da caçada (-1: sem)
            var minXp = pkg.ReadLong();
            var maxXp = pkg.ReadLong();
            var hpPct = pkg.ReadInt();     // bônus de vida da caçada
            var dmgPct = pkg.ReadInt();    // bônus de dano
            var defPct = pkg.ReadInt();    // bônus de defesa
            var scale = pkg.ReadSingle();  // tamanho, em múltiplos do normal
            var me = Player.m_localPlayer;
            var tpl = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
            if (me == null || tpl == null) return;
            // Default point: 8 m in front of the player.
            var pos = me.transform.position + me.transform.forward * 8f;
            // A non-wild hunt with a point more than 15 m away spawns exactly there; at 20 m it is
            // used, at 10 m the group appears in front of the player.
            bool far = !wild && at != Vector3.zero && (at - me.transform.position).sqrMagnitude > 15f * 15f;
            if (far) pos = at;
            else if (wild)
                // longe do jogador, na terra e acima da água
                for (int tries = 0; tries < 30; tries++)
                {
                    var ang = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
                    var dist = UnityEngine.Random.Range(60f, 110f);
                    var cand = me.transform.position + new Vector3(Mathf.Cos(ang) * dist, 0f, Mathf.Sin(ang) * dist);
                    if (ZoneSystem.instance == null || !ZoneSystem.instance.GetGroundHeight(cand, out var gh)
                        || gh < ZoneSystem.instance.m_waterLevel + 1f) continue;
                    cand.y = gh;
                    pos = cand;
                    break;
                }
            for (int i = 0; i < count; i++)
            {
                var p = pos;
                // Groups stand on a ring of radius (2.5 + 0.4 × count) × scale: five creatures at
                // scale 1 stand 4.5 m out, 72 degrees apart.
                if (count > 1)
                {
                    var ang = i * Mathf.PI * 2f / count;
                    p += new Vector3(Mathf.Cos(ang), 0, Mathf.Sin(ang)) * (2.5f + count * 0.4f) * scale;
                }
                // Every spawn is snapped to the ground except a single creature at a far point,
                // which keeps the server's height.
                if (!far || count > 1)
                    if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(p, out var gh)) p.y = gh + 0.5f;
                var go = UnityEngine.Object.Instantiate(tpl, p, Quaternion.Euler(0, UnityEngine.Random.Range(0f, 360f), 0));
                var ch = go.GetComponent<Character>();
                var znv = go.GetComponent<ZNetView>();
                if (znv == null || !znv.IsValid()) continue;
                var zdo = znv.GetZDO();
                zdo.Set(KHunt, id);
                zdo.Set(KHuntIndex, i);
                // Percentages are stored as fractions: 50 becomes 0.5.
                if (hpPct > 0) zdo.Set(KHuntHp, hpPct / 100f);
                if (dmgPct > 0) zdo.Set(KHuntDmg, dmgPct / 100f);
                if (defPct > 0) zdo.Set(KHuntDef, defPct / 100f);
                // Only a scale noticeably different from 1 is stored and applied to the transform.
                if (!Mathf.Approximately(scale, 1f))
                {
                    zdo.Set(KHuntScale, scale);
                    go.transform.localScale *= scale;
                }
                // A level of -1 means no level override; otherwise one key gets the value clamped
                // to 1..1998 and the other the raw value.
                if (mmoLevel >= 0)
                {
                    zdo.Set("LevelingSystem.CustomCreatureLevel", Mathf.Clamp(mmoLevel, 1, 1998));
                    zdo.Set("EpicMMOSystem_LevelOverride", mmoLevel);
                }
                if (maxXp > 0)
                {
                    zdo.Set(KHuntXp, 1);
                    // Rolls min + floor(r × (max − min + 1)): with 100..200 and r = 0.5, 100 + 50
                    // = 150. Random.value can be exactly 1, which would give max + 1, so the
                    // result is capped at max.
                    var xp = minXp + (long)Math.Floor(UnityEngine.Random.value * (maxXp - minXp + 1));
                    zdo.Set("EpicMMOSystem_XPOverride", (int)Math.Min(int.MaxValue, Math.Min(xp, maxXp)));
                }
                if (ch != null)
                {
                    // Levels above 1 go through SetLevel; otherwise maximum health is recomputed,
                    // and either way health starts full.
                    if (level > 1) ch.SetLevel(level);
                    else SetupMaxHealth?.Invoke(ch, null);
                    ch.SetHealth(ch.GetMaxHealth());
                }
            }
            // Reports the group centre, not each creature's position.
            Send("hunt_spawned", w =>
            {
                w.Write(id);
                w.Write(pos.x);
                w.Write(pos.y);
                w.Write(pos.z);
            });
        }

        /// <summary>
        /// An empty hunt id is ignored.
        /// </summary>
        internal static void HuntDied(string id, int index, long killerId)
        {
            if (string.IsNullOrEmpty(id)) return;
            Send("hunt_kill", w =>
            {
                w.Write(id);
                w.Write(index);
                w.Write(killerId);
            });
        }

        /// <summary>
        /// True when the ZDO carries the id of a hunt that is not done.
        /// </summary>
        internal static bool IsHuntTarget(ZDO z)
        {
            var id = z != null ? z.GetString(KHunt, "") : "";
            return id.Length > 0 && Hunts.Exists(h => h.id == id && !h.done);
        }

        /// <summary>A mochila pode ser teleportada?</summary>
        internal static bool CanCarry(Player me) =>
            me.GetInventory().IsTeleportable(ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(GlobalKeys.TeleportAll));

        /// <summary>Ponto de chegada de um destino — o do NPC é a casa dele.</summary>
        internal static Vector3? TravelPos(TravelDest d)
        {
            // Fixed destinations use their own coordinates; NPC destinations use the NPC's
            // registered home, or null when that NPC is unknown.
            if (!d.IsNpc) return new Vector3(d.x, d.y, d.z);
            var n = Npcs.Find(x => x.uid == d.npc);
            return n != null ? new Vector3(n.x, n.y, n.z) : (Vector3?)null;
        }

        /// <summary>
        /// NPC destinations show the registered NPC name, falling back to the stored name.
        /// </summary>
        internal static string TravelName(TravelDest d)
        {
            if (!d.IsNpc) return d.name ?? "";
            var n = Npcs.Find(x => x.uid == d.npc);
            return n != null ? n.name : (d.name ?? "");
        }

        /// <summary>
        /// Checks the metal rule, then whether wallet plus bag coins cover the price; the bag share
        /// is removed before the request is sent along with it.
        /// </summary>
        internal static void Travel(string npcUid, int index, TravelDest d)
        {
            var me = Player.m_localPlayer;
            if (me == null) return;
            if (!TravelAllowMetal && !CanCarry(me))
            {
                Show(Translations.Get("msg_travel_metal"));
                return;
            }
            if (!SplitPayment(TravelPrice(d), out var fromBag))
            {
                Show(Translations.Get("msg_no_funds"));
                return;
            }
            TakeFromBag(fromBag);
            Send("travel_go", w =>
            {
                w.Write(npcUid);
                w.Write(index);
                w.Write(fromBag);
            });
        }

        /// <summary>
        /// Closes every open screen before teleporting 0.5 m above the arrival point facing the
        /// given yaw.
        /// </summary>
        private static void TravelOk(ZPackage pkg)
        {
            var pos = new Vector3(pkg.ReadSingle(), pkg.ReadSingle(), pkg.ReadSingle());
            var yaw = pkg.ReadSingle();
            var name = pkg.ReadString();
            var me = Player.m_localPlayer;
            if (me == null) return;
            UiState.CloseAll();
            Show(Translations.F("msg_travel_go", name));
            me.TeleportTo(pos + Vector3.up * 0.5f, Quaternion.Euler(0f, yaw, 0f), true);
        }

        /// <summary>
        /// Zero or negative samples are ignored, leaving the previous offset.
        /// </summary>
        private static void SyncClock(long serverNow)
        {
            if (serverNow > 0) _offset = serverNow - DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        }

        /// <summary>
        /// Returns true when it consumed the op, so Handle skips its own switch; unknown ops return
        /// false.
        /// </summary>
        private static bool HandleExtras(string op, ZPackage pkg)
        {
            switch (op)
            {
                case "shop":
                    ReadShop(pkg.ReadString());
                    return true;
                case "vault":
                    ReadVault(pkg.ReadString());
                    return true;
                case "shop_done":
                    ReadShopDone(pkg);
                    return true;
                case "trader_paid":
                    // The paid amount is subtracted and floored at 0: pending 100, paid 150 gives
                    // 0.
                    ValheimNPCs.TraderBank.Pending = Math.Max(0L, ValheimNPCs.TraderBank.Pending - pkg.ReadLong());
                    return true;
                case "give_q":
                    // Item, amount and quality, unlike "give", which always uses quality 1.
                    ItemUtil.Give(pkg.ReadString(), pkg.ReadInt(), pkg.ReadInt());
                    return true;
                case "vip_kit":
                    VipKit.Give(pkg.ReadString());
                    return true;
                case "crests":
                    ReadCrests(pkg);
                    return true;
                case "tm_list":
                    Looks.ReadWardrobe(pkg);
                    return true;
                case "tm_ok":
                    Looks.Confirmed(pkg.ReadString());
                    return true;
                case "tm_tint_ok":
                    Looks.TintConfirmed(pkg.ReadString());
                    return true;
                case "orders":
                    ReadOrders(pkg);
                    return true;
                case "ord_done":
                    ValheimNPCsAPI.FireOrderFilled(pkg.ReadString(), pkg.ReadInt());
                    return true;
                case "wars":
                    ReadWars(pkg);
                    return true;
                case "war_st":
                    ReadWarStatus(pkg);
                    return true;
                case "war_merc_invite":
                    ReadMercInvite(pkg);
                    return true;
                case "war_trophy":
                    GiveWarTrophy(pkg);
                    return true;
                case "hunts":
                    ReadHunts(pkg);
                    return true;
                case "hunt_spawn":
                    SpawnHunt(pkg);
                    return true;
                case "travel_ok":
                    TravelOk(pkg);
                    return true;
                case "pvp_mode":
                    PvpMode = pkg.ReadString();
                    return true;
                case "hunt_xp":
                    LevelXp.Hunt(pkg.ReadLong());
                    return true;
                case "party_xp":
                    LevelXp.Party(pkg.ReadLong());
                    return true;
                case "party":
                    ReadParty(pkg);
                    return true;
                case "p_st":
                    ReadPartyVitals(pkg);
                    return true;
                case "p_invite":
                    ReadPartyInvite(pkg);
                    return true;
                case "p_chat":
                    ReadPartyChat(pkg);
                    return true;
                case "ping":
                    MapPings.Read(pkg);
                    return true;
                case "p_players":
                    ReadOnlinePlayers(pkg);
                    return true;
                case "pm_in":
                    ReadWhisper(pkg, true);
                    return true;
                case "pm_out":
                    ReadWhisper(pkg, false);
                    return true;
                case "hunt_killed":
                    ValheimNPCsAPI.FireHuntKilled(pkg.ReadString(), pkg.ReadString());
                    return true;
                default:
                    return false;
            }
        }

        // ----- guilda -----

        internal static GuildView View;
        /// <summary>
        /// Guild settings keep these defaults until ReadGuildConfig overwrites them from the hello
        /// reply.
        /// </summary>
        internal static int GuildCost;
        internal static int GuildMembersBase = 10;
        internal static int GuildMembersPerLevel = 2;
        internal static int GuildMaxLevel = 10;
        internal static int GuildXpBase = 100;
        internal static int GuildMaxQuests = 3;
        /// <summary>
        /// Guild guest settings from the hello reply.
        /// </summary>
        internal static int GuestHours = 3;
        internal static int GuildMaxGuests = 3;
        /// <summary>
        /// Last 100 guild chat lines, each stamped with local time.
        /// </summary>
        internal static readonly List<string> GuildChat = new List<string>();
        internal static readonly List<MemberPos> GuildPositions = new List<MemberPos>();
        internal static readonly List<GuildBrief> GuildList = new List<GuildBrief>();
        /// <summary>
        /// Time.time of the next guild position report.
        /// </summary>
        private static float _nextPos;

        /// <summary>
        /// Null when the player has no guild view or the view carries no guild.
        /// </summary>
        internal static GuildData MyGuild => View?.guild;
        /// <summary>
        /// Guests see a guild but are not members, so membership checks treat them as having none.
        /// </summary>
        internal static bool GuestOnly => View != null && View.guestOnly;
        /// <summary>
        /// Returns a fresh empty list when there is no view, so additions to it are never kept.
        /// </summary>
        internal static List<GuildInvite> MyInvites => View?.myInvites ?? new List<GuildInvite>();
        /// <summary>
        /// Guests never count as members.
        /// </summary>
        internal static GuildMember MeInGuild => GuestOnly ? null : MyGuild?.Member(MyId);

        /// <summary>
        /// Guests have no rights; members go through GuildRules.Can.
        /// </summary>
        internal static bool CanGuild(int perm) =>
            !GuestOnly && GuildRules.Can(MyGuild, MeInGuild, perm);

        /// <summary>
        /// Guild quest state by id, ignoring case; null for guests or without a guild.
        /// </summary>
        internal static QuestState GuildQuestState(string id)
        {
            return GuestOnly ? null : MyGuild?.quests.Find(q => string.Equals(q.id, id, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Replaces the browse list; invalid JSON leaves it empty.
        /// </summary>
        private static void ReadGuildList(string json)
        {
            GuildList.Clear();
            try
            {
                var file = Json.Deserialize<GuildBrowse>(json);
                if (file?.guilds != null) GuildList.AddRange(file.guilds);
            }
            catch (Exception e) { Plugin.Log.LogWarning("Lista de guildas inválida: " + e.Message); }
        }

        /// <summary>
        /// Called from Reset; clears the guild view and every guild list.
        /// </summary>
        private static void ResetGuild()
        {
            View = null;
            GuildList.Clear();
            GuildChat.Clear();
            GuildPositions.Clear();
        }

        /// <summary>
        /// Position entries carry only x and z; y stays 0.
        /// </summary>
        internal class MemberPos
        {
            public string Name;
            public Vector3 Pos;
            public bool Guest;
            public float Yaw;
        }

        /// <summary>
        /// Read from inside the hello reply; its order must match the server's for the fields after
        /// it to line up.
        /// </summary>
        private static void ReadGuildConfig(ZPackage pkg)
        {
            GuildCost = pkg.ReadInt();
            GuildMembersBase = pkg.ReadInt();
            GuildMembersPerLevel = pkg.ReadInt();
            GuildMaxLevel = pkg.ReadInt();
            GuildXpBase = pkg.ReadInt();
            GuildMaxQuests = pkg.ReadInt();
            GuestHours = pkg.ReadInt();
            GuildMaxGuests = pkg.ReadInt();
        }

        /// <summary>
        /// Normalises the guild and fills in an empty invite list; invalid JSON drops the view.
        /// Positions are cleared without a guild, the cape mark is refreshed, and crests repaint
        /// either way.
        /// </summary>
        private static void ReadGuild(string json)
        {
            try
            {
                View = Json.Deserialize<GuildView>(json);
                if (View?.guild != null) GuildRules.Normalize(View.guild);
                if (View?.myInvites == null && View != null) View.myInvites = new List<GuildInvite>();
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Guilda inválida vinda do servidor: " + e.Message);
                View = null;
            }
            if (MyGuild == null) GuildPositions.Clear();
            if (Player.m_localPlayer != null) Looks.CapeMark(Player.m_localPlayer);
            CrestPainter.Kick();
        }

        private static void ReadGuildChat(ZPackage pkg)
        {
            var guild = pkg.ReadString();
            // The guild colour comes from the server and is checked before use, defaulting to
            // light blue.
            var col = SafeColor(pkg.ReadString(), "#9AE3FF");
            var name = pkg.ReadString();
            var msg = pkg.ReadString();
            // a guilda na cor que o dono escolheu, e o nome do jogador na cor comprada
            var line = "<color=" + col + ">[" + guild + "] " + Styled(name) + ":</color> " + msg;
            GuildChat.Add($"<color=#999>{DateTime.Now:HH:mm}</color> {line}");
            // The oldest line is dropped once the history passes 100.
            if (GuildChat.Count > 100) GuildChat.RemoveAt(0);
            ShowInChat(line);
        }

        /// <summary>
        /// Entra no log do chat. Chat.AddString(string) é privado e recebe a linha
        /// crua; por isso é chamado por reflexão.
        /// </summary>
        internal static void AddChatLine(Chat chat, string line)
        {
            // Exceptions from the reflective call reach the caller; ShowInChat catches them.
            Traverse.Create(chat).Method("AddString", new Type[] { typeof(string) })
                .GetValue(new object[] { line });
        }

        /// <summary>
        /// Without a chat instance the line is dropped; any reflection failure is logged at debug
        /// level only.
        /// </summary>
        internal static void ShowInChat(string line)
        {
            var chat = Chat.instance;
            if (chat == null) return;
            try
            {
                AddChatLine(chat, line);
                // mostra a linha mesmo com o bate-papo fechado
                var timer = Traverse.Create(chat).Field("m_hideTimer");
                // The timer is reset only when the field exists.
                if (timer.FieldExists()) timer.SetValue(0f);
            }
            catch (Exception e) { Plugin.Log.LogDebug("Chat da guilda: " + e.Message); }
        }

        /// <summary>
        /// Replaces the positions with name, x, z, guest flag and yaw, in that read order.
        /// </summary>
        private static void ReadGuildPositions(ZPackage pkg)
        {
            GuildPositions.Clear();
            var n = pkg.ReadInt();
            for (int i = 0; i < n; i++)
            {
                var name = pkg.ReadString();
                var x = pkg.ReadSingle();
                var z = pkg.ReadSingle();
                var guest = pkg.ReadBool();
                GuildPositions.Add(new MemberPos
                {
                    Name = name, Pos = new Vector3(x, 0f, z), Guest = guest,
                    Yaw = pkg.ReadSingle()
                });
            }
        }

        /// <summary>
        /// Reports position and yaw every 3 seconds while in a guild.
        /// </summary>
        private static void GuildTick()
        {
            if (MyGuild == null || Time.time < _nextPos) return;
            _nextPos = Time.time + 3f;
            var p = Player.m_localPlayer;
            if (p == null) return;
            var pos = p.transform.position;
            Send("g_pos", w =>
            {
                w.Write(pos.x);
                w.Write(pos.y);
                w.Write(pos.z);
                w.Write(p.transform.eulerAngles.y);
            });
        }

        /// <summary>
        /// Trims first; empty text or no handshake sends nothing.
        /// </summary>
        internal static void SendGlobalChat(string text)
        {
            text = (text ?? "").Trim();
            if (text.Length == 0 || !Ready) return;
            Send("chat_global", w => w.Write(text));
        }

        /// <summary>
        /// The sender's name is fully decorated before the line goes to chat.
        /// </summary>
        private static void ReadGlobalChat(ZPackage pkg)
        {
            var name = pkg.ReadString();
            var msg = pkg.ReadString();
            ShowInChat("<color=#FFD54A>[" + Translations.Get("chat_global_tag") + "]</color> "
                + Decorate(name) + ": <color=#FFF3C4>" + msg + "</color>");
        }

        /// <summary>
        /// Requires a guild, warning otherwise; trimmed empty text is ignored.
        /// </summary>
        internal static void SendGuildChat(string text)
        {
            text = (text ?? "").Trim();
            if (text.Length == 0) return;
            if (MyGuild == null) { Show(Translations.Get("msg_no_guild")); return; }
            Send("g_chat", w => w.Write(text));
        }

        // ----- ranking -----

        internal static string RankCat = "";
        /// <summary>
        /// Flag sent with each ranking package, stored with its category.
        /// </summary>
        internal static bool RankWealth = true;
        internal static readonly System.Collections.Generic.List<RankEntry> RankList = new System.Collections.Generic.List<RankEntry>();
        internal static int RankMyPos;
        internal static long RankMyValue;

        /// <summary>
        /// Replaces the ranking, then reads the player's own position and value after the list.
        /// </summary>
        private static void ReadRank(ZPackage pkg)
        {
            RankCat = pkg.ReadString();
            RankWealth = pkg.ReadBool();
            RankList.Clear();
            var n = pkg.ReadInt();
            for (int i = 0; i < n; i++)
                RankList.Add(new RankEntry
                {
                    Name = pkg.ReadString(), Value = pkg.ReadLong(),
                    Extra = pkg.ReadString(), Mine = pkg.ReadBool()
                });
            RankMyPos = pkg.ReadInt();
            RankMyValue = pkg.ReadLong();
        }

        /// <summary>Divide o pagamento entre a carteira e a mochila — e diz se
        /// há dinheiro bastante junto.</summary>
        internal static bool SplitPayment(long total, out long fromBag, long keep = 0)
        {
            // The wallet pays first and the bag covers the rest: with 30 in the wallet, 100 needs
            // 70 from the bag, and the bag must hold 70 plus keep. A keep larger than the bag
            // count fails even when the wallet covers everything.
            fromBag = Math.Max(0, total - Balance(Currency, false));
            return fromBag <= ItemUtil.Count(Currency) - keep;
        }

        internal static void TakeFromBag(long fromBag)
        {
            // Only a positive share is removed, cast to int for the inventory call.
            if (fromBag > 0) ItemUtil.Remove(Currency, (int)fromBag);
        }

        /// <summary>
        /// For promotions and demotions the rank number sits in b, for permission changes in a; a
        /// numeric value is replaced by its translated rank name. The timestamp is shown in local
        /// time as dd/MM HH:mm.
        /// </summary>
        internal static string GuildLogText(GuildLog l)
        {
            // o posto traduzido, em vez do número que o servidor manda
            string a = l.a, b = l.b;
            if (l.key == "glog_promote" || l.key == "glog_demote" || l.key == "glog_perms")
                if (int.TryParse(l.key == "glog_perms" ? a : b, out var rk))
                {
                    if (l.key == "glog_perms") a = Translations.Get(GuildRules.RankKey(rk));
                    else b = Translations.Get(GuildRules.RankKey(rk));
                }
            var when = DateTimeOffset.FromUnixTimeSeconds(l.at).ToLocalTime().ToString("dd/MM HH:mm");
            return "<color=#999>" + when + "</color>  " + Translations.F(l.key, string.IsNullOrEmpty(l.name) ? "" : l.name,
                QuestText.Loc(a), QuestText.Loc(b));
        }

        // ----- grupo -----

        internal static readonly List<PartyMember> Party = new List<PartyMember>();
        /// <summary>
        /// Pending party invites, at most one per sender; PartyTick drops those past Until.
        /// </summary>
        internal static readonly List<PartyInvite> PartyInvites = new List<PartyInvite>();
        internal static readonly List<OnlinePlayer> OnlinePlayers = new List<OnlinePlayer>();
        /// <summary>
        /// Player id of the leader; compared with MyId by IsPartyLeader.
        /// </summary>
        internal static long PartyLeader;
        internal static bool PlayersLoaded;
        /// <summary>
        /// Party size limit from the hello reply.
        /// </summary>
        internal static int PartyMax = 5;
        /// <summary>
        /// Name of the last whisper partner, in or out; used by ReplyWhisper.
        /// </summary>
        internal static string LastWhisper = "";

        /// <summary>
        /// Health, stamina and position are filled by ReadPartyVitals; only x and z of the position
        /// are set.
        /// </summary>
        internal class PartyMember
        {
            public long Id;
            public string Name;
            public ulong Steam;
            public bool Online;
            public bool HasPos;
            public float Hp, MaxHp, St, MaxSt, Yaw;
            public Vector3 Pos;
        }

        /// <summary>
        /// Until is in Time.time seconds, 60 seconds after arrival.
        /// </summary>
        internal class PartyInvite
        {
            public long From;
            public string Name;
            public float Until;
        }

        /// <summary>
        /// One entry of the online list for invites and whispers.
        /// </summary>
        internal class OnlinePlayer
        {
            public long Id;
            public string Name;
            public bool Busy;
        }

        /// <summary>
        /// Any roster, even one member, counts as being in a party.
        /// </summary>
        internal static bool InParty => Party.Count > 0;
        /// <summary>
        /// True only in a party whose leader is the local player.
        /// </summary>
        internal static bool IsPartyLeader => InParty && PartyLeader == MyId;

        /// <summary>
        /// Called from Reset; the online list must be requested again afterwards.
        /// </summary>
        private static void ResetParty()
        {
            Party.Clear();
            PartyInvites.Clear();
            OnlinePlayers.Clear();
            PlayersLoaded = false;
            PartyLeader = 0;
        }

        /// <summary>
        /// Reuses member objects by id, so the vitals of players still in the party survive a
        /// roster update; new members start online, and members missing from the new roster are
        /// dropped. A text id that does not parse leaves the numeric id at 0.
        /// </summary>
        private static void ReadParty(ZPackage pkg)
        {
            PartyLeader = pkg.ReadLong();
            int count = pkg.ReadInt();
            var prev = new Dictionary<long, PartyMember>();
            foreach (var m in Party) prev[m.Id] = m;
            Party.Clear();
            for (int i = 0; i < count; i++)
            {
                var id = pkg.ReadLong();
                var name = pkg.ReadString();
                ulong.TryParse(pkg.ReadString(), out var steam);
                if (!prev.TryGetValue(id, out var m)) m = new PartyMember { Id = id, Online = true };
                m.Name = name;
                m.Steam = steam;
                Party.Add(m);
            }
            if (InParty) PartyInvites.Clear(); // já em grupo, convites viram ruído
        }

        /// <summary>
        /// All fields of an entry are read before the lookup, so ids not in the roster are skipped
        /// without shifting the rest.
        /// </summary>
        private static void ReadPartyVitals(ZPackage pkg)
        {
            int n = pkg.ReadInt();
            for (int i = 0; i < n; i++)
            {
                var id = pkg.ReadLong();
                var online = pkg.ReadBool();
                var hp = pkg.ReadSingle(); var maxHp = pkg.ReadSingle();
                var st = pkg.ReadSingle(); var maxSt = pkg.ReadSingle();
                var has = pkg.ReadBool();
                var x = pkg.ReadSingle(); var z = pkg.ReadSingle();
                var yaw = pkg.ReadSingle();
                var m = Party.Find(p => p.Id == id);
                if (m != null)
                {
                    m.Online = online;
                    m.Hp = hp; m.MaxHp = maxHp; m.St = st; m.MaxSt = maxSt;
                    m.HasPos = has; m.Pos = new Vector3(x, 0, z); m.Yaw = yaw;
                }
            }
        }

        /// <summary>
        /// A newer invite from the same sender replaces the old one and expires 60 seconds later.
        /// </summary>
        private static void ReadPartyInvite(ZPackage pkg)
        {
            var from = pkg.ReadLong();
            var name = pkg.ReadString();
            PartyInvites.RemoveAll(i => i.From == from);
            PartyInvites.Add(new PartyInvite { From = from, Name = name, Until = Time.time + 60f });
            string msg = Translations.F("msg_p_invite_in", name, Plugin.PartyKey.Value.ToString());
            ShowInChat("<color=#8CF272>" + msg + "</color>");
        }

        /// <summary>
        /// The sender's name is styled before the line goes to chat.
        /// </summary>
        private static void ReadPartyChat(ZPackage pkg)
        {
            var name = pkg.ReadString();
            var msg = pkg.ReadString();
            ShowInChat("<color=#8CF272>[" + Translations.Get("chat_party_tag") + "] " + Styled(name) + ":</color> " + msg);
        }

        /// <summary>
        /// Replaces the online list and marks it as loaded.
        /// </summary>
        private static void ReadOnlinePlayers(ZPackage pkg)
        {
            OnlinePlayers.Clear();
            int n = pkg.ReadInt();
            for (int i = 0; i < n; i++)
                OnlinePlayers.Add(new OnlinePlayer { Id = pkg.ReadLong(), Name = pkg.ReadString(), Busy = pkg.ReadBool() });
            PlayersLoaded = true;
        }

        /// <summary>
        /// Trims first; without a party a notice is shown instead.
        /// </summary>
        internal static void SendPartyChat(string text)
        {
            text = (text ?? "").Trim();
            if (text.Length == 0 || !Ready) return;
            if (!InParty) { Show(Translations.Get("msg_no_party")); return; }
            Send("p_chat", w => w.Write(text));
        }

        /// <summary>"/msg nome texto" de qualquer jogador online; "/r texto" responde a última.</summary>
        internal static void SendWhisper(string line)
        {
            // The whole command line goes to the server, which splits out the target name.
            line = (line ?? "").Trim();
            if (line.Length == 0 || !Ready) return;
            Send("pm", w => w.Write(line));
        }

        /// <summary>
        /// Prefixes the last partner's name so the server reads it as a normal whisper line.
        /// </summary>
        internal static void ReplyWhisper(string text)
        {
            text = (text ?? "").Trim();
            if (text.Length == 0) return;
            if (string.IsNullOrEmpty(LastWhisper)) { Show(Translations.Get("msg_pm_no_reply")); return; }
            SendWhisper(LastWhisper + " " + text);
        }

        /// <summary>
        /// Incoming and outgoing whispers both update LastWhisper, so /r answers whoever was last
        /// in the conversation.
        /// </summary>
        private static void ReadWhisper(ZPackage pkg, bool incoming)
        {
            var name = pkg.ReadString();
            var msg = pkg.ReadString();
            LastWhisper = name;
            var who = Styled(name);
            var tag = Translations.F(incoming ? "pm_from" : "pm_to", who);
            ShowInChat("<color=#E89CFF>[" + tag + "]:</color> <color=#F4D8FF>" + msg + "</color>");
        }

        /// <summary>Aceita ou recusa um convite de grupo.</summary>
        internal static void AnswerPartyInvite(PartyInvite inv, bool yes)
        {
            // Removes the invite locally, answers, and bumps Version so the list redraws.
            PartyInvites.Remove(inv);
            Send("p_answer", w =>
            {
                w.Write(inv.From);
                w.Write(yes);
            });
            Version++;
        }

        /// <summary>
        /// Time.time of the next vitals check, every 0.5 seconds.
        /// </summary>
        private static float _nextVitals;

        // só manda a vida, o fôlego e a posição quando algo mudou, ou a cada 3 segundos
        private static float _sentHp = -1, _sentSt = -1;
        /// <summary>
        /// Last position sent; a move of under 0.5 m counts as still.
        /// </summary>
        private static Vector3 _sentPos;
        private static float _sentYaw;
        /// <summary>
        /// Time.time after which vitals are sent even without change.
        /// </summary>
        private static float _forceVitals;

        /// <summary>
        /// Expired invites are dropped on every call. While in a party it checks every 0.5 seconds
        /// and sends only after a change of 0.5 health or stamina, 0.5 m of movement or 5 degrees
        /// of turn, or when 3 seconds have passed since the last send.
        /// </summary>
        private static void PartyTick()
        {
            if (PartyInvites.RemoveAll(i => Time.time > i.Until) > 0) Version++;
            if (!InParty || Time.time < _nextVitals) return;
            _nextVitals = Time.time + 0.5f;
            var p = Player.m_localPlayer;
            if (p == null) return;
            var pos = p.transform.position;
            var hp = p.GetHealth();
            var stam = p.GetStamina();
            var yaw = p.transform.eulerAngles.y;
            // giros menores que 5 graus não contam
            bool still = Mathf.Abs(hp - _sentHp) < 0.5f && Mathf.Abs(stam - _sentSt) < 0.5f
                && (pos - _sentPos).sqrMagnitude < 0.25f
                && Mathf.Abs(Mathf.DeltaAngle(yaw, _sentYaw)) < 5f;
            // Skips only when nothing changed and the 3-second heartbeat is not yet due.
            if (still && Time.time < _forceVitals) return;
            _sentHp = hp; _sentSt = stam; _sentPos = pos; _sentYaw = yaw;
            _forceVitals = Time.time + 3f;
            Send("p_st", w =>
            {
                w.Write(p.GetHealth());
                w.Write(p.GetMaxHealth());
                w.Write(p.GetStamina());
                w.Write(p.GetMaxStamina());
                w.Write(pos.x);
                w.Write(pos.y);
                w.Write(pos.z);
                w.Write(yaw);
            });
        }

        // ----- entrega automática e progresso em tempo real -----

        private static readonly Dictionary<string, int[]> _seen = new Dictionary<string, int[]>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Last send time per "questId#index", limiting explore reports to one every 5 seconds per
        /// objective.
        /// </summary>
        private static readonly Dictionary<string, float> _exploreSent = new Dictionary<string, float>();
        /// <summary>
        /// Trophy prefab per creature prefab, with "" stored when none exists, so the drop table is
        /// searched only once.
        /// </summary>
        private static readonly Dictionary<string, string> Trophies =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Hidden quests and quests outside today's pool are offered only to players who already
        /// have them active. An explicit quest id on the NPC wins; otherwise the quest's NPC field
        /// must match the name or uid.
        /// </summary>
        internal static bool Offers(QuestDef def, string uid, string name, System.Collections.Generic.IEnumerable<string> questIds)
        {
            // missão escondida ou fora do sorteio de hoje só aparece para quem
            // já a está fazendo
            if (def == null || def.isEvent) return false;
            if (def.hidden || !QuestRules.InPoolToday(def, Quests, Now, PoolPerDay))
                if (!IsActive(def)) return false;
            if (questIds != null && questIds.Any(q => string.Equals(q, def.id, StringComparison.OrdinalIgnoreCase))) return true;
            return !string.IsNullOrEmpty(def.npc) && (QuestRules.Match(def.npc, name) || QuestRules.Match(def.npc, uid));
        }

        /// <summary>
        /// True when at least one objective of an active quest can be delivered to this NPC now.
        /// </summary>
        internal static bool DeliversHere(QuestDef def, string uid, string name)
        {
            if (!IsActive(def)) return false;
            for (int i = 0; i < def.objectives.Count; i++)
                if (DeliverIndexOk(def, i, uid, name)) return true;
            return false;
        }

        /// <summary>
        /// A deliver objective for this NPC that is unfinished and unlocked.
        /// </summary>
        internal static bool DeliverIndexOk(QuestDef def, int i, string uid, string name)
        {
            var o = def.objectives[i];
            return o.IsDeliver && (QuestRules.Match(o.npc, name) || QuestRules.Match(o.npc, uid)) && Progress(def, i) < o.amount && Unlocked(def, i);
        }

        /// <summary>
        /// Progress at or above the objective's amount.
        /// </summary>
        internal static bool Done(QuestDef def, int i) => Progress(def, i) >= def.objectives[i].amount;

        /// <summary>
        /// QuestRules decides from the state and which earlier objectives are done.
        /// </summary>
        internal static bool Unlocked(QuestDef def, int i)
            => QuestRules.Unlocked(def, State(def.id), i, k => Done(def, k));

        /// <summary>
        /// Unordered quests have no current objective and return -1.
        /// </summary>
        internal static int Current(QuestDef def)
        {
            if (!def.ordered) return -1;
            return QuestRules.Current(def, k => Done(def, k));
        }

        /// <summary>
        /// Portuguese names are first mapped to the game's names ("Espadas" becomes "Swords"), then
        /// parsed without case; None and unparseable names return false.
        /// </summary>
        internal static bool ParseSkill(string name, out Skills.SkillType type)
        {
            type = Skills.SkillType.None;
            if (string.IsNullOrEmpty(name)) return false;
            var n = name.Trim();
            if (SkillNames.TryGetValue(n, out var en)) n = en;
            try
            {
                type = (Skills.SkillType)Enum.Parse(typeof(Skills.SkillType), n, true);
                return type != Skills.SkillType.None;
            }
            catch { return false; }
        }

        /// <summary>
        /// Floors the game's fractional skill level; no player or an unknown skill gives 0.
        /// </summary>
        internal static int SkillLevel(string name)
        {
            var p = Player.m_localPlayer;
            if (p == null || !ParseSkill(name, out var type)) return 0;
            try { return Mathf.FloorToInt(p.GetSkills().GetSkillLevel(type)); }
            catch { return 0; }
        }

        // nomes de habilidade em português para o nome do jogo
        private static readonly Dictionary<string, string> SkillNames =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                { "Espadas", "Swords" }, { "Facas", "Knives" }, { "Maças", "Clubs" }, { "Macas", "Clubs" },
                { "Lanças", "Spears" }, { "Lancas", "Spears" }, { "Machados", "Axes" },
                { "Arcos", "Bows" }, { "Bestas", "Crossbows" }, { "Armas de haste", "Polearms" },
                { "Haste", "Polearms" }, { "Desarmado", "Unarmed" }, { "Bloqueio", "Blocking" },
                { "Corte", "WoodCutting" }, { "Lenhador", "WoodCutting" }, { "Mineração", "Pickaxes" }, { "Mineracao", "Pickaxes" },
                { "Corrida", "Run" }, { "Pulo", "Jump" }, { "Natação", "Swim" }, { "Natacao", "Swim" },
                { "Furtividade", "Sneak" }, { "Pesca", "Fishing" }, { "Cavalgar", "Ride" },
                { "Culinária", "Cooking" }, { "Culinaria", "Cooking" },
                { "Elemental", "ElementalMagic" }, { "Magia elemental", "ElementalMagic" },
                { "Sangue", "BloodMagic" }, { "Magia de sangue", "BloodMagic" }
            };

        /// <summary>
        /// Looks up the game's "$skill_" token; a result still starting with '[' or '$' counts as
        /// untranslated, and the enum name is shown instead.
        /// </summary>
        internal static string SkillName(string name)
        {
            if (!ParseSkill(name, out var type)) return name;
            var loc = QuestText.Loc("$skill_" + type.ToString().ToLowerInvariant());
            return loc.StartsWith("[", StringComparison.Ordinal) || loc.StartsWith("$", StringComparison.Ordinal)
                ? type.ToString() : loc;
        }

        /// <summary>
        /// For every deliverable objective it sends the smaller of what is held and what is
        /// missing, removing the items first; ordered quests stop after the first delivery, and a
        /// message appears when nothing was sent.
        /// </summary>
        internal static void Deliver(QuestDef def, string uid, string name)
        {
            bool any = false;
            for (int i = 0; i < def.objectives.Count; i++)
            {
                if (!DeliverIndexOk(def, i, uid, name)) continue;
                var o = def.objectives[i];
                var prefab = QuestRules.FirstTarget(o.target);
                var n = Mathf.Min(ItemUtil.Count(prefab), o.amount - Progress(def, i));
                if (n <= 0) continue;
                ItemUtil.Remove(prefab, n);
                // The index is copied so the closure holds this iteration's value.
                int idx = i;
                Send("quest_deliver", w =>
                {
                    w.Write(def.id);
                    w.Write(idx);
                    w.Write(prefab);
                    w.Write(n);
                });
                any = true;
                if (def.ordered) break;
            }
            if (!any) Show(Translations.Get("msg_nothing_deliver"));
        }

        /// <summary>
        /// Time.time of the next quest pass, once per second.
        /// </summary>
        private static float _nextQuestTick;
        private static float _nextDenied; // aviso no máximo uma vez por segundo

        /// <summary>
        /// Once per second: reports explore objectives the player stands inside, announces progress
        /// changes for every active quest, and forgets the progress snapshot of quests that are no
        /// longer active.
        /// </summary>
        private static void QuestTick()
        {
            if (Time.time < _nextQuestTick) return;
            _nextQuestTick = Time.time + 1f;
            var me = Player.m_localPlayer;
            if (me == null) return;
            var pos = me.transform.position;
            var alive = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var def in Quests)
            {
                if (def.isEvent || !IsActive(def)) continue;
                alive.Add(def.id);
                if (!def.guild)
                    for (int i = 0; i < def.objectives.Count; i++)
                    {
                        var o = def.objectives[i];
                        if (!o.IsExplore || Done(def, i) || !Unlocked(def, i)) continue;
                        // Only the horizontal distance counts: with radius 10, dx 6 and dz 8 give
                        // 100, which is still inside.
                        float dx = pos.x - o.x, dz = pos.z - o.z;
                        if (dx * dx + dz * dz > o.radius * o.radius) continue;
                        var key = def.id + "#" + i;
                        // One report per objective every 5 seconds while the player stays inside.
                        if (_exploreSent.TryGetValue(key, out var last) && Time.time - last < 5f) continue;
                        _exploreSent[key] = Time.time;
                        int index = i;
                        Send("quest_explore", w =>
                        {
                            w.Write(def.id);
                            w.Write(index);
                        });
                    }
                Announce(def);
            }
            // Keys are copied with ToList before removal, because a dictionary cannot change while
            // being enumerated.
            foreach (var k in _seen.Keys.Where(k => !alive.Contains(k)).ToList()) _seen.Remove(k);
        }

        /// <summary>
        /// Compares progress with the last snapshot, capped at each amount. The first sighting, or
        /// a changed objective count, only records, so accepting or logging in shows no toast; with
        /// toasts off the snapshot is still updated.
        /// </summary>
        private static void Announce(QuestDef def)
        {
            int n = def.objectives.Count;
            var now = new int[n];
            for (int i = 0; i < n; i++) now[i] = Mathf.Min(Progress(def, i), def.objectives[i].amount);
            if (!_seen.TryGetValue(def.id, out var before) || before.Length != n)
            {
                _seen[def.id] = now;
                return;
            }
            _seen[def.id] = now;
            // Returns after storing the snapshot, so enabling toasts later does not replay old
            // changes.
            if (!Plugin.QuestToasts.Value) return;
            bool wasReady = true, nowReady = true;
            string line = null;
            for (int i = 0; i < n; i++)
            {
                var o = def.objectives[i];
                if (before[i] < o.amount) wasReady = false;
                if (now[i] < o.amount) nowReady = false;
                // The line shows the last objective whose progress rose.
                if (now[i] <= before[i]) continue;
                line = now[i] >= o.amount
                    ? "<color=#8CF272>✔ " + QuestText.Objective(o) + "</color>"
                    : QuestText.Objective(o) + "  <color=#FFD54A>" + now[i] + "/" + o.amount + "</color>";
            }
            if (line == null) return;
            var title = "<size=70%><color=#c8bca8>" + QuestText.Loc(def.title) + "</color></size>";
            // Only the step from not ready to ready names the turn-in NPC, preferring turnInNpc
            // over the giver.
            if (nowReady && !wasReady)
            {
                // NPC que recebe: turnInNpc manda, antes de cair no NPC que deu
                var at = !string.IsNullOrEmpty(def.turnInNpc)
                    ? QuestRules.FirstTarget(def.turnInNpc)
                    : QuestRules.FirstTarget(def.npc);
                var where = string.IsNullOrEmpty(at) ? Translations.Get("toast_ready")
                    : Translations.F("toast_ready_at", at);
                Show(title + "\n" + line + "\n<color=#FFD54A>" + where + "</color>");
            }
            else
            {
                // When an objective has just completed in an ordered quest, the next current
                // objective is appended as a hint.
                int cur = Current(def);
                bool advanced = false;
                for (int i = 0; i < n; i++)
                    if (now[i] >= def.objectives[i].amount && before[i] < def.objectives[i].amount) advanced = true;
                var next = advanced && cur >= 0 ? "\n<size=70%>" + Translations.F("quest_now", QuestText.Objective(def.objectives[cur])) + "</size>" : "";
                Show(title + "\n" + line + next);
            }
        }

        /// <summary>Etiqueta e cor do tipo de missão.</summary>
        internal static void KindTag(QuestDef def, out string label, out string color)
        {
            // Guild comes before event, and both before the kind field.
            if (def.guild) { label = Translations.Get("kind_guild"); color = "#5FE0D0"; return; }
            if (def.isEvent) { label = Translations.Get("kind_event"); color = "#FF8A4D"; return; }
            switch (def.kind)
            {
                case "principal": label = Translations.Get("kind_main"); color = "#FFCC4D"; break;
                case "diaria": label = Translations.Get("kind_daily"); color = "#6FB7FF"; break;
                default: label = Translations.Get("kind_side"); color = "#F4F0E6"; break;
            }
        }

        /// <summary>Ícone de um objetivo — item, peça de construção ou troféu.</summary>
        internal static Sprite ObjectiveIcon(QuestObjective o)
        {
            // Item-like objectives use the item icon, building objectives the piece icon, harvests
            // either; kills and tames use the creature's trophy; anything else has no icon.
            var prefab = QuestRules.FirstTarget(o.target);
            if (o.IsCollect || o.IsDeliver || o.type == "craft" || o.type == "cook" || o.type == "fish")
                return ItemUtil.Icon(prefab);
            if (o.type == "build" || o.type == "plant") return QuestText.PieceIcon(prefab);
            if (o.type == "harvest") return ItemUtil.Icon(prefab) ?? QuestText.PieceIcon(prefab);
            if (!o.IsKill && o.type != "tame") return null;
            // The first drop whose prefab name starts with "Trophy" is taken; misses are cached as
            // "" too.
            if (!Trophies.TryGetValue(prefab, out var trophy))
            {
                trophy = "";
                var creature = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
                var drop = creature != null ? creature.GetComponent<CharacterDrop>() : null;
                if (drop != null)
                    foreach (var entry in drop.m_drops)
                        if (entry.m_prefab != null && entry.m_prefab.name.StartsWith("Trophy", StringComparison.OrdinalIgnoreCase))
                        { trophy = entry.m_prefab.name; break; }
                Trophies[prefab] = trophy;
            }
            return ItemUtil.Icon(trophy);
        }

        // ----- territórios -----

        internal static readonly List<TerritoryData> Territories = new List<TerritoryData>();
        /// <summary>
        /// Size types parsed from the territories package; UpkeepOf matches them by name, ignoring
        /// case.
        /// </summary>
        internal static readonly List<TerritorySize> TerritorySizes = new List<TerritorySize>();
        /// <summary>
        /// When true, admins pass every territory check below.
        /// </summary>
        internal static bool AdminIgnoresTerritory = true;
        /// <summary>
        /// Seed list used by territories that set none of their own.
        /// </summary>
        internal static string TerritorySeedsDefault = "";
        internal static int MaxTerritories = 1;
        internal static int MaxTerritoriesVip = 2;
        internal static int TerritoryGraceDays = 3;
        /// <summary>
        /// Set when the first territories package arrives; until then TerritoryPending blocks
        /// actions.
        /// </summary>
        internal static bool TerritoriesLoaded;

        /// <summary>
        /// Territories the local player owns, leaving out admin zones.
        /// </summary>
        internal static System.Collections.Generic.IEnumerable<TerritoryData> MyTerritories =>
            Territories.Where(t => !t.adminZone && t.ownerId == MyId);

        /// <summary>
        /// VIPs get the VIP limit in place of the normal one.
        /// </summary>
        internal static int MyMaxTerritories => IsVip ? MaxTerritoriesVip : MaxTerritories;

        internal static bool Indestructible = true;
        /// <summary>
        /// Replaced by a new list on every territories package.
        /// </summary>
        internal static List<TerritoryLevel> TerritoryLevels = new List<TerritoryLevel>();

        /// <summary>Território em dia e não quebrável: nada se destrói dentro dele.</summary>
        internal static bool IndestructibleAt(Vector3 pos)
        {
            // Only paid-up, unbreakable territories block destruction, and only while the server
            // switch is on.
            if (!Ready || !Indestructible) return false;
            var t = TerritoryAt(pos);
            return t != null && !t.overdue && !t.breakable;
        }

        /// <summary>Dentro do território pago, com a opção ligada, o fogo não gasta lenha.</summary>
        internal static bool FreeFuelAt(Vector3 pos)
        {
            // Free fuel needs the territory's option and no overdue upkeep.
            if (!Ready) return false;
            var t = TerritoryAt(pos);
            return t != null && t.freeFuel && !t.overdue;
        }

        /// <summary>A mensalidade atual: a do tipo, ou menos para o dono no VIP.</summary>
        internal static long UpkeepOf(TerritoryData t)
        {
            // Unknown sizes cost nothing; the base upkeep is scaled by level, and the VIP discount
            // applies only to the player's own territory.
            var sz = TerritorySizes.Find(s => string.Equals(s.Name, t.size, StringComparison.OrdinalIgnoreCase));
            if (sz == null) return 0;
            long u = TerritoryRules.UpkeepAt(sz.Upkeep, TerritoryLevels, t.level);
            return t.ownerId == MyId ? VipRules.Off(u, MyVip?.Upkeep ?? 0) : u;
        }

        /// <summary>
        /// QuestRules-style lookup: the territory containing the point, or null.
        /// </summary>
        internal static TerritoryData TerritoryAt(Vector3 pos) => TerritoryRules.At(Territories, pos);

        /// <summary>False bloqueia o clique e avisa. Quem pode tudo passa sem pergunta.</summary>
        internal static bool CanTerritory(int perm, Vector3 pos, bool warn = true)
        {
            // While territories are still loading every action is refused with a loading notice;
            // after that, anyone without a territory at the point, or with any of the requested
            // permission bits, passes.
            if (TerritoryPending) return Waiting(warn);
            if (!Ready || (IsAdmin && AdminIgnoresTerritory)) return true;
            var t = TerritoryAt(pos);
            if (t == null || (TerritoryRules.PermsOf(t, MyId) & perm) != 0) return true;
            return Denied(t, perm, warn);
        }

        /// <summary>Construir, bater num objeto e guardar só passam se o jogador pode
        /// em todo território que o objeto encosta. Sem raio, vale só o ponto.</summary>
        internal static bool CanTerritoryArea(int perm, Vector3 pos, float radius, bool warn = true)
        {
            // A radius of zero or less falls back to the single-point check.
            if (radius <= 0f) return CanTerritory(perm, pos, warn);
            if (TerritoryPending) return Waiting(warn);
            if (!Ready || (IsAdmin && AdminIgnoresTerritory)) return true;
            // Every touching territory must grant the permission; the first refusal is reported.
            foreach (var t in TerritoryRules.Touching(Territories, pos, radius))
                if ((TerritoryRules.PermsOf(t, MyId) & perm) == 0) return Denied(t, perm, warn);
            return true;
        }

        /// <summary>
        /// Shares its one-second throttle with Waiting and SeedAllowed, so at most one notice per
        /// second appears among them.
        /// </summary>
        private static bool Denied(TerritoryData t, int perm, bool warn)
        {
            if (warn && Time.time >= _nextDenied)
            {
                _nextDenied = Time.time + 1f;
                TerritoryBorders.Flash(t.id);
                Show(Translations.F("msg_terr_denied", t.name, Translations.Get(TerritoryRules.PermKey(perm))));
            }
            return false;
        }

        /// <summary>
        /// Always refuses; the notice is throttled like refusals.
        /// </summary>
        private static bool Waiting(bool warn)
        {
            if (warn && Time.time >= _nextDenied)
            {
                _nextDenied = Time.time + 1f;
                Show(Translations.Get("msg_terr_loading"));
            }
            return false;
        }

        /// <summary>Sementes aceitas num território: as da lista dele, ou as padrão.</summary>
        internal static bool SeedAllowed(string prefab, Vector3 pos, bool warn = true)
        {
            // Same loading and admin rules as CanTerritory, then the territory's own seed list or
            // the server default.
            if (TerritoryPending) return Waiting(warn);
            if (!Ready || (IsAdmin && AdminIgnoresTerritory)) return true;
            var t = TerritoryAt(pos);
            if (t == null || TerritoryRules.SeedAllowed(t, prefab, TerritorySeedsDefault)) return true;
            if (warn && Time.time >= _nextDenied)
            {
                _nextDenied = Time.time + 1f;
                TerritoryBorders.Flash(t.id);
                Show(Translations.F("msg_terr_seed", t.name));
            }
            return false;
        }

        /// <summary>Território sem PvP.</summary>
        internal static bool NoPvpAt(Vector3 pos)
        {
            // No handshake check: without loaded territories no point is PvP-free.
            var t = TerritoryAt(pos);
            return t != null && t.noPvp;
        }

        /// <summary>
        /// True while connected with territories not yet loaded and the handshake not given up,
        /// unless admin bypass applies; after six hellos or a version message it stops blocking
        /// even if territories never came.
        /// </summary>
        private static bool TerritoryPending =>
            !TerritoriesLoaded && ZNet.instance != null && _tries < 6
            && (!IsAdmin || !AdminIgnoresTerritory);

        /// <summary>
        /// Marks territories as loaded first, so even invalid JSON ends the pending state; missing
        /// lists are filled in, and the config fields after the JSON are read even when parsing
        /// failed.
        /// </summary>
        private static void ReadTerritories(ZPackage pkg)
        {
            TerritoriesLoaded = true;
            Territories.Clear();
            try
            {
                var file = Json.Deserialize<TerritoryFile>(pkg.ReadString());
                if (file?.territories != null)
                    Territories.AddRange(file.territories.Where(t => t != null && !string.IsNullOrEmpty(t.id)));
                foreach (var t in Territories)
                {
                    if (t.players == null) t.players = new List<TerritoryAccess>();
                    if (t.seeds == null) t.seeds = new List<string>();
                    if (t.guildIds == null) t.guildIds = new List<long>();
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Territórios inválidos vindos do servidor: " + e.Message); }
            AdminIgnoresTerritory = pkg.ReadBool();
            TerritorySeedsDefault = pkg.ReadString();
            TerritorySizes.Clear();
            TerritorySizes.AddRange(TerritoryRules.ParseSizes(pkg.ReadString()));
            MaxTerritories = pkg.ReadInt();
            MaxTerritoriesVip = pkg.ReadInt();
            TerritoryGraceDays = pkg.ReadInt();
            // Replaced by a new list rather than filled in place.
            TerritoryLevels = TerritoryRules.ParseLevels(pkg.ReadString());
            RaidProtectLevel = pkg.ReadInt();
            Indestructible = pkg.ReadBool();
        }

        /// <summary>
        /// Read from the territories package.
        /// </summary>
        internal static int RaidProtectLevel;
    }
}
