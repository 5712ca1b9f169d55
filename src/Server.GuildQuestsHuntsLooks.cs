/*
 * Runs the server side of guild levels, guild-shared quests, server-wide creature hunts, guild
 * crests, banners and capes, and wardrobe looks. Guild quest progress comes in through kill,
 * action, talk and item-contribution events that update one shared GuildQuestState per quest. A
 * turn-in pays the guild bank, mails item rewards to the recorded helpers and feeds AddGuildXp,
 * which levels the guild up. Hunts are created by an admin request or by the timed AutoHunt, but
 * only go live once a client reports the spawn. Kills then pay out shares and the hunt list is
 * sent again through a routed RPC. Most changes end with SyncGuild, BroadcastHunts, SendState or
 * setting _dirty, so clients and saved data stay current.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using UnityEngine;

namespace ValheimNPCs
{
    internal static partial class Server
    {
        /// <summary>
        /// Credits XP to the guild and, if the player is a member, to their contribution tally. The
        /// loop can raise the guild several levels in one call. For example, if the threshold for
        /// the current level is 100 and xp reaches 250, one pass takes off 100 and raises the
        /// level, then the next level's threshold is checked against the remaining 150. Null guilds
        /// and non-positive amounts are ignored.
        /// </summary>
        private static void AddGuildXp(GuildData g, long pid, long amount)
        {
            if (g == null || amount <= 0) return;
            GuildMember m = g.Member(pid);
            if (m != null) m.contributed += amount;  // wkład do premii
            g.xp += amount;
            while (g.level < Plugin.GuildMaxLevel.Value && g.xp >= GuildRules.XpForNext(g.level, Plugin.GuildXpBase.Value))
            {
                g.xp -= GuildRules.XpForNext(g.level, Plugin.GuildXpBase.Value);
                g.level++;
                GLog(g, "", "glog_level", g.level.ToString(), "");
                MsgGuild(g, "msg_g_level_up", g.name, g.level.ToString());
            }
            // At the level cap the loop stops, so leftover XP is clamped to the current threshold
            // and cannot grow without bound.
            if (g.level >= Plugin.GuildMaxLevel.Value) g.xp = Math.Min(g.xp, GuildRules.XpForNext(g.level, Plugin.GuildXpBase.Value));
            SyncGuild(g, false);
        }

        /// <summary>
        /// Depositing only needs guild membership and the bank feature turned on, while withdrawing
        /// also needs the Withdraw right. On failure it messages the sender and returns null, so
        /// callers only test for null.
        /// </summary>
        private static GuildData GuildBankFor(long sender, PlayerData pl, bool deposit)
        {
            GuildData g = GuildOf(pl.id);
            if (!Plugin.GuildBank.Value || g == null) { Msg(sender, "msg_no_guild"); return null; }
            if (!deposit && !GuildRules.Can(g, g.Member(pl.id), GuildRights.Withdraw)) { Msg(sender, "msg_g_no_perm"); return null; }
            return g;
        }

        /// <summary>
        /// Builds the set of players who share a kill: the killer plus every online guild-audience,
        /// guest-guild or party member whose stored position lies within ShareDistance. The
        /// distance is compared as a squared length, so there is no square root. The Contains check
        /// keeps anyone in both a guild and a party from being listed twice. If ShareDistance is
        /// zero or less, or the killer has no position, only the killer is returned.
        /// </summary>
        private static List<long> KillGroup(long pid)
        {
            List<long> group = new List<long> { pid };
            float range = Plugin.ShareDistance.Value;
            Vector3 origin;
            if (range <= 0f || !Positions.TryGetValue(pid, out origin)) return group;
            List<long> candidates = new List<long>();
            foreach (GuildData g in new GuildData[] { GuildOf(pid), GuestGuildOf(pid) })
                if (g != null) candidates.AddRange(Audience(g));
            Party party = PartyOf(pid);
            if (party != null) candidates.AddRange(party.members);
            foreach (long other in candidates)
            {
                Vector3 pos;
                if (group.Contains(other) || !IsOnline(other) || !Positions.TryGetValue(other, out pos)) continue;
                if ((pos - origin).sqrMagnitude <= range * range) group.Add(other);
            }
            return group;
        }

        /// <summary>
        /// Exposes guild quest states as the base QuestState type so the shared
        /// QuestRules.CanAccept checks can run on them.
        /// </summary>
        private static List<QuestState> GuildStates(GuildData g) => g.quests.Cast<QuestState>().ToList();

        /// <summary>
        /// Looks up a quest id without regard to case; returns null if the guild has no state for
        /// it.
        /// </summary>
        private static GuildQuestState GuildQuest(GuildData g, string id) =>
            g.quests.Find(q => string.Equals(q.id, id, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Accepting needs the ManageQuests right and must pass the shared acceptance rules against
        /// the guild's quest list and GuildMaxQuests.
        /// </summary>
        private static void GuildAccept(long sender, PlayerData pl, QuestDef def)
        {
            GuildData g = GuildOf(pl.id);
            if (g == null) { Msg(sender, "msg_no_guild"); return; }
            if (!GuildRules.Can(g, g.Member(pl.id), GuildRights.ManageQuests)) { Msg(sender, "msg_g_no_perm"); return; }
            string err = QuestRules.CanAccept(def, GuildStates(g), Now, Plugin.GuildMaxQuests.Value);
            if (err != null) { Msg(sender, err); return; }
            // An existing state is reused rather than replaced, so timesDone and completedAt from
            // earlier runs carry over.
            GuildQuestState st = GuildQuest(g, def.id);
            if (st == null)
            {
                st = new GuildQuestState { id = def.id };
                g.quests.Add(st);
            }
            st.status = QuestRules.Active;
            // Progress restarts as one zero per objective, and helpers from an earlier run are
            // cleared so they get no credit for this one.
            st.progress = new List<int>(new int[def.objectives.Count]);
            st.helpers.Clear();
            GLog(g, pl.name, "glog_quest_accept", def.title, "");
            MsgGuild(g, "msg_g_quest_accepted", def.title, pl.name);
            SyncGuild(g, false);
        }

        /// <summary>
        /// Abandoning does nothing unless the quest is active.
        /// </summary>
        private static void GuildAbandon(long sender, PlayerData pl, QuestDef def)
        {
            GuildData g = GuildOf(pl.id);
            GuildQuestState st = g != null ? GuildQuest(g, def.id) : null;
            if (st == null || st.status != QuestRules.Active) return;
            if (!GuildRules.Can(g, g.Member(pl.id), GuildRights.ManageQuests)) { Msg(sender, "msg_g_no_perm"); return; }
            // A quest finished before goes back to Done, which keeps its completion count. A quest
            // never finished is removed entirely.
            if (st.timesDone > 0)
            {
                st.status = QuestRules.Done;
                st.progress.Clear();
            }
            else g.quests.Remove(st);
            GLog(g, pl.name, "glog_quest_abandon", def.title, "");
            MsgGuild(g, "msg_quest_abandoned", def.title, "");
            SyncGuild(g, false);
        }

        /// <summary>
        /// Every objective must have reached its amount; missing progress entries count as 0. The
        /// first short objective stops the turn-in with a message.
        /// </summary>
        private static void GuildTurnIn(long sender, PlayerData pl, QuestDef def)
        {
            GuildData g = GuildOf(pl.id);
            GuildQuestState st = g != null ? GuildQuest(g, def.id) : null;
            if (st == null || st.status != QuestRules.Active) { Msg(sender, "msg_quest_not_active"); return; }
            for (int i = 0; i < def.objectives.Count; i++)
            {
                int have = i < st.progress.Count ? st.progress[i] : 0;
                if (have < def.objectives[i].amount) { Msg(sender, "msg_quest_incomplete"); return; }
            }
            st.status = QuestRules.Done;
            st.timesDone++;
            st.completedAt = Now;
            st.progress.Clear();
            // The player turning in always counts as a helper, even without contributing.
            if (!st.helpers.Contains(pl.id)) st.helpers.Add(pl.id);
            // Currency goes once into the guild bank. Item rewards go out per helper below, so
            // each helper gets a full set by mail.
            if (def.rewardCurrency > 0) Bank.Add(g.bank, CurrencyPrefab, def.rewardCurrency);
            // Helpers who left the guild or have no player record are skipped and get neither
            // items nor the message.
            foreach (long hid in st.helpers.Distinct().ToList())
            {
                PlayerData helper;
                if (!Players.TryGetValue(hid, out helper) || g.Member(hid) == null) continue;
                if (def.rewardItems.Count > 0) MailRewards(helper, def);
                MsgPlayer(hid, "msg_g_quest_done", def.title, "");
                SendState(helper);
            }
            st.helpers.Clear();
            GLog(g, pl.name, "glog_quest_done", def.title, "");
            // Guild XP for the quest is credited to the player who turned it in.
            AddGuildXp(g, pl.id, Plugin.GuildXpGuildQuest.Value);
            SyncGuild(g, false);
        }

        /// <summary>
        /// Takes items a player handed over for a collect objective. Anything not used is returned
        /// through GiveBack. For example, with 20 needed, 15 already given and 10 offered, used is
        /// 5 and 5 go back.
        /// </summary>
        private static void GuildContribute(long sender, PlayerData pl, GuildData g, string questId, int index, int amount)
        {
            QuestDef d;
            Quests.TryGetValue(questId ?? "", out d);
            GuildQuestState st = g != null && d != null ? GuildQuest(g, d.id) : null;
            // Unknown quests, out-of-range indexes and non-positive amounts return early, before
            // any item is returned.
            if (d == null || index < 0 || index >= d.objectives.Count || amount <= 0) return;
            string prefab = QuestRules.FirstTarget(d.objectives[index].target);
            // Items are handed back in full when the guild has no active state for the quest or
            // the objective is not a collect objective.
            if (st == null || st.status != QuestRules.Active || !d.objectives[index].IsCollect) { GiveBack(sender, prefab, amount); return; }
            while (st.progress.Count <= index) st.progress.Add(0);
            int used = Math.Min(amount, Math.Max(0, d.objectives[index].amount - st.progress[index]));
            st.progress[index] += used;
            if (used > 0 && !st.helpers.Contains(pl.id)) st.helpers.Add(pl.id);
            if (amount - used > 0) GiveBack(sender, prefab, amount - used);
            if (used > 0) Msg(sender, "msg_g_contributed", used.ToString(), ItemUtil.SharedName(prefab));
            SyncGuild(g, false);
        }

        /// <summary>
        /// Each matching kill adds 1 to every unfinished kill objective whose target matches the
        /// prefab, across all of the guild's active quests. The kill is credited to the killer as a
        /// helper.
        /// </summary>
        private static void GuildKill(long pid, string prefab)
        {
            GuildData g = GuildOf(pid); if (g == null) return;
            bool changed = false;
            foreach (GuildQuestState st in g.quests)
            {
                if (st.status != QuestRules.Active) continue;
                QuestDef d; if (!Quests.TryGetValue(st.id, out d)) continue;
                for (int i = 0; i < d.objectives.Count; i++)
                {
                    QuestObjective o = d.objectives[i];
                    if (!o.IsKill || !QuestRules.Match(o.target, prefab)) continue;
                    while (st.progress.Count <= i) st.progress.Add(0);
                    // Objectives already at their amount are left alone and do not make the killer
                    // a helper.
                    if (st.progress[i] >= o.amount) continue;
                    st.progress[i]++;
                    if (!st.helpers.Contains(pid)) st.helpers.Add(pid);
                    changed = true;
                }
            }
            if (changed) SyncGuild(g, false);
        }

        /// <summary>
        /// Counts generic objectives whose type string equals the event type. Progress is capped at
        /// the objective amount; for example, amount 10, progress 8 and count 5 gives 10.
        /// </summary>
        private static void GuildAction(long pid, string type, string prefab, int count)
        {
            GuildData g = GuildOf(pid); if (g == null) return;
            bool changed = false;
            foreach (GuildQuestState st in g.quests)
            {
                if (st.status != QuestRules.Active) continue;
                QuestDef d; if (!Quests.TryGetValue(st.id, out d)) continue;
                for (int i = 0; i < d.objectives.Count; i++)
                {
                    QuestObjective o = d.objectives[i];
                    if (o.type != type || !QuestRules.MatchAny(o.target, prefab)) continue;
                    while (st.progress.Count <= i) st.progress.Add(0);
                    if (st.progress[i] >= o.amount) continue;
                    st.progress[i] = Math.Min(o.amount, st.progress[i] + count);
                    if (!st.helpers.Contains(pid)) st.helpers.Add(pid);
                    changed = true;
                }
            }
            if (changed) SyncGuild(g, false);
        }

        /// <summary>
        /// A talk objective matches either the NPC's uid or its name, and one conversation
        /// completes it at once by setting progress to the full amount.
        /// </summary>
        private static void GuildTalk(long pid, string uid, string name)
        {
            GuildData g = GuildOf(pid); if (g == null) return;
            bool changed = false;
            foreach (GuildQuestState st in g.quests)
            {
                if (st.status != QuestRules.Active) continue;
                QuestDef d; if (!Quests.TryGetValue(st.id, out d)) continue;
                for (int i = 0; i < d.objectives.Count; i++)
                {
                    QuestObjective o = d.objectives[i];
                    if (!(o.IsTalk && (QuestRules.Match(o.target, uid) || QuestRules.Match(o.target, name)))) continue;
                    while (st.progress.Count <= i) st.progress.Add(0);
                    if (st.progress[i] >= o.amount) continue;
                    st.progress[i] = o.amount;
                    if (!st.helpers.Contains(pid)) st.helpers.Add(pid);
                    changed = true;
                }
            }
            if (changed) SyncGuild(g, false);
        }

        // --- COL: Hunts --------------------------------------------------------
        private static List<Hunt> Hunts => _data.hunts ?? (_data.hunts = new List<Hunt>());

        /// <summary>
        /// The list holds hunts that are spawned and still running, plus the five most recently
        /// ended ones. Requested hunts that are not yet spawned are left out.
        /// </summary>
        private static ZPackage HuntsPackage()
        {
            ZPackage pkg = Pkg("hunts"); pkg.Write(Now);
            List<Hunt> open = Hunts.Where(h => !h.done && h.spawned)
                .Concat(Hunts.Where(h => h.done).OrderByDescending(h => h.endsAt).Take(5)).ToList();
            pkg.Write(Json.Serialize(new HuntFile { hunts = open }, false));
            return pkg;
        }

        private static void BroadcastHunts()
        {
            // The routed RPC only fires when the RPC system exists; _dirty is still set, so the
            // change gets saved.
            if (ZRoutedRpc.instance != null) ZRoutedRpc.instance.InvokeRoutedRPC(0L, "VNPC_S2C", HuntsPackage());
            _dirty = true;
        }

        /// <summary>
        /// Routes hunt requests from clients.
        /// </summary>
        private static void OnHunt(long sender, string op, ZPackage pkg)
        {
            switch (op)
            {
                case "hunt_list": Send(sender, HuntsPackage()); break;
                case "hunt_start": HuntStart(sender, pkg); break;
                // The fields are read in the same order the client wrote them: id, then x, y, z.
                case "hunt_spawned": HuntSpawned(pkg.ReadString(), new Vector3(pkg.ReadSingle(), pkg.ReadSingle(), pkg.ReadSingle())); break;
                case "hunt_cancel": HuntCancel(sender, pkg.ReadString()); break;
                case "hunt_kill":
                    {
                        string id = pkg.ReadString(); int index = pkg.ReadInt(); long killer = pkg.ReadLong();
                        // A kill that names a killer must pass KillPlausible. A kill with no
                        // killer is only accepted if the reporting peer is close to the hunt.
                        if (killer != 0 ? KillPlausible(sender, killer) : NearHunt(sender, id))
                            HuntKill(id, index, killer);
                        break;
                    }
            }
        }

        /// <summary>
        /// Compares horizontal distance only, because the hunt point is given the peer's own
        /// height. A squared distance under 90000 means within 300 units. Unknown hunts or peers
        /// without a position fail.
        /// </summary>
        private static bool NearHunt(long sender, string id)
        {
            Hunt h = Hunts.Find(x => x.id == id);
            Vector3? pos = PeerPosition(sender);
            if (h == null || !pos.HasValue) return false;
            return (pos.Value - new Vector3(h.x, pos.Value.y, h.z)).sqrMagnitude < 90000f;
        }

        /// <summary>
        /// The id is "h_" plus the first 8 hex digits of a new GUID. The level is forced into
        /// 1..10, a negative reward becomes 0, and the duration is at least 10 seconds.
        /// </summary>
        private static Hunt NewHunt(string prefab, int level, long reward, long seconds) => new Hunt
        {
            id = "h_" + Guid.NewGuid().ToString("N").Substring(0, 8),
            prefab = prefab,
            level = Mathf.Clamp(level, 1, 10),
            reward = Math.Max(0L, reward),
            startedAt = Now,
            endsAt = Now + Math.Max(10L, seconds)
        };

        /// <summary>
        /// Every field is read before the admin check, so the package is always read in full. The
        /// prefab must name a registered prefab that has a Character component.
        /// </summary>
        private static void HuntStart(long sender, ZPackage pkg)
        {
            string prefab = pkg.ReadString();
            int stars = pkg.ReadInt();
            int mmoLevel = pkg.ReadInt();
            long xpMin = pkg.ReadLong();
            long xpMax = pkg.ReadLong();
            int count = pkg.ReadInt();
            long seconds = pkg.ReadLong();
            int hp = pkg.ReadInt();
            int dmg = pkg.ReadInt();
            int def = pkg.ReadInt();
            float scale = pkg.ReadSingle();
            long reward = pkg.ReadLong();
            Vector3 pos = new Vector3(pkg.ReadSingle(), pkg.ReadSingle(), pkg.ReadSingle());
            if (!IsAdmin(sender)) { Msg(sender, "msg_not_admin"); return; }
            if (ZNetScene.instance == null || ZNetScene.instance.GetPrefab(prefab)?.GetComponent<Character>() == null)
            {
                Msg(sender, "msg_hunt_bad_creature");
                return;
            }
            // Stars 0..2 become level 1..3. A non-positive duration falls back to HuntHours in
            // seconds.
            Hunt h = NewHunt(prefab, Mathf.Clamp(stars, 0, 2) + 1, reward, seconds > 0 ? seconds : Plugin.HuntHours.Value * 3600L);
            // A negative mmoLevel is stored as -1, and any other value is clamped to 0..9999.
            h.mmoLevel = mmoLevel < 0 ? -1 : Mathf.Clamp(mmoLevel, 0, 9999);
            h.xpMin = Math.Min(Math.Max(0L, xpMin), 9999999999L);
            // xpMax is never below xpMin once both are clamped to 0..9999999999.
            h.xpMax = Math.Max(h.xpMin, Math.Min(Math.Max(0L, xpMax), 9999999999L));
            h.count = Mathf.Clamp(count, 1, 50);
            h.hp = Mathf.Clamp(hp, 0, 100);
            h.dmg = Mathf.Clamp(dmg, 0, 100);
            h.def = Mathf.Clamp(def, 0, 100);
            h.scale = Mathf.Clamp(scale, 0.5f, 2f);
            h.x = pos.x; h.y = pos.y; h.z = pos.z;
            Hunts.Add(h);
            // The hunt only waits in the list until the requesting admin's client spawns it and
            // replies with hunt_spawned. HuntTick drops it if that reply doesn't come within 120
            // seconds.
            AskSpawn(sender, h, false);
        }

        /// <summary>
        /// The write order here is the wire format the client reads. far tells the client whether
        /// the spawn was asked for at a distance by the automatic scheduler.
        /// </summary>
        private static void AskSpawn(long peer, Hunt h, bool far)
        {
            ZPackage pkg = Pkg("hunt_spawn");
            pkg.Write(h.id);
            pkg.Write(h.prefab);
            pkg.Write(h.level);
            pkg.Write(far);
            pkg.Write(h.x);
            pkg.Write(h.y);
            pkg.Write(h.z);
            pkg.Write(h.Count);
            pkg.Write(h.mmoLevel);
            pkg.Write(h.xpMin);
            pkg.Write(h.xpMax);
            pkg.Write(h.hp);
            pkg.Write(h.dmg);
            pkg.Write(h.def);
            pkg.Write(h.scale);
            Send(peer, pkg);
        }

        /// <summary>
        /// Only the first spawn report for a live hunt counts. Its position replaces the requested
        /// one, and only then is the hunt announced and broadcast.
        /// </summary>
        private static void HuntSpawned(string id, Vector3 pos)
        {
            Hunt h = Hunts.Find(x => x.id == id);
            if (h == null || h.done || h.spawned) return;
            h.spawned = true;
            h.x = pos.x; h.y = pos.y; h.z = pos.z;
            Announce("ann_hunt_start", CreatureToken(h.prefab), h.reward.ToString(), ItemUtil.SharedName(CurrencyPrefab));
            BroadcastHunts();
        }

        /// <summary>
        /// Uses the creature's display-name token when the prefab is loaded; otherwise falls back
        /// to the raw prefab name.
        /// </summary>
        private static string CreatureToken(string prefab)
        {
            Character c = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab)?.GetComponent<Character>() : null;
            return c != null ? c.m_name : prefab;
        }

        /// <summary>
        /// Admin only. Marks the hunt ended now, so it moves into the recent-finished part of the
        /// list.
        /// </summary>
        private static void HuntCancel(long sender, string id)
        {
            if (!IsAdmin(sender)) return;
            Hunt h = Hunts.Find(x => x.id == id && !x.done);
            if (h == null) return;
            h.done = true;
            h.endsAt = Now;
            BroadcastHunts();
        }

        /// <summary>
        /// Each creature index can be paid only once. The last kill also gets the remainder. For
        /// example, a reward of 100 over 3 creatures pays 33, 33 and then 34.
        /// </summary>
        private static void HuntKill(string id, int index, long killerId)
        {
            Hunt h = Hunts.Find(x => x.id == id);
            if (h == null || h.done || !h.spawned || index < 0 || index >= h.Count) return;
            if (h.killed == null) h.killed = new List<int>();
            if (h.killed.Contains(index)) return;
            h.killed.Add(index);
            bool last = h.killed.Count >= h.Count;
            long share = h.reward / h.Count + (last ? h.reward % h.Count : 0L);
            PlayerData pl;
            // Kills with no killer id, or with a killer not in Players, record the index but pay
            // nothing and leave killerName unchanged.
            if (killerId != 0 && Players.TryGetValue(killerId, out pl))
            {
                h.killerName = pl.name;
                Bank.Add(pl.bank, CurrencyPrefab, share);
                pl.stats.hunts++;
                // Guild XP is split per creature, with at least 1 per kill.
                AddGuildXp(GuildOf(pl.id), pl.id, Math.Max(1, Plugin.HuntXp.Value / h.Count));
                SendState(pl);
                if (h.Count > 1)
                    MsgPlayer(pl.id, "msg_hunt_part", share.ToString(), string.Format("{0}/{1}", h.killed.Count, h.Count));
                long peer;
                if (h.xpMax > 0 && Peers.TryGetValue(pl.id, out peer))
                {
                    ZPackage xp = Pkg("hunt_xp");
                    // Rolls bonus XP from xpMin upward with UnityEngine.Random.value. It is only
                    // sent when the killer has a known peer connection.
                    xp.Write(h.xpMin + (long)Math.Floor(UnityEngine.Random.value * (h.xpMax - h.xpMin + 1L)));
                    Send(peer, xp);
                }
                ZPackage killed = Pkg("hunt_killed");
                killed.Write(h.prefab);
                killed.Write(pl.name);
                if (ZRoutedRpc.instance != null) ZRoutedRpc.instance.InvokeRoutedRPC(0L, "VNPC_S2C", killed);
            }
            if (last)
            {
                h.done = true;
                h.endsAt = Now;
                // The closing announcement depends on who scored. No named killer means the hunt
                // was lost; a single creature names its killer; several creatures give a group
                // announcement.
                if (string.IsNullOrEmpty(h.killerName))
                    Announce("ann_hunt_lost", CreatureToken(h.prefab), "", "");
                else if (h.Count == 1)
                    Announce("ann_hunt_killed", h.killerName, CreatureToken(h.prefab), h.reward.ToString());
                else
                    Announce("ann_hunt_all", CreatureToken(h.prefab), h.Count.ToString(), "");
            }
            _dirty = true;
            BroadcastHunts();
        }

        /// <summary>
        /// Runs at most once per BudgetPerSecond of game time. The ToList copy allows removing
        /// hunts while iterating.
        /// </summary>
        private static void HuntTick(float t)
        {
            if (t - _lastHuntTick < BudgetPerSecond) return;
            _lastHuntTick = t;
            bool changed = false;
            foreach (Hunt h in Hunts.Where(x => !x.done).ToList())
            {
                // Requested hunts that are still unspawned after 120 seconds are deleted silently.
                // Spawned hunts past endsAt are marked done and announced as escaped.
                if (!h.spawned && Now - h.startedAt > 120)
                {
                    Hunts.Remove(h);
                    changed = true;
                }
                else if (h.endsAt <= Now)
                {
                    h.done = true;
                    Announce("ann_hunt_escaped", CreatureToken(h.prefab), "", "");
                    changed = true;
                }
            }
            // Keeps at most 30 finished hunts by removing those with the earliest endsAt. With 34
            // finished, the 4 oldest go.
            if (Hunts.Count(h => h.done) > 30)
            {
                foreach (Hunt old in Hunts.Where(h => h.done).OrderBy(h => h.endsAt).Take(Hunts.Count(h => h.done) - 30).ToList())
                    Hunts.Remove(old);
                changed = true;
            }
            if (changed) BroadcastHunts();
            AutoHunt();
        }

        /// <summary>
        /// Starts a random hunt from HuntList every HuntAutoHours. A value of zero or less turns
        /// this off.
        /// </summary>
        private static void AutoHunt()
        {
            int hours = Plugin.HuntAutoHours.Value;
            if (hours <= 0) return;
            // The first call only sets the schedule, so no hunt starts right after the server
            // comes up.
            if (_nextAutoHunt == 0) _nextAutoHunt = Now + hours * 3600L;
            // Nothing starts while any hunt is still running or awaiting spawn.
            if (Now < _nextAutoHunt || Hunts.Any(h => !h.done)) return;
            List<long> online = Peers.Values.Distinct().Where(p => Online(p)).ToList();
            List<KeyValuePair<string, KeyValuePair<int, long>>> list = ParseHuntList();
            if (online.Count == 0 || list.Count == 0) return;
            // The schedule only moves forward when a hunt is actually created. With nobody online
            // or an empty list, the check is repeated on every tick.
            _nextAutoHunt = Now + hours * 3600L;
            KeyValuePair<string, KeyValuePair<int, long>> pick = list[UnityEngine.Random.Range(0, list.Count)];
            Hunt hunt = NewHunt(pick.Key, pick.Value.Key, pick.Value.Value, Plugin.HuntHours.Value * 3600L);
            Hunts.Add(hunt);
            // A random online peer is asked to spawn the hunt, with far set to true.
            AskSpawn(online[UnityEngine.Random.Range(0, online.Count)], hunt, true);
        }

        /// <summary>
        /// Entries are comma-separated "prefab:level:reward". Entries with fewer than three parts
        /// or bad numbers are skipped. Prefabs are only checked when the scene is loaded, and
        /// entries without a Character component are dropped.
        /// </summary>
        private static List<KeyValuePair<string, KeyValuePair<int, long>>> ParseHuntList()
        {
            List<KeyValuePair<string, KeyValuePair<int, long>>> list = new List<KeyValuePair<string, KeyValuePair<int, long>>>();
            foreach (string entry in (Plugin.HuntList.Value ?? "").Split(','))
            {
                string[] parts = entry.Split(':');
                int level; long reward;
                if (parts.Length < 3
                    || !int.TryParse(parts[1].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out level)
                    || !long.TryParse(parts[2].Trim(), out reward)) continue;
                string prefab = parts[0].Trim();
                if (ZNetScene.instance != null && ZNetScene.instance.GetPrefab(prefab)?.GetComponent<Character>() == null) continue;
                list.Add(new KeyValuePair<string, KeyValuePair<int, long>>(prefab, new KeyValuePair<int, long>(level, reward)));
            }
            return list;
        }

        // --- COL: Crest --------------------------------------------------------
        // Blob rozsylany wszystkim.
        private static ZPackage CrestsPackage()
        {
            // Only guilds with a crest are written: first the count, then an id and crest pair for
            // each.
            ZPackage pkg = Pkg("crests");
            List<GuildData> gs = _data.guilds.Where(g => !string.IsNullOrEmpty(g.crest)).ToList();
            pkg.Write(gs.Count);
            foreach (GuildData g in gs) { pkg.Write(g.id); pkg.Write(g.crest); }
            return pkg;
        }

        private static void BroadcastCrests()
        {
            if (ZRoutedRpc.instance != null) ZRoutedRpc.instance.InvokeRoutedRPC(0L, "VNPC_S2C", CrestsPackage());
        }

        private static void CrestSet(long sender, GuildData g, GuildMember me, string crest)
        {
            // Only the guild leader may change the crest. A crest that fails Crest.Valid is
            // dropped without a message.
            if (g == null || me == null || g.leader != me.id) { Msg(sender, "msg_crest_leader"); return; }
            if (!Crest.Valid(crest)) return;
            g.crest = crest; _dirty = true;
            Msg(sender, "msg_crest_saved");
            SyncGuild(g, false);
            BroadcastCrests();
        }

        private static void BannerBuy(long sender, GuildData g, GuildMember me)
        {
            // Leader only. A guild holds at most one unused banner credit at a time.
            if (g == null || me == null || g.leader != me.id) { Msg(sender, "msg_crest_leader"); return; }
            if (g.bannerCredits > 0) { Msg(sender, "msg_banner_owned"); return; }
            // A negative configured cost counts as 0. The cost is paid from the guild bank, not
            // the leader's own.
            long cost = Math.Max(0, Plugin.GuildBannerCost.Value);
            if (Bank.Get(g.bank, CurrencyPrefab) < cost) { Msg(sender, "msg_war_no_money", cost.ToString(), ItemUtil.SharedName(CurrencyPrefab)); return; }
            Bank.Add(g.bank, CurrencyPrefab, -cost);
            g.bannerCredits = 1; _dirty = true;
            GLog(g, me.name, "glog_banner", cost.ToString(), "");
            Msg(sender, "msg_banner_bought");
            SyncGuild(g, false);
        }

        /// <summary>
        /// fromBag is the part of the cost already supplied with the request. It is refunded on
        /// every early exit, and the bank only has to cover the rest. For example, a cost of 500
        /// with 200 from the bag needs 300 in the bank.
        /// </summary>
        private static void CapeBuy(long sender, PlayerData pl, long fromBag)
        {
            long cost = Math.Max(0, Plugin.GuildCapeCost.Value);
            // Players with no guild, or who already own the cape, get the bag amount back without
            // a message.
            if (GuildOf(pl.id) == null || pl.guildCape) { RefundBag(sender, fromBag); return; }
            if (Bank.Get(pl.bank, CurrencyPrefab) < cost - fromBag)
            {
                RefundBag(sender, fromBag);
                Msg(sender, "msg_no_funds");
                return;
            }
            Charge(pl, cost, fromBag);
            pl.guildCape = true; _dirty = true;
            Msg(sender, "msg_cape_bought");
            SendState(pl);
        }

        // --- COL: Wardrobe (transmog + barwa kolejkowa) ------------------------
        // Wszystkie progi i koszty trzymane serwera (nie plik konfiguracji klienta) — zmiana u hosta obowiazuje od reki.
        private static ZPackage WardrobePackage(PlayerData pl)
        {
            // Sends the server's thresholds and costs, then the wardrobe count and entries. The
            // client must read them in this order.
            ZPackage pkg = Pkg("tm_list");
            pkg.Write(Plugin.TransmogVipLevel.Value);
            pkg.Write(Plugin.TransmogCost.Value);
            pkg.Write(Plugin.GuildCapeCost.Value);
            pkg.Write(Plugin.GuildBannerCost.Value);
            pkg.Write(Plugin.TintCost.Value);
            pkg.Write(pl.wardrobe.Count);
            foreach (string w in pl.wardrobe) pkg.Write(w);
            return pkg;
        }

        // Co raz zalozony; limit to WardrobeMax po stronie serwera.
        private static void WardrobeSeen(PlayerData pl, string csv)
        {
            // Records prefabs the player has worn, case-insensitively and without duplicates,
            // until WardrobeMax is reached. Empty names and names over 80 characters are skipped.
            if (pl.wardrobe.Count >= WardrobeMax) return;
            HashSet<string> have = new HashSet<string>(pl.wardrobe, StringComparer.OrdinalIgnoreCase);
            foreach (string prefab in (csv ?? "").Split(','))
            {
                string p = prefab.Trim();
                if (p.Length == 0 || p.Length > 80 || have.Contains(p)) continue;
                // Prefab moze zniknac po aktualizacji mods — nie wpuszczamy do konta martwych wpisow.
                if (ObjectDB.instance != null && ObjectDB.instance.GetItemPrefab(p) == null) continue;
                pl.wardrobe.Add(p); have.Add(p); _dirty = true;
                if (pl.wardrobe.Count >= WardrobeMax) break;
            }
        }

        /// <summary>
        /// A threshold of zero or less opens transmog to everyone. Otherwise the player must be VIP
        /// at or above that level.
        /// </summary>
        internal static bool CanTransmog(int vipLevel, bool vip) =>
            Plugin.TransmogVipLevel.Value <= 0 || (vip && vipLevel >= Plugin.TransmogVipLevel.Value);

        /// <summary>
        /// Expects exactly six hex digits after an optional leading '#'. Admins skip the VIP check
        /// but still pay. The reply message says whether the request was refused or just short of
        /// funds.
        /// </summary>
        private static void TintApply(long sender, PlayerData pl, string hex, long fromBag)
        {
            hex = (hex ?? "").Trim().TrimStart('#');
            bool ok = (CanTransmog(pl.vipLevel, IsVip(pl)) || IsAdmin(sender)) && hex.Length == 6 && hex.All(Uri.IsHexDigit);
            long cost = Math.Max(0, Plugin.TintCost.Value);
            if (!ok || Bank.Get(pl.bank, CurrencyPrefab) < cost - fromBag)
            {
                RefundBag(sender, fromBag);
                Msg(sender, ok ? "msg_no_funds" : "msg_tm_denied");
                return;
            }
            Charge(pl, cost, fromBag);
            _dirty = true;
            ZPackage reply = Pkg("tm_tint_ok"); reply.Write(hex); Send(sender, reply);
            SendState(pl);
        }

        /// <summary>
        /// Case-insensitive check that a prefab is in the player's wardrobe.
        /// </summary>
        private static bool Had(PlayerData pl, string prefab) =>
            pl.wardrobe.Exists(w => string.Equals(w, prefab, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Guild-cape looks need a bought cape, guild membership and a valid cape look. Hood looks
        /// need their matching cape in the wardrobe. Any other look must itself be in the wardrobe,
        /// and the last two also need transmog rights or admin.
        /// </summary>
        private static void TransmogApply(long sender, PlayerData pl, string look, long fromBag)
        {
            bool ok = Looks.IsGuildCape(look)
                ? pl.guildCape && GuildOf(pl.id) != null && Looks.ValidGuildCape(look)
                : (CanTransmog(pl.vipLevel, IsVip(pl)) || IsAdmin(sender)) && (Looks.ValidHoodLook(look) ? Had(pl, Looks.HoodCapeOf(look)) : Had(pl, look));
            long cost = Math.Max(0, Plugin.TransmogCost.Value);
            if (!ok || Bank.Get(pl.bank, CurrencyPrefab) < cost - fromBag)
            {
                RefundBag(sender, fromBag);
                Msg(sender, ok ? "msg_no_funds" : "msg_tm_denied");
                return;
            }
            Charge(pl, cost, fromBag);
            _dirty = true;
            ZPackage reply = Pkg("tm_ok"); reply.Write(look); Send(sender, reply);
            SendState(pl);
        }

        // --- COL: Player orders ------------------------------------------------
        private static List<PlayerOrder> Orders => _data.orders ?? (_data.orders = new List<PlayerOrder>());
    }
}
