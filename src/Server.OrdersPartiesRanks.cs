/*
 * Runs the host side of three features: an order board where players post coin rewards for items,
 * player parties, and ranking values built from player and guild stats. Each dispatcher reads an
 * op string and then its arguments from the ZPackage in a fixed order. It calls a handler that
 * checks the request, changes the shared lists (Orders, Parties, PartyInvites, Vitals, Positions),
 * sets _dirty so the data is saved, and replies with Send, Msg or a broadcast. PartyTick has to be
 * called regularly: it drops stale invites, removes members who stay offline too long, and pushes
 * party snapshots.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace ValheimNPCs
{
    // SERVIDOR: apenas o host roda esta parte.
    // Guarda o estado global, recebe as ações dos jogadores e envia tudo
    // de volta com RPCs roteados. Nada aqui depende do computador do jogador:
    // quem não tem o mod instalado simplesmente nem fala com o servidor.
    internal static partial class Server
    {
        // ---------------------------------------------------------------
        // Ordens do mural (estilo Mercado): jogadores pedem itens em troca de moedas

        private static void OnOrder(long sender, PlayerData pl, string op, ZPackage pkg)
        {
            // The op names and the read order of each branch form the wire contract, so reordering
            // a ReadX call misreads every field after it.
            if (op == "ord_list") { SendOrders(sender); return; }
            // The last long is the number of coins the client already took from the player's bag.
            // Math.Max turns a negative value into 0 before it reaches the funds check and the
            // refunds.
            if (op == "ord_post") { OrderPost(sender, pl, pkg.ReadString(), pkg.ReadInt(), pkg.ReadLong(), pkg.ReadInt(), pkg.ReadString(), Math.Max(0L, pkg.ReadLong())); return; }
            // A fill carries the order id, the prefab and the amount the client says it removed
            // from the inventory.
            if (op == "ord_fill") { OrderFill(sender, pl, pkg.ReadLong(), pkg.ReadString(), pkg.ReadInt()); return; }
            // Unknown ops fall through with no reply.
            if (op == "ord_cancel") { OrderCancel(sender, pl, pkg.ReadLong()); return; }
        }

        /// <summary>
        /// Builds the full board snapshot, so a single reply and a broadcast always use the same
        /// layout.
        /// </summary>
        private static ZPackage OrdersPackage()
        {
            ZPackage pkg = Pkg("orders");
            // The server's Now goes first because createdAt and expiresAt are measured against
            // this clock.
            pkg.Write(Now);
            // The list is serialized newest first from a sorted copy; Orders itself keeps its
            // insertion order.
            pkg.Write(Json.Serialize(new OrderFile { orders = Orders.OrderByDescending(o => o.createdAt).ToList() }, false));
            // The limits follow the list in this order: maximum orders, maximum days, and the
            // no-limit flag.
            pkg.Write(Plugin.MaxOrders.Value);
            pkg.Write(Plugin.OrderMaxDays.Value);
            pkg.Write(Plugin.OrderNoLimit.Value);
            return pkg;
        }

        private static void SendOrders(long peer) { Send(peer, OrdersPackage()); }

        private static void BroadcastOrders()
        {
            if (ZRoutedRpc.instance != null) ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, "VNPC_S2C", OrdersPackage());
        }

        /// <summary>
        /// The reward is charged when the order is posted and held until the order ends. A fill
        /// pays it to the filler, while a cancel or an expiry returns it to the owner's bank. On
        /// every rejection the bag coins go back first.
        /// </summary>
        private static void OrderPost(long sender, PlayerData pl, string prefab, int amount, long reward, int days, string note, long fromBag)
        {
            // A null prefab becomes "" and then fails the length check as msg_ord_bad_item.
            prefab = (prefab ?? "").Trim();
            note = GuildRules.Clean(note, 120);
            // The per-player cap is the server setting plus the VIP bonus, or plus 0 without VIP.
            // For example, MaxOrders 5 and VIP Orders 2 give 7.
            int maxOrders = Plugin.MaxOrders.Value + (VipOf(pl)?.Orders ?? 0);
            string err = null;
            // The checks run in order and the first failure decides the message. The amount may be
            // at most 50 full stacks and never more than 10000: a max stack of 50 allows 2500, and
            // a max stack of 500 is capped at 10000. The funds check counts bag coins: a reward of
            // 100 with 30 from the bag needs 70 in the bank.
            if (prefab.Length == 0 || ObjectDB.instance == null || ObjectDB.instance.GetItemPrefab(prefab) == null) err = "msg_ord_bad_item";
            else if (amount < 1 || amount > Math.Min(10000, ItemUtil.MaxStack(prefab) * 50)) err = "msg_ord_bad_amount";
            else if (reward < 1) err = "msg_ord_bad_reward";
            else if (Orders.Count(o => o.ownerId == pl.id) >= maxOrders) err = "msg_ord_max";
            else if (Bank.Get(pl.bank, CurrencyPrefab) < reward - fromBag) err = "msg_no_funds";
            if (err != null)
            {
                RefundBag(sender, fromBag);
                // maxOrders is passed as the first message argument for every error key, not only
                // for msg_ord_max.
                Msg(sender, err, maxOrders.ToString(), "");
                return;
            }
            Charge(pl, reward, fromBag);
            // noLimit has to be decided before the clamp, because the clamp turns a requested 0
            // into 1 day.
            bool noLimit = days == 0 && Plugin.OrderNoLimit.Value;
            // For example, days 0 without no-limit becomes 1, and days 99 with OrderMaxDays 30
            // becomes 30.
            days = Mathf.Clamp(days, 1, Plugin.OrderMaxDays.Value);
            // Order ids come from the shared _data.nextId counter, which mail items also draw
            // from, so the two never share an id.
            Orders.Add(new PlayerOrder
            {
                id = _data.nextId++,
                ownerId = pl.id,
                ownerName = pl.name,
                prefab = prefab,
                amount = amount,
                reward = reward,
                note = note,
                createdAt = Now,
                expiresAt = noLimit ? Expiry.Never : Now + days * 86400L
            });
            // _dirty marks the data as changed so it gets saved.
            _dirty = true;
            Msg(sender, "msg_ord_posted", ItemUtil.SharedName(prefab), "");
            // SendState sends the poster their updated state after the charge.
            SendState(pl);
            BroadcastOrders();
        }

        /// <summary>
        /// The client removed the items from its inventory before sending the fill, so every
        /// rejection hands them back.
        /// </summary>
        private static void OrderFill(long sender, PlayerData pl, long id, string prefab, int amount)
        {
            PlayerOrder o = Orders.Find(x => x.id == id);
            // The order is refused when it is missing, already past expiresAt but not yet swept by
            // ExpireOrders, owned by the filler, for another prefab (compared ignoring case), or
            // when fewer items arrived than it asks for.
            if (o == null || o.expiresAt <= Now || o.ownerId == pl.id || !string.Equals(o.prefab, prefab, StringComparison.OrdinalIgnoreCase) || amount < o.amount)
            {
                // Devolve o que foi tirado do inventário e o que veio da bolsa
                if (amount > 0 && !string.IsNullOrEmpty(prefab)) GiveBack(sender, prefab, amount);
                Msg(sender, o == null ? "msg_ord_gone" : "msg_ord_cant", "", "");
                // The board is resent so the client drops orders it can no longer fill.
                SendOrders(sender);
                return;
            }
            // For example, an order for 20 filled with 25 returns 5.
            if (amount > o.amount) GiveBack(sender, prefab, amount - o.amount);  // entregou a mais: devolve o excedente
            // The order is removed before any payout, so a repeated request for the same id takes
            // the msg_ord_gone path.
            Orders.Remove(o);
            // The filler gets the reward that was charged at posting; no new coins are taken from
            // the owner.
            Bank.Add(pl.bank, CurrencyPrefab, o.reward);
            pl.stats.orders++;
            PlayerData owner = GetPlayer(o.ownerId, o.ownerName);
            // The goods reach the owner as mail, split into stacks of the prefab's maximum size.
            // For example, 120 items with a max stack of 50 become three mail items of 50, 50 and
            // 20, all at quality 1.
            int left = o.amount;
            int ms = ItemUtil.MaxStack(o.prefab);
            while (left > 0)
            {
                int q = Math.Min(ms, left);
                left -= q;
                ItemDrop.ItemData item = ItemUtil.Make(o.prefab, q, 1);
                string ser = item != null ? ItemUtil.Serialize(item) : null;
                // When an item can't be made or serialized, that chunk has already been subtracted
                // from left, so the loop moves on without retrying it.
                if (string.IsNullOrEmpty(ser)) continue;
                owner.mail.Add(new MailItem
                {
                    id = _data.nextId++,
                    item = ser,
                    label = string.Format("{0} x{1}", item.m_shared.m_name, q),
                    reason = "mail", from = pl.name, text = Translations.F("ord_mail_text", pl.name),
                    prefab = o.prefab, stack = q, quality = 1, sentAt = Now
                });
            }
            _dirty = true;
            // ord_done tells the filler's client which prefab and how many were used up.
            ZPackage done = Pkg("ord_done");
            done.Write(o.prefab);
            done.Write(o.amount);
            Send(sender, done);
            Msg(sender, "msg_ord_filled", string.Format("{0} {1}", o.reward, ItemUtil.SharedName(CurrencyPrefab)), o.ownerName);
            // The owner hears about the delivery through MsgPlayer, addressed by player id rather
            // than by peer.
            MsgPlayer(owner.id, "msg_ord_received", pl.name, string.Format("{0}x {1}", o.amount, ItemUtil.SharedName(o.prefab)));
            SendState(pl);
            // Both players get fresh state: the filler for the bank change and the owner for the
            // new mail.
            SendState(owner);
            BroadcastOrders();
        }

        /// <summary>
        /// The owner or an admin can cancel. The reward always returns to the owner's bank, even
        /// when an admin cancels.
        /// </summary>
        private static void OrderCancel(long sender, PlayerData pl, long id)
        {
            PlayerOrder o = Orders.Find(x => x.id == id);
            // Requests for an unknown order or from anyone else are dropped without any message.
            if (o == null || (o.ownerId != pl.id && !IsAdmin(sender))) return;
            Orders.Remove(o);
            PlayerData owner = GetPlayer(o.ownerId, o.ownerName);
            Bank.Add(owner.bank, CurrencyPrefab, o.reward);
            _dirty = true;
            Msg(sender, "msg_ord_cancelled", "", "");
            SendState(owner);
            BroadcastOrders();
        }

        // Ordem que passou do prazo some sozinha: as moedas voltam ao banco do comprador, com aviso por correio
        private static void ExpireOrders()
        {
            // The expired orders are copied to a separate list first, because Orders is changed
            // inside the loop.
            List<PlayerOrder> expired = Orders.Where(o => o.expiresAt <= Now).ToList();
            // When nothing has expired, the save flag and the broadcast are skipped.
            if (expired.Count == 0) return;
            foreach (PlayerOrder o in expired)
            {
                Orders.Remove(o);
                PlayerData owner = GetPlayer(o.ownerId, o.ownerName);
                Bank.Add(owner.bank, CurrencyPrefab, o.reward);
                // The expiry notice is a text-only mail with no item attached.
                owner.mail.Add(new MailItem
                {
                    id = _data.nextId++,
                    reason = "mail", from = Translations.Get("ord_board"),
                    text = Translations.F("ord_mail_expired", ItemUtil.SharedName(o.prefab), o.reward.ToString()), sentAt = Now
                });
                SendState(owner);
            }
            _dirty = true;
            BroadcastOrders();
        }

        // ---------------------------------------------------------------
        // PARTIES - XP do abate é dividido entre os membros próximos

        private static Party PartyOf(long pid) { return Parties.Find(p => p.members.Contains(pid)); }
        /// <summary>
        /// Ids without a known player show as "?".
        /// </summary>
        private static string NameOf(long pid) { PlayerData r; return Players.TryGetValue(pid, out r) ? r.name : "?"; }
        /// <summary>
        /// Resets party membership, invites, vitals and offline timers. Positions, Headings and
        /// LastPing are kept.
        /// </summary>
        private static void ResetParties() { Parties.Clear(); PartyInvites.Clear(); Vitals.Clear(); OfflineSince.Clear(); }
        private static void OnParty(long sender, PlayerData pl, string op, ZPackage pkg)
        {
            switch (op)
            {
                case "p_st": // imagem do grupo: vida, stamina e posição
                    // The client must write the fields in this order: hp, maxHp, stamina,
                    // maxStamina, then x, y, z, then the heading.
                    Vitals[pl.id] = new Vital { hp = pkg.ReadSingle(), maxHp = pkg.ReadSingle(), st = pkg.ReadSingle(), maxSt = pkg.ReadSingle() };
                    Positions[pl.id] = new Vector3(pkg.ReadSingle(), pkg.ReadSingle(), pkg.ReadSingle());
                    Headings[pl.id] = pkg.ReadSingle();
                    // VitalsChanged makes the next PartyTick send this party's snapshot without
                    // waiting for the forced 3 s send.
                    VitalsChanged.Add(pl.id);
                    break;
                case "p_sync": SendParty(pl.id); break;
                case "p_players": SendPartyPlayers(sender, pl); break;
                case "p_invite": PartyInvite(sender, pl, pkg.ReadLong()); break;
                case "p_answer": PartyAnswer(sender, pl, pkg.ReadLong(), pkg.ReadBool()); break;
                // Leaving goes through the same removal path as a kick, with a different message.
                case "p_leave": PartyRemove(pl.id, "msg_p_you_left"); break;
                case "p_kick": PartyKick(sender, pl, pkg.ReadLong()); break;
                case "p_lead": PartyLead(pl, pkg.ReadLong()); break;
                case "p_chat": PartyChat(sender, pl, pkg.ReadString()); break;
                case "p_ping": PartyPing(sender, pl, pkg.ReadSingle(), pkg.ReadSingle(), pkg.ReadSingle()); break;
            }
        }

        private static void PartyInvite(long sender, PlayerData pl, long target)
        {
            // Inviting yourself, an unknown id or an offline player all give msg_p_offline.
            if (target == pl.id || !Players.ContainsKey(target) || !IsOnline(target)) { Msg(sender, "msg_p_offline", "", ""); return; }
            Party mine = PartyOf(pl.id);
            // A player without a party may invite; inside a party only the leader can.
            if (mine != null && mine.leader != pl.id) { Msg(sender, "msg_p_not_leader", "", ""); return; }
            if (mine != null && mine.members.Count >= Plugin.PartyMax.Value) { Msg(sender, "msg_p_full", "", ""); return; }
            if (PartyOf(target) != null) { Msg(sender, "msg_p_busy", NameOf(target), ""); return; }
            // Each target holds one pending invite, so a newer invite from anyone replaces the
            // older one.
            PartyInvites[target] = new PartyInviteIn { from = pl.id, at = Now };
            ZPackage inv = Pkg("p_invite");
            inv.Write(pl.id);
            inv.Write(pl.name);
            long peer;
            // The invite reaches the target only when a peer is known, but the inviter is told it
            // was sent either way.
            if (Peers.TryGetValue(target, out peer)) Send(peer, inv);
            Msg(sender, "msg_p_invited", NameOf(target), "");
        }

        private static void PartyAnswer(long sender, PlayerData pl, long from, bool yes)
        {
            PartyInviteIn inv;
            // The invite must exist, come from the same inviter and be no older than
            // PartyInviteSeconds.
            if (!PartyInvites.TryGetValue(pl.id, out inv) || inv.from != from || Now - inv.at > PartyInviteSeconds) { Msg(sender, "msg_p_invite_gone", "", ""); return; }
            // The invite is used up before yes or no is checked, so each invite can be answered
            // once.
            PartyInvites.Remove(pl.id);
            if (!yes) { MsgPlayer(from, "msg_p_declined", pl.name, ""); return; }
            if (PartyOf(pl.id) != null) { Msg(sender, "msg_p_already", "", ""); return; }
            // An inviter without a party becomes the leader of a new party only when someone
            // accepts. If the inviter has a party but lost its leadership after sending, the
            // invite counts as gone.
            Party party = PartyOf(from);
            if (party == null)
            {
                // A new party needs its founder online.
                if (!IsOnline(from)) { Msg(sender, "msg_p_invite_gone", "", ""); return; }
                party = new Party { leader = from };
                party.members.Add(from);
                Parties.Add(party);
            }
            else if (party.leader != from) { Msg(sender, "msg_p_invite_gone", "", ""); return; }
            // Size is checked again because the party may have grown since the invite was sent.
            if (party.members.Count >= Plugin.PartyMax.Value) { Msg(sender, "msg_p_full", "", ""); return; }
            party.members.Add(pl.id);
            MsgParty(party, "msg_p_joined", pl.name);
            SyncParty(party);
        }

        private static void PartyRemove(long pid, string msgToHim)
        {
            Party party = PartyOf(pid);
            if (party == null) return;
            party.members.Remove(pid);
            OfflineSince.Remove(pid);   // deixou o grupo agora: não precisa manter na Imagem até 10 min
            MsgPlayer(pid, msgToHim, "", "");
            // A player with no party gets an empty party package (leader 0, count 0), which clears
            // their view.
            SendParty(pid);
            // Once one member or none is left, the party is removed and the remaining member gets
            // the disbanded notice and an empty view.
            if (party.members.Count <= 1)
            {
                Parties.Remove(party);
                foreach (long m in party.members) { MsgPlayer(m, "msg_p_disbanded", "", ""); SendParty(m); }
                return;
            }
            if (party.leader == pid)
            {
                // FirstOrDefault gives 0 when no member is online, so leadership falls back to the
                // first member in the list.
                party.leader = party.members.FirstOrDefault(IsOnline);
                if (party.leader == 0) party.leader = party.members[0];
                MsgParty(party, "msg_p_new_leader", NameOf(party.leader));
            }
            MsgParty(party, "msg_p_left", NameOf(pid));
            SyncParty(party);
        }

        private static void PartyKick(long sender, PlayerData pl, long target)
        {
            Party party = PartyOf(pl.id);
            // Every failed kick, including trying to kick yourself, is reported as
            // msg_p_not_leader.
            if (party == null || party.leader != pl.id || target == pl.id || !party.members.Contains(target)) { Msg(sender, "msg_p_not_leader", "", ""); return; }
            PartyRemove(target, "msg_p_kicked");
        }

        private static void PartyLead(PlayerData pl, long target)
        {
            Party party = PartyOf(pl.id);
            // A failed lead transfer is dropped without a message.
            if (party == null || party.leader != pl.id || !party.members.Contains(target)) return;
            party.leader = target;
            MsgParty(party, "msg_p_new_leader", NameOf(target));
            SyncParty(party);
        }

        // Indicação compartilhada do grupo: enviada a todos do grupo
        private static void PartyPing(long sender, PlayerData pl, float x, float y, float z)
        {
            Party party = PartyOf(pl.id);
            if (party == null) { Msg(sender, "msg_no_party", "", ""); return; }
            if (!PingAllowed(pl.id, x, y, z)) return;
            // Party pings use kind 0, an empty tag and a fixed colour, with the sender's name
            // attached.
            ZPackage pkg = PingPkg(0, "", "#8CF272", pl.name, x, y, z);
            foreach (long m in party.members)
            {
                long peer;
                if (Peers.TryGetValue(m, out peer)) Send(peer, pkg);
            }
        }

        private static bool PingAllowed(long pid, float x, float y, float z)
        {
            // NaN on any axis is rejected, and x or z beyond 100000 is rejected too, which also
            // catches infinity. y is only checked for NaN.
            if (float.IsNaN(x) || float.IsNaN(y) || float.IsNaN(z) || Mathf.Abs(x) > 100000f || Mathf.Abs(z) > 100000f) return false;
            float last;
            // Allows one ping per player per second of Time.time. A refused ping does not reset
            // the timer.
            if (LastPing.TryGetValue(pid, out last) && Time.time - last < 1f) return false;
            LastPing[pid] = Time.time;
            return true;
        }

        private static ZPackage PingPkg(int kind, string tag, string color, string name, float x, float y, float z)
        {
            ZPackage pkg = Pkg("ping");
            pkg.Write(kind);
            pkg.Write(tag ?? "");
            pkg.Write(color ?? "");
            pkg.Write(name ?? "");
            pkg.Write(x);
            pkg.Write(y);
            pkg.Write(z);
            return pkg;
        }

        private static void PartyChat(long sender, PlayerData pl, string text)
        {
            // Every < and > is removed before trimming. For example, "<b>hi</b>" becomes "bhi/b".
            text = (text ?? "").Replace("<", "").Replace(">", "").Trim();
            if (text.Length == 0) return;
            // The text is cut to 300 characters after cleaning.
            if (text.Length > 300) text = text.Substring(0, 300);
            Party party = PartyOf(pl.id);
            if (party == null) { Msg(sender, "msg_no_party", "", ""); return; }
            ZPackage pkg = Pkg("p_chat");
            pkg.Write(pl.name);
            pkg.Write(text);
            // The sender is a member too, so their own message comes back to them.
            foreach (long m in party.members)
            {
                long peer;
                if (Peers.TryGetValue(m, out peer)) Send(peer, pkg);
            }
        }

        /// <summary>
        /// The line has the form "recipient name, space, message". Names may contain spaces, so the
        /// name can't simply be taken up to the first space.
        /// </summary>
        private static void OnWhisper(long sender, PlayerData pl, string line)
        {
            line = (line ?? "").Replace("<", "").Replace(">", "").Trim();
            if (line.Length == 0) return;
            // O NOME vem primeiro, e o destinatário
            // escolhido é o NOME MAIS COMPRIDO que casa com o início do texto — assim um nick
            // com espaço dentro ("Ana Clara oi") não confunde com outro jogador chamado "Ana".
            PlayerData target = null;
            foreach (PlayerData p in Players.Values)
            {
                if (p.id == pl.id || string.IsNullOrEmpty(p.name) || !IsOnline(p.id)) continue;
                // The name must match ignoring case and be followed by a space, and text must come
                // after it. For example, "Ana Clara oi" matches both "Ana" and "Ana Clara"; the
                // longer name wins and the text is "oi".
                if (line.Length <= p.name.Length || !line.StartsWith(p.name + " ", StringComparison.OrdinalIgnoreCase)) continue;
                if (target == null || p.name.Length > target.name.Length) target = p;
            }
            if (target == null)
            {
                int sp = line.IndexOf(' ');
                // When nobody matches, the first word of the line is shown back as the unknown
                // name.
                Msg(sender, "msg_pm_offline", sp < 0 ? line : line.Substring(0, sp), "");
                return;
            }
            string text = line.Substring(target.name.Length).Trim();
            if (text.Length == 0) return;
            if (text.Length > 300) text = text.Substring(0, 300);
            ZPackage inPkg = Pkg("pm_in");
            inPkg.Write(pl.name);
            inPkg.Write(text);
            long peer;
            // pm_in goes to the target only if a peer is known, while the pm_out echo always goes
            // back to the sender.
            if (Peers.TryGetValue(target.id, out peer)) Send(peer, inPkg);
            ZPackage outPkg = Pkg("pm_out");
            outPkg.Write(target.name);
            outPkg.Write(text);
            Send(sender, outPkg);
        }

        // Abate: o XP é dividido entre os outros membros do grupo perto do abatedor
        private static void PartyKillXp(long killer, float maxHp)
        {
            // XP is shared only when the percent, ShareDistance and the killer's last reported
            // position are all usable. Only online members of the killer's party within that range
            // get a share; the killer gets none.
            if (maxHp <= 0 || Plugin.PartyXpPercent.Value <= 0) return;
            Party party = PartyOf(killer);
            float range = Plugin.ShareDistance.Value;
            Vector3 kp;
            if (party == null || range <= 0 || !Positions.TryGetValue(killer, out kp)) return;
            List<long> close = new List<long>();
            foreach (long m in party.members)
            {
                Vector3 mp;
                if (m == killer || !IsOnline(m) || !Positions.TryGetValue(m, out mp)) continue;
                // Comparing squared distances avoids a square root. A range of 50 compares against
                // 2500.
                if ((mp - kp).sqrMagnitude <= range * range) close.Add(m);
            }
            if (close.Count == 0) return;
            // The kill's maxHp is capped at 100000 and split evenly. For example, maxHp 500,
            // PartyXpPerHp 2, PartyXpPercent 50 and two members in range give 500 × 2 × 50 / 100 /
            // 2 = 250 each.
            long pay = (long)Math.Round(Math.Min(maxHp, 100000f) * Plugin.PartyXpPerHp.Value * Plugin.PartyXpPercent.Value / 100.0 / close.Count);
            // A share that rounds to 0 is not sent.
            if (pay <= 0) return;
            foreach (long m in close)
            {
                long peer;
                if (!Peers.TryGetValue(m, out peer)) continue;
                ZPackage pkg = Pkg("party_xp");
                pkg.Write(pay);
                Send(peer, pkg);
            }
        }

        private static void MsgParty(Party party, string key, string a = "") { foreach (long m in party.members) MsgPlayer(m, key, a, ""); }
        private static void SyncParty(Party party) { foreach (long m in party.members) SendParty(m); }
        /// <summary>
        /// Each member's view is sent to that member's own peer, in this layout: leader id, member
        /// count, then id, name and Steam number for each member.
        /// </summary>
        private static void SendParty(long pid)
        {
            long peer;
            if (!Peers.TryGetValue(pid, out peer)) return;
            Party party = PartyOf(pid);
            ZPackage pkg = Pkg("party");
            pkg.Write(party != null ? party.leader : 0L);
            pkg.Write(party != null ? party.members.Count : 0);
            if (party != null) foreach (long m in party.members) { pkg.Write(m); pkg.Write(NameOf(m)); pkg.Write(SteamOf(m)); }
            Send(peer, pkg);
        }
        // Platform ID (76561198…) do jogador: primeiro no hostname da conexão; senão
        // cai no userInfo da lista de jogadores (campo m_id, quando a plataforma é Steam).
        private static string SteamOf(long id)
        {
            // A player with no peer, or offline, gets the stored p.steam. Otherwise the peer's
            // host name is searched first, and then the player list entry with the same name.
            PlayerData p;
            if (!Players.TryGetValue(id, out p)) return "";
            // A null stored value is turned into "" so callers never get null for a known player.
            if (p.steam == null) p.steam = "";
            long peer;
            if (ZNet.instance == null || !Peers.TryGetValue(id, out peer) || !IsOnline(id)) return p.steam;
            string found = "";
            try
            {
                string h = SteamNumber(ZNet.instance.GetPeer(peer)?.m_socket?.GetHostName() ?? "");
                if (h != null) found = h;
                else
                    foreach (ZNet.PlayerInfo pi in ZNet.instance.GetPlayerList())
                    {
                        if (pi.m_name != p.name) continue;
                        object info = pi.m_userInfo;
                        // The m_id field is looked up by reflection once on the runtime type of
                        // m_userInfo and then kept in _platformField.
                        if (_platformField == null) _platformField = info.GetType().GetField("m_id");
                        string platformId = _platformField?.GetValue(info)?.ToString() ?? "";
                        // The first entry with a matching name ends the search whether or not it
                        // yields a number.
                        if (platformId.IndexOf("Steam", StringComparison.OrdinalIgnoreCase) < 0) break;  // outra plataforma: sem SteamID
                        string n = SteamNumber(platformId);
                        if (n == null) break;
                        found = n;
                        break;
                    }
            }
            catch (Exception e) { Plugin.Log.LogDebug("Steam do jogador: " + e.Message); }
            // The stored value changes, and is marked for saving, only when a non-empty number
            // differs from it, so a failed lookup keeps the old one.
            if (found.Length > 0 && found != p.steam) { p.steam = found; _dirty = true; }
            return p.steam;
        }
        private static string SteamNumber(string s)
        {
            // Returns the first run of "7656" followed by 13 digits anywhere in the text, or null
            // when there is none.
            System.Text.RegularExpressions.Match m = System.Text.RegularExpressions.Regex.Match(s ?? "", @"7656\d{13}");
            return m.Success ? m.Value : null;
        }

        // Lista de jogadores online agora (menos o próprio), com a marca de quem já está em grupo
        private static void SendPartyPlayers(long sender, PlayerData pl)
        {
            // Lists online players except the one asking, sorted by name, each with a flag saying
            // whether they are already in a party.
            List<PlayerData> list = Players.Values.Where(x => x.id != pl.id && IsOnline(x.id)).OrderBy(x => x.name).ToList();
            ZPackage pkg = Pkg("p_players");
            pkg.Write(list.Count);
            foreach (PlayerData x in list)
            {
                pkg.Write(x.id);
                pkg.Write(x.name ?? "");
                pkg.Write(PartyOf(x.id) != null);
            }
            Send(sender, pkg);
        }

        private static void PartyTick(float t)
        {
            // When there are no parties and no invites, the timers and sends are skipped entirely.
            if (Parties.Count == 0 && PartyInvites.Count == 0) return;
            // The tick does its work at most every 0.5 s of t.
            if (t - _lastParty < 0.5f) return;
            _lastParty = t;
            // Expired invites are gathered into a list first so the dictionary isn't changed while
            // it is being enumerated.
            foreach (long pid in PartyInvites.Where(kv => Now - kv.Value.at > PartyInviteSeconds).Select(kv => kv.Key).ToList()) PartyInvites.Remove(pid);
            List<long> forfeit = new List<long>();
            foreach (Party party in Parties)
                foreach (long m in party.members)
                {
                    if (IsOnline(m)) { OfflineSince.Remove(m); continue; }  // entrou de volta: zera a contagem
                    long since;
                    if (!OfflineSince.TryGetValue(m, out since)) { OfflineSince[m] = Now; continue; }  // 1ª vez vendo desconectado aqui
                    // Members past PartyOfflineSeconds are collected into forfeit, because
                    // PartyRemove changes Parties and the member lists.
                    if (Now - since > PartyOfflineSeconds) forfeit.Add(m);
                }
            foreach (long m in forfeit) PartyRemove(m, "msg_p_kicked");
            // Imagem do grupo: só quando algo mudou (vida/posição) ou no envio forçado da cada 3 s — assim um grupo parado não gera tráfego à toa
            bool force = t >= _forceParty;
            if (force) _forceParty = t + 3f;
            foreach (Party party in Parties)
            {
                // Without the forced send, a party is sent only when at least one of its members
                // has fresh vitals.
                if (!force && !party.members.Exists(VitalsChanged.Contains)) continue;
                ZPackage pkg = Pkg("p_st");
                pkg.Write(party.members.Count);
                foreach (long m in party.members)
                {
                    bool on = IsOnline(m);
                    Vital v;
                    Vitals.TryGetValue(m, out v);
                    Vector3 vec;
                    bool hasPos = Positions.TryGetValue(m, out vec);
                    float head;
                    pkg.Write(m); pkg.Write(on);
                    pkg.Write(v.hp); pkg.Write(v.maxHp); pkg.Write(v.st); pkg.Write(v.maxSt);
                    // The position flag is true only when the member is online and a position is
                    // known. Only x and z are sent.
                    pkg.Write(on && hasPos); pkg.Write(vec.x); pkg.Write(vec.z);
                    pkg.Write(Headings.TryGetValue(m, out head) ? head : 0f);
                }
                foreach (long m in party.members)
                {
                    long peer;
                    // Each snapshot is built once and sent only to online members with a known
                    // peer.
                    if (IsOnline(m) && Peers.TryGetValue(m, out peer)) Send(peer, pkg);
                }
            }
            // Cleared once after all parties are done, so a member's change reaches their party in
            // this pass only.
            VitalsChanged.Clear();
        }

        private static void CountKill(PlayerData pl, string prefab)
        {
            // Every kill counts. It also counts as a boss kill when the prefab in ZNetScene has a
            // Character with m_boss set.
            pl.stats.kills++;
            GameObject prefabObj = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
            Character ch = prefabObj != null ? prefabObj.GetComponent<Character>() : null;
            if (ch != null && ch.m_boss) pl.stats.bosses++;
            _dirty = true;
        }

        private static Dictionary<string, double> Weights(string raw)
        {
            raw = raw ?? "";
            Dictionary<string, double> cached;
            // Parsed weights are cached by the raw config text. Once more than 8 texts are cached,
            // the whole cache is cleared before the next one is added.
            if (WeightCache.TryGetValue(raw, out cached)) return cached;
            if (WeightCache.Count > 8) WeightCache.Clear();
            return WeightCache[raw] = ParseWeights(raw);
        }

        private static Dictionary<string, double> ParseWeights(string raw)
        {
            Dictionary<string, double> d = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            // The format is "key:value" pairs separated by commas, with values parsed in the
            // invariant culture and keys matched ignoring case. For example,
            // "missoes:10,abates:0.5" gives two weights. Malformed parts are skipped, and a
            // repeated key keeps its last value.
            foreach (string part in (raw ?? "").Split(','))
            {
                string[] kv = part.Split(':');
                double v;
                if (kv.Length == 2 && double.TryParse(kv[1].Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out v)) d[kv[0].Trim()] = v;
            }
            return d;
        }

        /// <summary>
        /// A key with no weight counts as 0, so that stat adds nothing.
        /// </summary>
        private static double W(Dictionary<string, double> w, string key) { double v; return w.TryGetValue(key, out v) ? v : 0; }

        private static long PlayerOverall(PlayerData p)
        {
            Dictionary<string, double> w = Weights(Plugin.RankOverallPlayers.Value);
            // Each stat is multiplied by its weight, explored is divided by 100 first, and the
            // total is rounded. For example, 4 quests at 10 plus 30 kills at 0.5 give 55.
            return (long)Math.Round(p.quests.Sum(q => q.timesDone) * W(w, "missoes") + p.stats.kills * W(w, "abates") + p.stats.bosses * W(w, "chefoes") +
                p.stats.events * W(w, "eventos") + p.stats.hunts * W(w, "cacadas") + p.stats.orders * W(w, "pedidos") + p.stats.warKills * W(w, "abatesGuerra") +
                (p.stats.explored / 100.0) * W(w, "exploracao") + p.stats.sold * W(w, "vendas"));
        }

        private static long GuildOverall(GuildData g)
        {
            Dictionary<string, double> w = Weights(Plugin.RankOverallGuilds.Value);
            return (long)Math.Round(g.level * W(w, "nivel") + g.eventsDone * W(w, "eventos") + g.warsWon * W(w, "guerrasVencidas") + g.warKills * W(w, "abatesGuerra") +
                g.quests.Sum(q => q.timesDone) * W(w, "missoes") + g.members.Count * W(w, "membros"));
        }

        /// <summary>
        /// Unknown categories rank everyone at 0.
        /// </summary>
        private static long PlayerValue(PlayerData p, string cat)
        {
            switch (cat)
            {
                case "p_overall": return PlayerOverall(p);
                case "p_quests": return p.quests.Sum(q => q.timesDone);
                case "p_kills": return p.stats.kills;
                case "p_warkills": return p.stats.warKills;
                case "p_bosses": return p.stats.bosses;
                case "p_events": return p.stats.events;
                case "p_sold": return p.stats.sold;
                case "p_hunts": return p.stats.hunts;
                case "p_orders": return p.stats.orders;
                case "p_explore": return p.stats.explored;
                case "p_rich": return Bank.Get(p.bank, CurrencyPrefab);
                default: return 0;
            }
        }

        private static long GuildValue(GuildData g, string cat)
        {
            switch (cat)
            {
                case "g_overall": return GuildOverall(g);
                // Level is scaled by 10^9 so it always dominates and xp only breaks ties. For
                // example, level 3 with 500 xp gives 3000000500.
                case "g_level": return g.level * 1000000000L + g.xp;
                case "g_events": return g.eventsDone;
                case "g_wars": return g.warsWon;
                case "g_warkills": return g.warKills;
                case "g_quests": return g.quests.Sum(q => q.timesDone);
                case "g_members": return g.members.Count;
                case "g_rich": return Bank.Get(g.bank, CurrencyPrefab);
                default: return 0;
            }
        }
    }
}
