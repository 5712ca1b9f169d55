/*
 * Server-side handlers for VIP levels and packs, player name tags, quests, NPC templates, the
 * personal and guild bank, and auction listings. Each handler starts from a sender peer or a
 * PlayerData record and changes the shared _data, Quests or _templates. It then sets _dirty so the
 * data gets saved, and pushes fresh state, tags, quests or templates to the affected clients. VIP
 * perks come from VipLevelList, which parses plugin config and caches the result. Quest progress
 * from talks, exploration, deliveries, actions and kills is checked against each objective's
 * unlock state before it counts. Two timed ticks re-send rules when config changes and reload
 * quests when their files change on disk.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ValheimNPCs
{
    internal static partial class Server
    {
        // ====== Manager do NPC (crachá admin) ======
        private static void OnNpcUnreg(long sender, string uid)
        {
            // Only admins may unregister an NPC.
            if (!IsAdmin(sender)) return;
            // RemoveAll returns how many entries it removed, so an unknown uid stops here without
            // marking data dirty or broadcasting.
            if (_data.npcs.RemoveAll(n => n.uid == uid) == 0) return;
            _dirty = true;
            BroadcastNpcs();
        }

        // ====== VIP (níveis e pacotes) ======
        private static bool IsVip(PlayerData p) { return p.vipUntil > Now; }

        /// <summary>
        /// Returns the parsed VIP levels, parsing them again only when some VIP config value has
        /// changed since the last call.
        /// </summary>
        private static List<VipLevel> VipLevelList()
        {
            // The cache key joins every VIP-related config string with newlines, so a change to
            // any one of them gives a different key.
            string key = Plugin.VipLevels.Value + "\n" + Plugin.VipDescriptions.Value + "\n"
                       + Plugin.VipShopOff.Value + "\n" + Plugin.VipAucTax.Value + "\n"
                       + Plugin.VipListings.Value + "\n" + Plugin.VipQuests.Value + "\n"
                       + Plugin.VipUpkeep.Value + "\n" + Plugin.VipMailFree.Value + "\n"
                       + Plugin.VipOrders.Value + "\n" + Plugin.VipReward.Value + "\n"
                       + Plugin.VipTravel.Value + "\n" + Plugin.VipOwnColor.Value + "\n"
                       + Plugin.VipNameStyle.Value + "\n" + Plugin.VipVaultOre.Value + "\n"
                       + Plugin.VipKit.Value;
            // The cache is reused only if it exists and the key matches. Otherwise levels are
            // parsed, then descriptions, then perks, because the last two fill in the list that
            // the first step builds.
            if (_vipLevels != null && key == _vipLevelsKey) return _vipLevels;
            var levels = VipRules.ParseLevels(Plugin.VipLevels.Value);
            VipRules.ParseDescriptions(levels, Plugin.VipDescriptions.Value);
            VipRules.ParsePerks(levels);
            _vipLevelsKey = key;
            _vipLevels = levels;
            return levels;
        }

        /// <summary>
        /// Gives the VipLevel that applies to an active VIP, or null for a null player or an
        /// expired one.
        /// </summary>
        private static VipLevel VipOf(PlayerData p)
        {
            if (p == null || !IsVip(p)) return null;
            var levels = VipLevelList();
            // The stored level is clamped to 1..Count before the zero-based lookup. With 3 levels,
            // vipLevel 0 reads index 0 and vipLevel 7 reads index 2.
            return levels[Math.Max(1, Math.Min(levels.Count, p.vipLevel)) - 1];
        }

        private static void OnVipKit(long sender, PlayerData pl)
        {
            // Only active VIPs can claim a kit.
            if (VipOf(pl) == null) return;
            // KitMissing gets the level list, the current VIP level and the level already kitted.
            // An empty result means there is nothing to send and nothing changes.
            var gave = VipRules.KitMissing(VipLevelList(), pl.vipLevel, pl.vipKitLevel);
            if (gave.Count == 0) return;
            // Storing the current level as already kitted is what the next claim is compared
            // against.
            pl.vipKitLevel = pl.vipLevel;
            _dirty = true;
            var p = Pkg("vip_kit");
            p.Write(string.Join(",", gave));
            Send(sender, p);
            SendState(pl);
        }

        /// <summary>
        /// Saves a custom name colour, if the player's VIP level allows one.
        /// </summary>
        private static void OnVipColor(long sender, PlayerData pl, string color)
        {
            var lvl = VipOf(pl);
            if (lvl == null || !lvl.OwnColor) return; // nível VIP não libera nome colorido
            color = (color ?? "").Trim();
            // Trimmed input longer than 32 characters, or one NameStyle.ValidColor rejects, is
            // dropped silently.
            if (color.Length > 32 || !NameStyle.ValidColor(color)) return;
            // A value containing '>' needs the NameStyle perk as well as OwnColor.
            if (color.Contains(">") && !lvl.NameStyle) return;
            pl.vipColor = color;
            _dirty = true;
            SendState(pl);
            BroadcastTags();
            Msg(sender, "msg_vip_color_saved", "", "");
        }

        /// <summary>
        /// The null-conditional compare also rejects non-VIPs, because a null VipOf makes the left
        /// side null, which is not true.
        /// </summary>
        private static void OnVipFont(long sender, PlayerData pl, string font)
        {
            if (VipOf(pl)?.NameStyle != true) return;
            font = (font ?? "").Trim();
            if (!NameStyle.ValidFont(font)) return;
            pl.vipFont = font;
            _dirty = true;
            BroadcastTags();
            Msg(sender, "msg_vip_font_saved", "", "");
        }

        /// <summary>
        /// Packs are parsed from config on every call, with the current level count passed in.
        /// </summary>
        private static List<VipPack> VipPacks()
        {
            return VipRules.ParsePacks(Plugin.VipPackages.Value, VipLevelList().Count);
        }

        /// <summary>
        /// Builds the "tags" package that every client gets: one record per named player who has a
        /// tag, active VIP or guild.
        /// </summary>
        private static ZPackage TagsPackage()
        {
            // Maps each member id to their guild. If an id were listed in two guilds, the guild
            // visited last wins.
            var guildOf = new Dictionary<long, GuildData>();
            foreach (var g in _data.guilds)
                foreach (var m in g.members) guildOf[m.id] = g;
            // Unnamed players are left out, and so are players who have no tag, no active VIP and
            // no guild.
            var list = _data.players.Where(p => !string.IsNullOrEmpty(p.name)
                && (!string.IsNullOrEmpty(p.tag) || IsVip(p) || guildOf.ContainsKey(p.id))).ToList();
            var pkg = Pkg("tags");
            // The count goes first, then nine fields per player in a fixed order that the reader
            // must follow.
            pkg.Write(list.Count);
            foreach (var p in list)
            {
                GuildData g;
                guildOf.TryGetValue(p.id, out g);
                pkg.Write(p.name);
                pkg.Write(p.tag ?? "");
                pkg.Write(p.tagColor ?? "");
                pkg.Write(IsVip(p));
                var lvl = VipOf(p);
                // A colour is sent only while the player's level grants OwnColor, so it disappears
                // once VIP expires, while the stored vipColor is kept.
                string col = lvl != null && lvl.OwnColor ? (p.vipColor ?? "") : "";
                // Without NameStyle, only the text before the first '>' is kept, so a stored
                // "red>blue" is sent as "red".
                if ((lvl == null || !lvl.NameStyle) && col.Contains(">")) col = col.Split('>')[0];
                pkg.Write(col);
                pkg.Write(lvl != null && lvl.NameStyle ? (p.vipFont ?? "") : "");
                // The war title is shown only while the guild's titleUntil is still in the future.
                pkg.Write(g != null && g.titleUntil > Now ? Plugin.WarTitle.Value ?? "" : "");
                pkg.Write(g?.Shown ?? "");
                pkg.Write(g?.color ?? "");
            }
            return pkg;
        }

        private static void SendTags(long peer) { Send(peer, TagsPackage()); }

        /// <summary>
        /// Sends tags to every peer and records which players were VIP when it sent them.
        /// </summary>
        private static void BroadcastTags()
        {
            if (ZRoutedRpc.instance == null) return;
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, "VNPC_S2C", TagsPackage());
            // Saving the snapshot here lets CheckVipExpiry skip a broadcast whose VIP set has not
            // changed since.
            _vipSnapshot = VipSet(); // a transmissão mais recente já cobre as viradas pendentes
        }

        /// <summary>
        /// Comma-joined ids of the current VIPs, in _data.players order. It is used only to detect
        /// changes.
        /// </summary>
        private static string VipSet()
        {
            return string.Join(",", _data.players.Where(IsVip).Select(p => p.id.ToString()));
        }

        /// <summary>
        /// VIP ends by the clock passing vipUntil, with no event, so this compares the live VIP set
        /// with the last broadcast one and rebroadcasts tags when someone's VIP has started or
        /// ended.
        /// </summary>
        private static void CheckVipExpiry()
        {
            if (VipSet() != _vipSnapshot) BroadcastTags();
        }

        /// <summary>
        /// Buys a VIP pack. fromBag is currency the client already took from the bag toward the
        /// price, so every rejection hands it back with RefundBag.
        /// </summary>
        private static void OnVipBuy(long sender, PlayerData pl, int index, long fromBag)
        {
            var packs = VipPacks();
            // An index outside the parsed pack list is rejected.
            if (index < 0 || index >= packs.Count)
            {
                RefundBag(sender, fromBag);
                return;
            }
            var pk = packs[index];
            // An active VIP cannot buy a lower level than the one held. The same level or a higher
            // one is allowed.
            if (IsVip(pl) && pk.Level < pl.vipLevel)
            {
                RefundBag(sender, fromBag);
                Msg(sender, "msg_vip_lower", VipRules.LevelName(VipLevelList(), pl.vipLevel), "");
                return;
            }
            // The bank only has to cover the part of the price that the bag did not. A price of
            // 100 with 30 from the bag needs at least 70 banked.
            if (Bank.Get(pl.bank, CurrencyPrefab) < pk.Price - fromBag)
            {
                RefundBag(sender, fromBag);
                Msg(sender, "msg_no_funds", "", "");
                return;
            }
            Charge(pl, pk.Price, fromBag);
            // This is checked before vipUntil changes, so it sees the old state: an expired or
            // never-VIP player can claim the kit again.
            if (!IsVip(pl)) pl.vipKitLevel = 0; // VIP zerado: a próxima ativação ganha o kit de novo
            // On an upgrade the time left at the old level is converted by ConvertLeft into time
            // at the new level, and it becomes the new base.
            if (IsVip(pl) && pk.Level > pl.vipLevel)
                pl.vipUntil = Now + VipRules.ConvertLeft(packs, pl.vipLevel, pk.Level, pl.vipUntil - Now);
            // Days are added on top of whichever is later, now or the current end, at 86400
            // seconds per day, so a 30-day pack adds 2,592,000 seconds.
            pl.vipUntil = Math.Max(Now, pl.vipUntil) + pk.Days * 86400L;
            // The level is set last, because the upgrade conversion above needs the old level.
            pl.vipLevel = pk.Level;
            _dirty = true;
            Msg(sender, "msg_vip_bought_level", VipRules.LevelName(VipLevelList(), pk.Level), pk.Days.ToString());
            SendState(pl);
            BroadcastTags();
        }

        // ====== Admin: dar/gerenciar tag e VIP ======
        private static void SendAdminPlayers(long sender)
        {
            // Named players sorted by name, ignoring case, with raw vipUntil and vipLevel for the
            // admin panel.
            var list = _data.players.Where(p => !string.IsNullOrEmpty(p.name))
                                    .OrderBy(p => p.name, StringComparer.OrdinalIgnoreCase).ToList();
            var pkg = Pkg("admin_players");
            // The server time goes first so the client can work out the time left from vipUntil.
            pkg.Write(Now);
            pkg.Write(list.Count);
            foreach (var p in list)
            {
                pkg.Write(p.id);
                pkg.Write(p.name);
                pkg.Write(p.tag ?? "");
                pkg.Write(p.tagColor ?? "");
                pkg.Write(p.vipUntil);
                pkg.Write(p.vipLevel);
            }
            Send(sender, pkg);
        }

        /// <summary>
        /// An admin sets a player's tag and tag colour. Empty strings clear them.
        /// </summary>
        private static void OnAdminTag(long sender, long id, string tag, string color)
        {
            if (!IsAdmin(sender)) return;
            PlayerData pl;
            if (!Players.TryGetValue(id, out pl)) return;
            pl.tag = (tag ?? "").Trim();
            // Tags are cut to 24 characters after trimming. Colours are stored without checks.
            if (pl.tag.Length > 24) pl.tag = pl.tag.Substring(0, 24);
            pl.tagColor = (color ?? "").Trim();
            _dirty = true;
            BroadcastTags();
            SendAdminPlayers(sender);
            SendState(pl);
            Msg(sender, "msg_saved_tag", pl.name, "");
        }

        /// <summary>
        /// An admin grants VIP days at a level. Zero or negative days remove VIP by setting
        /// vipUntil to 0.
        /// </summary>
        private static void OnAdminVip(long sender, long id, int days, int level)
        {
            if (!IsAdmin(sender)) return;
            PlayerData pl;
            if (!Players.TryGetValue(id, out pl)) return;
            // A player who was not VIP gets a kit claim again when VIP is granted.
            if (days > 0 && !IsVip(pl)) pl.vipKitLevel = 0;
            // Granted days extend the current end, or start from now if that end has passed.
            pl.vipUntil = days > 0 ? Math.Max(Now, pl.vipUntil) + days * 86400L : 0L;
            // The level is clamped to the configured range even when VIP is being removed.
            pl.vipLevel = Math.Max(1, Math.Min(VipLevelList().Count, level));
            _dirty = true;
            BroadcastTags();
            SendAdminPlayers(sender);
            SendState(pl);
            // Only a grant notifies the player. Removal is silent.
            if (days > 0) MsgPlayer(pl.id, "msg_vip_given", days.ToString(), "");
        }

        // ====== Missões ======
        private static void OnAccept(long sender, PlayerData pl, string id)
        {
            // A missing id leaves def null. Event quests are reported as unknown here, and guild
            // quests go to their own handler.
            QuestDef def;
            Quests.TryGetValue(id ?? "", out def);
            if (def != null && def.isEvent)
            {
                Msg(sender, "msg_quest_unknown", "", "");
                return;
            }
            if (def != null && def.guild)
            {
                GuildAccept(sender, pl, def);
                return;
            }
            // missões normais do dia contam só as aceitáveis hoje (examina antes de tentar)
            string why = QuestRules.CanAccept(def, pl.quests, Now,
                Plugin.MaxActiveQuests.Value + (VipOf(pl)?.Quests ?? 0));
            // The daily-pool check is skipped for a quest that is already active, so pool rotation
            // never blocks it.
            var st = def != null ? QuestRules.Find(pl.quests, def.id) : null;
            if (why == null && (st == null || st.status != QuestRules.Active)
                && !QuestRules.InPoolToday(def, Quests.Values, Now, Plugin.PoolPerDay.Value))
                why = "msg_quest_not_today";
            if (why != null)
            {
                Msg(sender, why, "", "");
                return;
            }
            // An existing state, such as a repeatable quest that is Done, is reused, so its
            // timesDone carries over.
            var state = QuestRules.Find(pl.quests, def.id);
            if (state == null) { state = new QuestState { id = def.id }; pl.quests.Add(state); }
            state.status = QuestRules.Active;
            // Progress restarts at one zero per objective.
            state.progress = new List<int>(new int[def.objectives.Count]);
            _dirty = true;
            Msg(sender, "msg_quest_accepted", def.title, "");
            SendState(pl);
        }

        private static void OnAbandon(long sender, PlayerData pl, string id)
        {
            QuestDef gdef;
            // Guild quests are abandoned through the guild handler.
            if (Quests.TryGetValue(id ?? "", out gdef) && gdef.guild) { GuildAbandon(sender, pl, gdef); return; }
            var st = QuestRules.Find(pl.quests, id ?? "");
            if (st == null || st.status != QuestRules.Active) return;
            // Only active quests can be abandoned. One completed before goes back to Done with its
            // count kept, and one never completed loses its state completely.
            if (st.timesDone > 0) { st.status = QuestRules.Done; st.progress.Clear(); } // repetível cumprida: volta ao início do ciclo
            else pl.quests.Remove(st); // nunca concluída: abandonar zera tudo
            _dirty = true;
            QuestDef def;
            Quests.TryGetValue(id, out def);
            Msg(sender, "msg_quest_abandoned", def != null ? def.title : id, "");
            SendState(pl);
        }

        private static void OnTurnIn(long sender, PlayerData pl, string id, bool toMail)
        {
            QuestDef def;
            Quests.TryGetValue(id ?? "", out def);
            // Guild quests are handed in through the guild handler.
            if (def != null && def.guild) { GuildTurnIn(sender, pl, def); return; }
            var st = def != null ? QuestRules.Find(pl.quests, def.id) : null;
            if (def == null || st == null || st.status != QuestRules.Active)
            {
                Msg(sender, "msg_quest_not_active", "", "");
                return;
            }
            // confere objetivos (entrega sua já foi consumida na entrega)
            for (int i = 0; i < def.objectives.Count; i++)
            {
                var o = def.objectives[i];
                if (o.ServerTracked && (i < st.progress.Count ? st.progress[i] : 0) < o.amount)
                {
                    Msg(sender, "msg_quest_incomplete", "", "");
                    return;
                }
            }
            // The quest becomes Done with timesDone increased and its completion time stored. This
            // state is what later accepts compare against.
            st.status = QuestRules.Done;
            st.timesDone++;
            st.completedAt = Now;
            st.progress.Clear();
            if (def.rewardCurrency > 0)
                Bank.Add(pl.bank, CurrencyPrefab, def.rewardCurrency + def.rewardCurrency * (VipOf(pl)?.Reward ?? 0) / 100);
            // Items go to mail only when the client asks for it and the quest has item rewards.
            // The turnin_ok reply tells the client whether that happened.
            bool mailed = toMail && def.rewardItems.Count > 0 && MailRewards(pl, def);
            _dirty = true;
            // Every hand-in also gives guild XP to the player's guild.
            AddGuildXp(GuildOf(pl.id), pl.id, Plugin.GuildXpQuest.Value);
            var pkg = Pkg("turnin_ok");
            pkg.Write(def.id);
            pkg.Write(mailed);
            Send(sender, pkg);
            SendState(pl);
        }

        /// <summary>
        /// Turns each item reward into mail entries split by maximum stack size, so 120 with a
        /// stack of 50 gives mails of 50, 50 and 20.
        /// </summary>
        private static bool MailRewards(PlayerData pl, QuestDef def)
        {
            bool any = false;
            foreach (var r in def.rewardItems)
            {
                int left = r.amount;
                int cap = ItemUtil.MaxStack(r.prefab);
                while (left > 0)
                {
                    int n = Math.Min(cap, left);
                    // The chunk is counted off before it is built, so a chunk that fails to build
                    // or serialize is skipped and not tried again.
                    left -= n;
                    var it = ItemUtil.Make(r.prefab, n, r.quality);
                    var ser = it != null ? ItemUtil.Serialize(it) : null;
                    if (string.IsNullOrEmpty(ser)) continue;
                    pl.mail.Add(new MailItem
                    {
                        id = _data.nextId++, item = ser, label = $"{it.m_shared.m_name} x{n}",
                        reason = "mail", from = def.title, prefab = r.prefab, stack = n,
                        quality = r.quality, sentAt = Now
                    });
                    any = true;
                }
            }
            // True if at least one mail entry was added.
            return any;
        }

        /// <summary>
        /// A talk is passed to guild and event handling first, then completes every matching
        /// unlocked talk objective on the player's active quests.
        /// </summary>
        private static void OnTalk(PlayerData pl, string uid, string name)
        {
            GuildTalk(pl.id, uid, name);
            EventTalk(pl.id, uid, name);
            bool changed = false;
            foreach (var st in pl.quests)
            {
                QuestDef def;
                if (st.status != QuestRules.Active || !Quests.TryGetValue(st.id, out def)) continue;
                for (int i = 0; i < def.objectives.Count; i++)
                {
                    var o = def.objectives[i];
                    if (!o.IsTalk) continue;
                    // A match on either the NPC uid or its display name counts.
                    if (!(QuestRules.Match(o.target, uid) || QuestRules.Match(o.target, name))) continue;
                    if (!QuestRules.Unlocked(def, st, i)) continue;
                    while (st.progress.Count <= i) st.progress.Add(0);
                    // Talk objectives are finished in one step by setting progress to the full
                    // amount.
                    if (st.progress[i] < o.amount) { st.progress[i] = o.amount; changed = true; }
                }
            }
            if (!changed) return;
            _dirty = true;
            SendState(pl);
        }

        /// <summary>
        /// Completes one explore objective, given its index, on one active quest.
        /// </summary>
        private static void OnExplore(PlayerData pl, string id, int idx)
        {
            var st = QuestRules.Find(pl.quests, id ?? "");
            QuestDef def;
            if (st == null || st.status != QuestRules.Active || !Quests.TryGetValue(st.id, out def)) return;
            // The index must be in range and point to an explore objective, and earlier steps must
            // have unlocked it.
            if (idx < 0 || idx >= def.objectives.Count || !def.objectives[idx].IsExplore) return;
            if (!QuestRules.Unlocked(def, st, idx)) return;
            while (st.progress.Count <= idx) st.progress.Add(0);
            var o = def.objectives[idx];
            if (st.progress[idx] >= o.amount) return;
            st.progress[idx] = o.amount;
            _dirty = true;
            SendState(pl);
        }

        /// <summary>
        /// Takes only as many delivered items as the objective still needs and returns the rest.
        /// </summary>
        private static void OnDeliver(long sender, PlayerData pl, string id, int idx, string prefab, int amount)
        {
            int taken = 0;
            var st = QuestRules.Find(pl.quests, id ?? "");
            QuestDef def;
            // Any failed check leaves taken at 0, so the whole amount is returned below.
            if (amount > 0 && st != null && st.status == QuestRules.Active && Quests.TryGetValue(st.id, out def)
                && idx >= 0 && idx < def.objectives.Count && QuestRules.Unlocked(def, st, idx))
            {
                var o = def.objectives[idx];
                if (o.IsDeliver && QuestRules.Match(o.target, prefab))
                {
                    while (st.progress.Count <= idx) st.progress.Add(0);
                    // taken is the smaller of amount and what is still missing. Delivering 30 when
                    // 5 of 20 are done takes 15 and returns 15.
                    taken = Math.Max(0, Math.Min(amount, o.amount - st.progress[idx]));
                    if (taken > 0)
                    {
                        st.progress[idx] += taken;
                        _dirty = true;
                        Msg(sender, "msg_quest_delivered", $"{taken}x {ItemUtil.SharedName(prefab)}", def.title);
                        SendState(pl);
                        // The empty uid means the match depends on the objective's npc name alone.
                        OnTalk(pl, "", o.npc); // entregar pro NPC conta como falar com ele
                    }
                }
            }
            // Surplus or refused items are returned at once, unless the prefab is empty.
            if (amount - taken > 0 && !string.IsNullOrEmpty(prefab))
                GiveBack(sender, prefab, amount - taken); // o que não precisa volta na hora
        }

        // morte de criatura: credita quem matou e o grupo
        internal static void RecordKill(long pid, string prefab, float maxHp)
        {
            // Runs only on the server with a prefab name. Data is loaded first, because this entry
            // point can be reached from outside the RPC handlers.
            if (!IsServer || string.IsNullOrEmpty(prefab)) return;
            EnsureLoaded();
            PlayerData pl;
            if (!Players.TryGetValue(pid, out pl)) return;
            CountKill(pl, prefab);
            GuildKill(pid, prefab);
            EventKill(pid, prefab);
            // Every player id in KillGroup(pid) who is known gets kill credit on quests, and party
            // XP is scaled by the creature's maxHp.
            foreach (var mid in KillGroup(pid))
                if (Players.TryGetValue(mid, out pl)) CreditKill(pl, prefab);
            PartyKillXp(pid, maxHp);
        }

        private static void OnAction(PlayerData pl, string type, string prefab, int count)
        {
            // The reported count is clamped to 1..100 before it is used anywhere.
            int amount = UnityEngine.Mathf.Clamp(count, 1, 100);
            // Unknown action types and empty prefabs are ignored.
            if (Array.IndexOf(QuestObjective.Actions, type) < 0 || string.IsNullOrEmpty(prefab)) return;
            GuildAction(pl.id, type, prefab, amount);
            EventAction(pl.id, type, prefab, amount);
            bool changed = false;
            foreach (var st in pl.quests)
            {
                QuestDef def;
                if (st.status != QuestRules.Active || !Quests.TryGetValue(st.id, out def)) continue;
                for (int i = 0; i < def.objectives.Count; i++)
                {
                    var o = def.objectives[i];
                    // Action objectives use MatchAny against the target, where kills and talks use
                    // Match.
                    if (o.type != type || !QuestRules.MatchAny(o.target, prefab)) continue;
                    if (!QuestRules.Unlocked(def, st, i)) continue;
                    while (st.progress.Count <= i) st.progress.Add(0);
                    // Progress goes up by the clamped count but never above the objective amount.
                    if (st.progress[i] < o.amount) { st.progress[i] = Math.Min(o.amount, st.progress[i] + amount); changed = true; }
                }
            }
            if (!changed) return;
            _dirty = true;
            SendState(pl);
        }

        /// <summary>
        /// Each kill adds one to every matching unlocked kill objective on the player's active
        /// quests.
        /// </summary>
        private static void CreditKill(PlayerData pl, string prefab)
        {
            bool changed = false;
            foreach (var st in pl.quests)
            {
                QuestDef def;
                if (st.status != QuestRules.Active || !Quests.TryGetValue(st.id, out def)) continue;
                for (int i = 0; i < def.objectives.Count; i++)
                {
                    var o = def.objectives[i];
                    if (!o.IsKill || !QuestRules.Match(o.target, prefab)) continue;
                    if (!QuestRules.Unlocked(def, st, i)) continue;
                    while (st.progress.Count <= i) st.progress.Add(0);
                    if (st.progress[i] < o.amount) { st.progress[i]++; changed = true; }
                }
            }
            if (!changed) return;
            _dirty = true;
            SendState(pl);
        }

        // ====== Admin: recarregar / montar missões ======
        private static void OnReload(long sender)
        {
            // Reloads quests from disk, then pushes the new list to everyone.
            if (!IsAdmin(sender)) { Msg(sender, "msg_not_admin", "", ""); return; }
            LoadQuests();
            BroadcastQuests();
            Msg(sender, "msg_reloaded", Quests.Count.ToString(), "");
        }

        // Config mudou: envia as regras novas pra
        // quem está online, sem ninguém deslogar nem o server reiniciar.
        private static void SettingsTick(float t)
        {
            // The config events are hooked once, on the first tick where Plugin.Cfg exists.
            if (!_settingsHooked && Plugin.Cfg != null)
            {
                _settingsHooked = true;
                Plugin.Cfg.SettingChanged += (s, e) => MarkSettings();
                Plugin.Cfg.ConfigReloaded += (s, e) => MarkSettings();
            }
            // Each change resets _settingsAt, so a burst of edits is sent only after 0.5 seconds
            // without changes.
            if (!_settingsDirty || t - _settingsAt < 0.5f) return;
            _settingsDirty = false;
            // Peers is copied first, and every online player gets the hello payload again so new
            // rules reach them without a reconnect.
            foreach (var kv in Peers.ToList())
            {
                PlayerData pl;
                if (Players.TryGetValue(kv.Key, out pl)) OnHello(kv.Value, pl, "1.2.10");
            }
            Plugin.Log.LogInfo("Config alterada: regras novas enviadas pra quem está online.");
        }

        private static void MarkSettings() { _settingsDirty = true; _settingsAt = Time.realtimeSinceStartup; }

        // Arquivo de missão editado no disco -> recarrega e avisa os jogadores.
        // Poll numa task de fundo.
        private static void QuestFileTick(float t)
        {
            // Only one stamp check runs at a time. A new one starts at most every 3 seconds and
            // runs Storage.QuestFilesStamp off the calling thread.
            if (_questStamp == null)
            {
                if (t - _lastQuestCheck < 3f) return;
                _lastQuestCheck = t;
                _questStamp = System.Threading.Tasks.Task.Run(() => Storage.QuestFilesStamp());
            }
            else if (_questStamp.IsCompleted)
            {
                // A failed or cancelled task gives null, which is ignored, and the next check is
                // scheduled on a later tick.
                string s = _questStamp.Status == System.Threading.Tasks.TaskStatus.RanToCompletion ? _questStamp.Result : null;
                _questStamp = null;
                // Quests are reloaded and broadcast only when the stamp differs from the last one
                // seen, and the new stamp is stored first.
                if (s == null || s == Storage.QuestStamp) return;
                Storage.QuestStamp = s;
                LoadQuests();
                BroadcastQuests();
                Plugin.Log.LogInfo("Arquivo de missão alterado: missões recarregadas.");
            }
        }

        /// <summary>
        /// Sends the cached _questsJson, so it has to be rebuilt before this after any change to
        /// Quests.
        /// </summary>
        private static void BroadcastQuests()
        {
            var p = Pkg("quests");
            p.Write(_questsJson);
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, "VNPC_S2C", p);
        }

        /// <summary>
        /// Saves the quests to disk and rebuilds the cached JSON that BroadcastQuests sends.
        /// </summary>
        private static void WriteQuests()
        {
            Storage.SaveQuests(Quests.Values);
            _questsJson = Json.Serialize(new QuestFile { quests = Quests.Values.ToList() }, false);
        }

        private static void OnQuestSave(long sender, string json)
        {
            if (!IsAdmin(sender)) { Msg(sender, "msg_not_admin", "", ""); return; }
            QuestDef def;
            // Bad JSON is ignored with no reply.
            try { def = Json.Deserialize<QuestDef>(json); } catch { return; }
            if (def == null) return;
            // A quest without an id gets "q_" followed by 8 hex characters from a new GUID.
            if (string.IsNullOrEmpty(def.id)) def.id = "q_" + Guid.NewGuid().ToString("N").Substring(0, 8);
            def.Normalize();
            // Saving an existing id replaces that quest. PoolChanged comes after the change so the
            // daily pool is worked out again.
            Quests[def.id] = def;
            QuestRules.PoolChanged();
            WriteQuests();
            BroadcastQuests();
            Msg(sender, "msg_quest_saved", def.title, "");
        }

        /// <summary>
        /// Unknown or empty ids are ignored. Otherwise the removal is saved, the pool is reset and
        /// the list is broadcast.
        /// </summary>
        private static void OnQuestDelete(long sender, string id)
        {
            if (!IsAdmin(sender)) { Msg(sender, "msg_not_admin", "", ""); return; }
            QuestDef def;
            if (string.IsNullOrEmpty(id) || !Quests.TryGetValue(id, out def)) return;
            Quests.Remove(id);
            QuestRules.PoolChanged();
            WriteQuests();
            BroadcastQuests();
            Msg(sender, "msg_quest_deleted", def.title, "");
        }

        private static ZPackage TemplatesPackage()
        {
            var p = Pkg("templates");
            // A null template list is sent as an empty one.
            p.Write(Json.Serialize(new TemplateFile { templates = _templates ?? new List<NpcTemplate>() }, false));
            return p;
        }

        private static void BroadcastTemplates()
        {
            var p = TemplatesPackage();
            // Templates go only to admin peers, and each peer gets them once.
            foreach (long peer in Peers.Values.Distinct())
                if (IsAdmin(peer)) Send(peer, p);
        }

        private static void OnTemplateSave(long sender, string json)
        {
            if (!IsAdmin(sender)) { Msg(sender, "msg_not_admin", "", ""); return; }
            NpcTemplate t;
            try { t = Json.Deserialize<NpcTemplate>(json); } catch { return; }
            if (t == null) return;
            // An icon over 60000 characters is cleared, but the template is still saved.
            if ((t.icon ?? "").Length > 60000) t.icon = "";
            t.name = (t.name ?? "").Trim();
            if (t.name.Length == 0) return;
            if (_templates == null) _templates = new List<NpcTemplate>();
            // Names match without regard to case, so saving under an existing name keeps that
            // template's id and replaces it.
            var same = _templates.Find(x => string.Equals(x.name, t.name, StringComparison.OrdinalIgnoreCase));
            t.id = same != null ? same.id : "t_" + Guid.NewGuid().ToString("N").Substring(0, 8);
            _templates.RemoveAll(x => x.id == t.id);
            _templates.Add(t);
            Storage.SaveTemplates(_templates);
            BroadcastTemplates();
            Msg(sender, same != null ? "msg_tpl_updated" : "msg_tpl_saved", t.name, "");
        }

        private static void OnTemplateDelete(long sender, string id)
        {
            // Deletes by id. A missing list or an unknown id does nothing.
            if (!IsAdmin(sender) || _templates == null) return;
            var t = _templates.Find(x => x.id == id);
            if (t == null) return;
            _templates.Remove(t);
            Storage.SaveTemplates(_templates);
            BroadcastTemplates();
            Msg(sender, "msg_tpl_deleted", t.name, "");
        }

        // ====== Banco (pessoal ou da facção) ======
        private static void OnBank(long sender, PlayerData pl, bool deposit, string prefab, long amount, bool guild)
        {
            // Bank moves need a positive amount and a prefab.
            if (amount <= 0 || string.IsNullOrEmpty(prefab)) return;
            // Prefabs outside the allowed list are rejected, ignoring case. A deposit has its
            // items handed back, since they already left the player.
            if (!AllowedBankItems().Any(x => string.Equals(x, prefab, StringComparison.OrdinalIgnoreCase)))
            {
                if (deposit) GiveBack(sender, prefab, amount);
                Msg(sender, "msg_bank_not_allowed", "", "");
                return;
            }
            var entries = pl.bank;
            GuildData gdata = null;
            if (guild)
            {
                // A null guild bank stops the move and returns deposited items.
                gdata = GuildBankFor(sender, pl, deposit);
                if (gdata == null) { if (deposit) GiveBack(sender, prefab, amount); return; }
                entries = gdata.bank;
            }
            string name = ItemUtil.SharedName(prefab);
            if (deposit) { Bank.Add(entries, prefab, amount); Msg(sender, "msg_deposited", amount.ToString(), name); }
            else
            {
                // Withdrawals are capped by ItemUtil.MaxTransfer first, then checked against the
                // balance.
                amount = Math.Min(amount, ItemUtil.MaxTransfer(prefab));
                if (Bank.Get(entries, prefab) < amount) { Msg(sender, "msg_no_bank_funds", "", ""); return; }
                Bank.Add(entries, prefab, -amount);
                GiveBack(sender, prefab, amount);
                Msg(sender, "msg_withdrawn", amount.ToString(), name);
            }
            _dirty = true;
            SendState(pl);
            // Guild moves are logged, then the other online members get fresh state and the guild
            // is synced.
            if (gdata != null)
            {
                GLog(gdata, pl.name, deposit ? "glog_deposit" : "glog_withdraw", amount.ToString(), name);
                foreach (var gm in gdata.members)
                {
                    PlayerData gp;
                    if (gm.id != pl.id && Players.TryGetValue(gm.id, out gp)) SendState(gp);
                }
                SyncGuild(gdata, false);
            }
        }

        // ====== Leilão ======
        private static void SendListings(long peer)
        {
            var p = Pkg("auc_list");
            p.Write(Now);
            // Only the newest 500 listings by id are sent. Now goes first so the client can show
            // the time left from expiresAt.
            var list = _data.listings.OrderByDescending(l => l.id).Take(500).ToList();
            p.Write(list.Count);
            foreach (var l in list)
            {
                p.Write(l.id);
                p.Write(l.sellerId);
                p.Write(l.sellerName);
                p.Write(l.prefab);
                p.Write(l.itemName);
                p.Write(l.stack);
                p.Write(l.quality);
                p.Write(l.price);
                p.Write(l.expiresAt);
            }
            Send(peer, p);
        }

        private static void OnSell(long sender, PlayerData pl, ZPackage pkg)
        {
            // Fields are read in the order the client writes them.
            string ser = pkg.ReadString();
            string prefab = pkg.ReadString();
            string name = pkg.ReadString();
            int stack = pkg.ReadInt();
            int quality = pkg.ReadInt();
            long price = pkg.ReadLong();
            int days = pkg.ReadInt();
            long fromBag = Math.Max(0, pkg.ReadLong()); // parte da taxa que saiu do embornal
            if (string.IsNullOrEmpty(ser)) { RefundBag(sender, fromBag); return; }
            // Angle brackets are removed and the name is cut to 80 characters.
            name = (name ?? "").Replace("<", "").Replace(">", ""); // nome com tag quebrava a formatação no cliente
            if (name.Length > 80) name = name.Substring(0, 80);    // nome absurdo não cabe no pacote
            // A negative fee config counts as no fee.
            int fee = Math.Max(0, Plugin.ListingFee.Value);
            string err = null;
            string errArg = "";
            // The price must be 1..1,000,000,000. The seller must be below their listing limit,
            // which includes the VIP bonus, and the bank must cover the fee minus the bag part.
            if (price < 1 || price > 1000000000L) err = "msg_auc_bad_price";
            else if (_data.listings.Count(l => l.sellerId == pl.id) >=
                     Plugin.MaxListings.Value + (VipOf(pl)?.Listings ?? 0)) { err = "msg_auc_max"; errArg = (Plugin.MaxListings.Value + (VipOf(pl)?.Listings ?? 0)).ToString(); }
            else if (Bank.Get(pl.bank, CurrencyPrefab) < fee - fromBag) { err = "msg_auc_fee"; errArg = ItemUtil.SharedName(CurrencyPrefab); }
            if (err != null)
            {
                // On any error the item and the bag coins go back to the player.
                SendItem(sender, ser); // devolve
                RefundBag(sender, fromBag);
                Msg(sender, err, errArg, "");
                return;
            }
            var durations = AllowedDays();
            // A duration that is not allowed falls back to the first allowed one. Zero days makes
            // the listing never expire.
            if (!durations.Contains(days)) days = durations[0];
            Charge(pl, fee, fromBag);
            _data.listings.Add(new Listing
            {
                id = _data.nextId++, sellerId = pl.id, sellerName = pl.name,
                item = ser, prefab = prefab ?? "", itemName = name ?? "",
                stack = Math.Max(1, stack), quality = Math.Max(1, quality), price = price,
                expiresAt = days == 0 ? Expiry.Never : Now + days * 86400L
            });
            _dirty = true;
            Msg(sender, "msg_auc_listed", name, "");
            SendListings(sender);
            SendState(pl);
        }

        private static void RefundBag(long sender, long fromBag)
        {
            // Only a positive bag amount is returned.
            if (fromBag > 0) GiveBack(sender, CurrencyPrefab, fromBag);
        }
    }
}
