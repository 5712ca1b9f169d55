/*
 * Runs guild wars on the server: declaring one with a paid stake, the defender matching it,
 * placing a free battle zone, scoring kills inside it and paying out the pot when a war ends.
 * WarDeclare checks permission, target, cooldown and truce, and refunds the bag amount on every
 * rejection. It then charges through PayWar, picks a spot with FindWarZone, lays out banners and
 * points with SetupField and adds the war to Wars. OnPvpDeath scores only while IsLive holds.
 * WarTick ends wars whose time has run out or whose guild no longer exists, and EndWar splits the
 * pot, pays mercenaries and grants truce, XP and title.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ValheimNPCs {
    internal static partial class Server {
        // ------------------------------------------------------------------
        //  DECLARAÇÃO — abrir a guerra ou devolver o dinheiro.
        // ------------------------------------------------------------------
        static void WarDeclare(long sender, PlayerData pl, GuildData g, GuildMember me,
                               string targetId, long fromBag) {
            // The target is looked up before the permission check so every rejection below can
            // share the same refund-and-message pattern.
            var target = _data.guilds.Find(x => x.id == targetId);

            if (g == null || !GuildRules.Can(g, me, GuildRights.DeclareWar)) {
                RefundBag(sender, fromBag);
                Msg(sender, "msg_g_no_perm");
                return;
            }

            if (target == null || ReferenceEquals(target, g)) {
                RefundBag(sender, fromBag);
                Msg(sender, "msg_war_bad_target");
                return;
            }

            if (ActiveWar(g.id, target.id) != null) {
                RefundBag(sender, fromBag);
                Msg(sender, "msg_war_already");
                return;
            }

            if (g.allies.Contains(target.id)) {
                RefundBag(sender, fromBag);
                Msg(sender, "msg_war_ally");
                return;
            }

            // A truce set on the target by a lost war blocks new declarations against it. The
            // remaining time is shown in whole hours rounded up: 5400 s left gives 1.5, shown as
            // "2".
            if (target.truceUntil > Now) {
                RefundBag(sender, fromBag);
                Msg(sender, "msg_war_truce", Math.Ceiling((target.truceUntil - Now) / 3600.0).ToString("0"));
                return;
            }

            // carência entre guerras do mesmo par
            var last = System.Linq.Enumerable.OrderByDescending(
                       System.Linq.Enumerable.Where(Wars, w => {
                           return w.done && w.Involves(g.id) && w.Involves(target.id);
                       }), w => w.endsAt).FirstOrDefault();
            // The cooldown counts from the end of the most recent finished war between these two
            // guilds, in either role. Example: it ended at 1000, the cooldown is 24 h and Now is
            // 50000, so wait = 1000 + 86400 - 50000 = 37400 s, reported as 11 hours.
            long wait = last != null ? last.endsAt + Plugin.WarCooldownHours.Value * 3600L - Now : 0L;

            if (wait > 0L) {
                RefundBag(sender, fromBag);
                Msg(sender, "msg_war_cooldown", Math.Ceiling(wait / 3600.0).ToString("0"));
                return;
            }

            // The declarer's position is only the last fallback anchor; see FindWarZone.
            Vector3? zone = FindWarZone(g, target, PeerPosition(sender));

            if (zone == null) {
                RefundBag(sender, fromBag);
                Msg(sender, "msg_war_no_zone");
                return;
            }

            // A negative WarCost is clamped to 0, so a free war still goes through PayWar.
            long pot = Math.Max(0, Plugin.WarCost.Value);
            // PayWar has already refunded the bag and sent the message when it fails, so nothing
            // more is done here.
            if (!PayWar(sender, pl, g, pot, fromBag)) return;

            var war = new GuildWar();
            war.id = "w_" + Guid.NewGuid().ToString("N").Substring(0, 8);
            war.attackerId = g.id; war.attackerName = g.name;
            war.defenderId = target.id; war.defenderName = target.name;
            war.startedAt = Now;
            // Both phases are configured in minutes and scaled by PartyInviteSeconds. Prep may be
            // zero, but the fighting phase is at least one unit long, so endsAt always lies after
            // prepUntil.
            war.prepUntil = Now + Math.Max(0, Plugin.WarPrepMinutes.Value) * PartyInviteSeconds;
            war.endsAt = war.prepUntil + Math.Max(1, Plugin.WarMinutes.Value) * PartyInviteSeconds;
            war.pot = pot; war.attackerStake = pot;
            war.zoneX = zone.Value.x; war.zoneZ = zone.Value.z;
            war.zoneRadius = Plugin.WarZoneRadius.Value;
            // Runs after zoneX, zoneZ and zoneRadius are set, because SetupField places banners
            // and points from them.
            SetupField(war, target);
            Wars.Add(war);

            GLog(g, pl.name, "glog_war", target.name);
            GLog(target, pl.name, "glog_war_against", g.name);
            Announce("ann_war_start", g.name, target.name,
                     DurationText(Plugin.WarMinutes.Value));
            SyncGuild(g); SyncGuild(target); BroadcastWars();
        }

        static bool PayWar(long sender, PlayerData pl, GuildData g, long cost, long fromBag) {
            // The guild bank pays first, and a negative balance counts as zero. The declaring
            // player covers the rest, with fromBag counted toward that share. Example: cost 1000
            // and bank 300 give fromBank 300 and fromOwner 700; with fromBag 200, the player's
            // bank must hold at least 500.
            long fromBank = Math.Min(cost, Math.Max(0, Bank.Get(g.bank, CurrencyPrefab)));
            long fromOwner = cost - fromBank;
            if (Bank.Get(pl.bank, CurrencyPrefab) < fromOwner - fromBag) {
                RefundBag(sender, fromBag);
                Msg(sender, "msg_war_no_money", cost.ToString(), ItemUtil.SharedName(CurrencyPrefab));
                return false;
            }
            // The guild bank is debited only after the affordability check passes, so a failed
            // payment leaves every balance as it was.
            Bank.Add(g.bank, CurrencyPrefab, -fromBank);
            Charge(pl, fromOwner, fromBag);
            SendState(pl);
            return true;
        }

        static void WarStake(long sender, PlayerData pl, GuildData g, GuildMember me,
                             string warId, long fromBag) {
            var war = Wars.Find(w => w.id == warId && !w.done);

            // The defender can stake only once, because a non-zero defenderStake blocks a second
            // attempt. Only the defending guild, with war rights, may do it.
            if (war == null || g == null || war.defenderId != g.id || war.defenderStake > 0
                || !GuildRules.Can(g, me, GuildRights.DeclareWar)) {
                RefundBag(sender, fromBag);
                Msg(sender, "msg_g_no_perm");
                return;
            }

            // The defender matches the attacker's stake. If that is recorded as zero, the whole
            // pot is used.
            long cost = war.attackerStake > 0 ? war.attackerStake : war.pot;
            if (!PayWar(sender, pl, g, cost, fromBag)) return;

            war.defenderStake = cost;
            // After staking, the pot holds both stakes.
            war.pot += cost;

            GLog(g, pl.name, "glog_war_stake", war.attackerName);

            foreach (var m in _data.guilds.Where(x => war.Involves(x.id))) {
                MsgGuild(m, "msg_war_staked", g.name, war.pot.ToString());
                SyncGuild(m);
            }

            BroadcastWars();
        }

        // Acha um lugar livre em volta da Casa da defensora, depois da
        // atacante, depois de um membro online das duas, depois de onde
        // o declarante estiver.
        static Vector3? FindWarZone(GuildData attacker, GuildData defender, Vector3? declarer) {
            float radius = Plugin.WarZoneRadius.Value;
            // The keep-away list is rebuilt on each search and stored in the shared _keepAway,
            // which ZoneFree reads. It must be set before any ZoneFree call.
            _keepAway = KeepAwayPoints();

            Vector3 start;
            float skip;

            Vector3 homeC; float homeR;
            if (Home(defender, out homeC, out homeR)) {
                start = homeC;
                skip = homeR;
            } else if (Home(attacker, out homeC, out homeR)) {
                start = homeC;
                skip = homeR;
            } else {
                // With no home territory on either side, the anchor is the first online member
                // with a known position. Defender members are checked before attacker members.
                var anchor = System.Linq.Enumerable.Select(
                             System.Linq.Enumerable.Where(
                             System.Linq.Enumerable.Concat(
                                 System.Linq.Enumerable.Select(defender.members, m => m.id),
                                 System.Linq.Enumerable.Select(attacker.members, m => m.id)), id => {
                                 return IsOnline(id) && Positions.ContainsKey(id);
                             }), id => new Vector3?(Positions[id]));
                var here = System.Linq.Enumerable.FirstOrDefault(anchor);
                Vector3? point = here.HasValue ? here : declarer;

                if (point == null) return null;

                start = point.Value;
                // skip = -radius cancels the zone radius in r0, so the search starts at the anchor
                // itself (plus PointReach) rather than outside a territory.
                skip = -radius;
            }

            // With a home, the first ring clears the territory edge by a full zone radius plus
            // PointReach. Example: homeR 40, radius 60, PointReach 10 give r0 110, and rings run
            // out to r1 1610.
            float r0 = Mathf.Max(0f, skip + radius + PointReach);
            float r1 = r0 + 1500f;

            // Rings grow by BudgetPerSecond, and each ring tests 16 evenly spaced points. A radius
            // under 1 tests a single point, because all angles would land on the same spot. The
            // first free point wins.
            for (float r = r0; r <= r1; r += BudgetPerSecond) {
                int steps = r < 1f ? 1 : 16;
                for (int i = 0; i < steps; i++) {
                    float a = i * Mathf.PI * 2f / steps;
                    var p = start + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * r;
                    if (ZoneFree(p, radius)) return p;
                }
            }

            return null;
        }

        // A Casa da guilda — o maior território de um membro.
        static bool Home(GuildData g, out Vector3 center, out float radius) {
            // The home is the largest placed, non-admin territory owned by any member. On equal
            // radii, the earlier entry in Territories wins, since the ordering is stable.
            var ids = new HashSet<long>(g.members.Select(m => m.id));
            var best = System.Linq.Enumerable.FirstOrDefault(
                       System.Linq.Enumerable.OrderByDescending(
                       System.Linq.Enumerable.Where(Territories, x => {
                           return x.placed && !x.adminZone && ids.Contains(x.ownerId);
                       }), x => x.radius));

            center = best != null ? new Vector3(best.x, best.y, best.z) : Vector3.zero;
            radius = best != null ? best.radius : 0f;
            return best != null;
        }

        // Pontos de que a zona de guerra fica longe: o templo inicial e os NPCs.
        static List<Vector3> KeepAwayPoints() {
            var list = new List<Vector3>();
            var zs = ZoneSystem.instance;
            bool hasTemple = false;

            if (zs != null && zs.m_locationInstances != null) {
                foreach (var loc in zs.m_locationInstances.Values) {
                    // Every StartTemple location instance is added. If none is found, the world
                    // origin is used instead.
                    if (loc.m_location != null && loc.m_location.m_prefabName == "StartTemple") {
                        list.Add(loc.m_position);
                        hasTemple = true;
                    }
                }
            }

            if (!hasTemple) list.Add(Vector3.zero);

            if (ZDOMan.instance != null) {
                var zdos = new List<ZDO>();
                // GetAllZDOsWithPrefabIterative is called repeatedly until it returns true, which
                // means the scan is complete. The guard caps the loop at 100000 calls. Every
                // ValheimNPC object's position becomes a keep-away point.
                for (int index = 0, guard = 0; guard < 100000 && !ZDOMan.instance.GetAllZDOsWithPrefabIterative("ValheimNPC", zdos, ref index); guard++) {}
                foreach (var z in zdos) list.Add(z.GetPosition());
            }

            return list;
        }

        static bool ZoneFree(Vector3 p, float radius) {
            // The whole zone circle must lie within 10000 units of the world origin on the
            // horizontal plane.
            if (new Vector2(p.x, p.z).magnitude > 10000f - radius) return false;

            float away = Mathf.Max(0f, Plugin.WarVillageDistance.Value);
            // The village distance check applies only when WarVillageDistance is positive. The
            // zone edge must then stay that far from each keep-away point.
            if (away > 0f && System.Linq.Enumerable.Any(_keepAway, k => new Vector2(k.x - p.x, k.z - p.z).magnitude < radius + away)) return false;
            // Territories are tested with a 5-unit margin beyond the zone radius.
            if (TerritoryRules.Overlaps(Territories, p.x, p.z, radius + 5f, null)) return false;
            // The zone must not overlap any open war's zone. Zones with radius 0 are ignored.
            if (System.Linq.Enumerable.Any(Wars, w => {
                return !w.done && w.zoneRadius > 0f && new Vector2(w.zoneX - p.x, w.zoneZ - p.z).magnitude < w.zoneRadius + radius;
            })) return false;

            var wg = WorldGenerator.instance;
            float water = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
            // The ground must be more than 1 unit above water. Without a WorldGenerator the spot
            // is accepted; without a ZoneSystem, 30 is used as the water level.
            return wg == null || wg.GetHeight(p.x, p.z) > water + 1f;
        }

        /// <summary>
        /// This is the same overlap test that ZoneFree applies to open war zones: true when a
        /// circle of the given radius at (x, z) intersects any of them.
        /// </summary>
        static bool InWarZone(float x, float z, float radius) {
            return System.Linq.Enumerable.Any(Wars, w => {
                return !w.done && w.zoneRadius > 0f && new Vector2(w.zoneX - x, w.zoneZ - z).magnitude < w.zoneRadius + radius;
            });
        }

        static void WarSurrender(long sender, GuildData g, GuildMember me, string warId) {
            var war = Wars.Find(w => w.id == warId && !w.done);
            if (war == null || g == null || !war.Involves(g.id) || !GuildRules.Can(g, me, GuildRights.DeclareWar)) {
                Msg(sender, "msg_g_no_perm"); return;
            }
            // The enemy is named winner with forfeit set, so EndWar gives it the whole pot
            // regardless of score.
            EndWar(war, war.EnemyOf(g.id), true);
        }

        // Encerrar à mão, sem decidir vencedor: devolve cada um o seu.
        static void AdminWarCancel(string warId) {
            var war = Wars.Find(w => w.id == warId && !w.done);
            if (war == null) return;

            war.done = true;
            // endsAt is clipped to now, so the pair's cooldown in WarDeclare counts from the
            // cancellation.
            war.endsAt = Math.Min(war.endsAt, Now);
            war.winnerId = "";
            // When attackerStake is zero, the attacker's share is the pot minus the defender's
            // stake. Example: pot 1000 and defenderStake 400 give 600. Unlike EndWar, no
            // mercenaries are paid and no truce, XP or title is granted.
            war.attackerGain = war.attackerStake > 0 ? war.attackerStake : war.pot - war.defenderStake;
            war.defenderGain = war.defenderStake;

            foreach (var g in _data.guilds.Where(x => war.Involves(x.id))) {
                long gain = g.id == war.attackerId ? war.attackerGain : war.defenderGain;
                if (gain > 0) Bank.Add(g.bank, CurrencyPrefab, gain);
                MsgGuild(g, "msg_war_cancelled", gain.ToString(), ItemUtil.SharedName(CurrencyPrefab));
                SyncGuild(g);
            }

            Announce("ann_war_cancelled", war.attackerName, war.defenderName);
            BroadcastWars();
        }

        // ------------------------------------------------------------------
        //  MODO PvP — vale para o servidor todo: Livre, PvP ou PvE.
        // ------------------------------------------------------------------
        static void AdminPvpMode(string mode) {
            // Only these three exact, case-sensitive strings are accepted; anything else is
            // ignored silently.
            if (mode != "Livre" && mode != "PvP" && mode != "PvE") return;
            Plugin.PvpMode.Value = mode;

            var pkg = Pkg("pvp_mode"); pkg.Write(mode);
            // Target 0L in ZRoutedRpc addresses every peer, so all clients receive the new mode.
            if (ZRoutedRpc.instance != null)
                ZRoutedRpc.instance.InvokeRoutedRPC(0L, "VNPC_S2C", new object[] { pkg });
        }

        // ------------------------------------------------------------------
        //  ABATE em guerra — só conta se for na zona.
        // ------------------------------------------------------------------
        static void OnPvpDeath(PlayerData victim, long killerId, Vector3 diedAt) {
            // Only the first live war in which victim and killer are on opposite, non-zero sides
            // is considered.
            var war = System.Linq.Enumerable.FirstOrDefault(Wars, w => {
                return IsLive(w) && SideOf(w, victim.id) != 0 && SideOf(w, killerId) != 0 && SideOf(w, victim.id) != SideOf(w, killerId);
            });
            if (war == null) return;
            int side  = SideOf(war, killerId);
            // The death must fall inside that war's zone.
            if (!war.InZone(diedAt.x, diedAt.z)) return;

            long peer;
            if (!Peers.TryGetValue(killerId, out peer)) return;
            var kp = PeerPosition(peer);
            // The killer must have a connected peer and stand within 150 units of the death
            // horizontally. Squared distances are compared against 150 * 150, which avoids a
            // square root.
            if (kp == null || new Vector2(kp.Value.x - diedAt.x, kp.Value.z - diedAt.z).sqrMagnitude > 150f * 150f) return;

            // The key is per war, killer and victim. A repeat kill of the same victim within
            // WarSameVictimMinutes scores nothing, and only kills that pass this check refresh the
            // timestamp.
            string key = war.id + ":" + killerId + ":" + victim.id;
            long when;
            if (LastWarKill.TryGetValue(key, out when) && Now - when < Plugin.WarSameVictimMinutes.Value * PartyInviteSeconds) return;
            LastWarKill[key] = Now;

            bool leader = GuildOf(victim.id)?.leader == victim.id;
            int pts = leader ? Plugin.WarPtsLeader.Value : Plugin.WarPtsKill.Value;
            // 3 - side maps 1 to 2 and 2 to 1. Example: WarPtsKill 1 and WarPtsSmaller 1, with 3
            // killers' side online against 5, give 2 points.
            if (OnlineCount(war, side) < OnlineCount(war, 3 - side)) pts += Plugin.WarPtsSmaller.Value;

            AddScore(war, side, pts);
            if (side == 1) war.attackerKills++; else war.defenderKills++;
            // The victims list keeps distinct players only; EndWar uses its size to decide whether
            // the war counts.
            if (!war.victims.Contains(victim.id)) war.victims.Add(victim.id);

            PlayerData killer; Players.TryGetValue(killerId, out killer);
            if (killer != null) killer.stats.warKills++;
            var kg = GuildOf(killerId);
            if (kg != null) kg.warKills++;

            // The trophy goes only to the killer's peer, and only when a trophy prefab name is
            // configured.
            if (!string.IsNullOrEmpty(Plugin.WarTrophy.Value)) {
                var pkg = Pkg("war_trophy");
                pkg.Write(Plugin.WarTrophy.Value.Trim());
                pkg.Write(victim.name);
                Send(peer, pkg);
            }

            WarChat(war, leader ? "msg_war_point_leader" : "msg_war_point",
                    killer?.name ?? "?", victim.name + " (+" + pts + ")");
            BroadcastWars();
        }

        // --- guerras de guildas ------------------------------------------
        static void WarTick() {
            // ToList takes a snapshot because EndWar changes the wars being filtered. Equal scores
            // leave the winner empty, which EndWar treats as a draw.
            foreach (var w in Wars.Where(w => !w.done && w.endsAt <= Now).ToList()) {
                // empate não tem vencedor
                string winner = w.attackerScore > w.defenderScore ? w.attackerId
                              : w.defenderScore > w.attackerScore ? w.defenderId : "";
                EndWar(w, winner);
            }

            foreach (var w in Wars.Where(w => !w.done).ToList()) {
                bool a = _data.guilds.Exists(g => g.id == w.attackerId);
                bool d = _data.guilds.Exists(g => g.id == w.defenderId);
                // A war whose guild has vanished ends as a forfeit to the surviving guild. If both
                // are gone, it ends with no winner.
                if (!a || !d) EndWar(w, a ? w.attackerId : d ? w.defenderId : "", true);
            }

            // guarda só as últimas 50, pra mandar pra galera
            if (Wars.Count(w => w.done) > 50) {
                // Finished wars beyond 50 are removed oldest first, by endsAt. Open wars are never
                // trimmed.
                foreach (var w in Wars.Where(w => w.done).OrderBy(w => w.endsAt).Take(Wars.Count(w => w.done) - 50).ToList())
                    Wars.Remove(w);
            }

            // Kill timestamps older than 7200 s are dropped.
            var old = LastWarKill.Where(kv => Now - kv.Value > 7200).Select(kv => kv.Key).ToList();
            foreach (var k in old) LastWarKill.Remove(k);

            // Mercenary invites whose Item3 timestamp is more than 120 s old are dropped.
            foreach (var i in MercInvites.Where(kv => Now - kv.Value.Item3 > 120).Select(kv => kv.Key).ToList())
                MercInvites.Remove(i);

            // Capture entries are keyed "warId:..." and are removed once their war is no longer
            // open.
            foreach (var k in BannerCapture.Keys.Where(k => !Wars.Any(w => !w.done && k.StartsWith(w.id + ":"))).ToList())
                BannerCapture.Remove(k);

            // aliança e trégua são por vida da guilda; se uma guilda sumiu a
            // outra não fica presa num nome que não existe mais
            var ids = new HashSet<string>(_data.guilds.Select(g => g.id));
            foreach (var g in _data.guilds) {
                g.allies.RemoveAll(id => !ids.Contains(id));
                g.allyAsks.RemoveAll(id => !ids.Contains(id));
            }

            // Expired titles are reset to 0, and tags are rebroadcast once per expired guild.
            foreach (var g in _data.guilds.Where(g => g.titleUntil > 0 && g.titleUntil <= Now).ToList()) {
                g.titleUntil = 0;
                BroadcastTags();
            }
        }

        static void EndWar(GuildWar war, string winnerId, bool forfeit = false) {
            war.Normalize();
            war.done = true; war.peaceFrom = "";
            // endsAt is clipped to now, so surrenders and forfeits start the pair's cooldown from
            // the real end.
            war.endsAt = Math.Min(war.endsAt, Now);
            war.winnerId = winnerId ?? "";

            var atk = _data.guilds.Find(g => g.id == war.attackerId);
            var def = _data.guilds.Find(g => g.id == war.defenderId);
            var win = _data.guilds.Find(g => g.id == war.winnerId);

            // This is the attacker's stake, with the same fallback as AdminWarCancel.
            long aStake = war.attackerStake > 0 ? war.attackerStake : war.pot - war.defenderStake;
            int scored = war.attackerScore + war.defenderScore;

            if (forfeit && win != null) {
                if (ReferenceEquals(win, atk)) war.attackerGain = war.pot;
                else war.defenderGain = war.pot;
            } else if (scored == 0) {
                // ninguém pontuou: cada um recebe o que apostou
                war.attackerGain = aStake;
                war.defenderGain = war.defenderStake;
            } else {
                // The winner's bonus is a clamped 0-100 percent of the pot. The rest is split by
                // score with integer division, and the defender takes the remainder so the two
                // gains sum to the share. Example: pot 1000 and bonus 20 give 200; scores 3 to 1
                // split 800 into 600 and 200; an attacker win makes it 800 and 200. In a scored
                // draw the bonus is 0.
                long winnerBonus = win != null
                    ? war.pot * Mathf.Clamp(Plugin.WarWinnerBonus.Value, 0, 100) / 100L
                    : 0L;
                long share = war.pot - winnerBonus;

                war.attackerGain = share * war.attackerScore / scored;
                war.defenderGain = share - war.attackerGain;
                if (ReferenceEquals(win, atk)) war.attackerGain += winnerBonus;
                else if (ReferenceEquals(win, def)) war.defenderGain += winnerBonus;
            }

            // Mercenaries are paid from each side's gain by reference before the guild banks are
            // credited.
            PayMercs(war, 1, ref war.attackerGain);
            PayMercs(war, 2, ref war.defenderGain);

            if (atk != null && war.attackerGain > 0) Bank.Add(atk.bank, CurrencyPrefab, war.attackerGain);
            if (def != null && war.defenderGain > 0) Bank.Add(def.bank, CurrencyPrefab, war.defenderGain);

            // Example: WarMinKills 3 needs at least 3 kills in total and at least 2 distinct
            // victims. Without this, the winner gets no warsWon, XP or title, but the payout is
            // unchanged.
            bool counts = war.attackerKills + war.defenderKills >= Plugin.WarMinKills.Value && war.victims.Count >= Math.Min(2, Plugin.WarMinKills.Value);

            if (win != null) {
                var other = ReferenceEquals(win, atk) ? def : atk;
                // The loser's truce is set whenever there is a winner, even when the war does not
                // count, and WarDeclare refuses targets under truce.
                if (other != null && Plugin.WarTruceDays.Value > 0) other.truceUntil = Now + Plugin.WarTruceDays.Value * 86400L;

                if (counts) {
                    win.warsWon++;
                    AddGuildXp(win, 0, Plugin.WarXp.Value);

                    if (!string.IsNullOrEmpty(Plugin.WarTitle.Value) && Plugin.WarTitleDays.Value > 0) {
                        win.titleUntil = Now + Plugin.WarTitleDays.Value * 86400L;
                        BroadcastTags();
                    }
                }

                string loser = win.id == war.attackerId ? war.defenderName : war.attackerName;
                Announce("ann_war_won", win.name, loser,
                         war.attackerScore + " x " + war.defenderScore);
            } else {
                Announce("ann_war_draw", war.attackerName, war.defenderName,
                         war.attackerScore + " x " + war.defenderScore);
            }

            foreach (var g in new[] { atk, def }.Where(g => g != null)) {
                long got = ReferenceEquals(g, atk) ? war.attackerGain : war.defenderGain;
                MsgGuild(g, counts || win == null ? "msg_war_result" : "msg_war_result_nocount", got.ToString(), ItemUtil.SharedName(CurrencyPrefab));
                SyncGuild(g);
            }

            BroadcastWars();
        }

        // 0 = de fora. tanto faz a guilda ou o mercenário, a conta é a mesma.
        static int SideOf(GuildWar w, long pid) {
            // Mercenary membership is checked before guild membership, and 0 means the player is
            // on neither side.
            var m = w.mercs?.Find(x => x.id == pid);
            if (m != null) return m.side;
            var g = GuildOf(pid);
            return g != null ? w.SideOfGuild(g.id) : 0;
        }

        // membros das guildas de um lado e os mercenários desse lado.
        static List<long> SideMembers(GuildWar w, int side) {
            var ids = new List<long>();
            foreach (var g in _data.guilds.Where(g => w.SideOfGuild(g.id) == side))
                ids.AddRange(g.members.Select(m => m.id));
            ids.AddRange(w.mercs.Where(m => m.side == side).Select(m => m.id));
            // Distinct guards against a player listed both as a guild member and as a mercenary on
            // the same side.
            return ids.Distinct().ToList();
        }

        static int OnlineCount(GuildWar w, int side) {
            return SideMembers(w, side).Count(IsOnline);
        }

        static void AddScore(GuildWar w, int side, int pts) {
            // Non-positive points and sides other than 1 or 2 are ignored.
            if (pts <= 0) return;
            if (side == 1) w.attackerScore += pts;
            else if (side == 2) w.defenderScore += pts;
        }

        static void WarChat(GuildWar w, string key, string a = "", string b = "") {
            foreach (long pid in SideMembers(w, 1).Concat(SideMembers(w, 2)).Distinct())
                MsgPlayer(pid, key, a, b);
        }

        // A janela é da guilda DEFENSORA. `warFrom=-1` (ou from==to)
        // significa "a qualquer hora".
        static bool IsLive(GuildWar w) {
            // During prep, and outside the defender's war hours, kills score nothing.
            if (w.done || Now < w.prepUntil) return false;
            var g = _data.guilds.Find(x => x.id == w.defenderId);
            return InWarHours(g);
        }

        static bool InWarHours(GuildData g) {
            if (g == null || g.warFrom < 0 || g.warTo < 0 || g.warFrom == g.warTo) return true;
            // The hour comes from the server machine's local clock. Example: a window from 23 to 6
            // is live at hour 2 but not at 12; a window from 18 to 22 is live from 18 through 21.
            int h = System.DateTime.Now.Hour;
            // a janela pode passar da meia-noite (23–6)
            return g.warFrom < g.warTo ? (h >= g.warFrom && h < g.warTo)
                                       : (h >= g.warFrom || h < g.warTo);
        }

        static void WarHoursSet(long sender, GuildData g, GuildMember me, int from, int to) {
            if (g == null || !GuildRules.Can(g, me, GuildRights.DeclareWar)) { Msg(sender, "msg_g_no_perm"); return; }
            // Hours cannot change while the guild is in any open war, whether as attacker or
            // defender.
            if (System.Linq.Enumerable.Any(Wars, w => { return !w.done && w.Involves(g.id); })) { Msg(sender, "msg_war_hours_locked"); return; }
            // A negative bound, or two equal bounds, is stored as -1/-1, meaning any time. Other
            // values are clamped to 0-23.
            bool any = from < 0 || to < 0 || from == to;
            g.warFrom = any ? -1 : Mathf.Clamp(from, 0, 23);
            g.warTo   = any ? -1 : Mathf.Clamp(to, 0, 23);
            Msg(sender, "msg_war_hours_saved");
            SyncGuild(g); BroadcastWars();
        }

        // As bandeiras ficam no eixo entre o centro da zona e a Casa
        // defensora, uma de cada lado; os pontos ficam no centro e nas
        // laterais. Sem Casa defensora, o eixo é o padrão.
        static void SetupField(GuildWar w, GuildData defender) {
            float radius = w.zoneRadius;
            var zone = new Vector3(w.zoneX, 0f, w.zoneZ);
            Vector3 axis = Vector3.right;

            Vector3 homeC; float homeR;
            if (Home(defender, out homeC, out homeR)) {
                var d = new Vector3(homeC.x - zone.x, 0f, homeC.z - zone.z);
                // The axis points from the zone centre toward the defender's home. It stays +x
                // when there is no home or the home is within 1 unit of the centre.
                if (d.sqrMagnitude > 1f) axis = d.normalized;
            }

            // The defender's banner sits 0.65 radius toward its home, and the attacker's the same
            // distance opposite. Example: radius 100 and axis +x place them at +65 and -65 on x.
            var dBanner = zone + axis * radius * 0.65f;
            var aBanner = zone - axis * radius * 0.65f;
            w.dBannerX = dBanner.x; w.dBannerZ = dBanner.z;
            w.aBannerX = aBanner.x; w.aBannerZ = aBanner.z;

            w.points.Clear();
            int shape = Mathf.Clamp(Plugin.WarPoints.Value, 0, 3);
            // The perpendicular (-axis.z, 0, axis.x) turns the axis a quarter turn. Up to three
            // points go at the centre and at half a radius to either side: for axis +x and radius
            // 100, at z +50 and -50.
            var perp = new Vector3(-axis.z, 0f, axis.x);
            if (shape >= 1) w.points.Add(new WarPoint { x = zone.x, z = zone.z });
            if (shape >= 2) w.points.Add(new WarPoint { x = zone.x + perp.x * radius * 0.5f, z = zone.z + perp.z * radius * 0.5f });
            if (shape >= 3) w.points.Add(new WarPoint { x = zone.x - perp.x * radius * 0.5f, z = zone.z - perp.z * radius * 0.5f });
        }
    }
}
