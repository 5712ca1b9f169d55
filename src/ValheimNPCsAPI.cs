/*
 * Lets other mods register named quest conditions, subscribe to player-action events and query
 * completion, balance and guild. Check evaluates one QuestCondition. It normalises the key with
 * QuestFiles.Key and answers the built-in keys directly. Any other key goes to a registered
 * callback. Internal code raises the events through the Fire methods, which route every call
 * through Safe.
 */
using System;
using System.Collections.Generic;

namespace ValheimNPCs
{
    /// <summary>
    /// API pública do ValheimNPCs: eventos do que o jogador fez e condições de missão registradas por outros mods.
    /// </summary>
    public static class ValheimNPCsAPI
    {
        private static readonly Dictionary<string, Func<string, bool>> Conditions =
            new Dictionary<string, Func<string, bool>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Each built-in key except race/raca returns inside the switch, so a mod that registers
        /// one of those keys is never consulted for it.
        /// </summary>
        internal static bool Check(QuestCondition c)
        {
            Player p = Player.m_localPlayer;
            string key = QuestFiles.Key(c.key);
            string value = (c.value ?? "").Trim();
            string[] parts = QuestFiles.Words(value);
            switch (key)
            {
                case "dado":
                case "data":
                    if (p == null || parts.Length == 0) return false;
                    // parts[0] names the custom-data entry. With only one part, the entry just has
                    // to exist. With more parts, the rest is joined with single spaces and
                    // compared without regard to case.
                    return p.m_customData.TryGetValue(parts[0], out string dv)
                        && (parts.Length < 2
                            || string.Equals(dv, string.Join(" ", parts, 1, parts.Length - 1),
                                             StringComparison.OrdinalIgnoreCase));
                case "chave":
                case "globalkey":
                    return ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(value);
                case "playerkey":
                case "chavejogador":
                    return p != null && p.HaveUniqueKey(value);
                case "raca":
                case "race":
                    // If the local race does not match, a callback registered under "raca" or
                    // "race" still gets a say. Without one, the result is false with no warning.
                    if (RaceMods.LocalMatches(value)) return true;
                    if (!Conditions.ContainsKey(key)) return false;
                    break;
                case "skill":
                case "habilidade":
                    // The second part is read with QuestFiles.Int using 1 as the fallback. "Swords
                    // 20" needs level 20 or more, and "Swords" alone needs at least level 1.
                    return parts.Length > 0
                        && Client.SkillLevel(parts[0]) >= (parts.Length > 1 ? QuestFiles.Int(parts[1], 1) : 1);
            }
            bool ok;
            if (Conditions.TryGetValue(key, out Func<string, bool> check))
            {
                // A callback that throws counts as unmet.
                try { ok = check(value); }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning($"Condição '{key}' deu erro: {e.Message}");
                    ok = false;
                }
            }
            else
            {
                // Uma condição que nenhum mod registrou trava a missão; avisa uma vez.
                if (Warned.Add(key))
                    Plugin.Log.LogWarning(
                        $"Condição de missão '{key}' não existe (nenhum mod registrou): a missão fica travada.");
                return false;
            }
            return ok;
        }

        public static event Action<string> QuestCompleted;

        public static event Action<string, int> ItemBought;

        public static event Action<string, int> ItemSold;

        public static event Action<string, string> HuntKilled;

        public static event Action<string, int> OrderFilled;

        public static void RegisterCondition(string key, Func<string, bool> check)
        {
            if (string.IsNullOrEmpty(key) || check == null) return;
            // The key is normalised the same way as in Check so lookups match. A second
            // registration under the same key replaces the first.
            Conditions[QuestFiles.Key(key)] = check;
        }

        public static bool HasCompleted(string questId)
        {
            QuestState s = Client.State(questId);
            // A null state means no record exists for that id, which reads as not completed.
            return s != null && s.timesDone > 0;
        }

        public static long Balance() => Client.Balance(Client.Currency, false);

        /// <summary>A guilda do personagem local ("" se não tiver uma).</summary>
        public static string GuildName() => Client.GuestOnly || Client.MyGuild == null ? "" : Client.MyGuild.name;

        /// <summary>
        /// Listener exceptions are caught here rather than in the code that fires the event.
        /// </summary>
        internal static void FireQuestCompleted(string id) => Safe(() => QuestCompleted?.Invoke(id));
        internal static void FireItemBought(string prefab, int n) => Safe(() => ItemBought?.Invoke(prefab, n));
        internal static void FireItemSold(string prefab, int n) => Safe(() => ItemSold?.Invoke(prefab, n));
        internal static void FireHuntKilled(string prefab, string killer) => Safe(() => HuntKilled?.Invoke(prefab, killer));
        internal static void FireOrderFilled(string prefab, int n) => Safe(() => OrderFilled?.Invoke(prefab, n));

        /// <summary>Uma condição sem dono (ver Check): um aviso por nome, não um por tentativa de missão.</summary>
        private static readonly HashSet<string> Warned =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// A multicast invocation stops at the first subscriber that throws, so later subscribers
        /// of that event miss that call.
        /// </summary>
        private static void Safe(Action a)
        {
            // Um erro num mod ouvinte não pode estourar no NPCs.
            try { a(); }
            catch (Exception e) { Plugin.Log.LogWarning("Erro num mod que usa a API do ValheimNPCs: " + e.Message); }
        }
    }
}
