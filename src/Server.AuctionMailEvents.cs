/*
 * Runs the server side of auction buying and cancelling, trader payments, player mail, scheduled
 * guild events and guild views. Every handler checks a request against the shared _data store,
 * changes it, sets _dirty and then pushes fresh state to the clients affected. Currency moves
 * through Bank under CurrencyPrefab. Coins the client already took from the bag arrive as fromBag
 * or bag and are handed back with RefundBag when a request fails. EventTick starts, warns about
 * and ends events. Kills, actions, talks and contributions build guild progress in Events.current
 * until CheckEventDone pays out.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ValheimNPCs
{
    static partial class Server
    {
        // Comerciante: o que o cliente contou como pago pelo banco sai do banco.
        static void OnTraderPay(long sender, PlayerData pl, string prefab, long amount)
        {
            // Zero or negative amounts change nothing, and the client then gets no trader_paid
            // reply.
            if (amount <= 0) return;
            // The bank is charged only when TraderBank is on and the prefab matches an allowed
            // bank item, ignoring case; in every other case the reply is still sent without
            // touching any balance.
            if (Plugin.TraderBank.Value && AllowedBankItems().Any(x => string.Equals(x, prefab, StringComparison.OrdinalIgnoreCase)))
            {
                long have = Bank.Get(pl.bank, prefab);
                // The charge is capped at what the bank holds. With 30 in the bank and 50 claimed,
                // 30 is removed and the 20 shortfall is only logged.
                long take = Math.Min(have, amount);
                if (take < amount) Plugin.Log.LogWarning($"{pl.name} comprou no comerciante contando com {amount} {prefab} do banco, mas só tinha {have}.");
                if (take > 0) Bank.Add(pl.bank, prefab, -take);
                _dirty = true;
            }
            // The reply echoes the amount the client asked for, not the amount actually taken.
            SendState(pl);
            var p = Pkg("trader_paid");
            p.Write(amount);
            Send(sender, p);
        }

        /// <summary>
        /// Debits from the bank only the part of total that the bag did not cover.
        /// </summary>
        static void Charge(PlayerData pl, long total, long fromBag) {
            // The bag share is clamped to between 0 and total. For total 100 and fromBag 30, 70 is
            // debited; for fromBag 150, min(150, 100) leaves 0 to debit.
            long intake = total - Math.Min(Math.Max(0, fromBag), Math.Max(0, total));
            if (intake != 0) Bank.Add(pl.bank, CurrencyPrefab, -intake);
        }

        static void OnBuy(long sender, PlayerData pl, long id, long fromBag)
        {
            // A negative bag amount from the client is treated as zero, so it cannot lower the
            // price that is checked or charged.
            fromBag = Math.Max(0, fromBag);
            var l = _data.listings.Find(x => x.id == id);
            // A listing that is missing or already past expiresAt counts as gone even if
            // ExpireListings has not run yet. The bag coins are refunded and the list is resent so
            // the client drops the stale entry.
            if (l == null || l.expiresAt <= Now) { RefundBag(sender, fromBag); Msg(sender, "msg_auc_gone"); SendListings(sender); return; }
            if (l.sellerId == pl.id) { RefundBag(sender, fromBag); Msg(sender, "msg_auc_own"); return; }
            // Only the part not already paid from the bag must be in the bank. Price 100 with 40
            // from the bag needs 60 in the bank.
            if (Bank.Get(pl.bank, CurrencyPrefab) < l.price - fromBag)
            { RefundBag(sender, fromBag); Msg(sender, "msg_no_funds"); return; }
            // The listing is removed before any money moves, so a second buy of the same id finds
            // nothing and takes the gone path.
            _data.listings.Remove(l);
            Charge(pl, l.price, fromBag);
            var seller = GetPlayer(l.sellerId, l.sellerName);
            // The tax is used as a whole percentage and can vary with the seller's VIP level.
            int tax = VipRules.Tax(Plugin.SaleTax.Value, VipOf(seller));
            // Integer division rounds the tax down. Price 99 at 5% gives 495 / 100 = 4 tax, so the
            // seller gains 95; the tax part is never paid to anyone.
            long gain = l.price - l.price * tax / 100;
            Bank.Add(seller.bank, CurrencyPrefab, gain);
            // The seller's sold statistic counts the net gain, not the listed price.
            seller.stats.sold += gain;
            _dirty = true;
            SendItem(sender, l.item);
            string what = $"{l.itemName} x{l.stack}";
            Msg(sender, "msg_auc_bought", what);
            SendState(pl);
            SendListings(sender);
            MsgPlayer(seller.id, "msg_auc_sold", what, $"{gain} {ItemUtil.SharedName(CurrencyPrefab)}");
            SendState(seller);
        }

        /// <summary>
        /// Ownership is checked here, not expiry, so an owner can still pull back a listing whose
        /// time has passed but which has not been expired yet.
        /// </summary>
        static void OnCancel(long sender, PlayerData pl, long id)
        {
            var l = _data.listings.Find(x => x.id == id);
            if (l == null) { SendListings(sender); return; }
            bool own = l.sellerId == pl.id;
            // A stranger who is not an admin is ignored without any message.
            if (!own && !IsAdmin(sender)) return;
            _data.listings.Remove(l);
            _dirty = true;
            // The owner gets the item straight back, while an admin cancel puts it in the seller's
            // mailbox with reason "cancelled", even when the seller is offline.
            if (own) SendItem(sender, l.item);
            else { var seller = GetPlayer(l.sellerId, l.sellerName); seller.mail.Add(MailFromListing(l, "cancelled")); SendState(seller); }
            Msg(sender, "msg_auc_cancelled");
            SendListings(sender);
            SendState(pl);
        }

        // O item parado num leilão pertence ao vendedor: se expirar ou o admin
        // cancelar, volta para a caixa dele como item intacto.
        static MailItem MailFromListing(Listing l, string reason) => new MailItem
        { id = _data.nextId++, item = l.item, label = $"{l.itemName} x{l.stack}", reason = reason,
          prefab = l.prefab, stack = l.stack, quality = l.quality, sentAt = Now };

        // ---- correio ----

        static void OnClaim(long sender, PlayerData pl, long id)
        {
            // The mail is looked up only in the claimer's own mailbox, so nobody can claim another
            // player's id.
            var m = pl.mail.Find(x => x.id == id);
            if (m == null) return;
            // The item is removed before it pays out, so repeating the same claim finds nothing
            // and pays only once.
            pl.mail.Remove(m);
            // Attached currency goes into the bank; the item, if any, is sent separately after it.
            if (m.currency > 0) { Bank.Add(pl.bank, CurrencyPrefab, m.currency); Msg(sender, "msg_mail_money", $"{m.currency} {ItemUtil.SharedName(CurrencyPrefab)}"); }
            if (m.HasItem) SendItem(sender, m.item);
            _dirty = true;
            SendState(pl);
        }

        // Lista de quem pode receber correio (todos exceto o remetente).
        static void SendPlayers(long sender, PlayerData pl)
        {
            // The sender and players without a name are left out, and the list is sorted by name
            // ignoring case.
            var all = _data.players.Where(p => p.id != pl.id && !string.IsNullOrEmpty(p.name))
                      .OrderBy(p => p.name, StringComparer.OrdinalIgnoreCase).ToList();
            var pkg = Pkg("mail_players");
            // The packet holds a count followed by one id and name pair per player, which the
            // client has to read in that same order.
            pkg.Write(all.Count);
            foreach (var p in all) { pkg.Write(p.id); pkg.Write(p.name); }
            Send(sender, pkg);
        }

        static void OnMailSend(long sender, PlayerData pl, ZPackage pkg)
        {
            // The packet fields must be read in this exact order: recipient, text, item, prefab,
            // name, stack, quality, currency to send and coins already taken from the bag.
            long toId = pkg.ReadLong();
            // Angle brackets are stripped and the text is trimmed before the 500-character cap, so
            // the cap counts the cleaned text.
            var text = (pkg.ReadString() ?? "").Replace("<", "").Replace(">", "").Trim();
            if (text.Length > 500) text = text.Substring(0, 500);
            var item = pkg.ReadString(); var pf = pkg.ReadString();
            var nm = pkg.ReadString(); int stk = pkg.ReadInt(); int q = pkg.ReadInt();
            nm = (nm ?? "").Replace("<", "").Replace(">", ""); if (nm.Length > 80) nm = nm.Substring(0, 80);
            // Both values are clamped to zero or more, so a negative amount can neither pull money
            // from the recipient nor credit the sender.
            long intake = Math.Max(0, pkg.ReadLong()), bag = Math.Max(0, pkg.ReadLong());   // modo Pagar
            bool hasItem = !string.IsNullOrEmpty(item);
            // The fee is skipped when the sender's VIP has MailFree; a negative configured fee
            // counts as zero.
            long fee = (VipOf(pl)?.MailFree ?? false) ? 0 : Math.Max(0, Plugin.MailFee.Value);
            string fail = null;
            PlayerData to;
            // Checks run in order: bad or self recipient, empty letter, full recipient mailbox,
            // then funds; only the first failure is reported.
            if (!Players.TryGetValue(toId, out to) || toId == pl.id) fail = "msg_mail_no_player";
            else if (!hasItem && intake == 0 && text.Length == 0) fail = "msg_mail_empty";
            else if (to.mail.Count >= MailMax) fail = "msg_mail_full";
            else if (Bank.Get(pl.bank, CurrencyPrefab) < intake + fee - bag) fail = "msg_no_funds";
            // On any failure the item the client already handed over and the bag coins go back, so
            // nothing is lost.
            if (fail != null)
            { if (hasItem) SendItem(sender, item); RefundBag(sender, bag); Msg(sender, fail); return; }
            // Charge works on intake plus fee minus bag. Intake 200, fee 10 and bag 50 need and
            // take 160 from the bank.
            Charge(pl, intake + fee, bag);
            // A letter with text only keeps empty item fields and a stack of 0; quality is at
            // least 1 either way.
            to.mail.Add(new MailItem
            { id = _data.nextId++, item = hasItem ? item : "", label = hasItem ? $"{nm} x{stk}" : "",
              reason = "mail", from = pl.name, text = text,
              currency = intake, prefab = hasItem ? (pf ?? "") : "",
              stack = hasItem ? Math.Max(1, stk) : 0, quality = Math.Max(1, q), sentAt = Now
            });
            _dirty = true;
            Msg(sender, "msg_mail_sent", to.name);
            // The recipient is told by name and both mailboxes are resent, so both panels update.
            MsgPlayer(to.id, "msg_mail_new", pl.name);
            SendState(to);
            SendState(pl);
        }

        // Leilões vencidos voltam ao correio do vendedor.
        static void ExpireListings()
        {
            long now = Now;
            // Expired listings are gathered into a list first, because removing items while still
            // looping over _data.listings would break the loop.
            var expired = _data.listings.Where(l => l.expiresAt <= now).ToList();
            if (expired.Count == 0) return;
            foreach (var l in expired)
            {
                _data.listings.Remove(l);
                var seller = GetPlayer(l.sellerId, l.sellerName);
                string what = $"{l.itemName} x{l.stack}";
                // Each expired item goes to the seller's mail intact, with reason "expired",
                // whether the seller is online or not.
                seller.mail.Add(MailFromListing(l, "expired"));
                MsgPlayer(seller.id, "msg_auc_expired", what);
                SendState(seller);
            }
            // _dirty is set once after the whole batch, and only when at least one listing
            // expired.
            _dirty = true;
        }

        // ========================================================================
        //  Agenda (eventos semanais)
        // ========================================================================

        static EventFile Events => _data.events ?? (_data.events = new EventFile());
        /// <summary>
        /// Null when no event is running or its quest id is no longer in Quests; callers rely on
        /// this to treat the event as inactive.
        /// </summary>
        static QuestDef EventQuest
        { get { QuestDef d; return Events.current != null && Quests.TryGetValue(Events.current.quest, out d) ? d : null; } }

        static void NormalizeEvents()
        {
            var ef = Events;
            if (ef.schedules == null) ef.schedules = new List<EventSchedule>();
            if (ef.history == null) ef.history = new List<EventResult>();
            if (ef.current != null && ef.current.guilds == null) ef.current.guilds = new List<GuildEventProgress>();
            // An event whose quest has been removed is dropped, so later code can look up its
            // definition without checking.
            if (ef.current != null && !Quests.ContainsKey(ef.current.quest ?? "")) ef.current = null;
        }

        // Avisa todo o servidor ("avisar no chat" do evento).
        static void Announce(string key, string a = "", string b = "", string c = "")
        {
            // Does nothing when there is no routed RPC instance or chat announcements are off in
            // the config.
            if (ZRoutedRpc.instance == null || !Plugin.AnnounceChat.Value) return;
            var p = Pkg("announce"); p.Write(key); p.Write(a ?? ""); p.Write(b ?? ""); p.Write(c ?? "");
            // Target 0 routes the packet to every peer; null arguments were already replaced with
            // empty strings.
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, "VNPC_S2C", new object[] { p });
        }

        // Lista de eventos enviada ao cliente conforme quem abriu ("ver progresso").
        static void SendEventView(long pid)
        {
            long peer;
            // pid is a player id and is mapped to its network peer; players who are offline get
            // nothing.
            if (!Peers.TryGetValue(pid, out peer) || !Online(peer)) return;
            var v = new EventView();
            var cur = Events.current;
            if (cur != null && EventQuest != null)
            { v.quest = cur.quest; v.endsAt = cur.endsAt;
              // Finishing guilds are listed by completion time; a guild that no longer exists
              // shows as "?".
              v.finishers = cur.guilds.Where(x => x.completedAt > 0).OrderBy(x => x.completedAt)
                            .Select(x => GuildById(x.guild)?.name ?? "?").ToList();
              var g = GuildOf(pid);
              v.inGuild = g != null;
              var gp = g != null ? cur.guilds.Find(x => x.guild == g.id) : null;
              if (gp != null) { v.progress = gp.progress; v.done = gp.completedAt > 0; }
            }
            // Only admins see the schedules and the last 10 history entries; with 25 entries, the
            // first 15 are skipped.
            if (IsAdmin(peer)) { v.schedules = Events.schedules; v.history = Events.history.Skip(Math.Max(0, Events.history.Count - 10)).ToList(); }
            var pkg = Pkg("event");
            pkg.Write(Json.Serialize(v, false));
            Send(peer, pkg);
        }

        // Manda o estado do evento a todos os jogadores online (no início e no
        // fim, para a seção aparecer/sumir sem precisar reabrir o painel).
        static void BroadcastEvent()
        {
            // Keys are copied to a list first, so the loop reads a fixed snapshot of Peers.
            foreach (var pid in Peers.Keys.ToList()) SendEventView(pid);
        }

        // Atualiza os membros de uma guild (contribuição de coleta).
        static void SyncEventGuild(GuildData g)
        { foreach (var m in g.members) SendEventView(m.id); }

        /// <summary>
        /// Contributing and viewing are open to every player; all other operations require an
        /// admin.
        /// </summary>
        static void OnEvent(long sender, PlayerData pl, string op, ZPackage pkg)
        {
            if (op == "ev_contrib")
            { EventContribute(sender, pl, pkg.ReadInt(), pkg.ReadInt()); return; }
            if (op == "ev_view")
            { SendEventView(pl.id); return; }
            if (!IsAdmin(sender))
            { Msg(sender, "msg_not_admin"); return; }
            if (op == "ev_start")
            { StartEvent(sender, pkg.ReadString(), pkg.ReadSingle()); return; }
            if (op == "ev_stop")
            { if (Events.current != null) EndEvent(); return; }
            if (op == "ev_sched_add")
            {
                // The id is "e_" plus the first 8 hex characters of a new GUID. The day is clamped
                // to -1..6, where -1 means every day, and the length to at least 0.1 hours. The
                // fields are read in the order quest, day, time, hours.
                var s = new EventSchedule
                {
                    id = "e_" + Guid.NewGuid().ToString("N").Substring(0, 8),
                    quest = pkg.ReadString(),
                    day = Math.Max(-1, Math.Min(6, pkg.ReadInt())),
                    time = pkg.ReadString(),
                    hours = Math.Max(0.1f, pkg.ReadSingle())
                };
                int h, m;
                if (!Quests.ContainsKey(s.quest ?? "") || !TryTime(s.time, out h, out m))
                { Msg(sender, "msg_ev_bad_schedule"); return; }
                // Sem isso, adicionar entre uma janela que abriu e fechou antes de
                // a fazer reviver o evento recém-agendado na janela seguinte.
                if (SchedulePassedToday(s)) s.lastRun = DateTime.Now.ToString("yyyyMMdd");
                Events.schedules.Add(s);
                _dirty = true;
                Msg(sender, "msg_ev_scheduled");
                SendEventView(pl.id);
            }
            else if (op == "ev_sched_del")
            {
                string id = pkg.ReadString();
                // _dirty is set only if something was actually removed; the view is resent either
                // way.
                if (Events.schedules.RemoveAll(s => s.id == id) > 0) _dirty = true;
                SendEventView(pl.id);
            }
        }

        /// <summary>
        /// Accepts only "H:M" with hours 0–23 and minutes 0–59; "20:30" gives 20 and 30, while
        /// "24:00" or "20" fail.
        /// </summary>
        static bool TryTime(string s, out int h, out int m)
        {
            h = m = 0;
            var parts = (s ?? "").Trim().Split(':');
            return parts.Length == 2 && int.TryParse(parts[0], out h) && int.TryParse(parts[1], out m)
                   && h >= 0 && h < 24 && m >= 0 && m < 60;
        }

        // Já passou do horário (ou da janela) hoje?
        static bool SchedulePassedToday(EventSchedule s)
        {
            // Uses the server's local clock, the same one EventTick uses for its start window.
            var now = DateTime.Now;
            // Returns false on any other weekday, so a schedule for another day is never marked as
            // already run.
            if (s.day >= 0 && (int)now.DayOfWeek != s.day) return false;
            int h, m;
            return TryTime(s.time, out h, out m) && now >= now.Date.AddHours(h).AddMinutes(m);
        }

        static void StartEvent(long sender, string questId, float hours)
        {
            // A sender of 0 means the schedule started the event, so failures stay silent instead
            // of sending a message.
            if (Events.current != null) { if (sender != 0) Msg(sender, "msg_ev_running"); return; }
            QuestDef def;
            if (!Quests.TryGetValue(questId ?? "", out def))
            { if (sender != 0) Msg(sender, "msg_quest_unknown"); return; }
            hours = Math.Max(0.1f, hours);
            Events.current = new ActiveEvent
            { quest = def.id, startedAt = Now, endsAt = Now + (long)(hours * 3600f) };
            _dirty = true;
            // The hours are formatted without culture, with one optional decimal: 1.5 gives "1.5"
            // and 2 gives "2".
            Announce("ann_ev_start", def.title, hours.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture), "@rw:" + def.id);
            BroadcastEvent();
        }

        static void EndEvent()
        {
            var cur = Events.current;
            var def = EventQuest;
            // current is cleared before the broadcast, so clients lose the event section, and late
            // progress calls see no active quest.
            Events.current = null;
            if (cur != null)
            {
                var done = cur.guilds.Where(x => x.completedAt > 0).OrderBy(x => x.completedAt)
                            .Select(x => GuildById(x.guild)?.name ?? "?").ToList();
                Events.history.Add(new EventResult
                {
                    quest = cur.quest, title = def?.title ?? cur.quest,
                    startedAt = cur.startedAt, endedAt = Now, finishers = done
                });
                int keep = Math.Max(0, Plugin.EventHistory.Value);
                // Only the newest EventHistory entries are kept; a setting of 0 empties the
                // history.
                if (Events.history.Count > keep) Events.history.RemoveRange(0, Events.history.Count - keep);
                // The announcement names at most the first 10 finishing guilds, and uses a
                // separate key when none finished.
                Announce(done.Count > 0 ? "ann_ev_end" : "ann_ev_end_none",
                    def?.title ?? cur.quest, done.Count.ToString(), string.Join(", ", done.Take(10)));
            }
            _dirty = true;
            BroadcastEvent();
        }

        static void EventTick()
        {
            if (_data == null) return;
            NormalizeEvents();
            var cur = Events.current;
            if (cur != null)
            {
                // Once time is up the event ends here, and no schedule is looked at in the same
                // tick.
                if (Now >= cur.endsAt) { EndEvent(); return; }
                int warn = Plugin.EventWarnMinutes.Value;
                // The warned flag is saved, so the warning is announced once per event, even
                // across restarts.
                if (!cur.warned && warn > 0 && cur.endsAt - Now <= warn * 60L)
                {
                    cur.warned = true; _dirty = true;
                    Announce("ann_ev_warn", EventQuest?.title ?? "", QuestText.Time(cur.endsAt - Now));
                }
                return;
            }
            // Janela de disparo: de HH:MM até +30min, pra reiniciar o servidor no
            // meio da janela não engolir o evento do dia.
            var now = DateTime.Now;
            string today = now.ToString("yyyyMMdd");
            foreach (var s in Events.schedules)
            {
                // lastRun holds today's date, so each schedule fires at most once a day.
                if (s.lastRun == today || (s.day >= 0 && (int)now.DayOfWeek != s.day)) continue;
                int h, m;
                if (!TryTime(s.time, out h, out m)) continue;
                var start = now.Date.AddHours(h).AddMinutes(m);
                // The event fires only from HH:MM to 30 minutes after. With "20:00", a tick at
                // 20:10 starts it, but one at 20:31 skips it for the day.
                if (now < start || now > start.AddMinutes(30)) continue;
                // lastRun is set before starting, so even a start that fails, for example on an
                // unknown quest, is not retried today.
                s.lastRun = today; _dirty = true;
                StartEvent(0, s.quest, s.hours);
                // Only one schedule fires per tick, because a second one would be rejected as
                // already running.
                return;
            }
        }

        // Progresso do evento da guild (cria na hora que alguém da guild toca).
        static GuildEventProgress EventProgressOf(GuildData g, QuestDef def)
        {
            var cur = Events.current;
            // Needs Events.current to be set; callers only get here while EventQuest is not null.
            var gp = cur.guilds.Find(x => x.guild == g.id);
            if (gp == null)
            {
                // The list starts with one zero per objective.
                gp = new GuildEventProgress { guild = g.id, progress = new List<int>(new int[def.objectives.Count]) };
                cur.guilds.Add(gp);
            }
            while (gp.progress.Count < def.objectives.Count) gp.progress.Add(0);
            return gp;
        }

        // Quem abate contribui para a guild dele.
        static void EventKill(long pid, string prefab)
        {
            EventStep(pid, (o, i, gp) =>
            {
                // Each matching kill adds 1 until the objective's amount is reached.
                if (!o.IsKill || !QuestRules.Match(o.target, prefab) || gp.progress[i] >= o.amount) return false;
                gp.progress[i]++; return true;
            });
        }

        // Ações contam de acordo com `type` + `target`.
        static void EventAction(long pid, string type, string prefab, int count)
        {
            EventStep(pid, (o, i, gp) =>
            {
                if (o.type != type || !QuestRules.MatchAny(o.target, prefab) || gp.progress[i] >= o.amount) return false;
                // Adds count but never goes past the amount: at 8 of 10, a count of 5 gives 10.
                gp.progress[i] = Math.Min(o.amount, gp.progress[i] + count); return true;
            });
        }

        // Falar com o alvo completa o objetivo de conversa.
        static void EventTalk(long pid, string uid, string name)
        {
            EventStep(pid, (o, i, gp) =>
            {
                // Since && binds tighter than ||, this skips when neither uid nor name matches, or
                // when the objective is already full.
                if (!o.IsTalk || (!QuestRules.Match(o.target, uid) && !QuestRules.Match(o.target, name) || gp.progress[i] >= o.amount)) return false;
                gp.progress[i] = o.amount; return true;
            });
        }

        static void EventStep(long pid, Func<QuestObjective, int, GuildEventProgress, bool> step)
        {
            var def = EventQuest; var g = def != null ? GuildOf(pid) : null;
            // Nothing counts without an event quest, without a guild, or after endsAt, even if
            // EventTick has not ended the event yet.
            if (g == null || Events.current.endsAt <= Now) return;
            var gp = EventProgressOf(g, def);
            if (gp.completedAt > 0) return;
            bool any = false;
            // Every objective is offered the same action, so one kill can advance several
            // objectives.
            for (int i = 0; i < def.objectives.Count; i++) if (step(def.objectives[i], i, gp)) any = true;
            if (!any) return;
            // The player is listed as a helper once, and gains the events stat when the guild
            // finishes.
            if (!gp.helpers.Contains(pid)) gp.helpers.Add(pid);
            _dirty = true;
            CheckEventDone(g, def, gp, pid);
            SyncEventGuild(g);
        }

        /// <summary>
        /// Moves items the client already gave up into the guild's collect objective, and returns
        /// anything that cannot be used.
        /// </summary>
        static void EventContribute(long sender, PlayerData pl, int index, int amount)
        {
            var def = EventQuest; var g = GuildOf(pl.id);
            if (def == null || index < 0 || index >= def.objectives.Count || amount <= 0) return;
            string prefab = QuestRules.FirstTarget(def.objectives[index].target);
            var gp = g != null && Events.current.endsAt > Now ? EventProgressOf(g, def) : null;
            // Items come back whole when there is no guild, the event has ended, the guild already
            // finished, or the objective is not a collect type.
            if (gp == null || gp.completedAt > 0 || !def.objectives[index].IsCollect)
            { GiveBack(sender, prefab, amount); return; }
            int room = Math.Max(0, def.objectives[index].amount - gp.progress[index]);
            // Only the remaining room is used: objective 50, progress 45, 10 sent, 5 taken and 5
            // given back.
            int take = Math.Min(amount, room);
            gp.progress[index] += take;
            if (amount - take > 0) GiveBack(sender, prefab, amount - take);
            if (take > 0)
            {
                if (!gp.helpers.Contains(pl.id)) gp.helpers.Add(pl.id);
                Msg(sender, "msg_g_contributed", take.ToString(), ItemUtil.SharedName(prefab));
                _dirty = true;
                CheckEventDone(g, def, gp, pl.id);
            }
            // The guild's members get the new progress even when nothing was taken.
            SyncEventGuild(g);
        }

        static void CheckEventDone(GuildData g, QuestDef def, GuildEventProgress gp, long lastHelper)
        {
            // Returns at the first objective still short of its amount; the guild finishes only
            // when all are met.
            for (int i = 0; i < def.objectives.Count; i++)
                if (gp.progress[i] < def.objectives[i].amount) return;
            // Setting completedAt stops any later progress for this guild.
            gp.completedAt = Now;
            // The currency reward goes to the guild bank, not to a player.
            if (def.rewardCurrency > 0) Bank.Add(g.bank, CurrencyPrefab, def.rewardCurrency);
            PlayerData leader;
            // Prêmio em itens vai pelo correio do líder.
            if (def.rewardItems.Count > 0 && Players.TryGetValue(g.leader, out leader))
            { MailRewards(leader, def); SendState(leader); }
            // The rank counts this guild too, since completedAt is already set: the first guild to
            // finish is rank 1.
            int rank = Events.current.guilds.Count(x => x.completedAt > 0);
            g.eventsDone++;
            foreach (long hid in gp.helpers)
            { PlayerData p; if (Players.TryGetValue(hid, out p)) p.stats.events++; }
            GLog(g, "", "glog_event_done", def.title);
            // The guild XP is credited together with the player whose action finished the event.
            AddGuildXp(g, lastHelper, Plugin.EventXp.Value);
            foreach (var m in g.members)
            { PlayerData p; if (Players.TryGetValue(m.id, out p)) SendState(p); }
            Announce("ann_ev_guild_done", g.name, def.title, rank.ToString());
            BroadcastEvent();
        }
        /// <summary>
        /// Returns null for a null or empty id, or when no guild has it.
        /// </summary>
        static GuildData GuildById(string id)
            => string.IsNullOrEmpty(id) ? null : _data.guilds.Find(g => g.id == id);

        /// <summary>
        /// Returns the first guild that lists pid as a member, or null when _data is not loaded
        /// yet.
        /// </summary>
        static GuildData GuildOf(long pid)
            => _data?.guilds.Find(g => g.Member(pid) != null);

        // Convidado cuja entrada de graça ainda vale (convite temporário).
        static GuildData GuestGuildOf(long pid)
            => _data?.guilds.Find(g => g.IsGuest(pid, Now));

        /// <summary>
        /// The player counts as online only when a peer is known for them and that peer is online.
        /// </summary>
        static bool IsOnline(long pid)
            => Peers.TryGetValue(pid, out long peer) && Online(peer);

        static void GLog(GuildData g, string name, string key, string a = "", string b = "")
        {
            // Null names and arguments are stored as empty strings.
            g.log.Add(new GuildLog { at = Now, name = name ?? "", key = key, a = a ?? "", b = b ?? "" });
            // Keeps the newest 100 entries by dropping the oldest ones.
            if (g.log.Count > 100) g.log.RemoveRange(0, g.log.Count - 100);
            _dirty = true;
        }

        // --- broadcast de guild (membros + convidados, sem duplicar) ---
        static IEnumerable<long> Audience(GuildData g)
            => g.members.Select(m => m.id).Concat(g.guests.Where(x => x.until > Now).Select(x => x.id)).Distinct();

        // Envia um recado a todos da guild.
        static void MsgGuild(GuildData g, string key, string a = "", string b = "")
        {
            // Goes through Audience, so guests whose time has passed are skipped and nobody gets
            // the message twice.
            foreach (long id in Audience(g)) MsgPlayer(id, key, a, b);
        }

        // --- interface de guilds: tudo é calculado no servidor ---
        static void SendGuildView(long pid)
        {
            long peer;
            if (!Peers.TryGetValue(pid, out peer) || !Online(peer)) return;
            var view = new GuildView();
            var g = GuildOf(pid);
            // The online flags are written into the shared member objects before they are sent, so
            // they reflect this moment.
            if (g != null) { foreach (var m in g.members) m.online = IsOnline(m.id); view.guild = g; }
            else
            {
                var gg = GuestGuildOf(pid);
                if (gg != null)
                {
                    foreach (var m in gg.members) m.online = IsOnline(m.id);
                    view.guestOnly = true;
                    view.guestUntil = gg.guests.Find(x => x.id == pid)?.until ?? 0;
                    // A guest gets a new GuildData holding only these fields; its member and guest
                    // collections are the real guild's own.
                    view.guild = new GuildData {
                        id = gg.id, name = gg.name, tag = gg.tag, color = gg.color,
                        motd = gg.motd, leader = gg.leader, level = gg.level, xp = gg.xp,
                        members = gg.members, guests = gg.guests
                    };
                }
            }
            // Invites are collected from every guild, so a player sees all pending invites,
            // including those from other guilds.
            foreach (var gl in _data.guilds)
                foreach (var inv in gl.invites.Where(i => i.id == pid))
                    view.myInvites.Add(new GuildInvite { guildId = gl.id, id = pid, name = gl.name, guest = inv.guest, by = inv.by, at = inv.at });
            var pkg = Pkg("guild");
            pkg.Write(Json.Serialize(view, false));
            Send(peer, pkg);
            // The event view also goes out while an event runs or the viewer is an admin.
            if (Events.current != null || IsAdmin(peer))
                SendEventView(pid);
        }

        // Sincroniza todos os afetados por uma mudança de guild ou convite.
        static void SyncGuild(GuildData g, bool tags = false)
        {
            // Members, current guests and invitees each get one view, with duplicates removed; a
            // null guild just marks the data dirty.
            if (g != null)
                foreach (long pid in Audience(g).Concat(g.invites.Select(i => i.id)).Distinct().ToList())
                    SendGuildView(pid);
            _dirty = true;
            // Only changes that affect tags also broadcast tags and territories to everyone.
            if (!tags) return;
            BroadcastTags();
            BroadcastTerritories();
        }
    }
}
