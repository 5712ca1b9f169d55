using System;
using System.Collections.Generic;
using System.Text;

// Regras puras da guilda: cargos, permissões, limites e nomes. Nenhuma cena do jogo aqui.
namespace ValheimNPCs
{
    /// <summary>
    /// Permission bits a rank may hold, combined with OR. The rest of the code mostly writes them
    /// as literals; these names are for the places that spell them out.
    /// </summary>
    internal static class GuildRights
    {
        internal const int Invite = 1, Kick = 2, Withdraw = 4, Promote = 8, Territory = 16,
            ManageQuests = 32, EditInfo = 64, InviteGuests = 128, DeclareWar = 256, BuildItems = 512;
    }

    // Mesmos bits, pelo nome que a janela do diário usa.
    internal static class GuildRanks
    {
        internal const int ManageQuests = GuildRights.ManageQuests;
    }

    internal static class GuildRules
    {
        /// <summary>
        /// Ranks 0..3: recruit, member, officer, leader. Rank 3 can do everything whatever
        /// rankPerms says.
        /// </summary>
        internal const int Leader = 3, Ranks = 4;

        // Todas as permissões, na ordem da aba de cargos (gperm_1 .. gperm_512).
        internal static readonly int[] AllPerms = { GuildRights.Invite, GuildRights.Kick, GuildRights.Withdraw,
            GuildRights.Promote, GuildRights.Territory, GuildRights.ManageQuests, GuildRights.EditInfo,
            GuildRights.InviteGuests, GuildRights.DeclareWar, GuildRights.BuildItems };

        private static int All { get { int a = 0; foreach (int p in AllPerms) a |= p; return a; } }

        // Versão do conjunto de permissões que Normalize já aplicou na guilda.
        private const int PermsVersion = 1;

        /// <summary>
        /// What a rank may do when the guild is new: recruits nothing, members take guild quests,
        /// officers everything but the bank, territory and war; the leader all of it.
        /// </summary>
        private static int Default(int rank)
        {
            switch (rank)
            {
                case 0: return 0;
                case 1: return GuildRights.ManageQuests;
                case 2: return GuildRights.Invite | GuildRights.Kick | GuildRights.Promote | GuildRights.ManageQuests
                    | GuildRights.EditInfo | GuildRights.InviteGuests;
                default: return All;
            }
        }

        /// <summary>
        /// Makes rankPerms hold exactly one entry per rank 0..3. Missing ranks get the defaults,
        /// ranks already set keep theirs; unknown bits are dropped.
        /// </summary>
        internal static void Normalize(GuildData g)
        {
            if (g == null) return;
            if (g.rankPerms == null) g.rankPerms = new List<int>();
            if (g.permsVersion < PermsVersion) g.permsVersion = PermsVersion;
            if (g.rankPerms.Count > Ranks) g.rankPerms.RemoveRange(Ranks, g.rankPerms.Count - Ranks);
            while (g.rankPerms.Count < Ranks) g.rankPerms.Add(Default(g.rankPerms.Count));
            int all = All;
            for (int r = 0; r < Leader; r++) g.rankPerms[r] &= all;
            g.rankPerms[Leader] = all;
        }

        /// <summary>
        /// False for no guild or someone who isn't a member. The leader's rank passes every check;
        /// below it the rank's entry must hold every bit of perm.
        /// </summary>
        internal static bool Can(GuildData g, GuildMember m, int perm)
        {
            if (g == null || m == null) return false;
            if (m.rank >= Leader) return true;
            if (m.rank < 0 || m.rank >= g.rankPerms.Count || perm == 0) return false;
            return (g.rankPerms[m.rank] & perm) == perm;
        }

        /// <summary>
        /// Typed text made safe to store and show: no control characters, no rich-text brackets,
        /// runs of spaces made one, trimmed and cut to maxLen. Null gives "".
        /// </summary>
        internal static string Clean(string s, int maxLen)
        {
            if (string.IsNullOrEmpty(s)) return "";
            var sb = new StringBuilder(s.Length);
            foreach (char c in s)
            {
                if (char.IsControl(c) || c == '<' || c == '>') continue;                // o TMP leria <b>, <color>...
                if (char.IsWhiteSpace(c)) { if (sb.Length > 0 && sb[sb.Length - 1] != ' ') sb.Append(' '); continue; }
                sb.Append(c);
            }
            string r = sb.ToString().Trim();
            return r.Length > maxLen ? r.Substring(0, Math.Max(0, maxLen)).TrimEnd() : r;
        }

        /// <summary>
        /// Level 1 holds the base; every level above it adds perLevel slots.
        /// </summary>
        internal static int MaxMembers(int level, int baseMembers, int perLevel)
        {
            return baseMembers + Math.Max(0, level - 1) * Math.Max(0, perLevel);
        }

        // XP pra subir de nível = base x nível atual.
        internal static long XpForNext(int level, int xpBase)
        {
            return (long)Math.Max(1, xpBase) * Math.Max(1, level);
        }

        // "grank_0" (recruta) .. "grank_3" (líder); fora disso fica no mais perto.
        internal static string RankKey(int rank) { return "grank_" + Math.Min(Leader, Math.Max(0, rank)); }

        /// <summary>
        /// For example GuildRights.DeclareWar gives "gperm_256".
        /// </summary>
        internal static string PermKey(int perm) { return "gperm_" + perm; }
    }
}
