/*
 * Handles guild requests from clients. OnGuild reads an operation string and its arguments from
 * the package and passes them to a handler, together with the sender's guild and membership looked
 * up once. Handlers change the shared _data.guilds lists (members, guests, invites, applications),
 * then notify players through Msg, MsgPlayer and MsgGuild, and push updates through SyncGuild,
 * SendState and SendGuildView. Creating a guild, accepting an invite or accepting an application
 * all clear the player's non-guest invites and applications in every guild. GuildTick runs often
 * but acts at most every three seconds: it drops expired guests and sends each online member the
 * map positions of the others.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ValheimNPCs
{
    internal static partial class Server
    {
        // Гильдии
        private static void OnGuild(long sender, PlayerData pl, string op, ZPackage pkg)
        {
            // g is null when the sender is in no guild, and me is then null too. Handlers that
            // need membership return early on those nulls. The order of the pkg reads in each case
            // must match the order in which the client wrote them.
            GuildData g = GuildOf(pl.id);
            GuildMember me = g?.Member(pl.id);
            switch (op)
            {
                case "g_view": SendGuildView(pl.id); break;
                // The coin amount the client says it put in the window is clamped at zero, so a
                // negative value counts as nothing put in.
                case "g_create": GuildCreate(sender, pl, pkg.ReadString(), pkg.ReadString(), pkg.ReadString(), Math.Max(0L, pkg.ReadLong())); break;
                case "g_invite": GuildInvitePlayer(sender, pl, g, me, pkg.ReadString(), pkg.ReadBool()); break;
                case "g_answer": GuildAnswer(sender, pl, pkg.ReadString(), pkg.ReadBool()); break;
                case "g_cancel_invite": GuildCancelInvite(g, me, pkg.ReadLong()); break;
                case "g_leave": GuildLeave(sender, pl, g, me); break;
                case "g_leave_guest": GuildLeaveGuest(pl); break;
                case "g_kick": GuildKick(sender, pl, g, me, pkg.ReadLong()); break;
                case "g_guest_remove": GuildRemoveGuest(sender, pl, g, me, pkg.ReadLong()); break;
                case "g_rank": GuildRank(sender, pl, g, me, pkg.ReadLong(), pkg.ReadInt()); break;
                case "g_leader": GuildLeader(pl, g, me, pkg.ReadLong()); break;
                case "g_perms": GuildPerms(pl, g, me, pkg.ReadInt(), pkg.ReadInt()); break;
                case "g_info": GuildInfo(sender, pl, g, me, pkg.ReadString(), pkg.ReadString(), pkg.ReadString(), pkg.ReadBool()); break;
                case "g_list": SendGuildList(sender, pl); break;
                case "g_apply": GuildApply(sender, pl, pkg.ReadString(), pkg.ReadString()); break;
                case "g_apply_cancel": GuildApplyCancel(sender, pl, pkg.ReadString()); break;
                case "g_app_answer": GuildAppAnswer(sender, pl, g, me, pkg.ReadLong(), pkg.ReadBool()); break;
                case "g_disband": GuildDisband(pl, g, me); break;
                case "g_chat": GuildChat(pl, pkg.ReadString()); break;
                case "g_ping": GuildPing(pl, pkg.ReadSingle(), pkg.ReadSingle(), pkg.ReadSingle()); break;
                // Stores the sender's position and heading for GuildTick to broadcast. Three
                // floats for the position are read first, then one for the heading.
                case "g_pos": Positions[pl.id] = new Vector3(pkg.ReadSingle(), pkg.ReadSingle(), pkg.ReadSingle()); Headings[pl.id] = pkg.ReadSingle(); break;
                case "g_contrib": GuildContribute(sender, pl, g, pkg.ReadString(), pkg.ReadInt(), pkg.ReadInt()); break;

                // войны и союзы
                case "g_war_declare": WarDeclare(sender, pl, g, me, pkg.ReadString(), Math.Max(0L, pkg.ReadLong())); break;
                case "g_war_surrender": WarSurrender(sender, g, me, pkg.ReadString()); break;
                case "g_war_stake": WarStake(sender, pl, g, me, pkg.ReadString(), Math.Max(0L, pkg.ReadLong())); break;
                case "g_war_hours": WarHoursSet(sender, g, me, pkg.ReadInt(), pkg.ReadInt()); break;
                case "g_war_peace": WarPeaceOffer(sender, g, me, pkg.ReadString(), pkg.ReadLong()); break;
                case "g_war_peace_answer": WarPeaceAnswer(sender, g, me, pkg.ReadString(), pkg.ReadBool()); break;
                case "g_war_join": WarJoin(sender, g, me, pkg.ReadString()); break;
                case "g_war_merc": WarMercInvite(sender, g, me, pkg.ReadString(), pkg.ReadString()); break;
                case "g_ally_ask": AllyAsk(sender, g, me, pkg.ReadString()); break;
                case "g_ally_answer": AllyAnswer(sender, g, me, pkg.ReadString(), pkg.ReadBool()); break;
                case "g_ally_break": AllyBreak(sender, g, me, pkg.ReadString()); break;
                case "g_crest": CrestSet(sender, g, me, pkg.ReadString()); break;
                case "g_banner_buy": BannerBuy(sender, g, me); break;
                case "g_cape_buy": CapeBuy(sender, pl, Math.Max(0L, pkg.ReadLong())); break;
            }
        }

        /// <summary>
        /// fromBag is the coins already handed over in the window. Every early return calls
        /// RefundBag first, so those coins go back whenever creation fails.
        /// </summary>
        private static void GuildCreate(long sender, PlayerData pl, string name, string tag, string color, long fromBag)
        {
            if (GuildOf(pl.id) != null) { RefundBag(sender, fromBag); Msg(sender, "msg_g_already"); return; }
            name = GuildRules.Clean(name, 24);
            // The tag is cut to five characters and its spaces are removed. An empty tag is
            // allowed and skips the uniqueness check below.
            tag = GuildRules.Clean(tag, 5).Replace(" ", "");
            if (name.Length < 3) { RefundBag(sender, fromBag); Msg(sender, "msg_g_bad_name"); return; }
            // Names are compared without regard to case, so "Wolves" blocks "wolves". Tags are
            // compared the same way, but only when the new tag is not empty.
            if (_data.guilds.Any(x => string.Equals(x.name, name, StringComparison.OrdinalIgnoreCase) ||
                (tag.Length > 0 && string.Equals(x.tag, tag, StringComparison.OrdinalIgnoreCase))))
            { RefundBag(sender, fromBag); Msg(sender, "msg_g_name_taken"); return; }
            // The bank only has to cover what the window did not. For example, with cost 500 and
            // fromBag 200, a balance of 300 is enough.
            long cost = Math.Max(0, Plugin.GuildCost.Value);
            // Монеты, выложенные в окно, идут в зачёт
            if (Bank.Get(pl.bank, CurrencyPrefab) < cost - fromBag) { RefundBag(sender, fromBag); Msg(sender, "msg_g_no_money", cost.ToString(), ItemUtil.SharedName(CurrencyPrefab)); return; }
            Charge(pl, cost, fromBag);

            // The id is "g_" plus the first ten hex characters of a new GUID. A colour that fails
            // HTML colour parsing falls back to the default.
            GuildData g = new GuildData { id = "g_" + Guid.NewGuid().ToString("N").Substring(0, 10), name = name, tag = tag, color = UnityEngine.ColorUtility.TryParseHtmlString(color ?? "", out _) ? color : "#9AE3FF", leader = pl.id, createdAt = Now };
            GuildRules.Normalize(g);
            g.members.Add(new GuildMember { id = pl.id, name = pl.name, rank = GuildRules.Leader, joinedAt = Now });
            GLog(g, pl.name, "glog_create", name);
            _data.guilds.Add(g);
            // This runs after the new guild is added, so the loop also covers it. It clears the
            // creator's pending membership invites and applications everywhere, while guest
            // invites are kept.
            foreach (GuildData x in _data.guilds)
            {
                x.invites.RemoveAll(i => i.id == pl.id && !i.guest);
                x.applications.RemoveAll(a => a.id == pl.id);
            }
            Msg(sender, "msg_g_created", name);
            SendState(pl);
            // tags: true because the new guild brings a new tag that other players must see.
            SyncGuild(g, tags: true);
        }

        // Точное совпадение; из нескольких предпочитается игрок в сети
        private static PlayerData FindPlayer(string name)
        {
            // A null or blank name yields null. Names match without regard to case. Among players
            // with the same name, an online one is returned first, otherwise the first one stored.
            name = (name ?? "").Trim();
            if (name.Length == 0) return null;
            List<PlayerData> all = _data.players.Where(p => string.Equals(p.name, name, StringComparison.OrdinalIgnoreCase)).ToList();
            return all.FirstOrDefault(p => IsOnline(p.id)) ?? all.FirstOrDefault();
        }

        private static void GuildInvitePlayer(long sender, PlayerData pl, GuildData g, GuildMember me, string targetName, bool guest)
        {
            if (g == null) return;
            // The right needed depends on the invite kind: InviteGuests for guests, Invite for
            // members.
            if (!GuildRules.Can(g, me, guest ? GuildRights.InviteGuests : GuildRights.Invite)) { Msg(sender, "msg_g_no_perm"); return; }
            PlayerData t = FindPlayer(targetName);
            if (t == null) { Msg(sender, "msg_g_no_player", targetName); return; }
            if (g.Member(t.id) != null) { Msg(sender, "msg_g_is_member", t.name); return; }
            // Only membership invites require the target to be guildless; a guest may belong to
            // another guild.
            if (!guest && GuildOf(t.id) != null) { Msg(sender, "msg_g_other_guild", t.name); return; }
            // Capacity comes from MaxMembers, using the guild level and the two config values.
            if (!guest && g.members.Count >= GuildRules.MaxMembers(g.level, Plugin.GuildMembersBase.Value, Plugin.GuildMembersPerLevel.Value)) { Msg(sender, "msg_g_full"); return; }
            // Only guests whose until is still in the future count toward the guest limit.
            if (guest && g.guests.Count(x => x.until > Now) >= Plugin.GuildMaxGuests.Value) { Msg(sender, "msg_g_guests_full"); return; }
            // Removing any earlier invite for this player keeps at most one invite per player in
            // each guild; a new invite replaces the old one's kind.
            g.invites.RemoveAll(i => i.id == t.id);
            g.invites.Add(new GuildInvite { id = t.id, name = t.name, guest = guest, by = pl.name, at = Now });
            Msg(sender, guest ? "msg_g_guest_invited" : "msg_g_invited", t.name);
            MsgPlayer(t.id, guest ? "msg_g_got_guest_invite" : "msg_g_got_invite", g.name, pl.name);
            SyncGuild(g);
        }

        private static void GuildAnswer(long sender, PlayerData pl, string guildId, bool accept)
        {
            // guildId comes from the client. Nothing happens unless that guild holds an invite
            // addressed to this player.
            GuildData g = GuildById(guildId);
            GuildInvite inv = g?.invites.Find(i => i.id == pl.id);
            if (inv == null) return;
            // The invite is used up before any check, so a refusal or a failed acceptance both
            // remove it.
            g.invites.Remove(inv);
            if (!accept) { SyncGuild(g); SendGuildView(pl.id); return; }
            if (inv.guest)
            {
                // Checks run again on acceptance because membership and guest count may have
                // changed since the invite was sent.
                if (g.Member(pl.id) != null || g.guests.Count(x => x.until > Now) >= Plugin.GuildMaxGuests.Value)
                { Msg(sender, g.Member(pl.id) != null ? "msg_g_already" : "msg_g_guests_full"); SyncGuild(g); return; }
                // Guest entries in every guild are removed first, so accepting a guest invite
                // leaves the player a guest of this guild only.
                foreach (GuildData x in _data.guilds) x.guests.RemoveAll(y => y.id == pl.id);
                // until is in seconds: with GuestHours at 2, the guest expires at Now plus 7200.
                g.guests.Add(new GuildGuest { id = pl.id, name = pl.name, until = Now + (long)Plugin.GuestHours.Value * 3600, by = inv.by });
                GLog(g, pl.name, "glog_guest", inv.by);
                MsgGuild(g, "msg_g_guest_joined", pl.name, g.name);
            }
            else
            {
                // The membership path checks again that the player is guildless and that the guild
                // has room.
                if (GuildOf(pl.id) != null) { Msg(sender, "msg_g_already"); SyncGuild(g); return; }
                if (g.members.Count >= GuildRules.MaxMembers(g.level, Plugin.GuildMembersBase.Value, Plugin.GuildMembersPerLevel.Value)) { Msg(sender, "msg_g_full"); SyncGuild(g); return; }
                foreach (GuildData x in _data.guilds)
                {
                    x.invites.RemoveAll(i => i.id == pl.id && !i.guest);
                    x.applications.RemoveAll(a => a.id == pl.id); // вступил — лишние заявки убираются
                }
                // A guest entry in this guild is dropped, since the player now becomes a full
                // member.
                g.guests.RemoveAll(x => x.id == pl.id);
                // New members start at rank 0.
                g.members.Add(new GuildMember { id = pl.id, name = pl.name, rank = 0, joinedAt = Now });
                GLog(g, pl.name, "glog_join");
                MsgGuild(g, "msg_g_joined", pl.name, g.name);
                SendState(pl);
            }
            SyncGuild(g, tags: true);
            SendGuildView(pl.id);
        }

        // Полный список гильдий
        private static void SendGuildList(long sender, PlayerData pl)
        {
            GuildBrowse browse = new GuildBrowse();
            // Guilds are listed highest level first; guilds of equal level are ordered by member
            // count, largest first.
            foreach (GuildData g in _data.guilds.OrderByDescending(x => x.level).ThenByDescending(x => x.members.Count))
            {
                // The leader may be missing from Players, in which case leader is null and an
                // empty name is sent.
                PlayerData leader; Players.TryGetValue(g.leader, out leader);
                // The motd is cut to 160 characters plus "..." for the list; applied shows whether
                // the requesting player already has an application here.
                browse.guilds.Add(new GuildBrief
                {
                    id = g.id, name = g.name, tag = g.tag, color = g.color, level = g.level,
                    motd = (g.motd ?? "").Length <= 160 ? (g.motd ?? "") : g.motd.Substring(0, 160) + "...",
                    leader = leader?.name ?? "", members = g.members.Count,
                    maxMembers = GuildRules.MaxMembers(g.level, Plugin.GuildMembersBase.Value, Plugin.GuildMembersPerLevel.Value),
                    recruiting = g.recruiting, applied = g.applications.Exists(a => a.id == pl.id),
                    truceUntil = g.truceUntil, warFrom = g.warFrom, warTo = g.warTo
                });
            }
            ZPackage pk = Pkg("g_list"); pk.Write(Json.Serialize(browse)); Send(sender, pk);
        }

        private static void GuildApply(long sender, PlayerData pl, string guildId, string text)
        {
            GuildData g = GuildById(guildId);
            if (g == null) return;
            if (GuildOf(pl.id) != null) { Msg(sender, "msg_g_already"); return; }
            if (!g.recruiting) { Msg(sender, "msg_g_not_recruiting"); return; }
            if (g.members.Count >= GuildRules.MaxMembers(g.level, Plugin.GuildMembersBase.Value, Plugin.GuildMembersPerLevel.Value)) { Msg(sender, "msg_g_full"); return; }
            // Re-applying to a guild that already holds this player's application skips the limit.
            // Only a new application is refused once the player has applications in
            // MaxApplications guilds.
            bool exists = g.applications.Exists(a => a.id == pl.id);
            if (!exists && _data.guilds.Count(x => x.applications.Exists(a => a.id == pl.id)) >= MaxApplications)
            { Msg(sender, "msg_g_apply_max", MaxApplications.ToString()); return; }
            // Angle brackets are stripped from the text, and it is cut to MailMax characters.
            text = (text ?? "").Replace("<", "").Replace(">", "").Trim();
            if (text.Length > MailMax) text = text.Substring(0, MailMax);
            // Any earlier application from this player is replaced, so the new text and time
            // stand.
            g.applications.RemoveAll(a => a.id == pl.id); // переподача — свежая заявка
            g.applications.Add(new GuildApplication { id = pl.id, name = pl.name, text = text, at = Now });
            GLog(g, pl.name, "glog_apply");
            Msg(sender, "msg_g_applied", g.name);
            // Only members who hold the Invite right, the same right needed to answer, are
            // notified.
            foreach (GuildMember m in g.members) if (GuildRules.Can(g, m, GuildRights.Invite)) MsgPlayer(m.id, "msg_g_new_app", pl.name);
            SyncGuild(g);
            SendGuildList(sender, pl);
        }

        private static void GuildApplyCancel(long sender, PlayerData pl, string guildId)
        {
            GuildData g = GuildById(guildId);
            // A zero RemoveAll count means there was no application, so no sync or list is sent.
            if (g == null || g.applications.RemoveAll(a => a.id == pl.id) == 0) return;
            SyncGuild(g);
            SendGuildList(sender, pl);
        }

        private static void GuildAppAnswer(long sender, PlayerData pl, GuildData g, GuildMember me, long id, bool accept)
        {
            // g is the answerer's own guild, so an answer can only act on applications to that
            // guild.
            GuildApplication app = g?.applications.Find(a => a.id == id);
            if (app == null) return;
            if (!GuildRules.Can(g, me, GuildRights.Invite)) { Msg(sender, "msg_g_no_perm"); return; }
            // The application is removed before the checks. If the applicant has since joined
            // another guild or is not in Players, it stays removed.
            g.applications.Remove(app);
            if (!accept) { GLog(g, pl.name, "glog_app_rejected", app.name); MsgPlayer(id, "msg_g_app_rejected", g.name); SyncGuild(g); return; }
            PlayerData applicant;
            if (GuildOf(id) != null || !Players.TryGetValue(id, out applicant)) { Msg(sender, "msg_g_other_guild", app.name); SyncGuild(g); return; }
            // When the guild is full, the application is added back at the end of the list so it
            // can be answered later. No sync is sent, since the list still holds it.
            if (g.members.Count >= GuildRules.MaxMembers(g.level, Plugin.GuildMembersBase.Value, Plugin.GuildMembersPerLevel.Value)) { Msg(sender, "msg_g_full"); g.applications.Add(app); return; }
            // The applicant's applications and membership invites in every guild are cleared, the
            // same as when an invite is accepted.
            foreach (GuildData x in _data.guilds)
            {
                x.applications.RemoveAll(a => a.id == id);
                x.invites.RemoveAll(i => i.id == id && !i.guest);
            }
            g.guests.RemoveAll(x => x.id == id);
            g.members.Add(new GuildMember { id = id, name = applicant.name, rank = 0, joinedAt = Now });
            GLog(g, pl.name, "glog_app_accepted", applicant.name);
            MsgGuild(g, "msg_g_joined", applicant.name, g.name);
            SendState(applicant);
            SyncGuild(g, tags: true);
        }

        private static void GuildCancelInvite(GuildData g, GuildMember me, long id)
        {
            // Either invite right is enough to cancel an invite of either kind.
            if (g == null || (!GuildRules.Can(g, me, GuildRights.Invite) && !GuildRules.Can(g, me, GuildRights.InviteGuests))) return;
            if (g.invites.RemoveAll(i => i.id == id) == 0) return;
            SyncGuild(g);
            // The view is sent to the invited player so their pending invite disappears.
            SendGuildView(id);
        }

        /// <summary>
        /// Shared by leave and kick. It removes the member and the id from each quest's helpers,
        /// then refreshes that player. Logging and syncing are left to the caller.
        /// </summary>
        private static void RemoveMember(GuildData g, long id)
        {
            g.members.RemoveAll(m => m.id == id);
            foreach (GuildQuestState qs in g.quests) qs.helpers.Remove(id);
            PlayerData pl;
            if (Players.TryGetValue(id, out pl)) SendState(pl);
            SendGuildView(id);
        }

        private static void GuildLeave(long sender, PlayerData pl, GuildData g, GuildMember me)
        {
            if (g == null || me == null) return;
            // A leader cannot leave while others remain. A leader who is the only member disbands
            // the guild instead.
            if (me.rank == GuildRules.Leader)
            {
                if (g.members.Count > 1) { Msg(sender, "msg_g_leader_leave"); return; }
                GuildDisband(pl, g, me);
                return;
            }
            RemoveMember(g, pl.id);
            GLog(g, pl.name, "glog_leave");
            MsgGuild(g, "msg_g_left", pl.name);
            Msg(sender, "msg_g_you_left", g.name);
            SyncGuild(g, tags: true);
        }

        private static void GuildLeaveGuest(PlayerData pl)
        {
            GuildData g = GuestGuildOf(pl.id);
            if (g == null) return;
            g.guests.RemoveAll(x => x.id == pl.id);
            GLog(g, pl.name, "glog_guest_left");
            SyncGuild(g);
            SendGuildView(pl.id);
        }

        private static void GuildKick(long sender, PlayerData pl, GuildData g, GuildMember me, long id)
        {
            GuildMember target = g?.Member(id);
            // Kicking oneself is ignored without a message.
            if (target == null || target.id == pl.id) return;
            // The actor needs the Kick right and a rank strictly above the target's. For example,
            // a rank 1 member can kick a rank 0 member but not another rank 1 member.
            if (!GuildRules.Can(g, me, GuildRights.Kick) || target.rank >= me.rank) { Msg(sender, "msg_g_no_perm"); return; }
            RemoveMember(g, id);
            GLog(g, pl.name, "glog_kick", target.name);
            MsgPlayer(id, "msg_g_kicked", g.name);
            MsgGuild(g, "msg_g_kicked_other", target.name, pl.name);
            SyncGuild(g, tags: true);
        }

        private static void GuildRemoveGuest(long sender, PlayerData pl, GuildData g, GuildMember me, long id)
        {
            if (g == null) return;
            if (!GuildRules.Can(g, me, GuildRights.InviteGuests)) { Msg(sender, "msg_g_no_perm"); return; }
            GuildGuest guest = g.guests.Find(x => x.id == id);
            if (guest == null) return;
            g.guests.Remove(guest);
            GLog(g, pl.name, "glog_guest_removed", guest.name);
            MsgPlayer(id, "msg_g_guest_removed", g.name);
            SyncGuild(g);
            SendGuildView(id);
        }

        private static void GuildRank(long sender, PlayerData pl, GuildData g, GuildMember me, long id, int rank)
        {
            GuildMember target = g?.Member(id);
            if (target == null || target.id == pl.id) return;
            // The requested rank is clamped to 0 through 2. The target's current rank and the new
            // rank must both be below the actor's rank, so nobody can raise a member to their own
            // level.
            rank = Mathf.Clamp(rank, 0, 2);
            if (!GuildRules.Can(g, me, GuildRights.Promote) || target.rank >= me.rank || rank >= me.rank)
            { Msg(sender, "msg_g_no_perm"); return; }
            // Setting the rank a member already holds is ignored, with no log or message.
            if (target.rank == rank) return;
            bool up = rank > target.rank;
            target.rank = rank;
            GLog(g, pl.name, up ? "glog_promote" : "glog_demote", target.name, rank.ToString());
            MsgPlayer(target.id, up ? "msg_g_promoted" : "msg_g_demoted", "#" + GuildRules.RankKey(rank));
            SyncGuild(g);
        }

        private static void GuildLeader(PlayerData pl, GuildData g, GuildMember me, long id)
        {
            GuildMember target = g?.Member(id);
            // Only the current leader can hand over leadership, and only to another member of the
            // same guild.
            if (target == null || me == null || me.rank != GuildRules.Leader || target.id == pl.id) return;
            // The old leader drops to rank 2 while the target gets the Leader rank and g.leader.
            // These three must change together to stay consistent.
            me.rank = 2;
            target.rank = GuildRules.Leader;
            g.leader = target.id;
            GLog(g, pl.name, "glog_leader", target.name);
            MsgGuild(g, "msg_g_new_leader", target.name);
            SyncGuild(g);
        }

        // Только глава правит набором званий
        private static void GuildPerms(PlayerData pl, GuildData g, GuildMember me, int rank, int perms)
        {
            // rank must be a valid index into rankPerms; other values are ignored.
            if (g == null || me == null || me.rank != GuildRules.Leader || rank < 0 || rank >= g.rankPerms.Count) return;
            // The mask ORs all known permission bits, so unknown bits sent by the client are
            // dropped. For example, if AllPerms held 1, 2 and 4, a request of 13 would be stored
            // as 5.
            int all = GuildRules.AllPerms.Aggregate(0, (a, b) => a | b);
            g.rankPerms[rank] = perms & all;
            GLog(g, pl.name, "glog_perms", rank.ToString());
            SyncGuild(g);
        }

        private static void GuildInfo(long sender, PlayerData pl, GuildData g, GuildMember me, string motd, string tag, string color, bool recruiting)
        {
            if (g == null) return;
            if (!GuildRules.Can(g, me, GuildRights.EditInfo)) { Msg(sender, "msg_g_no_perm"); return; }
            tag = GuildRules.Clean(tag, 5).Replace(" ", "");
            // The tag must not match another guild's tag; the guild's own current tag does not
            // count, so keeping the tag is allowed.
            if (tag.Length > 0 && _data.guilds.Any(x => !ReferenceEquals(x, g) && string.Equals(x.tag, tag, StringComparison.OrdinalIgnoreCase)))
            { Msg(sender, "msg_g_name_taken"); return; }
            // Angle brackets are stripped from the motd, and it is cut to 300 characters.
            g.motd = (motd ?? "").Replace("<", "").Replace(">", "").Trim();
            if (g.motd.Length > 300) g.motd = g.motd.Substring(0, 300);
            // This is worked out before the fields are assigned, comparing the stored values with
            // the incoming tag and raw colour.
            bool emblemChanged = g.tag != tag || g.color != color;
            g.tag = tag;
            // A colour that fails to parse leaves the old colour in place.
            if (UnityEngine.ColorUtility.TryParseHtmlString(color ?? "", out _)) g.color = color;
            g.recruiting = recruiting;
            GLog(g, pl.name, "glog_info");
            Msg(sender, "msg_g_saved");
            // Сменилась эмблема — обновляют всем
            SyncGuild(g, tags: emblemChanged);
        }

        private static void GuildDisband(PlayerData pl, GuildData g, GuildMember me)
        {
            // Only the leader can disband through this request.
            if (g == null || me == null || me.rank != GuildRules.Leader) return;
            DisbandGuild(g, pl);
        }

        // Роспуск администратором
        private static void AdminGuildDisband(long sender, PlayerData admin, string id)
        {
            GuildData g = GuildById(id);
            if (g == null) return;
            PlayerData head;
            // head is null when the leader is not in Players; DisbandGuild then moves the treasury
            // to no one.
            Players.TryGetValue(g.leader, out head);
            DisbandGuild(g, head);
            // The admin gets a fresh guild list that no longer includes the disbanded guild.
            SendGuildList(sender, admin);
        }

        private static void DisbandGuild(GuildData g, PlayerData heir)
        {
            // Активные войны завершаются до роспуска
            foreach (GuildWar w in Wars.Where(w => !w.done && w.Involves(g.id)).ToList())
                EndWar(w, w.EnemyOf(g.id), true);

            // Казна переходит наследнику
            if (heir != null) foreach (BankEntry e in g.bank) Bank.Add(heir.bank, e.prefab, e.amount);
            // Recipients are gathered before removal, so invited players are told too. Distinct
            // ensures each player gets one message.
            List<long> toldIds = Audience(g).Concat(g.invites.Select(i => i.id)).Distinct().ToList();
            // The guild is removed before the notifications, so SendState and SendGuildView
            // already show no guild.
            _data.guilds.Remove(g);
            foreach (long id in toldIds)
            {
                MsgPlayer(id, "msg_g_disbanded", g.name);
                PlayerData p;
                if (Players.TryGetValue(id, out p)) SendState(p);
                SendGuildView(id);
            }
            // _dirty marks the saved data as changed. Tags and territories are then broadcast
            // without this guild.
            _dirty = true;
            BroadcastTags();
            BroadcastTerritories();
        }

        private static void GuildPing(PlayerData pl, float x, float y, float z)
        {
            // Both members and guests can ping; a member's own guild takes priority over a guest
            // guild.
            GuildData g = GuildOf(pl.id) ?? GuestGuildOf(pl.id);
            if (g == null || !PingAllowed(pl.id, x, y, z)) return;
            // The package is built once and sent to each audience player who has a known peer;
            // players without a peer are skipped.
            ZPackage pk = PingPkg(1, g.Shown, g.color, pl.name, x, y, z);
            foreach (long id in Audience(g))
            {
                long peer;
                if (Peers.TryGetValue(id, out peer)) Send(peer, pk);
            }
        }

        private static void GuildChat(PlayerData pl, string text)
        {
            // Angle brackets are stripped, and an empty result is dropped before any guild lookup.
            text = (text ?? "").Replace("<", "").Replace(">", "").Trim();
            if (text.Length == 0) return;
            if (text.Length > 300) text = text.Substring(0, 300);
            GuildData g = GuildOf(pl.id) ?? GuestGuildOf(pl.id);
            if (g == null) return;
            ZPackage pk = Pkg("g_chat");
            // The write order is the guild's shown name, colour, sender and text, and the client
            // must read them in that order.
            pk.Write(g.Shown); pk.Write(g.color ?? ""); pk.Write(pl.name); pk.Write(text);
            foreach (long id in Audience(g))
            {
                long peer;
                if (Peers.TryGetValue(id, out peer)) Send(peer, pk);
            }
        }

        private static void OnGlobalChat(long sender, PlayerData pl, string text)
        {
            // The GlobalChat config value turns global chat on or off for everyone.
            if (!Plugin.GlobalChat.Value) { Msg(sender, "msg_global_off"); return; }
            text = (text ?? "").Replace("<", "").Replace(">", "").Trim();
            if (text.Length == 0) return;
            if (text.Length > MailMax) text = text.Substring(0, MailMax);
            float now = Time.time;
            float lastSent;
            // The cooldown is per player and uses Time.time in seconds. For example, with a
            // cooldown of 5, a message sent at 100 means one at 103 is refused.
            if (LastGlobal.TryGetValue(pl.id, out lastSent) && now - lastSent < Plugin.GlobalChatCooldown.Value)
            { Msg(sender, "msg_global_wait"); return; }
            // The timestamp changes only when a message is actually sent, so refused attempts do
            // not extend the wait.
            LastGlobal[pl.id] = now;
            ZPackage pk = Pkg("chat_global");
            pk.Write(pl.name); pk.Write(text);
            // Всем игрокам
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, "VNPC_S2C", pk);
        }

        private static void GuildTick(float t)
        {
            if (_data == null) return;
            // _lastPositions throttles the body to once every three seconds of t, for both guest
            // expiry and position broadcasts.
            if (t - _lastPositions < 3f) return;
            _lastPositions = t;
            foreach (GuildData g in _data.guilds)
            {
                // Истекшие гости пропадают немедленно.
                List<GuildGuest> expired = g.guests.Where(x => x.until <= Now).ToList();
                // Expired guests are removed, each is told and sent a new view, and the guild is
                // synced once.
                if (expired.Count > 0)
                {
                    g.guests.RemoveAll(x => x.until <= Now);
                    foreach (GuildGuest x in expired) { MsgPlayer(x.id, "msg_g_guest_expired", g.name); SendGuildView(x.id); }
                    SyncGuild(g);
                }

                // Only online audience players both receive positions and appear in them.
                List<long> live = Audience(g).Where(IsOnline).ToList();
                foreach (long viewer in live)
                {
                    ZPackage pkg = Pkg("g_pos");
                    // Each viewer gets everyone except themselves. Players without a stored
                    // position or a Players record are left out, because both are read below.
                    List<long> others = live.Where(id => id != viewer && Positions.ContainsKey(id) && Players.ContainsKey(id)).ToList();
                    // The count comes first. Each entry then holds a name, the x and z
                    // coordinates, a guest flag and a heading, which is 0 when none was reported.
                    pkg.Write(others.Count);
                    foreach (long id in others)
                    {
                        Vector3 v = Positions[id];
                        pkg.Write(Players[id].name);
                        pkg.Write(v.x); pkg.Write(v.z);
                        pkg.Write(g.Member(id) == null); // гость отличим от своих на карте
                        float h;
                        pkg.Write(Headings.TryGetValue(id, out h) ? h : 0f);
                    }
                    long peer;
                    if (Peers.TryGetValue(viewer, out peer)) Send(peer, pkg);
                }
            }
        }
    }
}
