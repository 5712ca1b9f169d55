/*
 * Keeps the server's in-memory state in static collections: players, peers, parties, vitals,
 * positions, rankings, shops and caches. It also runs the live side of guild wars. WarFieldTick
 * runs at most once per second. It collects the positions of war members inside each war's zone,
 * passes them to BannerTick and the control-point loop, broadcasts the war list only when
 * something changed, and sends SendWarStatus on every run. The guild-side handlers for peace,
 * alliances, allied joins and mercenary invites first check the DeclareWar right, then change
 * GuildWar or GuildData, then notify the guilds and resync. BannerTick and SendWarStatus share
 * BannerCapture, and WarMercInvite and WarMercAnswer share MercInvites.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ValheimNPCs
{
    internal static partial class Server
    {
        private static readonly Dictionary<long, PlayerData> Players = new Dictionary<long, PlayerData>();
        private static readonly Dictionary<long, long> Peers = new Dictionary<long, long>(); // playerId -> peer uid
        /// <summary>
        /// Quest ids are looked up ignoring case, so "Wolf" and "wolf" are the same key.
        /// </summary>
        private static readonly Dictionary<string, QuestDef> Quests = new Dictionary<string, QuestDef>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Starts as JSON for an empty quest list, so it is valid before any quests are loaded.
        /// </summary>
        private static string _questsJson = "{\"quests\":[]}";
        private static string _vipSnapshot = "";
        private static readonly Dictionary<long, float[]> Budget = new Dictionary<long, float[]>();
        /// <summary>
        /// These reflection handles reach ZNet's non-public admin list field and its ListContainsId
        /// method.
        /// </summary>
        private static readonly FieldInfo AdminListField = AccessTools.Field(typeof(ZNet), "m_adminList");
        private static readonly MethodInfo ListContainsId = AccessTools.Method(typeof(ZNet), "ListContainsId");
        /// <summary>
        /// Each unknown item name is written here so it is logged only once.
        /// </summary>
        private static readonly HashSet<string> WarnedItems = new HashSet<string>(); // unbekannte Item-Namen nur 1x loggen

        /// <summary>
        /// Groups players: leader holds one player id and members holds the player ids of the
        /// party.
        /// </summary>
        private sealed class Party
        {
            public long leader;
            public readonly List<long> members = new List<long>();
        }
        private static readonly List<Party> Parties = new List<Party>();
        /// <summary>
        /// Pending party invites are keyed by a long id; each entry records who sent it (from) and
        /// when (at).
        /// </summary>
        private static readonly Dictionary<long, PartyInviteIn> PartyInvites = new Dictionary<long, PartyInviteIn>();
        private static readonly Dictionary<long, Vital> Vitals = new Dictionary<long, Vital>();
        private static readonly Dictionary<long, long> OfflineSince = new Dictionary<long, long>(); // player id -> unix
        /// <summary>
        /// Ids whose Vital entry changed, kept separately from Vitals so only those ids need
        /// handling.
        /// </summary>
        private static readonly HashSet<long> VitalsChanged = new HashSet<long>();
        private static readonly Dictionary<long, float> LastPing = new Dictionary<long, float>();

        private struct PartyInviteIn { public long from; public long at; }
        private struct Vital { public float hp, maxHp, st, maxSt; }

        private static readonly Dictionary<long, Vector3> Positions = new Dictionary<long, Vector3>();
        private static readonly Dictionary<long, float> Headings = new Dictionary<long, float>();
        private static readonly Dictionary<long, float> LastGlobal = new Dictionary<long, float>();
        private static float _lastHuntTick = -1000f;

        /// <summary>
        /// Ranking categories: eleven with the p_ prefix and eight with the g_ prefix.
        /// </summary>
        internal static readonly string[] RankCategories =
        {
            "p_overall", "p_quests", "p_kills", "p_warkills", "p_bosses", "p_events", "p_hunts", "p_orders", "p_explore", "p_sold", "p_rich",
            "g_overall", "g_level", "g_events", "g_wars", "g_warkills", "g_quests", "g_members", "g_rich"
        };

        /// <summary>
        /// A cached ranking result: At is when it was built, and it holds either player id/value
        /// pairs or guild/value pairs.
        /// </summary>
        private class RankCache
        {
            public float At;
            public List<KeyValuePair<long, long>> Players;
            public List<KeyValuePair<GuildData, long>> Guilds;
        }
        /// <summary>
        /// Cached rankings, keyed by a string.
        /// </summary>
        private static readonly Dictionary<string, RankCache> Ranks = new Dictionary<string, RankCache>();

        private static readonly Dictionary<string, Dictionary<string, double>> WeightCache =
            new Dictionary<string, Dictionary<string, double>>();

        /// <summary>
        /// Shop item lists, keyed by shop name ignoring case.
        /// </summary>
        private static Dictionary<string, List<ShopItem>> _shops =
            new Dictionary<string, List<ShopItem>>(StringComparer.OrdinalIgnoreCase);

        private static List<UnityEngine.Vector3> _keepAway = new List<UnityEngine.Vector3>();

        private static readonly Dictionary<string, long> LastWarKill = new Dictionary<string, long>();
        #region War
        /// <summary>
        /// Capture progress for one side's banner, keyed "warId:side" (side 1 or 2). BannerTick
        /// raises it from 0 toward 1, and SendWarStatus reports it.
        /// </summary>
        private static readonly Dictionary<string, float> BannerCapture = new Dictionary<string, float>();
        #endregion
        #region War
        /// <summary>
        /// Pending mercenary invites, keyed by the invited player id. A new invite to the same
        /// player replaces the old one.
        /// </summary>
        private static readonly Dictionary<long, (string warId, int side, long at)> MercInvites =
            new Dictionary<long, (string, int, long)>();
        #endregion

        private static void WarFieldTick(float t)
        {
            // Runs at most once per second of t, so every capture and decay step in BannerTick
            // covers about one second.
            if (t - _lastField < 1f) return;
            _lastField = t;
            List<GuildWar> active = Wars.Where((GuildWar w) => !w.done).ToList();
            if (active.Count == 0) return;
            bool changed = false;
            // The number of whole PartyInviteSeconds periods since the epoch of Now. It is
            // computed once per call, so all wars and points share one scoring tick when this
            // number changes.
            long minute = Now / PartyInviteSeconds;
            bool minuteTick = minute != _lastPointMinute;
            _lastPointMinute = minute;

            foreach (GuildWar w in active)
            {
                w.Normalize();
                bool live = IsLive(w);
                if (live != w.live)
                {
                    w.live = live;
                    changed = true;
                    // The message is sent only when live status changes. A war that is not live
                    // shows as "prep" while Now is before prepUntil and as "paused" after that.
                    WarChat(w, live ? "msg_war_live" : (Now < w.prepUntil ? "msg_war_prep" : "msg_war_paused"),
                        w.attackerName, w.defenderName);
                }
                if (!live) continue;

                // These are rebuilt on each run. Only members with a known peer whose position
                // lies inside the war zone are counted. Sides are filled 1 then 2, so an id listed
                // on both sides ends up as side 2.
                Dictionary<long, Vector3> pos = new Dictionary<long, Vector3>();
                Dictionary<long, int> sideOf = new Dictionary<long, int>();
                foreach (int side in new[] { 1, 2 })
                    foreach (long id in SideMembers(w, side))
                        if (Peers.TryGetValue(id, out long peer))
                        {
                            Vector3? p = PeerPosition(peer);
                            if (p != null && w.InZone(p.Value.x, p.Value.z))
                            {
                                pos[id] = p.Value;
                                sideOf[id] = side;
                            }
                        }
                // Both banners are ticked on every run. With |=, one capture is enough to trigger
                // a broadcast.
                changed |= BannerTick(w, 1, pos, sideOf);
                changed |= BannerTick(w, 2, pos, sideOf);

                foreach (WarPoint p in w.points)
                {
                    bool withA = false, withD = false;
                    foreach (KeyValuePair<long, Vector3> kv in pos)
                    {
                        // Distance is measured on the ground plane only (x and z), so height does
                        // not matter. Players beyond PointReach are ignored.
                        if (new Vector2(kv.Value.x - p.x, kv.Value.z - p.z).sqrMagnitude > PointReach * PointReach) continue;
                        if (sideOf[kv.Key] == 1) withA = true; else withD = true;
                    }
                    // A point changes owner only when exactly one side is present. For example,
                    // one attacker and one defender in reach leaves the owner as it was, and so
                    // does an empty point.
                    int newOwner = (withA && !withD) ? 1 : (withD && !withA) ? 2 : p.owner;
                    if (newOwner != p.owner)
                    {
                        p.owner = newOwner;
                        changed = true;
                        WarChat(w, "msg_war_point_taken", w.SideName(newOwner), (w.points.IndexOf(p) + 1).ToString());
                    }
                    // On a new period, every owned point gives WarPtsPoint to its owner. Owner 0
                    // means the point was never taken.
                    if (minuteTick && p.owner != 0) AddScore(w, p.owner, Plugin.WarPtsPoint.Value);
                }
            }
            if (changed) BroadcastWars();
            SendWarStatus(active);
        }

        // Banner-Capping: steht nur der Gegner am Banner, laeuft der Zaehler hoch,
        // eigene Leute am Banner setzen ihn zurueck
        private static bool BannerTick(GuildWar w, int side, Dictionary<long, Vector3> pos, Dictionary<long, int> sideOf)
        {
            string key = w.id + ":" + side;
            float cur;
            BannerCapture.TryGetValue(key, out cur);
            // While the banner is down, progress is kept at 0, so a capture cannot start until the
            // down time has passed.
            if ((side == 1 ? w.aBannerDown : w.dBannerDown) > Now) { BannerCapture[key] = 0f; return false; }
            float bx = side == 1 ? w.aBannerX : w.dBannerX, bz = side == 1 ? w.aBannerZ : w.dBannerZ;
            // Banner coordinates of exactly (0, 0) mean the side has no banner. In that case
            // progress is left as it was.
            if (bx == 0f && bz == 0f) return false;
            bool with = false, against = false;
            const float r2 = BannerReach * BannerReach;
            foreach (KeyValuePair<long, Vector3> kv in pos)
            {
                if (new Vector2(kv.Value.x - bx, kv.Value.z - bz).sqrMagnitude > r2) continue;
                if (sideOf[kv.Key] == side) with = true; else against = true;
            }
            // With WarBannerSeconds = 30, step is 1/30, so about 30 uncontested runs by the enemy
            // reach 1. The Max(1, …) guard stops a division by zero or a negative step.
            float step = 1f / Mathf.Max(1, Plugin.WarBannerSeconds.Value);
            // Defenders present reset progress to 0. Enemies alone add one step. With nobody
            // present, progress decays at half speed, so 0.5 falls back to 0 in about 30 runs when
            // step is 1/30.
            cur = with ? 0f : against ? cur + step : Mathf.Max(0f, cur - step * 0.5f);
            if (cur < 1f) { BannerCapture[key] = cur; return false; }
            BannerCapture[key] = 0f;
            // The banner stays down for WarBannerDownMinutes multiplied by PartyInviteSeconds in
            // Now's units. The points go to the other side (3 - side turns 1 into 2 and 2 into 1).
            long gone = Now + Plugin.WarBannerDownMinutes.Value * PartyInviteSeconds;
            if (side == 1) w.aBannerDown = gone; else w.dBannerDown = gone;
            AddScore(w, 3 - side, Plugin.WarPtsBanner.Value);
            WarChat(w, "msg_war_banner", w.SideName(3 - side), w.SideName(side));
            return true;
        }

        /// <summary>
        /// Builds one package covering all active wars. Each war contributes its scores, kills,
        /// both banners' capture progress and down times, then the point count and each point's
        /// owner in order.
        /// </summary>
        private static void SendWarStatus(List<GuildWar> active)
        {
            ZPackage pkg = Pkg("war_st");
            pkg.Write(active.Count);
            // A HashSet, so a player in more than one war gets the shared package only once.
            // Offline players and players without a peer are skipped.
            HashSet<long> recv = new HashSet<long>();
            foreach (GuildWar w in active)
            {
                pkg.Write(w.id); pkg.Write(w.attackerScore); pkg.Write(w.defenderScore);
                pkg.Write(w.attackerKills); pkg.Write(w.defenderKills);
                pkg.Write(BannerCapture.TryGetValue(w.id + ":1", out float b1) ? b1 : 0f);
                pkg.Write(BannerCapture.TryGetValue(w.id + ":2", out float b2) ? b2 : 0f);
                pkg.Write(w.aBannerDown); pkg.Write(w.dBannerDown);
                pkg.Write(w.points.Count);
                foreach (WarPoint p in w.points) pkg.Write(p.owner);
                foreach (long id in SideMembers(w, 1)) recv.Add(id);
                foreach (long id in SideMembers(w, 2)) recv.Add(id);
            }
            foreach (long id in recv)
                if (IsOnline(id) && Peers.TryGetValue(id, out long peer)) Send(peer, pkg);
        }

        // Soeldner kriegen einen Anteil der Kriegsbeute
        private static void PayMercs(GuildWar w, int side, ref long gain)
        {
            List<WarMerc> mercs = w.mercs.Where(m => m.side == side).ToList();
            if (mercs.Count == 0 || gain <= 0) return;
            // Multiplies before dividing, and integer division rounds each share down. Example:
            // gain 1000, percent 20 and 3 mercs gives 1000*20/100/3 = 66 each.
            long each = gain * Mathf.Clamp(Plugin.WarMercPercent.Value, 0, 90) / 100 / mercs.Count;
            if (each <= 0) return;
            foreach (WarMerc m in mercs)
            {
                // Mercs with no PlayerData are skipped, and their share stays in gain. In the
                // example, three paid mercs leave gain at 1000 - 198 = 802.
                if (!Players.TryGetValue(m.id, out PlayerData pl)) continue;
                Bank.Add(pl.bank, CurrencyPrefab, each);
                gain -= each;
                MsgPlayer(m.id, "msg_war_merc_paid", each.ToString(), ItemUtil.SharedName(CurrencyPrefab));
                SendState(pl);
            }
        }

        private static void WarPeaceOffer(long sender, GuildData g, GuildMember me, string warId, long amount)
        {
            GuildWar w = Wars.Find(x => x.id == warId && !x.done);
            if (w == null || g == null || !w.Involves(g.id) || !GuildRules.Can(g, me, GuildRights.DeclareWar))
            { Msg(sender, "msg_g_no_perm"); return; }
            // Negative amounts become 0. The proposer's bank is checked now but the money is not
            // set aside, so WarPeaceAnswer checks it again.
            amount = Math.Max(0, amount);
            if (Bank.Get(g.bank, CurrencyPrefab) < amount)
            { Msg(sender, "msg_war_no_money", amount.ToString(), ItemUtil.SharedName(CurrencyPrefab)); return; }
            // A new offer from either side replaces any earlier pending offer on this war.
            w.peaceFrom = g.id;
            w.peaceAmount = amount;
            GuildData foe = _data.guilds.Find(x => x.id == w.EnemyOf(g.id));
            if (foe != null)
                MsgGuild(foe, "msg_war_peace_offer", g.name, amount + " " + ItemUtil.SharedName(CurrencyPrefab));
            Msg(sender, "msg_war_peace_sent");
            BroadcastWars();
        }

        // Frieden: jeder kriegt seinen Einsatz zurueck, das gezahlte Geld geht an die annehmende Gilde
        private static void WarPeaceAnswer(long sender, GuildData g, GuildMember me, string warId, bool yes)
        {
            GuildWar w = Wars.Find(x => x.id == warId && !x.done);
            // Needs a pending offer from the other guild. The proposing guild cannot accept its
            // own offer.
            if (w == null || g == null || !w.Involves(g.id) || string.IsNullOrEmpty(w.peaceFrom)
                || w.peaceFrom == g.id || !GuildRules.Can(g, me, GuildRights.DeclareWar)) { Msg(sender, "msg_g_no_perm"); return; }
            GuildData proposer = _data.guilds.Find(x => x.id == w.peaceFrom);
            // A refusal, a proposer that no longer exists, or a proposer who can no longer pay all
            // clear the offer the same way.
            if (!yes || proposer == null || Bank.Get(proposer.bank, CurrencyPrefab) < w.peaceAmount)
            {
                if (proposer != null) MsgGuild(proposer, "msg_war_peace_refused", g.name, "");
                w.peaceFrom = ""; w.peaceAmount = 0;
                BroadcastWars();
                return;
            }
            // The agreed amount moves from the proposer's bank to the accepting guild's bank
            // before the war is closed.
            Bank.Add(proposer.bank, CurrencyPrefab, -w.peaceAmount);
            Bank.Add(g.bank, CurrencyPrefab, w.peaceAmount);
            w.done = true;
            w.peace = true;
            // endsAt becomes Now unless it was already earlier, and winnerId is left empty, so
            // there is no winner.
            w.endsAt = Math.Min(w.endsAt, Now);
            w.winnerId = "";
            // If the attacker has no stake recorded, its refund is the pot minus the defender's
            // stake. Example: pot 500, attackerStake 0 and defenderStake 200 give the attacker
            // 300.
            w.attackerGain = w.attackerStake > 0 ? w.attackerStake : w.pot - w.defenderStake;
            w.defenderGain = w.defenderStake;
            foreach (GuildData x in _data.guilds.Where(x => w.Involves(x.id)))
            {
                // The guild whose id equals attackerId gets attackerGain. Every other guild for
                // which Involves is true gets defenderGain.
                long back = x.id == w.attackerId ? w.attackerGain : w.defenderGain;
                if (back > 0) Bank.Add(x.bank, CurrencyPrefab, back);
                MsgGuild(x, "msg_war_peace_done", proposer.name, w.peaceAmount + " " + ItemUtil.SharedName(CurrencyPrefab));
                SyncGuild(x, false);
            }
            w.peaceFrom = "";
            Announce("ann_war_peace", w.attackerName, w.defenderName, "");
            BroadcastWars();
        }

        private static void AllyAsk(long sender, GuildData g, GuildMember me, string targetId)
        {
            GuildData other = _data.guilds.Find(x => x.id == targetId);
            if (g == null || !GuildRules.Can(g, me, GuildRights.DeclareWar) || other == null || other == g
                || Plugin.WarMaxAllies.Value <= 0) { Msg(sender, "msg_g_no_perm"); return; }
            // Already allied guilds, or guilds at war with each other, return without any message.
            if (g.allies.Contains(other.id) || ActiveWar(g.id, other.id) != null) return;
            // The ally limit is checked for both guilds, so a request fails if either one is
            // already full.
            if (g.allies.Count >= Plugin.WarMaxAllies.Value || other.allies.Count >= Plugin.WarMaxAllies.Value)
            { Msg(sender, "msg_ally_max", Plugin.WarMaxAllies.Value.ToString()); return; }
            // If the target has already asked this guild, the request is treated as accepting that
            // ask.
            if (g.allyAsks.Contains(other.id)) { AllyAnswer(sender, g, me, other.id, true); return; }
            // The ask is stored on the target's side and added only once, however often it is
            // sent.
            if (!other.allyAsks.Contains(g.id)) other.allyAsks.Add(g.id);
            MsgGuild(other, "msg_ally_asked", g.name);
            Msg(sender, "msg_ally_sent", other.name);
            SyncGuild(other, false);
        }

        private static void AllyAnswer(long sender, GuildData g, GuildMember me, string fromId, bool yes)
        {
            if (g == null || !GuildRules.Can(g, me, GuildRights.DeclareWar)) { Msg(sender, "msg_g_no_perm"); return; }
            // The answer only counts if a matching ask exists. Removing it first means a repeated
            // answer does nothing.
            if (!g.allyAsks.Remove(fromId)) return;
            GuildData other = _data.guilds.Find(x => x.id == fromId);
            if (other == null) { SyncGuild(g, false); return; }
            // The reverse ask is also removed, so a crossed pair of requests does not stay
            // pending.
            other.allyAsks.Remove(g.id);
            // Limits and war status are checked again here because they may have changed since the
            // ask. If any check fails, an acceptance is reported as a refusal.
            if (yes && g.allies.Count < Plugin.WarMaxAllies.Value && other.allies.Count < Plugin.WarMaxAllies.Value
                && ActiveWar(g.id, other.id) == null)
            {
                if (!g.allies.Contains(other.id)) g.allies.Add(other.id);
                if (!other.allies.Contains(g.id)) other.allies.Add(g.id);
                MsgGuild(g, "msg_ally_done", other.name);
                MsgGuild(other, "msg_ally_done", g.name);
            }
            else MsgGuild(other, "msg_ally_refused", g.name);
            SyncGuild(g, false);
            SyncGuild(other, false);
        }

        private static void AllyBreak(long sender, GuildData g, GuildMember me, string otherId)
        {
            if (g == null || !GuildRules.Can(g, me, GuildRights.DeclareWar)) { Msg(sender, "msg_g_no_perm"); return; }
            GuildData other = _data.guilds.Find(x => x.id == otherId);
            // Removes the link in both directions without checking that the guilds were allied.
            // "?" stands in for the name when the other guild no longer exists.
            g.allies.Remove(otherId);
            if (other != null) { other.allies.Remove(g.id); MsgGuild(other, "msg_ally_broken", g.name); SyncGuild(other, false); }
            MsgGuild(g, "msg_ally_broken", other?.name ?? "?");
            SyncGuild(g, false);
        }

        // als Verbuendeter in den laufenden Krieg
        private static void WarJoin(long sender, GuildData g, GuildMember me, string warId)
        {
            GuildWar w = Wars.Find(x => x.id == warId && !x.done);
            // A guild already on either side of this war (SideOfGuild not 0) cannot join.
            if (w == null || g == null || !GuildRules.Can(g, me, GuildRights.DeclareWar) || w.SideOfGuild(g.id) != 0)
            { Msg(sender, "msg_g_no_perm"); return; }
            w.Normalize();
            bool withAttacker = g.allies.Contains(w.attackerId);
            bool withDefender = g.allies.Contains(w.defenderId);
            // The guild must be allied with exactly one of the two main guilds. Being allied with
            // both, or with neither, is rejected.
            if (withAttacker == withDefender) { Msg(sender, "msg_war_join_bad"); return; }
            // Ids and names are added to parallel lists, one entry each.
            if (withAttacker) { w.attackerAllies.Add(g.id); w.attackerAllyNames.Add(g.name); }
            else { w.defenderAllies.Add(g.id); w.defenderAllyNames.Add(g.name); }
            WarChat(w, "msg_war_joined", g.name, withAttacker ? w.attackerName : w.defenderName);
            BroadcastWars();
        }

        // gildenlose Spieler als Soeldner einladen
        private static void WarMercInvite(long sender, GuildData g, GuildMember me, string warId, string name)
        {
            GuildWar w = Wars.Find(x => x.id == warId && !x.done);
            if (w == null || g == null || !w.Involves(g.id) || !GuildRules.Can(g, me, GuildRights.DeclareWar)
                || Plugin.WarMaxMercs.Value <= 0) { Msg(sender, "msg_g_no_perm"); return; }
            w.Normalize();
            // Side 1 if this guild is the attacker, otherwise side 2.
            int side = w.attackerId == g.id ? 1 : 2;
            PlayerData target = FindPlayer(name);
            if (target == null || !IsOnline(target.id)) { Msg(sender, "msg_g_no_player", name); return; }
            // Only online players without a guild, who are not already mercs in this war, can be
            // invited.
            if (GuildOf(target.id) != null || w.mercs.Exists(m => m.id == target.id))
            { Msg(sender, "msg_war_merc_has_guild", target.name); return; }
            if (w.mercs.Count(m => m.side == side) >= Plugin.WarMaxMercs.Value)
            { Msg(sender, "msg_war_merc_max", Plugin.WarMaxMercs.Value.ToString()); return; }
            MercInvites[target.id] = (w.id, side, Now);
            ZPackage pkg = Pkg("war_merc_invite");
            pkg.Write(w.id); pkg.Write(g.name);
            // The package carries the war id, the inviting guild's name, the enemy's name and the
            // loot percent.
            pkg.Write(w.EnemyOf(g.id) == w.attackerId ? w.attackerName : w.defenderName);
            pkg.Write(Plugin.WarMercPercent.Value);
            if (Peers.TryGetValue(target.id, out long peer)) Send(peer, pkg);
            Msg(sender, "msg_war_merc_sent", target.name);
        }

        private static void WarMercAnswer(long sender, PlayerData pl, string warId, bool yes)
        {
            // The invite must be for this war and no more than 120 old in Now's units. Otherwise
            // it counts as gone.
            if (!MercInvites.TryGetValue(pl.id, out (string warId, int side, long at) inv)
                || inv.warId != warId || Now - inv.at > 120)
            { Msg(sender, "msg_p_invite_gone"); return; }
            // Removed before the war is looked up, so the invite cannot be used twice, even if the
            // war has ended.
            MercInvites.Remove(pl.id);
            GuildWar w = Wars.Find(x => x.id == warId && !x.done);
            if (w == null) return;
            w.Normalize();
            if (!yes)
            {
                GuildData g = _data.guilds.Find(x => x.id == (inv.side == 1 ? w.attackerId : w.defenderId));
                if (g != null) MsgGuild(g, "msg_war_merc_refused", pl.name, "");
                return;
            }
            // Guild membership, duplicate entry and the side's merc limit are checked again,
            // because they may have changed since the invite. A failed check returns silently.
            if (GuildOf(pl.id) != null || w.mercs.Exists(m => m.id == pl.id)
                || w.mercs.Count(m => m.side == inv.side) >= Plugin.WarMaxMercs.Value) return;
            w.mercs.Add(new WarMerc { id = pl.id, name = pl.name, side = inv.side });
            WarChat(w, "msg_war_merc_joined", pl.name, w.SideName(inv.side));
            BroadcastWars();
        }
    }
}
