using System;
using System.Collections.Generic;
using System.Linq;
namespace ValheimNPCs
{
    internal static class QuestRules
    {
        internal const int Active = 1;
        internal const int Done = 2;

        private static object _poolAll;
        private static int _poolCount;

        // Split targets (2,Greydwarf,Troll) into entries trimmed and case-insensitively match.
        internal static bool Match(string targets, string value)
        {
            if (string.IsNullOrEmpty(targets) || string.IsNullOrEmpty(value))
            {
                return false;
            }

            foreach (string entry in targets.Split(','))
            {
                if (string.Equals(entry.Trim(), value, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        // Some objective can match any of the event's values, comma-separated (a kill event reports its prefab and its display name).
        internal static bool MatchAny(string targets, string values)
        {
            if (string.IsNullOrEmpty(values))
            {
                return false;
            }

            foreach (string value in values.Split(','))
            {
                if (Match(targets, value.Trim()))
                {
                    return true;
                }
            }

            return false;
        }

        // Is the objective at index I unlocked, given how far the quest has gone? Only an ordered quest requires the ones before it to be done.
        internal static bool Unlocked(QuestDef def, QuestState st, int i, Func<int, bool> done = null)
        {
            // An unordered quest has every objective unlocked from the start.
            if (def == null || !def.ordered)
            {
                return true;
            }

            // An index past the end only checks the objectives that exist.
            for (int k = 0; k < i && k < def.objectives.Count; k++)
            {
                QuestObjective o = def.objectives[k];
                // Server-tracked objectives are judged by stored progress, and missing progress
                // counts as 0. Other objectives ask the callback, and without a callback they
                // count as done.
                if (o.ServerTracked)
                {
                    if ((st != null && k < st.progress.Count ? st.progress[k] : 0) < o.amount)
                    {
                        return false;
                    }
                }
                else if (done != null && !done(k))
                {
                    return false;
                }
            }

            return true;
        }

        // The pixie offers a few of them each day: every player is offered the same subset.
        internal static bool InPoolToday(QuestDef def, IEnumerable<QuestDef> all, long now, int count)
        {
            if (def == null || !def.pool || count <= 0)
            {
                return true;
            }

            // Whole 86400-second days, so the roll changes only when now crosses a multiple of
            // 86400: 172799 gives day 1, 172800 gives day 2.
            long day = now / 86400L;
            // The cache is keyed by the list instance, the day and the count. A new list resets
            // it, but a list changed in place does not, so PoolChanged must be called then.
            if (!ReferenceEquals(all, _poolAll) || day != _poolDay || count != _poolCount)
            {
                _poolAll = all; _poolDay = day; _poolCount = count;
                _poolToday.Clear();
            }

            // The giver's name is lowercased for the cache key, so "Pixie" and "pixie" share one
            // roll, the same as the case-insensitive filter below. A null giver uses "".
            string npc = (def.npc ?? "").ToLowerInvariant();
            HashSet<QuestDef> chosen;
            if (!_poolToday.TryGetValue(npc, out chosen))
            {
                // Sorting by id with an ordinal comparer makes the random draws land on the same
                // quests whatever order the caller's list is in. Event and hidden quests never
                // take a slot.
                List<QuestDef> own = all.Where(q => q.pool && !q.isEvent && !q.hidden && string.Equals(q.npc ?? "", def.npc ?? "", StringComparison.OrdinalIgnoreCase))
                    .OrderBy(q => q.id, StringComparer.Ordinal).ToList();
                // When the giver has count quests or fewer, all of them are offered. The null is
                // cached too.
                if (own.Count <= count)
                {
                    chosen = null;
                }
                else
                {
                    // The seed depends only on the lowercased giver and the day, so every call
                    // that day rebuilds the same subset.
                    var rng = new System.Random((npc + ":" + day).GetStableHashCode());
                    // Each quest gets one random key, and the lowest count keys win: a subset with
                    // no repeats.
                    chosen = new HashSet<QuestDef>(own.Select(q => new { q, k = rng.NextDouble() }).OrderBy(x => x.k).Take(count).Select(x => x.q));
                }
                _poolToday[npc] = chosen;
            }

            return chosen == null || chosen.Contains(def);
        }

        /// <summary>
        /// Clearing the list reference forces the next InPoolToday call to drop every cached roll.
        /// </summary>
        internal static void PoolChanged() { _poolAll = null; }

        // The index of the objective the player is working on: the first not done yet. -1, when everything is done.
        internal static int Current(QuestDef def, Func<int, bool> done)
        {
            if (def == null)
            {
                return -1;
            }

            for (int i = 0; i < def.objectives.Count; i++)
            {
                if (!done(i))
                {
                    return i;
                }
            }

            return -1;
        }

        // The first of the comma-separated targets, trimmed.
        internal static string FirstTarget(string targets)
        {
            // Only the first entry is used: " Troll , Greydwarf" gives "Troll", and ",Troll" gives
            // "".
            return string.IsNullOrEmpty(targets) ? "" : targets.Split(',')[0].Trim();
        }

        internal static QuestState Find(List<QuestState> list, string id)
        {
            return list.Find(q => string.Equals(q.id, id, StringComparison.OrdinalIgnoreCase));
        }

        // When can the quest be taken again: the cooldown after the last delivery of it. 0 - right away.
        internal static long CooldownEnd(QuestDef def, QuestState st)
        {
            // Fractional hours are allowed: 1.5 becomes 5400 seconds, truncated to whole seconds.
            return st == null ? 0L : st.completedAt + (long)(def.cooldownHours * 3600f);
        }

        // Why the quest cannot be taken right now, as the key of the message to tell the player. null - can take.
        internal static string CanAccept(QuestDef def, List<QuestState> states, long now, int maxActive)
        {
            if (def == null)
            {
                return "msg_quest_unknown";
            }

            QuestState st = Find(states, def.id);
            // An active quest is reported before its history, and the lock checks come only after
            // the history checks.
            if (st != null && st.status == Active)
            {
                return "msg_quest_active";
            }

            if (st != null && st.timesDone > 0)
            {
                if (!def.repeatable)
                {
                    return "msg_quest_done";
                }

                if (now < CooldownEnd(def, st))
                {
                    return "msg_quest_cooldown";
                }
            }

            if (!string.IsNullOrEmpty(def.requiredQuest))
            {
                QuestState need = Find(states, def.requiredQuest);
                // A prerequisite counts only once it has been delivered at least once; just having
                // it active is not enough.
                if (need == null || need.timesDone <= 0)
                {
                    return "msg_quest_locked";
                }
            }

            // With no ZoneSystem instance, a quest that needs a global key reads as locked.
            if (!string.IsNullOrEmpty(def.requiredGlobalKey) && (ZoneSystem.instance == null || !ZoneSystem.instance.GetGlobalKey(def.requiredGlobalKey)))
            {
                return "msg_quest_locked";
            }

            // This quest is never active here, so the count is only of other quests. A maxActive
            // of 0 or less always refuses.
            if (states.Count(s => s.status == Active) >= maxActive)
            {
                return "msg_quest_max";
            }

            return null;
        }

        private static long _poolDay = -1;
        // The pixies' daily rolls are cached: InPoolToday is called for hundreds of quests at once and draws are deterministic by the day.
        private static readonly Dictionary<string, HashSet<QuestDef>> _poolToday = new Dictionary<string, HashSet<QuestDef>>();
    }
}
