/*
 * Sets up a BepInEx plugin that loads a large server and client configuration, reloads it when the
 * file changes on disk, installs Harmony patches and, on machines with a graphics device, attaches
 * the mod's windows and overlays to its own GameObject. Awake runs once. It creates the config
 * folder and file, binds every declared entry into static fields that the rest of the mod reads
 * through Plugin, initialises translations, adds the interface and then applies the patches. Each
 * frame Update first checks the config file for outside edits and then calls the client tick and
 * the server tick, so a reloaded value is already visible to both ticks in that same frame.
 * Quitting and destroying both call Server.Save(true), and only destruction also removes this
 * plugin's patches.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System.IO;
using UnityEngine;
using ValheimNPCs.UI;

namespace ValheimNPCs
{
    /// <summary>
    /// The attribute gives BepInEx the plugin's identity. The three soft dependencies only affect
    /// load order: when one of those plugins is installed, BepInEx loads it before this one, and
    /// when it is missing this plugin still loads.
    /// </summary>
    [BepInPlugin(ModGUID, ModName, ModVersion)]
    [BepInDependency("ZenouvIX.LevelingSystemRevival", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("WackyMole.EpicMMOSystem", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("treextr.pathofvalheiman", BepInDependency.DependencyFlags.SoftDependency)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Serves both as the BepInEx plugin id and as the Harmony instance id used in Awake and
        /// OnDestroy. Changing it changes which patches UnpatchSelf treats as this plugin's own.
        /// </summary>
        public const string ModGUID = "galvomex.valheimnpcs";
        public const string ModName = "ValheimNPCs";
        /// <summary>
        /// Reported to BepInEx through the attribute. The load message at the end of Awake has its
        /// own literal text, so the two have to be changed together.
        /// </summary>
        public const string ModVersion = "1.2.10";

        /// <summary>
        /// Assigned at the start of Awake and null before that. It gives static code a way to reach
        /// the plugin instance and its GameObject.
        /// </summary>
        internal static Plugin Instance;
        /// <summary>
        /// Aliases BepInEx's per-plugin Logger so that static members such as ConfigFileTick can
        /// log. It is null until Awake runs.
        /// </summary>
        internal static BepInEx.Logging.ManualLogSource Log;

        /// <summary>
        /// Resolves to a "ValheimNPCs" subfolder of BepInEx's config directory. It is computed once
        /// when the type initialises, and Awake creates the folder before the config file is opened
        /// inside it.
        /// </summary>
        internal static readonly string Folder = Path.Combine(Paths.ConfigPath, "ValheimNPCs");
        // dedicated server (-batchmode) ou sem janela grafica: nada de janela, NPC ao relento, etc.
        internal static readonly bool IsHeadless = Application.isBatchMode || SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null;

        /// <summary>
        /// Every ConfigEntry field below is static, stays null until Awake binds it, and is read by
        /// other classes through its Value. After Cfg.Reload, BepInEx updates these same entry
        /// objects, so readers pick up new values without rebinding. Reading any of them before
        /// Awake throws.
        /// </summary>
        internal static ConfigEntry<string> Currency, BankItems, ListingDays, HammerRecipe, VipPackages, VipTag, VipColor, VipLevels, VipDescriptions;
        internal static ConfigEntry<int> MaxActiveQuests, MaxListings, SaleTax, ListingFee, MailFee;
        internal static ConfigEntry<bool> OrderNoLimit;
        internal static ConfigEntry<bool> GuildBank, TraderBank;
        /// <summary>
        /// Guild settings. Each one is clamped by the range given at its Bind in Awake, so a value
        /// written outside that range in the file comes back as the nearest bound.
        /// </summary>
        internal static ConfigEntry<int> GuildCost, GuildMembersBase, GuildMembersPerLevel, GuildMaxLevel, GuildXpBase, GuildXpQuest, GuildXpGuildQuest, GuildMaxQuests, GuestHours, GuildMaxGuests;
        internal static ConfigEntry<float> ShareDistance;
        internal static ConfigEntry<float> PartyXpPerHp;
        internal static ConfigEntry<int> PartyXpPercent;
        internal static ConfigEntry<bool> AnnounceChat;
        internal static ConfigEntry<bool> ShowTerritoryBanner;
        internal static ConfigEntry<int> EventXp, EventWarnMinutes, EventHistory;
        internal static ConfigEntry<int> RankSize;
        internal static ConfigEntry<bool> RankWealth;
        internal static ConfigEntry<bool> GlobalChat;
        internal static ConfigEntry<string> RankOverallPlayers, RankOverallGuilds;
        internal static ConfigEntry<float> GlobalChatCooldown;
        internal static ConfigEntry<string> TerritorySizes, TerritorySeeds, TerritoryOreWords, TerritoryPoiIgnore;
        internal static ConfigEntry<float> TerritoryPoiDistance;
        internal static ConfigEntry<int> MaxTerritories, MaxTerritoriesVip, TerritoryGraceDays;
        internal static ConfigEntry<bool> TerritoryIndestructible;
        internal static ConfigEntry<bool> AdminIgnoresTerritory, ShowTerritoryBorder, ShowTerritoryDome, ShowTerritoriesOnMap;
        internal static ConfigEntry<bool> QuestToasts;
        internal static ConfigEntry<bool> ShopShowLocked;
        internal static ConfigEntry<int> PoolPerDay;
        internal static ConfigEntry<int> ShopSalePercent;
        internal static ConfigEntry<int> MaxOrders;
        internal static ConfigEntry<int> OrderMaxDays;
        /// <summary>
        /// War settings, all bound under section "10 - Guerra | War". Bind order in Awake does not
        /// decide where they appear in the saved file.
        /// </summary>
        internal static ConfigEntry<int> WarCost, WarMinutes, WarCooldownHours, WarXp, RaidProtectLevel;
        internal static ConfigEntry<int> HuntAutoHours, HuntHours, HuntXp, WarWinnerBonus;
        internal static ConfigEntry<int> WarSameVictimMinutes, WarMinKills;
        internal static ConfigEntry<float> WarZoneRadius, WarVillageDistance;
        internal static ConfigEntry<int> WarPrepMinutes, WarPtsKill, WarPtsLeader, WarPtsBanner, WarPtsPoint, WarPtsSmaller, WarBannerSeconds, WarBannerDownMinutes;
        internal static ConfigEntry<int> WarPoints, WarTruceDays, WarTitleDays, WarMercPercent, WarMaxMercs, WarMaxAllies;
        internal static ConfigEntry<bool> WarKeepLoot, WarRespawnInZone;
        internal static ConfigEntry<int> TransmogVipLevel, TransmogCost, TintCost, GuildCapeCost, GuildBannerCost;
        internal static ConfigEntry<string> WarTitle, WarTrophy;
        internal static ConfigEntry<string> PvpMode, TerritoryLevels;
        internal static ConfigEntry<string> HuntList;
        internal static ConfigEntry<bool> WarForcePvp;
        internal static ConfigEntry<bool> VaultBlockNonTeleport, TravelAllowMetal, CollectTakesItems;
        internal static ConfigEntry<int> VaultSlots;
        internal static ConfigEntry<int> GuildVaultSlots, GuildVaultSlotsPerLevel;
        /// <summary>
        /// Per-VIP-level lists stored as comma-separated strings. At bind time they are neither
        /// parsed nor checked, so a malformed list is only noticed by whatever code reads it.
        /// </summary>
        internal static ConfigEntry<string> VipShopOff, VipAucTax, VipListings, VipQuests, VipUpkeep, VipMailFree, VipOrders, VipReward, VipTravel;
        internal static ConfigEntry<string> VipOwnColor, VipNameStyle, VipKit, VipVaultOre;
        /// <summary>
        /// Key bindings stored as BepInEx KeyboardShortcut values, so a main key together with its
        /// modifiers is written as text in the file.
        /// </summary>
        internal static ConfigEntry<KeyboardShortcut> TrackerKey, AdminKey, GuildKey, ChatChannelKey, TerritoryKey;
        internal static ConfigEntry<KeyboardShortcut> JournalKey, PartyKey;
        internal static ConfigEntry<int> PartyMax;
        internal static ConfigEntry<bool> ShowPartyHud;
        internal static ConfigEntry<float> PartyHudX, PartyHudY;
        internal static ConfigEntry<float> UiScale;
        internal static ConfigEntry<float> LabelDistance;
        internal static ConfigEntry<string> TrackerHidden;
        internal static ConfigEntry<bool> ShowTracker, ShowLabels, LookAtPlayer, ShowMapMarkers, ShowGuildOnMap, ShowMailIcon;
        internal static ConfigEntry<float> PingSeconds, MailIconX, MailIconY, ClockOffset;
        internal static ConfigEntry<bool> ShowClock;

        /// <summary>
        /// The single config file behind every entry above. ConfigFileTick uses its null state to
        /// do nothing until Awake has assigned it.
        /// </summary>
        internal static ConfigFile Cfg;
        /// <summary>
        /// The last known file state as "length:writeTicks", or an empty string when the file can't
        /// be read. It stays null until the first tick, which only records a baseline.
        /// </summary>
        private static string _cfgStamp;
        /// <summary>
        /// Unscaled realtime of the last disk check. It starts at 0, so the first real check
        /// happens once the game has been running for two seconds.
        /// </summary>
        private static float _lastCfgCheck;

        // o cfg muda na hora: edite o .cfg e vale (relê o arquivo a cada 2s quando ele muda)
        private static void ConfigFileTick()
        {
            // Time.realtimeSinceStartup ignores timeScale and pauses, so the 2-second throttle
            // keeps working while the game is paused.
            float now = Time.realtimeSinceStartup;
            // The throttle means at most one file stat every two seconds. For example, with a last
            // check at 10.0 s, a tick at 11.5 s returns here and a tick at 12.1 s goes on to read
            // the file.
            if (Cfg == null || now - _lastCfgCheck < 2f) return;
            _lastCfgCheck = now;
            // Two file reads here only touch metadata. The file is parsed only when the stamp
            // differs.
            string stamp = CfgStamp();
            // The first stamp is only recorded and never compared. Whatever state the file is in
            // after Awake therefore cannot trigger a reload on its own.
            if (_cfgStamp == null) { _cfgStamp = stamp; return; }
            // Length and write time are both unchanged, so the file is treated as untouched. An
            // edit that keeps the same size and the same timestamp tick goes unnoticed.
            if (stamp == _cfgStamp) return;
            // The new stamp is stored before the reload is attempted. If Reload throws, the same
            // broken file is not retried every two seconds; the next attempt waits for another
            // edit.
            _cfgStamp = stamp;
            try
            {
                // Re-reads the file into the existing entries, and range and list limits are
                // applied again to the new values.
                Cfg.Reload();
                Log.LogInfo("Config alterada no arquivo: recarregada.");
            }
            catch (System.Exception e) { Log.LogWarning("Não deu pra reler a config: " + e.Message); }
            // The stamp is taken again after Reload so that the baseline matches the file as it
            // stands once reloading is done, including anything written to it during the reload.
            _cfgStamp = CfgStamp();
        }

        /// <summary>
        /// Builds the change stamp from file size and UTC write time in ticks. For example, a
        /// 5000-byte file last written at tick 100 gives "5000:100". A missing file, or any
        /// exception while reading its metadata, gives an empty string instead.
        /// </summary>
        private static string CfgStamp()
        {
            try
            {
                // FileInfo reads metadata without opening the file. Exists and Length come from
                // that metadata.
                FileInfo f = new FileInfo(Cfg.ConfigFilePath);
                return f.Exists ? f.Length + ":" + f.LastWriteTimeUtc.Ticks : "";
            }
            catch (System.Exception) { return ""; }
        }
        /// <summary>
        /// The Harmony instance keyed by ModGUID. OnDestroy uses it to remove exactly the patches
        /// that PatchAll added.
        /// </summary>
        private Harmony _harmony;

        /// <summary>
        /// Unity calls this once when the plugin component is created. The order matters: the
        /// folder must exist before the file is opened, every entry must be bound before
        /// translations and the UI components start reading them, and patches are applied last.
        /// </summary>
        private void Awake()
        {
            // Set before anything else, so code reached from the rest of Awake can already use
            // Instance.
            Instance = this;
            Log = Logger;
            // CreateDirectory does nothing if the folder already exists. It has to run before the
            // ConfigFile below is created in that folder.
            Directory.CreateDirectory(Folder);
            // The plugin uses its own ConfigFile rather than the default BepInEx one. The second
            // argument, saveOnInit, writes the file as soon as it is created.
            ConfigFile c = new ConfigFile(Path.Combine(Folder, "ValheimNPCs.cfg"), true);
            Cfg = c;
            // Refreshes the stamp whenever any setting changes through code, so ConfigFileTick
            // compares later disk edits against the file state recorded after that change.
            c.SettingChanged += (s, e) => _cfgStamp = CfgStamp(); // config alterada em jogo salva na hora
            // Bind keys each entry by section plus key name. The default is used only when the
            // file has no value under that pair, so changing a default later does not touch
            // existing files. Renaming a key or a section leaves the old value stranded and brings
            // back the default.
            Currency = c.Bind("01 - Servidor | Server", "Moeda", "Coins", "Prefab da moeda do leilão e das recompensas em moeda. Sempre pode ir pro banco. | Currency prefab for the auction and quest money rewards. Always bankable.");
            // The default allows only the currency prefab. Each entry in the list is a prefab
            // name, and the list is not checked when it is bound.
            BankItems = c.Bind("01 - Servidor | Server", "ItensBanco", "Coins", "Prefabs que podem ser depositados/sacados no banco, separados por vírgula. Ex: Coins,Amber,AmberPearl,Ruby,SilverNecklace | Bankable item prefabs, comma separated.");
            // AcceptableValueList replaces any value outside the list with its first entry,
            // "Livre". The comparison is exact, so a lowercase "pvp" in the file also ends up as
            // "Livre".
            PvpMode = c.Bind("01 - Servidor | Server", "ModoPvP", "Livre", new ConfigDescription("Livre = cada um liga/desliga o PvP · PvP = sempre ligado · PvE = sempre desligado (só a guerra de guildas liga, dentro da zona). | Free / always PvP / always PvE (only guild wars turn it on).", new AcceptableValueList<string>("Livre", "PvP", "PvE")));
            GuildBank = c.Bind("01 - Servidor | Server", "BancoDeGuilda", true, "Liga o banco da guilda no banqueiro. | Enables the guild bank at the banker.");
            TraderBank = c.Bind("01 - Servidor | Server", "ComerciantesUsamBanco", true, "Haldor, Hildir e a Bruxa do Pântano aceitam o dinheiro do banco: o que a moeda da bolsa não cobre sai do banco. | Haldor, Hildir and the Bog Witch take bank money: what the coins in the bag don't cover comes from the bank.");
            // AcceptableValueRange clamps instead of rejecting. A 0 in the file becomes 1 and an
            // 80 becomes 50.
            MaxActiveQuests = c.Bind("01 - Servidor | Server", "MaxMissoesAtivas", 5, new ConfigDescription("Quantas missões um jogador pode ter ativas ao mesmo tempo. | Max active quests per player.", new AcceptableValueRange<int>(1, 50)));
            MaxListings = c.Bind("01 - Servidor | Server", "MaxAnuncios", 10, new ConfigDescription("Quantos itens cada jogador pode ter à venda no leilão. | Max auction listings per player.", new AcceptableValueRange<int>(1, 200)));
            // Durations are in real days, and the default offers 1 through 7 plus 0. Nothing here
            // limits which numbers appear in the list.
            ListingDays = c.Bind("01 - Servidor | Server", "DuracoesLeilaoDias", "1,2,3,4,5,6,7,0", "Durações de anúncio que o jogador pode escolher (dias reais), separadas por vírgula. 0 = indeterminado (fica até vender ou ser tirado). | Listing durations (real days). 0 = no time limit (stays until sold or removed).");
            // Clamped to 0–90. For example, 95 typed into the file is read back as 90.
            SaleTax = c.Bind("01 - Servidor | Server", "ImpostoVendaPorcento", 5, new ConfigDescription("Porcentagem descontada do vendedor quando o item é vendido. | Percent taken from the seller on sale.", new AcceptableValueRange<int>(0, 90)));
            // This entry has no acceptable-value range, so any integer in the file is kept exactly
            // as written. The same holds for MailFee below.
            ListingFee = c.Bind("01 - Servidor | Server", "TaxaAnuncio", 0, "Valor fixo (na moeda) cobrado do banco pra anunciar. 0 = grátis. | Flat fee (currency) to create a listing.");
            MailFee = c.Bind("01 - Servidor | Server", "TaxaCorreio", 0, "Valor fixo (na moeda) cobrado do banco pra mandar uma carta. 0 = grátis. | Flat fee (currency) to send a letter.");
            // The position in the list is the VIP level. With the default, Bronze is 1, Prata is 2
            // and Ouro is 3, and the per-level VIP lists bound later follow this same order.
            VipLevels = c.Bind("01 - Servidor | Server", "NiveisVIP", "Bronze:8,Prata:16,Ouro:32", "Níveis de VIP na ordem (1, 2, 3...): nome:espaços a mais no banco. | VIP levels in order: name:extra bank slots.");
            // Each comma entry is a level:days:price triple. The default entry "2:30:3000" is a
            // level-2 package lasting 30 days and costing 3000.
            VipPackages = c.Bind("01 - Servidor | Server", "PacotesVIPNiveis", "1:30:1500,2:30:3000,3:30:6000", "Pacotes vendidos no NPC VIP: nível:dias:preço separados por vírgula. | VIP packages: level:days:price.");
            // Unlike most lists here, entries are separated with '|', and ';' splits one entry's
            // text into several lines. The default is empty, so no extra perks are listed.
            VipDescriptions = c.Bind("01 - Servidor | Server", "DescricaoVIP", "", "Vantagens extras que você dá por fora, mostradas no NPC VIP: nível:texto separados por | (ex: 1:Cargo no Discord|3:Cargo no Discord;Sorteio mensal). Use ; pra mais de uma linha. | Extra perks shown at the VIP NPC: level:text separated by | (use ; for more lines).");
            VipTag = c.Bind("01 - Servidor | Server", "TagVIP", "VIP", "Texto da tag de VIP (vazio = sem tag, só a cor). | VIP tag text.");
            VipColor = c.Bind("01 - Servidor | Server", "CorVIP", "#FFD54A", "Cor do nome e da tag de VIP. | VIP name/tag color.");
            HammerRecipe = c.Bind("01 - Servidor | Server", "ReceitaMartelo", "Wood:1", "Receita do Martelo NPC (só admins veem). Formato Prefab:Quantidade separados por vírgula. | NPC Hammer recipe (admins only).");
            // Clamped to 0–400. Eight slots is the row size given in the description, so 400 would
            // be 50 rows.
            VaultSlots = c.Bind("01 - Servidor | Server", "EspacosBanco", 8, new ConfigDescription("Espaços do banco de itens de cada jogador sem VIP (8 = uma fileira). O VIP soma os espaços do nível dele (NiveisVIP). | Personal item bank slots without VIP.", new AcceptableValueRange<int>(0, 400)));
            VaultBlockNonTeleport = c.Bind("01 - Servidor | Server", "BancoBloqueiaMinerio", true, "Não deixa guardar no banco o que não passa no portal (minério, metal...), pra não virar teleporte. | Blocks items that can't go through portals.");
            TravelAllowMetal = c.Bind("01 - Servidor | Server", "ViagemLevaMetal", false, "O carroceiro leva quem está com minério/metal na bolsa (o que não passa no portal). | Travel NPC accepts non-teleportable items.");
            CollectTakesItems = c.Bind("01 - Servidor | Server", "ColetarTiraItens", false, "Missão com 'Coletar': true = os itens ficam com o NPC na entrega; false = o jogador só mostra e fica com eles. Cada missão pode mudar com 'Tirar = sim/não'. | Collect objectives take the items on turn-in.");
            // Clamped to 1–50, so every NPC with pool quests offers at least one.
            PoolPerDay = c.Bind("01 - Servidor | Server", "MissoesSorteadasPorDia", 3, new ConfigDescription("Quantas missões 'Sorteio = sim' cada NPC mostra por dia. | Random pool quests shown per NPC per day.", new AcceptableValueRange<int>(1, 50)));
            // Starts section "02". When BepInEx saves, sections are written in name order, so the
            // numeric prefixes decide their order in the file, not the order they are bound here.
            GuildVaultSlots = c.Bind("02 - Guilda | Guild", "EspacosBancoGuilda", 64, new ConfigDescription("Espaços do banco de itens da guilda no nível 1. | Guild item bank slots at level 1.", new AcceptableValueRange<int>(0, 1000)));
            GuildVaultSlotsPerLevel = c.Bind("02 - Guilda | Guild", "EspacosBancoGuildaPorNivel", 16, new ConfigDescription("Espaços a mais por nível da guilda. | Extra guild bank slots per guild level.", new AcceptableValueRange<int>(0, 200)));
            GuildCost = c.Bind("02 - Guilda | Guild", "CustoCriar", 500, "Quanto custa criar uma guilda (na moeda, sai do banco). 0 = grátis. | Cost to create a guild (currency, from the bank).");
            // The lower bound of 2 means a level-1 guild always has room for more than its
            // founder.
            GuildMembersBase = c.Bind("02 - Guilda | Guild", "MembrosNivel1", 10, new ConfigDescription("Máximo de membros no nível 1. | Max members at level 1.", new AcceptableValueRange<int>(2, 500)));
            GuildMembersPerLevel = c.Bind("02 - Guilda | Guild", "MembrosPorNivel", 2, new ConfigDescription("Vagas a mais por nível. | Extra member slots per level.", new AcceptableValueRange<int>(0, 100)));
            GuildMaxLevel = c.Bind("02 - Guilda | Guild", "NivelMaximo", 10, new ConfigDescription("Nível máximo da guilda. | Max guild level.", new AcceptableValueRange<int>(1, 100)));
            // Clamped to 1–100000, so the XP needed for a level is never zero. By the
            // description's rule, the default of 100 means 300 XP to leave level 3.
            GuildXpBase = c.Bind("02 - Guilda | Guild", "XpPorNivel", 100, new ConfigDescription("XP pra subir de nível = esse valor x nível atual. | XP to level up = this x current level.", new AcceptableValueRange<int>(1, 100000)));
            GuildXpQuest = c.Bind("02 - Guilda | Guild", "XpMissao", 10, new ConfigDescription("XP que a guilda ganha quando um membro conclui uma missão. | Guild XP per quest completed by a member.", new AcceptableValueRange<int>(0, 100000)));
            GuildXpGuildQuest = c.Bind("02 - Guilda | Guild", "XpMissaoDeGuilda", 50, new ConfigDescription("XP de uma missão de guilda concluída. | Guild XP per guild quest.", new AcceptableValueRange<int>(0, 100000)));
            GuildMaxQuests = c.Bind("02 - Guilda | Guild", "MaxMissoesDeGuilda", 3, new ConfigDescription("Missões de guilda ativas ao mesmo tempo. | Max active guild quests.", new AcceptableValueRange<int>(1, 20)));
            GuestHours = c.Bind("02 - Guilda | Guild", "HorasConvidado", 3, new ConfigDescription("Quanto tempo dura um convidado temporário (horas reais). | Temporary guest duration (real hours).", new AcceptableValueRange<int>(1, 168)));
            GuildMaxGuests = c.Bind("02 - Guilda | Guild", "MaxConvidados", 3, new ConfigDescription("Convidados temporários ao mesmo tempo. | Max temporary guests.", new AcceptableValueRange<int>(0, 50)));
            // Float range 0–500, where 0 switches sharing off. A value such as 600 in the file is
            // read back as 500.
            ShareDistance = c.Bind("02 - Guilda | Guild", "DistanciaProgressoDividido", 50f, new ConfigDescription("Membros e convidados até essa distância dividem os abates das missões. 0 = desliga. | Members and guests within this distance share quest kills.", new AcceptableValueRange<float>(0f, 500f)));
            PartyXpPercent = c.Bind("02 - Guilda | Guild", "XpGrupoPorcento", 50, new ConfigDescription("Abate de alguém do grupo: quanto do XP do bicho vai pra quem está perto (dividido entre eles; mais gente = menos pra cada). 0 = desliga. | Party kill: share of the creature XP that goes to nearby members (split among them).", new AcceptableValueRange<int>(0, 100)));
            // By the description's rule, with the default 0.5 a creature with 200 maximum health
            // gives the party 100 XP before PartyXpPercent takes its share.
            PartyXpPerHp = c.Bind("02 - Guilda | Guild", "XpGrupoPorVida", 0.5f, new ConfigDescription("XP do bicho pro grupo = vida máxima dele × isso (ex.: troll com 600 de vida = 300). | Creature XP for the party = its max health × this.", new AcceptableValueRange<float>(0f, 10f)));
            AnnounceChat = c.Bind("03 - Eventos | Events", "AnuncioNoChat", true, "Anúncios no chat de todo mundo: eventos de guilda, caçadas e guerras. | Announcements in the chat: guild events, hunts and wars.");
            EventXp = c.Bind("03 - Eventos | Events", "XpEvento", 100, new ConfigDescription("XP que a guilda ganha ao completar um evento. | Guild XP for completing an event.", new AcceptableValueRange<int>(0, 100000)));
            EventWarnMinutes = c.Bind("03 - Eventos | Events", "AvisoAntesDoFimMinutos", 10, new ConfigDescription("Avisa quantos minutos antes do evento acabar (0 = sem aviso). | Warn this many minutes before the event ends (0 = off).", new AcceptableValueRange<int>(0, 600)));
            EventHistory = c.Bind("03 - Eventos | Events", "HistoricoEventos", 20, new ConfigDescription("Quantos eventos antigos guardar no histórico. | How many past events to keep.", new AcceptableValueRange<int>(0, 500)));
            // Clamped to 3–100, so every ranking lists at least three entries.
            RankSize = c.Bind("04 - Ranking", "TamanhoRanking", 20, new ConfigDescription("Quantos aparecem em cada ranking. | How many show in each ranking.", new AcceptableValueRange<int>(3, 100)));
            RankWealth = c.Bind("04 - Ranking", "RankingRiqueza", true, "Mostra os rankings de mais rico (moeda no banco). | Shows the richest rankings (currency in the bank).");
            // Each name:weight pair gives points per unit. Weights may be fractional, as in
            // vendas:0.01, under which 500 coins of sales add 5 points.
            RankOverallPlayers = c.Bind("04 - Ranking", "PesosGeralJogador", "missoes:10,abates:1,chefoes:100,eventos:50,cacadas:30,pedidos:15,abatesGuerra:20,exploracao:20,vendas:0.01", "Pontuação Geral do jogador: quanto vale cada coisa (exploracao = por 1% do mundo; vendas = por moeda vendida). | Player overall score weights.");
            RankOverallGuilds = c.Bind("04 - Ranking", "PesosGeralGuilda", "nivel:100,eventos:50,guerrasVencidas:100,abatesGuerra:20,missoes:20,membros:10", "Pontuação Geral da guilda: quanto vale cada coisa. | Guild overall score weights.");
            GlobalChat = c.Bind("05 - Chat", "ChatGlobal", true, "Liga o chat global (/gl mensagem). | Enables the global chat (/gl message).");
            GlobalChatCooldown = c.Bind("05 - Chat", "EsperaChatGlobal", 3f, new ConfigDescription("Segundos entre mensagens no chat global (anti-spam). | Seconds between global chat messages.", new AcceptableValueRange<float>(0f, 300f)));
            // Each size is name:radius:price:upkeep. The default "Medio:35:12000:1200" is a
            // 35-unit radius costing 12000, with 1200 weekly upkeep.
            TerritorySizes = c.Bind("06 - Territorio | Territory", "Tamanhos", "Pequeno:20:5000:500,Medio:35:12000:1200,Grande:50:25000:2500", "Tamanhos à venda: nome:raio:preço:manutenção semanal. | Sizes for sale: name:radius:price:weekly upkeep.");
            MaxTerritories = c.Bind("06 - Territorio | Territory", "MaxTerritorios", 1, new ConfigDescription("Quantos territórios cada jogador pode ter. | Territories per player.", new AcceptableValueRange<int>(0, 50)));
            MaxTerritoriesVip = c.Bind("06 - Territorio | Territory", "MaxTerritoriosVIP", 2, new ConfigDescription("Quantos territórios um VIP pode ter. | Territories per VIP player.", new AcceptableValueRange<int>(0, 50)));
            TerritoryGraceDays = c.Bind("06 - Territorio | Territory", "DiasCarencia", 3, new ConfigDescription("Dias sem pagar a manutenção (sem proteção) antes do território sumir. | Days overdue before the territory is removed.", new AcceptableValueRange<int>(0, 60)));
            // An empty default means every seed is allowed. The description also mentions a
            // per-territory override from the admin panel.
            TerritorySeeds = c.Bind("06 - Territorio | Territory", "SementesPermitidas", "", "Sementes que podem ser plantadas nos territórios (prefabs separados por vírgula, vazio = todas). O admin pode mudar por território no F8. | Seeds allowed in territories (empty = all).");
            TerritoryIndestructible = c.Bind("06 - Territorio | Territory", "Indestrutivel", true, "Construções dentro de um território (com a manutenção em dia) não levam dano de nada: mob, invasão, jogador, chuva ou fogo. Plantação não é estragada por criatura nem fogo, e animal domado não toma dano de criatura selvagem. O dono continua desmontando com o martelo. O admin pode desligar por território no F8 → Territórios. | Buildings inside a territory (upkeep paid) take no damage from anything; crops are safe from creatures and fire, tamed animals from wild creatures; owners can still deconstruct.");
            AdminIgnoresTerritory = c.Bind("06 - Territorio | Territory", "AdminIgnoraTerritorio", true, "Admin pode fazer tudo dentro de qualquer território. | Admins ignore territory permissions.");
            // Entries are level:price:radius-increase-percent:upkeep-cut-percent. With the
            // default, level 3 costs 15000, adds 30% to the radius and cuts upkeep by 20%.
            TerritoryLevels = c.Bind("06 - Territorio | Territory", "Niveis", "2:5000:15:10,3:15000:30:20,4:40000:50:30", "Níveis do território: nível:preço:% a mais de raio:% a menos de manutenção. | Territory levels: level:price:+radius%:-upkeep%.");
            // The range starts at -1 so that the off value, -1, survives clamping. Any value below
            // -1 is raised to -1.
            TerritoryPoiDistance = c.Bind("06 - Territorio | Territory", "DistanciaPontosInteresse", 20f, new ConfigDescription("Distância mínima (m) entre a borda de um território de jogador e masmorras, criptas, cavernas, altares, vendedores, ruínas, minérios e spawners de criaturas. -1 = desliga. O admin ignora. | Minimum distance from a player territory edge to points of interest, ores and creature spawners. -1 = off. Admins ignore it.", new AcceptableValueRange<float>(-1f, 500f)));
            TerritoryOreWords = c.Bind("06 - Territorio | Territory", "Minerios", "copper,_tin,silver,obsidian,meteorite,flametal,mudpile,giant_brain,giant_ribs,giant_skull", "Pedaços do nome dos prefabs que contam como minério (separados por vírgula). | Prefab name parts that count as ore.");
            TerritoryPoiIgnore = c.Bind("06 - Territorio | Territory", "PontosIgnorados", "", "Pedaços do nome de pontos de interesse/objetos que NÃO bloqueiam território (ex: Runestone,ShipWreck). Vazio = todos bloqueiam. | Name parts of points of interest that do NOT block territories.");
            // Clamped to 0–100, where 0 switches raid protection off.
            RaidProtectLevel = c.Bind("06 - Territorio | Territory", "NivelSemInvasao", 3, new ConfigDescription("A partir desse nível o território não recebe invasões (raids). 0 = desliga. | From this level on the territory gets no raids. 0 = off.", new AcceptableValueRange<int>(0, 100)));
            // Section "08" is bound before sections "10" to "14", but the saved file still lists
            // sections by name.
            ShopSalePercent = c.Bind("08 - Mercador | Shop", "PromocaoDoDiaPorcento", 25, new ConfigDescription("Desconto do item em promoção do dia (um por mercador). 0 = sem promoção. | Daily deal discount (one item per shop). 0 = off.", new AcceptableValueRange<int>(0, 90)));
            ShopShowLocked = c.Bind("08 - Mercador | Shop", "MostrarItensBloqueados", true, "Itens com Chefe = X aparecem na loja (apagados, com o chefe que libera) antes de matar o chefe. false = só aparecem depois. | Boss-locked items show (greyed, with the boss that unlocks them) before the boss dies. false = hidden until then.");
            MaxOrders = c.Bind("09 - Pedidos | Orders", "MaxPedidos", 5, new ConfigDescription("Quantos pedidos cada jogador pode ter no quadro. | Max orders per player on the board.", new AcceptableValueRange<int>(1, 100)));
            OrderMaxDays = c.Bind("09 - Pedidos | Orders", "DiasMaximos", 7, new ConfigDescription("Quantos dias (reais) um pedido pode ficar no quadro. | Max days (real) an order can stay up.", new AcceptableValueRange<int>(1, 60)));
            OrderNoLimit = c.Bind("09 - Pedidos | Orders", "PermitirSemPrazo", true, "O jogador pode deixar o pedido sem prazo (fica até ser entregue ou cancelado). | Players can post orders with no time limit (stays until filled or cancelled).");
            // This and the VIP lists after it hold one value per level, in NiveisVIP order. With
            // "0,5,10", Bronze gets 0% off, Prata 5% and Ouro 10%.
            VipShopOff = c.Bind("13 - VIP", "DescontoMercador", "0,5,10", "% de desconto comprando no mercador. Um valor por nível de VIP, na ordem de NiveisVIP (faltou = repete o último). | One value per VIP level (missing = repeats the last).");
            VipAucTax = c.Bind("13 - VIP", "DescontoTaxaLeilao", "0,25,50", "% a menos da taxa de venda do leilão (100 = sem taxa). Um valor por nível de VIP, na ordem de NiveisVIP (faltou = repete o último). | One value per VIP level (missing = repeats the last).");
            VipListings = c.Bind("13 - VIP", "AnunciosExtras", "1,3,5", "Anúncios a mais no leilão. Um valor por nível de VIP, na ordem de NiveisVIP (faltou = repete o último). | One value per VIP level (missing = repeats the last).");
            VipQuests = c.Bind("13 - VIP", "MissoesAtivasExtras", "0,1,2", "Missões ativas a mais ao mesmo tempo. Um valor por nível de VIP, na ordem de NiveisVIP (faltou = repete o último). | One value per VIP level (missing = repeats the last).");
            VipUpkeep = c.Bind("13 - VIP", "DescontoManutencao", "0,10,20", "% de desconto na manutenção dos territórios. Um valor por nível de VIP, na ordem de NiveisVIP (faltou = repete o último). | One value per VIP level (missing = repeats the last).");
            VipMailFree = c.Bind("13 - VIP", "CorreioGratis", "0,0,1", "1 = mandar carta sem taxa. Um valor por nível de VIP, na ordem de NiveisVIP (faltou = repete o último). | One value per VIP level (missing = repeats the last).");
            VipOrders = c.Bind("13 - VIP", "PedidosExtras", "0,1,2", "Pedidos a mais no quadro. Um valor por nível de VIP, na ordem de NiveisVIP (faltou = repete o último). | One value per VIP level (missing = repeats the last).");
            VipReward = c.Bind("13 - VIP", "BonusMissoes", "0,5,10", "% a mais de moeda na recompensa das missões. Um valor por nível de VIP, na ordem de NiveisVIP (faltou = repete o último). | One value per VIP level (missing = repeats the last).");
            VipTravel = c.Bind("13 - VIP", "DescontoViagem", "10,25,50", "% de desconto na viagem (100 = grátis). Um valor por nível de VIP, na ordem de NiveisVIP (faltou = repete o último). | One value per VIP level (missing = repeats the last).");
            // Values are 0 or 1 per level. With the default, Prata and Ouro may store
            // portal-blocked items even while BancoBloqueiaMinerio is on.
            VipVaultOre = c.Bind("13 - VIP", "BancoGuardaMinerio", "0,1,1", "1 = guarda minério e o que não passa no portal no próprio banco (mesmo com BancoBloqueiaMinerio ligado). Um valor por nível de VIP, na ordem de NiveisVIP (faltou = repete o último). | One value per VIP level (missing = repeats the last).");
            VipOwnColor = c.Bind("13 - VIP", "CorPropria", "0,1,1", "1 = o jogador escolhe a cor do próprio nome no NPC VIP. Um valor por nível de VIP, na ordem de NiveisVIP (faltou = repete o último). | One value per VIP level (missing = repeats the last).");
            VipNameStyle = c.Bind("13 - VIP", "NomeEstilizado", "0,0,1", "1 = além da cor, nome em degradê (duas cores) e fonte escolhida, no NPC VIP. Um valor por nível de VIP, na ordem de NiveisVIP (faltou = repete o último). | One value per VIP level (missing = repeats the last).");
            // Levels are separated by '|' and prefabs by ','. The three default groups line up
            // with the three default VIP levels: Bronze gets Hammer, while Ouro gets Hammer, Hoe,
            // Cultivator and Scythe.
            VipKit = c.Bind("13 - VIP", "KitVIP", "Hammer|Hammer,Hoe|Hammer,Hoe,Cultivator,Scythe", "Kit de ferramentas que não quebram e não gastam stamina (só funcionam com o dono e enquanto o VIP valer). Pega uma vez a cada VIP adquirido; subindo de nível pega só as ferramentas novas. Prefabs separados por vírgula, cada nível separado por | (padrão: Bronze martelo, Prata + enxada, Ouro + cultivador e foice). Vazio = sem kit. | VIP tool kit per level (unbreakable, no stamina).");
            // Clamped to 0–20, where 0 opens transmog to everyone, VIP or not.
            TransmogVipLevel = c.Bind("14 - Brasao e Transmog | Crest and Transmog", "NivelVipTransmog", 2, new ConfigDescription("A partir de qual nível de VIP o jogador usa o transmog (1 = Bronze, 2 = Prata...; 0 = qualquer um, mesmo sem VIP). | VIP level needed for transmog (0 = anyone).", new AcceptableValueRange<int>(0, 20)));
            TransmogCost = c.Bind("14 - Brasao e Transmog | Crest and Transmog", "CustoTransmog", 100, new ConfigDescription("Preço de cada troca de aparência (tirar é grátis). | Price of each appearance change.", new AcceptableValueRange<int>(0, 1000000)));
            TintCost = c.Bind("14 - Brasao e Transmog | Crest and Transmog", "CustoCor", 50, new ConfigDescription("Preço de cada troca de cor RGB de uma peça (tirar a cor é grátis). Mesma regra de VIP do transmog. | Price of each piece color change.", new AcceptableValueRange<int>(0, 1000000)));
            GuildCapeCost = c.Bind("14 - Brasao e Transmog | Crest and Transmog", "CustoCapaGuilda", 500, new ConfigDescription("Preço da capa da guilda (paga pelo jogador, no NPC de guilda). | Guild cape price (paid by the player).", new AcceptableValueRange<int>(0, 1000000)));
            GuildBannerCost = c.Bind("14 - Brasao e Transmog | Crest and Transmog", "CustoBannerGuilda", 5000, new ConfigDescription("Preço pra liberar o banner da guilda (uma vez só, pago com o banco da guilda pelo líder, no NPC de guilda); depois ele constrói quantos quiser. | Price to unlock the guild banner (once, guild bank); then the leader builds as many as he wants.", new AcceptableValueRange<int>(0, 1000000)));
            // The range reaches 100000000, so a single stake can be very large. The money comes
            // from the guild bank, not from the player.
            WarCost = c.Bind("10 - Guerra | War", "CustoDeclarar", 1000, new ConfigDescription("Aposta de quem declara guerra (sai do banco da guilda). Vai pra bolsa de guerra; a guilda atacada pode cobrir o mesmo valor. | Stake to declare war (from the guild bank), goes to the war chest.", new AcceptableValueRange<int>(0, 100000000)));
            // By the description, with both sides staking the default 1000, a 2000 chest gives the
            // winner 400 first, and the remaining 1600 is split by kills.
            WarWinnerBonus = c.Bind("10 - Guerra | War", "BonusVencedorPorcento", 20, new ConfigDescription("Parte da bolsa que vai inteira pro vencedor; o resto é dividido pelos abates de cada lado. | Share of the chest the winner takes first; the rest is split by kills.", new AcceptableValueRange<int>(0, 100)));
            WarSameVictimMinutes = c.Bind("10 - Guerra | War", "EsperaMesmaVitimaMinutos", 5, new ConfigDescription("Matar a mesma pessoa de novo só vale ponto depois desse tempo (contra farmar abate). | Minutes before killing the same player scores again.", new AcceptableValueRange<int>(0, 120)));
            // Clamped to 0–1000. The description adds a second condition, at least two different
            // victims, which this number alone does not express.
            WarMinKills = c.Bind("10 - Guerra | War", "AbatesMinimos", 5, new ConfigDescription("Abates (e pelo menos 2 vítimas diferentes) pra vitória dar XP e contar no ranking. | Kills (and 2+ different victims) for the win to give XP and ranking.", new AcceptableValueRange<int>(0, 1000)));
            WarZoneRadius = c.Bind("10 - Guerra | War", "RaioZona", 150f, new ConfigDescription("Raio da zona de guerra, criada perto do território da guilda atacada (sem encostar em nenhum território). | War zone radius.", new AcceptableValueRange<float>(30f, 1000f)));
            WarVillageDistance = c.Bind("10 - Guerra | War", "DistanciaDaVila", 150f, new ConfigDescription("Distância mínima entre a borda da zona de guerra e qualquer NPC do mod ou o começo do mundo (onde fica a vila). 0 desliga. | Minimum distance between the war zone edge and any mod NPC or the world start (village). 0 = off.", new AcceptableValueRange<float>(0f, 2000f)));
            // The upper bound, 20160 minutes, is exactly 14 days (14 × 24 × 60). The lower bound
            // keeps every war at least 5 minutes long.
            WarMinutes = c.Bind("10 - Guerra | War", "DuracaoMinutos", 30, new ConfigDescription("Quanto tempo dura a guerra (minutos reais, sem contar a preparação). | War duration (real minutes, not counting the preparation).", new AcceptableValueRange<int>(5, 20160)));
            WarCooldownHours = c.Bind("10 - Guerra | War", "EsperaEntreGuerrasHoras", 24, new ConfigDescription("Depois de uma guerra, quanto tempo até as duas guildas poderem guerrear de novo. | Hours before the same two guilds can fight again.", new AcceptableValueRange<int>(0, 720)));
            WarXp = c.Bind("10 - Guerra | War", "XpVitoria", 200, new ConfigDescription("XP de guilda pra quem vence. | Guild XP for the winner.", new AcceptableValueRange<int>(0, 100000)));
            WarForcePvp = c.Bind("10 - Guerra | War", "LigarPvP", true, "Dentro da zona de guerra o PvP de quem está na guerra liga sozinho e não desliga. | PvP is forced on inside the war zone.");
            // Preparation time is counted separately from DuracaoMinutos. With the defaults, a
            // declared war lasts 15 + 30 = 45 real minutes.
            WarPrepMinutes = c.Bind("10 - Guerra | War", "PreparacaoMinutos", 15, new ConfigDescription("Tempo de preparação depois de declarar (sem PvP e sem ponto), com contagem na tela. | Preparation time after declaring.", new AcceptableValueRange<int>(0, 1440)));
            WarKeepLoot = c.Bind("10 - Guerra | War", "SemPerdaNaGuerra", true, "Quem morre pra um inimigo dentro da zona de guerra não larga o túmulo nem perde habilidade: renasce com tudo. | No tombstone or skill loss when killed by an enemy in the war zone.");
            WarRespawnInZone = c.Bind("10 - Guerra | War", "RenascerNaZona", true, "Quem morre na guerra renasce no estandarte do próprio lado, na beira da zona. | Respawn at your side's banner.");
            WarPtsKill = c.Bind("10 - Guerra | War", "PontosAbate", 1, new ConfigDescription("Pontos por abate. | Points per kill.", new AcceptableValueRange<int>(0, 100)));
            WarPtsLeader = c.Bind("10 - Guerra | War", "PontosLider", 3, new ConfigDescription("Pontos por abater o líder de uma guilda. | Points for killing a guild leader.", new AcceptableValueRange<int>(0, 100)));
            WarPtsBanner = c.Bind("10 - Guerra | War", "PontosEstandarte", 5, new ConfigDescription("Pontos por capturar o estandarte inimigo. | Points for capturing the enemy banner.", new AcceptableValueRange<int>(0, 100)));
            WarPtsPoint = c.Bind("10 - Guerra | War", "PontosControle", 1, new ConfigDescription("Pontos por minuto por ponto de controle dominado. | Points per minute per control point held.", new AcceptableValueRange<int>(0, 100)));
            WarPtsSmaller = c.Bind("10 - Guerra | War", "BonusLadoMenor", 1, new ConfigDescription("Pontos a mais por abate pro lado que tem menos gente online na guerra (equilíbrio). | Extra points per kill for the side with fewer players online.", new AcceptableValueRange<int>(0, 100)));
            // Clamped to 0–3, so a zone never has more than three control points.
            WarPoints = c.Bind("10 - Guerra | War", "PontosDeControle", 3, new ConfigDescription("Quantos pontos de controle a zona tem (0 a 3). | Control points in the zone.", new AcceptableValueRange<int>(0, 3)));
            WarBannerSeconds = c.Bind("10 - Guerra | War", "EstandarteSegundos", 20, new ConfigDescription("Segundos parado no estandarte inimigo (sem defensor perto) pra capturar. | Seconds to capture a banner.", new AcceptableValueRange<int>(3, 600)));
            WarBannerDownMinutes = c.Bind("10 - Guerra | War", "EstandarteVoltaMinutos", 5, new ConfigDescription("Depois de capturado, o estandarte volta a valer depois desse tempo. | Minutes before a captured banner counts again.", new AcceptableValueRange<int>(1, 600)));
            WarTruceDays = c.Bind("10 - Guerra | War", "TreguaDias", 3, new ConfigDescription("A guilda que perde fica protegida de nova guerra por esses dias. 0 = sem trégua. | Days the losing guild can't be declared on.", new AcceptableValueRange<int>(0, 60)));
            WarTitle = c.Bind("10 - Guerra | War", "TituloVencedor", "Conquistadores", "Título que os membros da guilda vencedora ganham no nome. Vazio = sem título. | Title for the winning guild's members.");
            WarTitleDays = c.Bind("10 - Guerra | War", "DiasTitulo", 7, new ConfigDescription("Quantos dias o título dura. | Days the title lasts.", new AcceptableValueRange<int>(0, 365)));
            // Holds a prefab name. An empty string means no trophy is given.
            WarTrophy = c.Bind("10 - Guerra | War", "TrofeuGuerra", "Ruby", "Item que quem abate um inimigo na guerra ganha, com o nome do abatido (dá pra vender no mercador). Vazio = sem troféu. | Item given for each war kill.");
            WarMaxAllies = c.Bind("10 - Guerra | War", "MaxAliancas", 3, new ConfigDescription("Quantas guildas aliadas cada guilda pode ter. 0 = sem aliança. | Max allied guilds.", new AcceptableValueRange<int>(0, 20)));
            WarMaxMercs = c.Bind("10 - Guerra | War", "MaxMercenarios", 3, new ConfigDescription("Mercenários (jogadores sem guilda) que cada lado pode contratar por guerra. 0 = sem mercenário. | Mercenaries per side.", new AcceptableValueRange<int>(0, 20)));
            WarMercPercent = c.Bind("10 - Guerra | War", "MercenarioPorcento", 10, new ConfigDescription("Parte do que o lado ganha no fim que vai pros mercenários dele (dividida entre eles). | Share of the side's spoils paid to its mercenaries.", new AcceptableValueRange<int>(0, 90)));
            HuntHours = c.Bind("11 - Cacadas | Hunts", "DuracaoHoras", 2, new ConfigDescription("Quanto tempo a caçada fica valendo (horas reais). | How long a hunt lasts (real hours).", new AcceptableValueRange<int>(1, 72)));
            // Clamped to 0–168 hours, and 0 leaves hunts to the admin.
            HuntAutoHours = c.Bind("11 - Cacadas | Hunts", "AutomaticaACadaHoras", 0, new ConfigDescription("Solta uma caçada sozinha a cada X horas perto de um jogador online. 0 = só o admin. | Automatic hunt every X hours near an online player. 0 = admin only.", new AcceptableValueRange<int>(0, 168)));
            // Entries are prefab:level:reward. The default "Wolf:3:200" is a level-3 Wolf worth
            // 200.
            HuntList = c.Bind("11 - Cacadas | Hunts", "ListaAutomatica", "Troll:2:300,Draugr_Elite:2:250,Wolf:3:200,Goblin:3:300,Lox:2:400", "Criaturas da caçada automática: prefab:nível:prêmio. | Automatic hunt creatures: prefab:level:reward.");
            HuntXp = c.Bind("11 - Cacadas | Hunts", "XpGuilda", 30, new ConfigDescription("XP pra guilda de quem matou. | Guild XP for the killer's guild.", new AcceptableValueRange<int>(0, 100000)));
            // Clamped to 2–10, so a party always has room for at least two players.
            PartyMax = c.Bind("12 - Grupo | Party", "TamanhoMaximo", 5, new ConfigDescription("Quantas pessoas cabem num grupo (o grupo não precisa de guilda). Os abates de missão são divididos com quem está perto (DistanciaProgressoDividido). | Max party size.", new AcceptableValueRange<int>(2, 10)));
            // Client section. The file is local to each install, so every player's copy holds
            // their own keys and HUD positions.
            AdminKey = c.Bind("07 - Cliente | Client", "TeclaPainelAdmin", new KeyboardShortcut(KeyCode.F8), "Abre o painel de admin (tags e VIP dos jogadores). | Opens the admin panel (tags and VIP).");
            GuildKey = c.Bind("07 - Cliente | Client", "TeclaGuilda", new KeyboardShortcut(KeyCode.O), "Abre a janela da guilda. | Opens the guild window.");
            ChatChannelKey = c.Bind("07 - Cliente | Client", "TeclaCanalChat", new KeyboardShortcut(KeyCode.Tab), "Com o chat aberto, troca o canal (Normal, Sussurro, Grupo, Guilda, Global). | With the chat open, switches the channel.");
            PartyKey = c.Bind("07 - Cliente | Client", "TeclaGrupo", new KeyboardShortcut(KeyCode.P), "Abre a janela do grupo (convidar, sair). | Opens the party window.");
            ShowPartyHud = c.Bind("07 - Cliente | Client", "HudGrupo", true, "Mostra os membros do grupo com vida e stamina no lado esquerdo da tela. | Party frames with health and stamina.");
            PartyHudX = c.Bind("07 - Cliente | Client", "HudGrupoX", 20f, "Distância do HUD do grupo até a esquerda da tela. | Party HUD distance from the left.");
            PartyHudY = c.Bind("07 - Cliente | Client", "HudGrupoY", 300f, "Distância do HUD do grupo até o topo da tela. | Party HUD distance from the top.");
            ShowMailIcon = c.Bind("07 - Cliente | Client", "AvisoCorreio", true, "Mostra um envelope na tela quando tem coisa no correio. | Shows an envelope on screen when there's mail.");
            // Measured from the screen's horizontal centre instead of an edge, so 0 keeps the
            // envelope centred.
            MailIconX = c.Bind("07 - Cliente | Client", "AvisoCorreioMeioX", 0f, "Deslocamento do envelope a partir do meio da tela (negativo = esquerda). | Envelope offset from the screen center.");
            MailIconY = c.Bind("07 - Cliente | Client", "AvisoCorreioTopoY", 20f, "Distância do envelope até o topo da tela. | Envelope distance from the top.");
            ShowClock = c.Bind("07 - Cliente | Client", "Relogio", true, "Mostra o dia e a hora do jogo embaixo do minimapa (a hora que o horário dos NPCs usa). | Shows the game day and time under the minimap (the time NPC opening hours use).");
            ClockOffset = c.Bind("07 - Cliente | Client", "RelogioDistancia", 4f, "Distância do relógio até o minimapa. | Clock distance from the minimap.");
            TerritoryKey = c.Bind("07 - Cliente | Client", "TeclaTerritorio", new KeyboardShortcut(KeyCode.L), "Abre a janela dos seus territórios. | Opens your territories window.");
            QuestToasts = c.Bind("07 - Cliente | Client", "AvisosMissao", false, "Mostra no meio da tela quando um objetivo de missão anda (Lobo 3/5). | Shows quest progress in the middle of the screen.");
            ShowTerritoryBanner = c.Bind("07 - Cliente | Client", "BannerTerritorio", true, "Mostra o nome do território no meio da tela ao entrar e sair. | Territory name on screen when entering/leaving.");
            ShowTerritoryDome = c.Bind("07 - Cliente | Client", "BolhaTerritorio", true, "Bolha do gerador de escudo do jogo em volta do território quando está perto (treme quando alguém sem permissão tenta mexer). | Shield-generator dome around nearby territories.");
            ShowTerritoryBorder = c.Bind("07 - Cliente | Client", "BordaTerritorio", true, "Borda tracejada do território no chão quando está perto (igual a da pedra de proteção). | Territory border on the ground when near.");
            ShowTerritoriesOnMap = c.Bind("07 - Cliente | Client", "TerritoriosNoMapa", true, "Mostra os territórios no mapa. | Shows territories on the map.");
            ShowGuildOnMap = c.Bind("07 - Cliente | Client", "MembrosNoMapa", true, "Mostra os membros da guilda e do grupo no mapa. | Shows guild and party members on the map.");
            // Clamped to 5–300 seconds, so a ping never disappears immediately.
            PingSeconds = c.Bind("07 - Cliente | Client", "DuracaoPing", 30f, new ConfigDescription("Quantos segundos o ping da guilda (Ctrl + clique do meio no mapa) e do grupo (Alt + clique do meio) fica no mapa. | How long guild (Ctrl + middle click on the map) and party (Alt + middle click) pings stay on the map.", new AcceptableValueRange<float>(5f, 300f)));
            JournalKey = c.Bind("07 - Cliente | Client", "TeclaDiarioMissoes", new KeyboardShortcut(KeyCode.J), "Abre o diário de missões. | Opens the quest journal.");
            // KeyCode.None is the default, which leaves the tracker toggle with no key bound.
            TrackerKey = c.Bind("07 - Cliente | Client", "TeclaRastreador", new KeyboardShortcut(KeyCode.None), "Mostra/esconde a lista de missões na tela (também dá pelo diário). Vazio = sem tecla. | Toggles the on-screen quest tracker (also in the journal).");
            ShowTracker = c.Bind("07 - Cliente | Client", "MostrarRastreador", true, "Lista de missões ativas na tela. | On-screen quest tracker.");
            // Holds per-player state instead of a setting. Because it lives in the config file, it
            // is saved, hot-reloaded and stamped just like the other entries.
            TrackerHidden = c.Bind("07 - Cliente | Client", "MissoesForaDaLista", "", "Missões que você tirou da lista na tela (pelo diário, J). | Quests you removed from the on-screen list.");
            ShowLabels = c.Bind("07 - Cliente | Client", "MostrarNomes", true, "Nome e marcador (! / ?) em cima dos NPCs. | Name and ! / ? marker above NPCs.");
            ShowMapMarkers = c.Bind("07 - Cliente | Client", "MarcadoresNoMapa", true, "Mostra ! e ? das missões no mapa. | Quest ! and ? on the map.");
            LabelDistance = c.Bind("07 - Cliente | Client", "DistanciaNomes", 20f, "Distância máxima pra mostrar o nome dos NPCs. | Max distance for NPC names.");
            LookAtPlayer = c.Bind("07 - Cliente | Client", "NpcOlhaProJogador", true, "O NPC acompanha com a cabeça quem chega perto (e vira de frente quando você conversa com ele). | NPCs follow you with their head when close (and face you while you talk to them).");
            // Clamped to 0.6–2. For example, 3 typed into the file is read back as 2.
            UiScale = c.Bind("07 - Cliente | Client", "EscalaInterface", 1f, new ConfigDescription("Tamanho das janelas. | Window scale.", new AcceptableValueRange<float>(0.6f, 2f)));
            // Called only after every entry is bound, so translation setup can read any of them.
            Translations.Init();

            // On a headless machine no UI component is ever created. The ticks in Update still
            // run.
            if (!IsHeadless)
                AddInterface();
            // The Harmony id is ModGUID, matching the id that UnpatchSelf removes in OnDestroy.
            _harmony = new Harmony(ModGUID);
            // With no argument, PatchAll scans the calling assembly, this plugin's, for classes
            // marked with Harmony patch attributes and applies them.
            _harmony.PatchAll();
            Log.LogInfo("ValheimNPCs 1.2.10 carregado" + (IsHeadless ? " (servidor dedicado)" : "") + ".");
        }

        /// <summary>
        /// Each UI component is added to the plugin's own GameObject, so all of them share its
        /// lifetime and are destroyed along with it.
        /// </summary>
        private void AddInterface()
        {
            gameObject.AddComponent<NpcWindow>();
            gameObject.AddComponent<QuestDialog>();
            gameObject.AddComponent<ConfigWindow>();
            gameObject.AddComponent<DressWindow>();
            gameObject.AddComponent<QuestEditorWindow>();
            gameObject.AddComponent<PickerWindow>();
            gameObject.AddComponent<AdminWindow>();
            gameObject.AddComponent<GuildWindow>();
            gameObject.AddComponent<RankWindow>();
            gameObject.AddComponent<MailIndicator>();
            gameObject.AddComponent<GameClock>();
            gameObject.AddComponent<TerritoryWindow>();
            gameObject.AddComponent<TerritoryOverlay>();
            gameObject.AddComponent<TerritoryMapRings>();
            gameObject.AddComponent<MapMarkers>();
            gameObject.AddComponent<WorldOverlay>();
            gameObject.AddComponent<JournalWindow>();
            gameObject.AddComponent<PartyWindow>();
            gameObject.AddComponent<PartyHud>();
            gameObject.AddComponent<MinimapArrows>();
            gameObject.AddComponent<TerritoryBorders>();
            gameObject.AddComponent<WarHud>();
            gameObject.AddComponent<WarField>();
            gameObject.AddComponent<CrestPainter>();
        }

        /// <summary>
        /// The call order within the frame matters: the config check runs first, so any reload is
        /// in place before Client.Tick and Server.Tick read values. Both ticks run on every
        /// machine, headless or not.
        /// </summary>
        private void Update()
        {
            // Throttled internally to one disk check every two seconds, so calling it every frame
            // only costs a time comparison.
            ConfigFileTick();
            Client.Tick();
            Server.Tick();
        }

        /// <summary>
        /// On a normal quit, Unity calls this and afterwards destroys objects, so OnDestroy can run
        /// Server.Save(true) a second time.
        /// </summary>
        private void OnApplicationQuit() { Server.Save(true); }

        // salva antes de o mod ser descarregado.
        private void OnDestroy()
        {
            // Saves before patches are removed, so the save still runs with the mod's patches in
            // place.
            Server.Save(true);
            // The null-conditional guards the case where Awake stopped before the Harmony instance
            // was created.
            _harmony?.UnpatchSelf();
        }
    }
}
