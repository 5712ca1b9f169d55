/*
 * Runs the server side of the mod's custom RPC protocol and keeps one world's `WorldData` in
 * memory. `EnsureLoaded` loads the data and fills in missing lists the first time the world is
 * used. `Handle` rate-limits each request, checks that it really comes from the player it names,
 * and routes it by its op string to the feature handlers, which set `_dirty` when they change
 * state. `Tick` runs the timed work, including a 30-second expiry pass, and saves at most every 15
 * seconds while dirty. Replies are `ZPackage`s that begin with an op string and go out through
 * `Send`.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using BepInEx;
using UnityEngine;

namespace ValheimNPCs
{
    internal static partial class Server
    {
        /// <summary>
        /// The loaded world data; null means nothing is loaded, and `Tick`, `Save` and
        /// `NpcsPackage` all depend on it being set first.
        /// </summary>
        private static WorldData _data;
        /// <summary>
        /// The world name `_data` was loaded for; `EnsureLoaded` compares it to reload when the
        /// world changes.
        /// </summary>
        private static string _world;
        private static List<NpcTemplate> _templates;
        /// <summary>
        /// Set by any change that needs persisting; cleared only by `Save`.
        /// </summary>
        private static bool _dirty;
        /// <summary>
        /// Real-time seconds of the last save, used by `Tick` to space saves at least 15 seconds
        /// apart.
        /// </summary>
        private static float _lastSave;
        /// <summary>
        /// Real-time seconds of the last expiry pass in `Tick`.
        /// </summary>
        private static float _lastExpire;
        /// <summary>
        /// Used both as the token-bucket capacity in `Allowed` and as the minimum seconds between
        /// two flood warnings for one sender.
        /// </summary>
        private const float BudgetMax = 60f;
        /// <summary>
        /// Used as the token refill rate per second in `Allowed`, and by `Tick` as the 30-second
        /// interval between expiry passes.
        /// </summary>
        private const float BudgetPerSecond = 30f;

        /// <summary>
        /// False on clients and whenever no network session exists, so `Handle`, `EnsureLoaded` and
        /// `Tick` do nothing there.
        /// </summary>
        private static bool IsServer => ZNet.instance != null && ZNet.instance.IsServer();

        /// <summary>
        /// Unix time in whole seconds, sent to clients so they can compare it with stored
        /// timestamps such as `vipUntil` and `completedAt`.
        /// </summary>
        private static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        /// <summary>
        /// Trimmed so stray spaces in the config value do not make prefab lookups fail.
        /// </summary>
        private static string CurrencyPrefab => Plugin.Currency.Value.Trim();

        /// <summary>
        /// Drops every cached world and session value so the next `EnsureLoaded` reads everything
        /// from storage again.
        /// </summary>
        internal static void Reset()
        {
            _data = null;
            _questStamp = null;
            _shopStamp = null;
            _world = null;
            Players.Clear();
            Peers.Clear();
            Positions.Clear();
            Headings.Clear();
            Ranks.Clear();
            ResetParties();
            _dirty = false;
            _vipSnapshot = "";
        }

        /// <summary>
        /// Loads the current world's data at most once per world name. Every collection that may be
        /// missing from the stored file is replaced with an empty one, so later code can iterate
        /// without null checks.
        /// </summary>
        internal static void EnsureLoaded()
        {
            if (!IsServer)
                return;
            var world = ZNet.instance.GetWorldName();
            // An unnamed world falls back to the key "world", so its data is still loaded and
            // saved under a fixed name.
            if (string.IsNullOrEmpty(world))
                world = "world";
            // Already loaded for this world: repeated calls from `Handle` are cheap no-ops.
            if (_data != null && _world == world)
                return;
            _world = world;
            // A failed or missing load starts a fresh, empty `WorldData`.
            _data = Storage.Load(world) ?? new WorldData();
            if (_data.players == null)
                _data.players = new List<PlayerData>();
            if (_data.guilds == null)
                _data.guilds = new List<GuildData>();
            // Guilds without an id are dropped before normalization, because an id-less guild
            // could not be looked up later.
            _data.guilds.RemoveAll(g => g == null || string.IsNullOrEmpty(g.id));
            foreach (var gg in _data.guilds)
                GuildRules.Normalize(gg);
            if (_data.listings == null)
                _data.listings = new List<Listing>();
            if (_data.npcs == null)
                _data.npcs = new List<NpcInfo>();
            if (_data.shops == null)
                _data.shops = new List<ShopState>();
            foreach (var shop in _data.shops)
                if (shop.history == null)
                    shop.history = new List<long>();
            if (_data.orders == null)
                _data.orders = new List<PlayerOrder>();
            if (_data.wars == null)
                _data.wars = new List<GuildWar>();
            if (_data.hunts == null)
                _data.hunts = new List<Hunt>();
            // Rebuilds the id lookup from the stored list, so `Players` and `_data.players` hold
            // the same records.
            Players.Clear();
            foreach (var p in _data.players)
            {
                if (p.bank == null)
                    p.bank = new List<BankEntry>();
                if (p.quests == null)
                    p.quests = new List<QuestState>();
                                if (p.stats == null)
                    p.stats = new PlayerStats();
if (p.mail == null)
                    p.mail = new List<MailItem>();
                // Mail stored without an id gets the next free id. For example, two such items
                // with `nextId` 7 become ids 7 and 8, leaving `nextId` at 9.
                foreach (var m in p.mail)
                    if (m.id == 0)
                        m.id = _data.nextId++;
                Players[p.id] = p;
            }
            // Quests, shops, events and territories are loaded after the player records are ready.
            LoadQuests();
            LoadShops();
            NormalizeEvents();
            NormalizeTerritories();
            _templates = Storage.LoadTemplates();
            // Starts both timers now, so the first save and the first expiry pass wait a full
            // interval after loading.
            _lastSave = _lastExpire = Time.realtimeSinceStartup;
            Plugin.Log.LogInfo($"Dados do mundo '{_world}' carregados: {Players.Count} jogadores, {_data.listings.Count} anúncios.");
        }

        /// <summary>
        /// Called repeatedly by the host. It does nothing until data is loaded, and it flushes and
        /// unloads when the network session disappears.
        /// </summary>
        internal static void Tick()
        {
            if (_data == null)
                return;

            if (ZNet.instance == null)
            {
                // A session has ended without Reset(): persist out of schedule.
                Save(force: true);
                // `Reset` runs only after the forced save, because it nulls `_data` and `Save`
                // skips when `_data` is null.
                Reset();
                return;
            }
            if (!IsServer)
                return;

            var now_t = Time.realtimeSinceStartup;
            // Listing, order, VIP, event and war expiry runs once per 30 real seconds; the
            // per-feature ticks below get `now_t` and keep their own timing.
            if (now_t - _lastExpire > BudgetPerSecond)
            {
                _lastExpire = now_t;
                ExpireListings();
                                ExpireOrders();
                CheckVipExpiry();
EventTick();
                WarTick();
}

            GuildTick(now_t);
            TerritoryTick();
            QuestFileTick(now_t);
            SettingsTick(now_t);
            ShopTick(now_t);
            HuntTick(now_t);
            PartyTick(now_t);
            WarFieldTick(now_t);

            // A dirty world is saved at most once per 15 seconds, so bursts of changes share one
            // write.
            if (_dirty && now_t - _lastSave > 15f)
                Save();
            // Called every tick, whether or not `Save` ran on this frame.
            Storage.SaveStep();
        }

        /// <summary>
        /// Skips when nothing changed unless `force` is set; `force` is also passed to
        /// `Storage.Save`.
        /// </summary>
        internal static void Save(bool force = false)
        {
            if (_data == null || (!_dirty && !force))
                return;
            Storage.Save(_data, force);
            _dirty = false;
            _lastSave = Time.realtimeSinceStartup;
        }

        /// <summary>
        /// Rebuilds the quest table from storage and refreshes the JSON copy sent to clients in
        /// `hello`. The lambda gives `Storage.LoadQuests` a built-in sample quest file.
        /// </summary>
        internal static void LoadQuests()
        {
            // Tells the quest rules the pool is changing before the dictionary is cleared and
            // refilled.
            QuestRules.PoolChanged();
            Quests.Clear();
            foreach (var q in Storage.LoadQuests(() => new QuestFile
            {
                quests = new List<QuestDef>
                {
                    new QuestDef
                    {
                        // The sample quests cover kill, collect, talk, skill and deliver
                        // objectives, an ordered chain, a repeatable daily with a cooldown, and a
                        // choice quest whose choices lead to a hidden follow-up.
                        id = "cacar_javalis", title = "Caça aos javalis", kind = "principal",
                        description = "Os javalis estão destruindo a plantação. Cace 5 deles.",
                        completeText = "Obrigado, guerreiro! Fique com isso.",
                        objectives = new List<QuestObjective>
                        {
                            new QuestObjective { type = "kill", target = "Boar", amount = 5 }
                        },
                        rewardItems = new List<QuestReward>
                        {
                            new QuestReward { prefab = "CookedMeat", amount = 5 }
                        },
                        rewardCurrency = 20
                    },
                    new QuestDef
                    {
                        id = "lenha", title = "Lenha pro inverno",
                        description = "Traga 20 de madeira pra aldeia.",
                        objectives = new List<QuestObjective>
                        {
                            new QuestObjective { type = "collect", target = "Wood", amount = 20 }
                        },
                        rewardCurrency = 15
                    },
                    new QuestDef
                    {
                        id = "recado_ferreiro", title = "Recado pro ferreiro",
                        description = "Vá falar com o Ferreiro da aldeia.",
                        requiredQuest = "cacar_javalis",
                        objectives = new List<QuestObjective>
                        {
                            new QuestObjective { type = "talk", target = "Ferreiro", amount = 1 }
                        },
                        turnInNpc = "Ferreiro",
                        rewardItems = new List<QuestReward>
                        {
                            new QuestReward { prefab = "KnifeFlint", amount = 1, quality = 2 }
                        }
                    },
                    new QuestDef
                    {
                        id = "diaria_greydwarf", title = "Limpeza da floresta", kind = "diaria",
                        description = "Mate 10 Greydwarfs. Pode repetir a cada 24 horas.",
                        requiredGlobalKey = "defeated_eikthyr",
                        repeatable = true, cooldownHours = 24f,
                        objectives = new List<QuestObjective>
                        {
                            new QuestObjective
                            {
                                // Several targets for one objective are written as one
                                // comma-separated string.
                                type = "kill",
                                target = "Greydwarf,Greydwarf_Elite,Greydwarf_Shaman",
                                amount = 10, label = "Mate Greydwarfs"
                            }
                        },
                        rewardCurrency = 30
                    },
                    new QuestDef
                    {
                        id = "primeiros_passos", title = "Primeiros passos", kind = "principal",
                        ordered = true,
                        description = "Todo viking começa assim: corte lenha, treine o braço e leve um presente pro Ferreiro.",
                        completeText = "Agora sim, tem cara de guerreiro!",
                        objectives = new List<QuestObjective>
                        {
                            new QuestObjective { type = "skill", target = "WoodCutting", amount = 5 },
                            new QuestObjective { type = "deliver", target = "Wood", amount = 10, npc = "Ferreiro" },
                            new QuestObjective { type = "talk", target = "Ferreiro", amount = 1 }
                        },
                        rewardItems = new List<QuestReward>
                        {
                            new QuestReward { prefab = "AxeFlint", amount = 1, quality = 2 }
                        },
                        rewardCurrency = 25
                    },
                    new QuestDef
                    {
                        id = "problema_na_vila", title = "Problema na vila",
                        description = "Tem algo rondando a vila de noite... você pode me ajudar?",
                        choices = new List<QuestChoice>
                        {
                            new QuestChoice { text = "Conta mais.", action = "@Pegadas grandes, uivos... acho que são lobos. Ou pior." },
                            new QuestChoice { text = "Eu cuido disso!", action = "problema_na_vila_lobos" },
                            new QuestChoice { text = "Agora não.", action = "fim" }
                        }
                    },
                    new QuestDef
                    {
                        id = "problema_na_vila_lobos", title = "Os uivos da noite", hidden = true,
                        description = "Mate os lobos que rondam a vila.",
                        objectives = new List<QuestObjective>
                        {
                            new QuestObjective { type = "kill", target = "Wolf", amount = 4 }
                        },
                        rewardCurrency = 60
                    }
                }
            }))
            {
                // Each quest is normalized before storing, so the dictionary and `_questsJson`
                // hold normalized definitions.
                q.Normalize();
                // With duplicate ids, the later definition replaces the earlier one, and only a
                // warning is logged.
                if (Quests.ContainsKey(q.id))
                    Plugin.Log.LogWarning($"Missão com ID repetido '{q.id}', usando a última.");
                Quests[q.id] = q;
            }
            // Serialized from the dictionary, so the JSON holds exactly one entry per quest id.
            _questsJson = Json.Serialize(new QuestFile { quests = Quests.Values.ToList() }, false);
            Plugin.Log.LogInfo($"{Quests.Count} missões carregadas de {Storage.QuestDir}.");
        }

        /// <summary>
        /// Every server-to-client package starts with its op string, which the client reads first
        /// to pick a handler.
        /// </summary>
        private static ZPackage Pkg(string op)
        {
            var p = new ZPackage();
            p.Write(op);
            return p;
        }

        /// <summary>
        /// True for this machine's own session, which has no peer entry, or for a peer still
        /// connected.
        /// </summary>
        private static bool Online(long peer)
        {
            return ZNet.instance != null &&
                   (peer == ZDOMan.GetSessionID() || ZNet.instance.GetPeer(peer) != null);
        }

        private static void Send(long peer, ZPackage p)
        {
            // Packages for peers that have gone offline are dropped without any error.
            if (ZRoutedRpc.instance == null || !Online(peer))
                return;
            ZRoutedRpc.instance.InvokeRoutedRPC(peer, "VNPC_S2C", p);
        }

        /// <summary>
        /// Sends a message key with up to two arguments; nulls become empty strings so the client
        /// always reads three strings.
        /// </summary>
        private static void Msg(long peer, string key, string a = "", string b = "")
        {
            var p = Pkg("msg");
            p.Write(key);
            p.Write(a ?? "");
            p.Write(b ?? "");
            Send(peer, p);
        }

        /// <summary>
        /// Looks up the player's last known peer; players never seen in this session get nothing.
        /// </summary>
        private static void MsgPlayer(long playerId, string key, string a = "", string b = "")
        {
            long peer;
            if (Peers.TryGetValue(playerId, out peer))
                Msg(peer, key, a, b);
        }

        private static void SendItem(long peer, string b64)
        {
            var p = Pkg("give_item");
            p.Write(b64);
            Send(peer, p);
        }

        /// <summary>
        /// The amount is capped to fit the int the client reads; for example, 3,000,000,000 is sent
        /// as 2,147,483,647.
        /// </summary>
        private static void GiveBack(long peer, string prefab, long amount)
        {
            var p = Pkg("give");
            p.Write(prefab);
            p.Write((int)Math.Min(amount, int.MaxValue));
            Send(peer, p);
        }

        /// <summary>
        /// Token bucket per sender, stored as [tokens, last refill time, last warning time]. A new
        /// sender starts with a full 60 tokens.
        /// </summary>
        private static bool Allowed(long sender)
        {
            var now = Time.realtimeSinceStartup;
            float[] b;
            if (!Budget.TryGetValue(sender, out b))
            {
                // Once more than 500 senders are tracked, the whole table is cleared, so every
                // sender restarts with a full bucket.
                if (Budget.Count > 500)
                    Budget.Clear();
                b = new[] { BudgetMax, now, 0f };
                Budget[sender] = b;
            }
            // Refills by elapsed time times 30, capped at 60. For example, 10 tokens after 0.5 s
            // become 10 + 15 = 25, and the request takes one, leaving 24.
            b[0] = Mathf.Min(BudgetMax, b[0] + (now - b[1]) * BudgetPerSecond);
            b[1] = now;
            if (b[0] >= 1f)
            {
                b[0] -= 1f;
                return true;
            }

            // A throttled sender is logged at most once per 60 seconds, so a flood does not flood
            // the log too.
            if (now - b[2] > BudgetMax)
            {
                b[2] = now;
                Plugin.Log.LogWarning($"Pedidos demais vindos de {sender}: ignorando o excesso.");
            }
            return false;
        }

        /// <summary>
        /// Entry point for every client request. The package is always op, player id and name, then
        /// the fields of that op. Any exception is caught and logged, so one bad package does not
        /// stop the server.
        /// </summary>
        internal static void Handle(long sender, ZPackage pkg)
        {
            if (!IsServer)
                return;
            // Requests from this machine's own UID skip the rate limit.
            if (ZNet.instance != null && sender != ZNet.GetUID() && !Allowed(sender))
                return;
            try
            {
                // Loaded before any handler runs, so handlers can use `_data` and `Players`.
                EnsureLoaded();
                var op = pkg.ReadString();
                var playerId = pkg.ReadLong();
                var name = pkg.ReadString();

                // Kill reports are checked for plausibility and do not go through the player-id
                // check below, so they never register a peer or create a player record.
                if (op == "kill")
                {
                    var species = pkg.ReadString();
                    var hp = pkg.ReadSingle();
                    // Only a plausible kill is recorded; otherwise the report is dropped without a
                    // reply.
                    if (KillPlausible(sender, playerId))
                        RecordKill(playerId, species, hp);
                    return;
                }

                // Id 0, or an id that is not the sender's own character's, drops the request before
                // Peers or any player record is touched.
                if (playerId == 0 || !PidMatches(sender, playerId))
                    return;
                // Stored on every accepted request, so replies and `MsgPlayer` reach the player's
                // current connection.
                Peers[playerId] = sender;
                // Creates the player record on first contact and updates the stored name when it
                // changes.
                var pl = GetPlayer(playerId, name);

                // Prefix-based ops are checked in this order before the exact-match switch; an op
                // matching none of them and no switch case is ignored.
                if (op.StartsWith("g_", StringComparison.Ordinal))
                {
                    OnGuild(sender, pl, op, pkg);
                    return;
                }
                if (op.StartsWith("ev_", StringComparison.Ordinal))
                {
                    OnEvent(sender, pl, op, pkg);
                    return;
                }
                if (op.StartsWith("terr_", StringComparison.Ordinal))
                {
                    OnTerritory(sender, pl, op, pkg);
                    return;
                }
                if (op == "rank")
                {
                    OnRank(sender, pl, pkg.ReadString());
                    return;
                }
                if (op.StartsWith("vault_", StringComparison.Ordinal))
                {
                    OnVault(sender, pl, op, pkg);
                    return;
                }
                if (op.StartsWith("shop_", StringComparison.Ordinal))
                {
                    OnShop(sender, pl, op, pkg);
                    return;
                }
                if (op.StartsWith("ord_", StringComparison.Ordinal))
                {
                    OnOrder(sender, pl, op, pkg);
                    return;
                }
                if (op.StartsWith("hunt_", StringComparison.Ordinal))
                {
                    OnHunt(sender, op, pkg);
                    return;
                }
                if (op == "pm")
                {
                    OnWhisper(sender, pl, pkg.ReadString());
                    return;
                }
                if (op.StartsWith("p_", StringComparison.Ordinal))
                {
                    OnParty(sender, pl, op, pkg);
                    return;
                }
                if (op.StartsWith("travel_", StringComparison.Ordinal))
                {
                    OnTravel(sender, pl, op, pkg);
                    return;
                }
                if (op == "pvp_death")
                {
                    var victimId = pkg.ReadLong();
                    // C# evaluates arguments left to right, so x and then z are read in wire
                    // order; height is always 0.
                    OnPvpDeath(pl, victimId, new Vector3(pkg.ReadSingle(), 0f, pkg.ReadSingle()));
                    return;
                }
                if (op == "war_merc_answer")
                {
                    WarMercAnswer(sender, pl, pkg.ReadString(), pkg.ReadBool());
                    return;
                }
                // Arguments are read inside each case in the order the client writes them; reading
                // a field in a different order would misread the rest of the package.
                switch (op)
                {
                    case "hello":
                        OnHello(sender, pl, pkg.ReadString());
                        break;
                    case "state":
                        SendState(pl);
                        break;
                    case "accept":
                        OnAccept(sender, pl, pkg.ReadString());
                        break;
                    case "abandon":
                        OnAbandon(sender, pl, pkg.ReadString());
                        break;
                    case "turnin":
                        OnTurnIn(sender, pl, pkg.ReadString(), pkg.ReadBool());
                        break;
                    case "talk":
                        OnTalk(pl, pkg.ReadString(), pkg.ReadString());
                        break;
                    case "quest_explore":
                        OnExplore(pl, pkg.ReadString(), pkg.ReadInt());
                        break;
                    case "quest_act":
                        OnAction(pl, pkg.ReadString(), pkg.ReadString(), pkg.ReadInt());
                        break;
                    case "quest_deliver":
                        OnDeliver(sender, pl, pkg.ReadString(), pkg.ReadInt(), pkg.ReadString(),
                            pkg.ReadInt());
                        break;
                    case "deposit":
                        OnBank(sender, pl, true, pkg.ReadString(), pkg.ReadLong(), pkg.ReadBool());
                        break;
                    case "withdraw":
                        OnBank(sender, pl, false, pkg.ReadString(), pkg.ReadLong(), pkg.ReadBool());
                        break;
                    case "auc_browse":
                        SendListings(sender);
                        break;
                    case "auc_sell":
                        OnSell(sender, pl, pkg);
                        break;
                    case "auc_buy":
                        OnBuy(sender, pl, pkg.ReadLong(), pkg.ReadLong());
                        break;
                    case "auc_cancel":
                        OnCancel(sender, pl, pkg.ReadLong());
                        break;
                    case "mail_claim":
                        OnClaim(sender, pl, pkg.ReadLong());
                        break;
                    case "mail_players":
                        SendPlayers(sender, pl);
                        break;
                    case "npc_reg":
                        OnNpcReg(sender, pkg);
                        break;
                    case "npc_unreg":
                        OnNpcUnreg(sender, pkg.ReadString());
                        break;
                    case "vip_buy":
                        // Negative amounts from the client are raised to 0 before the handler sees
                        // them.
                        OnVipBuy(sender, pl, pkg.ReadInt(), Math.Max(0, pkg.ReadLong()));
                        break;
                    case "vip_kit":
                        OnVipKit(sender, pl);
                        break;
                    case "explore":
                        // The explored count comes straight from the client and is clamped to
                        // 0..10000 before it is stored.
                        pl.stats.explored = Mathf.Clamp(pkg.ReadInt(), 0, 10000);
                        _dirty = true;
                        break;
                    case "trader_pay":
                        OnTraderPay(sender, pl, pkg.ReadString(), pkg.ReadLong());
                        break;
                    case "tm_seen":
                        WardrobeSeen(pl, pkg.ReadString());
                        break;
                    case "tm_apply":
                        TransmogApply(sender, pl, pkg.ReadString(), Math.Max(0, pkg.ReadLong()));
                        break;
                    case "tm_tint":
                        TintApply(sender, pl, pkg.ReadString(), Math.Max(0, pkg.ReadLong()));
                        break;
                    case "vip_color":
                        OnVipColor(sender, pl, pkg.ReadString());
                        break;
                    case "vip_font":
                        OnVipFont(sender, pl, pkg.ReadString());
                        break;
                    // These admin ops are checked with `IsAdmin` here; the ones below that pass
                    // `sender` get no admin check at this point.
                    case "admin_players":
                        if (IsAdmin(sender))
                            SendAdminPlayers(sender);
                        break;
                    case "admin_war_cancel":
                        if (IsAdmin(sender))
                            AdminWarCancel(pkg.ReadString());
                        break;
                    case "admin_guild_disband":
                        if (IsAdmin(sender))
                            AdminGuildDisband(sender, pl, pkg.ReadString());
                        break;
                    case "admin_pvp_mode":
                        if (IsAdmin(sender))
                            AdminPvpMode(pkg.ReadString());
                        break;
                    case "admin_set_tag":
                        OnAdminTag(sender, pkg.ReadLong(), pkg.ReadString(), pkg.ReadString());
                        break;
                    case "admin_vip":
                        OnAdminVip(sender, pkg.ReadLong(), pkg.ReadInt(), pkg.ReadInt());
                        break; case "mail_send": OnMailSend(sender, pl, pkg); break;
                    case "reload":
                        OnReload(sender);
                        break;
                    case "chat_global":
                        OnGlobalChat(sender, pl, pkg.ReadString());
                        break;
                    case "quest_save":
                        OnQuestSave(sender, pkg.ReadString());
                        break;
                    case "quest_delete":
                        OnQuestDelete(sender, pkg.ReadString());
                        break;
                    case "tpl_save":
                        OnTemplateSave(sender, pkg.ReadString());
                        break;
                    case "tpl_delete":
                        OnTemplateDelete(sender, pkg.ReadString());
                        break;
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"Erro no pedido de {sender}: {e}");
            }
        }
        
        private static Task<string> _questStamp;
        private static bool _settingsDirty;
        private static bool _settingsHooked;
        private static float _settingsAt;
        private static List<VipLevel> _vipLevels;
        private static string _vipLevelsKey = "";
        private static float _lastQuestCheck;
        private const int MailMax = 200;
        private static float _lastPositions;
        private const int MaxApplications = 3;
        private static long _nextAutoHunt;
        private const int WardrobeMax = 3000;
        private const long PartyInviteSeconds = 60L;
        private const long PartyOfflineSeconds = 600L;
        private static float _lastParty;
        private static float _forceParty;
        private static FieldInfo _platformField;
        private static float _lastShopTick;
        private static float _lastShopFileCheck;
        private static Task<string> _shopStamp;
        private const long Week = 604800L;
        private static float _lastTerritoryTick;
        private const float TravelReach = 40f;
        private const float BannerReach = 6f;
        private const float PointReach = 10f;
        private static float _lastField;
        private static long _lastPointMinute;

        /// <summary>
        /// Verifies that `pid` is the player id stored on the sender's own character object. The
        /// local session is always accepted.
        /// </summary>
        private static bool PidMatches(long sender, long pid)
        {
            if (sender == ZDOMan.GetSessionID())
                return true;
            var peer = ZNet.instance.GetPeer(sender);
            // Unknown peers are refused.
            if (peer == null)
                return false;
            var zdo = ZDOMan.instance != null && !peer.m_characterID.IsNone()
                ? ZDOMan.instance.GetZDO(peer.m_characterID)
                : null;
            // A character object that is not found or carries no player id gives 0, and 0 is
            // refused; only a matching non-zero id is accepted.
            var realId = zdo != null ? zdo.GetLong(ZDOVars.s_playerID) : 0L;
            if (realId != 0 && realId == pid)
                return true;
            Plugin.Log.LogWarning(
                $"Pedido com ID de outro jogador (peer {sender} mandou {pid}, o personagem é {realId}): " +
                "ignorado.");
            return false;
        }

        /// <summary>
        /// Returns the record for `id`, creating it when missing. A null name becomes "", and an
        /// empty incoming name never overwrites a known one.
        /// </summary>
        private static PlayerData GetPlayer(long id, string name)
        {
            PlayerData pl;
            if (!Players.TryGetValue(id, out pl))
            {
                pl = new PlayerData { id = id, name = name ?? "" };
                Players[id] = pl;
                // The record is added to both the lookup and the saved list, so it is persisted
                // with the rest.
                _data.players.Add(pl);
                _dirty = true;
            }
            else if (!string.IsNullOrEmpty(name) && pl.name != name)
            {
                pl.name = name;
                _dirty = true;
            }
            return pl;
        }

        /// <summary>
        /// The local player on a listen server counts as admin. Remote peers count only if their
        /// socket host name is found in `ZNet`'s admin list, which is read through reflection.
        /// </summary>
        private static bool IsAdmin(long sender)
        {
            if (ZNet.instance == null)
                return false;
            if (sender == ZDOMan.GetSessionID() && !ZNet.instance.IsDedicated())
                return true;
            var peer = ZNet.instance.GetPeer(sender);
            var socket = peer != null ? peer.m_socket : null;
            if (socket == null)
                return false;
            // The host name is the value looked up in the admin list.
            var host = socket.GetHostName();
            try
            {
                var list = AdminListField?.GetValue(ZNet.instance);
                if (list != null)
                {
                    // Uses the game's own list-check method when reflection found it; otherwise
                    // falls back to calling the list's own `Contains(string)`.
                    if (ListContainsId != null)
                        return (bool)ListContainsId.Invoke(ZNet.instance, new object[] { list, host });
                    var contains = list.GetType()
                        .GetMethod("Contains", new[] { typeof(string) });
                    if (contains != null)
                        return (bool)contains.Invoke(list, new object[] { host });
                }
            }
            catch (Exception e)
            {
                // Reflection failures are logged and the peer is treated as not admin.
                Plugin.Log.LogWarning("Não deu pra checar admin: " + e.Message);
            }
            return false;
        }

        /// <summary>Quais itens o servidor aceita como moeda e no banco.
        /// A moeda principal vem sempre primeiro.</summary>
        private static List<string> AllowedBankItems()
        {
            // The currency prefab is added without the existence check that the configured extras
            // get below.
            var list = new List<string> { CurrencyPrefab };
            foreach (var raw in Plugin.BankItems.Value.Split(','))
            {
                var prefab = raw.Trim();
                // Blank entries and case-insensitive duplicates, including the currency itself,
                // are skipped.
                if (prefab.Length == 0 ||
                    list.Any(s => string.Equals(s, prefab, StringComparison.OrdinalIgnoreCase)))
                    continue;
                // Only accept prefabs the game actually has
                if (ObjectDB.instance != null &&
                    ObjectDB.instance.GetItemPrefab(prefab) == null)
                {
                    // `WarnedItems.Add` returns false for prefabs already warned about, so each
                    // bad name is logged once.
                    if (WarnedItems.Add(prefab))
                        Plugin.Log.LogWarning(
                            $"ItensBanco: item '{prefab}' não existe, ignorado.");
                    // With no `ObjectDB` loaded, the check is skipped and every configured name is
                    // accepted.
                    continue;
                }
                list.Add(prefab);
            }
            return list;
        }

        /// <summary>
        /// Parses the configured listing durations, keeping whole numbers from 0 to 365 without
        /// repeats. For example, "3, 7,abc,7,400" gives [3, 7], and a list with no valid entry
        /// falls back to [1].
        /// </summary>
        private static List<int> AllowedDays()
        {
            var list = new List<int>();
            foreach (var raw in Plugin.ListingDays.Value.Split(','))
            {
                int d;
                if (int.TryParse(raw.Trim(), out d) && d >= 0 && d <= 365 && !list.Contains(d))
                    list.Add(d);
            }
            if (list.Count == 0)
                list.Add(1);
            return list;
        }

        /// <summary>
        /// Answers a client's handshake. A version mismatch sends only a message and nothing else.
        /// Otherwise the client gets the full config in one fixed field order that its reader must
        /// match, followed by its state and every shared view.
        /// </summary>
        private static void OnHello(long sender, PlayerData pl, string clientVersion)
        {
            // The client version must equal this exact string; otherwise it gets a mismatch
            // message carrying both versions and receives no data.
            if (clientVersion != "1.2.10")
            {
                Plugin.Log.LogWarning(
                    $"{pl.name} entrou com ValheimNPCs {clientVersion}, o servidor tem " +
                    "1.2.10.");
                Msg(sender, "msg_version", "1.2.10", clientVersion);
                return;
            }
            var p = Pkg("hello");
            // Tells the client whether it may use the admin features.
            p.Write(IsAdmin(sender));
            p.Write(CurrencyPrefab);
            var items = AllowedBankItems();
            p.Write(items.Count);
            foreach (var it in items)
                p.Write(it);
            var days = AllowedDays();
            p.Write(days.Count);
            foreach (var d in days)
                p.Write(d);
            p.Write(Plugin.SaleTax.Value);
            p.Write(Plugin.ListingFee.Value);
            p.Write(Plugin.MailFee.Value);
            p.Write(Plugin.MaxListings.Value);
            p.Write(Plugin.MaxActiveQuests.Value);
            p.Write(Plugin.GuildBank.Value);
            var levels = VipLevelList();
            p.Write(levels.Count);
            // Each VIP level is written field by field, and a missing description or kit is sent
            // as an empty string.
            foreach (var l in levels)
            {
                p.Write(l.Name);
                p.Write(l.Slots);
                p.Write(l.Desc ?? "");
                p.Write(l.ShopOff);
                p.Write(l.AucTax);
                p.Write(l.Listings);
                p.Write(l.Quests);
                p.Write(l.Upkeep);
                p.Write(l.Orders);
                p.Write(l.Reward);
                p.Write(l.Travel);
                p.Write(l.MailFree);
                p.Write(l.OwnColor);
                p.Write(l.NameStyle);
                p.Write(l.VaultOre);
                p.Write(l.Kit ?? "");
            }
            var packs = VipPacks();
            p.Write(packs.Count);
            foreach (var pk in packs)
            {
                p.Write(pk.Level);
                p.Write(pk.Days);
                p.Write(pk.Price);
            }
            p.Write(Plugin.VaultSlots.Value);
            p.Write(Plugin.VipTag.Value ?? "");
            p.Write(Plugin.VipColor.Value ?? "");
            // The quest definitions go as one JSON string built by `LoadQuests`.
            p.Write(_questsJson);
            // regras de guilda pra exibição na UI: servidor é autoritativo
            p.Write(Plugin.GuildCost.Value);
            p.Write(Plugin.GuildMembersBase.Value);
            p.Write(Plugin.GuildMembersPerLevel.Value);
            p.Write(Plugin.GuildMaxLevel.Value);
            p.Write(Plugin.GuildXpBase.Value);
            p.Write(Plugin.GuildMaxQuests.Value);
            p.Write(Plugin.GuestHours.Value);
            p.Write(Plugin.GuildMaxGuests.Value);
            p.Write(Plugin.PoolPerDay.Value);
            p.Write(Plugin.VaultBlockNonTeleport.Value);
            p.Write(Plugin.TravelAllowMetal.Value);
            p.Write(Plugin.CollectTakesItems.Value);
            p.Write(Plugin.PartyMax.Value);
            p.Write(Plugin.PvpMode.Value ?? "Livre");
            p.Write(Plugin.TraderBank.Value);
            Send(sender, p);
            SendState(pl);
            SendListings(sender);
            SendTags(sender);
            Send(sender, NpcsPackage());
            // Templates are sent only to admins.
            if (IsAdmin(sender))
                Send(sender, TemplatesPackage());
            Send(sender, TerritoriesPackage());
            Send(sender, OrdersPackage());
            Send(sender, WarsPackage());
            Send(sender, HuntsPackage());
            Send(sender, CrestsPackage());
            Send(sender, WardrobePackage(pl));
            SendGuildView(pl.id);
        }

        /// <summary>
        /// Writes the entry count, then prefab and amount for each entry.
        /// </summary>
        private static void WriteBank(ZPackage r, List<BankEntry> bank)
        {
            r.Write(bank.Count);
            foreach (var b in bank)
            {
                r.Write(b.prefab);
                r.Write(b.amount);
            }
        }

        /// <summary>
        /// Sends the player's full personal state to their last known peer; players with no peer
        /// this session get nothing.
        /// </summary>
        private static void SendState(PlayerData pl)
        {
            long peer;
            if (!Peers.TryGetValue(pl.id, out peer))
                return;
            var p = Pkg("state");
            p.Write(Now);
            WriteBank(p, pl.bank);
            // With the guild bank disabled or no guild, an empty name and an empty list are still
            // written, so the package layout stays the same.
            var g = Plugin.GuildBank.Value ? GuildOf(pl.id) : null;
            p.Write(g?.name ?? "");
            WriteBank(p, g?.bank ?? new List<BankEntry>());
            p.Write(pl.quests.Count);
            foreach (var q in pl.quests)
            {
                p.Write(q.id);
                p.Write(q.status);
                // Progress is written as a count followed by one value per objective.
                p.Write(q.progress.Count);
                foreach (var pg in q.progress)
                    p.Write(pg);
                p.Write(q.completedAt);
                p.Write(q.timesDone);
            }
            p.Write(pl.mail.Count);
            foreach (var m in pl.mail)
            {
                p.Write(m.id);
                p.Write(m.HasItem);
                p.Write(m.label ?? "");
                p.Write(m.reason ?? "");
                p.Write(m.from ?? "");
                p.Write(m.text ?? "");
                p.Write(m.currency);
                p.Write(m.prefab ?? "");
                p.Write(m.stack);
                p.Write(m.quality);
                p.Write(m.sentAt);
            }
            p.Write(pl.tag ?? "");
            p.Write(pl.tagColor ?? "");
            p.Write(pl.vipUntil);
            p.Write(pl.vipLevel);
            p.Write(pl.vipKitLevel);
            p.Write(pl.vipColor ?? "");
            p.Write(pl.guildCape);
            Send(peer, p);
        }

        /// <summary>
        /// Builds the NPC list for clients. Rotation, dialog, access and look are stored but not
        /// included here.
        /// </summary>
        private static ZPackage NpcsPackage()
        {
            var p = Pkg("npcs");
            p.Write(_data.npcs.Count);
            foreach (var n in _data.npcs)
            {
                p.Write(n.uid);
                p.Write(n.name ?? "");
                p.Write(n.x);
                p.Write(n.y);
                p.Write(n.z);
                p.Write(n.function);
                p.Write(n.quests ?? "");
                p.Write(n.travel ?? "");
            }
            return p;
        }

        private static void BroadcastNpcs()
        {
            // Routed to peer 0, which `ZRoutedRpc` delivers to every peer.
            if (ZRoutedRpc.instance != null)
                ZRoutedRpc.instance.InvokeRoutedRPC(0L, "VNPC_S2C", NpcsPackage());
        }

        /// <summary>
        /// Registers or replaces an NPC by uid. The whole record is read from the package first,
        /// then discarded unless the sender is admin and the uid is non-empty.
        /// </summary>
        private static void OnNpcReg(long sender, ZPackage pkg)
        {
            var info = new NpcInfo
            {
                uid = pkg.ReadString(),
                name = pkg.ReadString(),
                x = pkg.ReadSingle(),
                y = pkg.ReadSingle(),
                z = pkg.ReadSingle(),
                rot = pkg.ReadSingle(),
                function = pkg.ReadInt(),
                quests = pkg.ReadString(),
                dialog = pkg.ReadString(),
                access = pkg.ReadString(),
                look = pkg.ReadString(),
                travel = pkg.ReadString()
            };
            if (!IsAdmin(sender) || string.IsNullOrEmpty(info.uid))
                return;
            // The previous entry is kept before removal, so a rename can be detected below.
            var prev = _data.npcs.Find(n => n.uid == info.uid);
            // Removing every entry with this uid before adding keeps exactly one NPC per uid.
            _data.npcs.RemoveAll(n => n.uid == info.uid);
            _data.npcs.Add(info);
            _dirty = true;
            BroadcastNpcs();
            // Troca de nome do NPC: as missões presas a ele seguem junto
            var changed = false;
            // Quests bound to the old name follow a renamed NPC. Non-event quests with no NPC that
            // this NPC lists get bound to its name.
            foreach (var q in Quests.Values)
            {
                if (prev != null && prev.name != info.name &&
                    QuestRules.Match(q.npc, prev.name))
                {
                    q.npc = info.name;
                    changed = true;
                }
                else if (string.IsNullOrEmpty(q.npc) && !q.isEvent &&
                         !string.IsNullOrEmpty(info.name) &&
                         info.QuestIds.Any(id => string.Equals(id, q.id,
                             StringComparison.OrdinalIgnoreCase)))
                {
                    q.npc = info.name;
                    changed = true;
                }
            }
            // The quest file is written and clients are updated only when a binding changed.
            if (changed)
            {
                WriteQuests();
                BroadcastQuests();
            }
        }
    }
}
