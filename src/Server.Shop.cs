/*
 * Answers ranking requests and runs the NPC shops. Shop definitions are loaded per world from a
 * "loja" folder into _shops, keyed by NPC name. Mutable per-item state (stock, restock clock and
 * price history) lives in _data.shops and is created lazily by StateOf. Prices are derived from
 * Factor on the stock ratio, the NPC's daily sale item and the player's VIP discount. OnShop
 * dispatches view, buy and sell requests, and each of these ends by resending the shop view.
 * ShopTick polls the shop files, restocks items and records price history, and every change sets
 * _dirty.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;

namespace ValheimNPCs
{
    // Lojas automáticas: estoque, preço dinâmico, compra e venda.
    internal static partial class Server
    {
        // Ranking de jogadores ou guildas por categoria, com cache curto.
        private static void OnRank(long sender, PlayerData pl, string cat)
        {
            // && binds tighter than ||, so the category falls back to the first one when it is
            // unknown, or when wealth ranking is off and the category ends with "_rich".
            if (!RankCategories.Contains(cat) || !Plugin.RankWealth.Value && cat.EndsWith("_rich", StringComparison.Ordinal))
                cat = RankCategories[0];
            bool guilds = cat.StartsWith("g_", StringComparison.Ordinal);
            RankCache cache;
            // The cache is rebuilt per category once it is older than BudgetPerSecond seconds of
            // Time.time. Entries with zero value are dropped. Guilds with equal value are ordered
            // by createdAt, earlier first.
            if (!Ranks.TryGetValue(cat, out cache) || Time.time - cache.At > BudgetPerSecond)
            {
                cache = new RankCache { At = Time.time };
                if (guilds)
                    cache.Guilds = _data.guilds.Select(g => new KeyValuePair<GuildData, long>(g, GuildValue(g, cat)))
                        .Where(x => x.Value > 0).OrderByDescending(x => x.Value).ThenBy(x => x.Key.createdAt).ToList();
                else
                    cache.Players = _data.players.Where(p => !string.IsNullOrEmpty(p.name))
                        .Select(p => new KeyValuePair<long, long>(p.id, PlayerValue(p, cat)))
                        .Where(x => x.Value > 0).OrderByDescending(x => x.Value).ToList();
                Ranks[cat] = cache;
            }
            int size = Plugin.RankSize.Value;
            var pkg = Pkg("rank");
            pkg.Write(cat);
            pkg.Write(Plugin.RankWealth.Value);
            if (guilds)
            {
                var mine = GuildOf(pl.id);
                var top = cache.Guilds.Take(size).ToList();
                pkg.Write(top.Count);
                foreach (var entry in top)
                {
                    pkg.Write(entry.Key.name);
                    // For g_level the number column shows the guild level rather than the ranked
                    // value.
                    pkg.Write(cat == "g_level" ? entry.Key.level : entry.Value);
                    pkg.Write("<color=" + entry.Key.color + ">[" + entry.Key.Shown + "]</color>"
                        + (cat == "g_level" ? string.Format(" · XP {0} / {1}", entry.Key.xp, GuildRules.XpForNext(entry.Key.level, Plugin.GuildXpBase.Value)) : ""));
                    // Flags the row of the requester's own guild.
                    pkg.Write(mine != null && entry.Key == mine);
                }
                // The requester's position is searched in the whole cached list, not just the
                // shown top. Index -1 becomes 0, which means unranked.
                int index = mine == null ? -1 : cache.Guilds.FindIndex(x => x.Key == mine);
                pkg.Write(index + 1);
                pkg.Write(index < 0 ? 0L : cat == "g_level" ? mine.level : cache.Guilds[index].Value);
            }
            else
            {
                // The member-to-guild map is rebuilt on every call. If an id appears in several
                // guilds, the last guild in _data.guilds wins.
                var guildOf = new Dictionary<long, GuildData>();
                foreach (var guild in _data.guilds)
                    foreach (var member in guild.members)
                        guildOf[member.id] = guild;
                var top = cache.Players.Take(size).ToList();
                pkg.Write(top.Count);
                foreach (var entry in top)
                {
                    // The player may be missing from Players, in which case the name falls back to
                    // "?".
                    PlayerData player; Players.TryGetValue(entry.Key, out player);
                    GuildData guild; guildOf.TryGetValue(entry.Key, out guild);
                    pkg.Write(player?.name ?? "?");
                    pkg.Write(entry.Value);
                    pkg.Write(guild != null ? "<color=" + guild.color + ">[" + guild.Shown + "]</color>" : "");
                    pkg.Write(entry.Key == pl.id);
                }
                int index = cache.Players.FindIndex(x => x.Key == pl.id);
                pkg.Write(index + 1);
                pkg.Write(index < 0 ? 0L : cache.Players[index].Value);
            }
            Send(sender, pkg);
        }

        /// <summary>
        /// Creates the list on _data the first time it is read, so callers never see null.
        /// </summary>
        private static List<ShopState> ShopStates => _data.shops ?? (_data.shops = new List<ShopState>());

        internal static void LoadShops()
        {
            ShopFiles.Dir = Path.Combine(Storage.WorldDir, "loja");
            _shops = ShopFiles.LoadAll();
        }

        /// <summary>
        /// Known NPCs return their live list. Empty names, or unknown names without create, get a
        /// fresh list that is not stored. With create, an example shop is generated and registered.
        /// </summary>
        private static List<ShopItem> ShopOf(string npc, bool create)
        {
            if (string.IsNullOrEmpty(npc)) return new List<ShopItem>();
            List<ShopItem> items;
            if (_shops.TryGetValue(npc, out items)) return items;
            if (!create) return new List<ShopItem>();
            items = ShopFiles.CreateExample(npc);
            _shops[npc] = items;
            return items;
        }

        private static ShopState StateOf(string npc, ShopItem item)
        {
            // State is matched on NPC and prefab, ignoring case. New state starts at the
            // configured stock with the restock clock at now. lastHistory is 0, so the next
            // ShopTick records a price at once.
            var st = ShopStates.Find(s => string.Equals(s.npc, npc, StringComparison.OrdinalIgnoreCase)
                                          && string.Equals(s.prefab, item.prefab, StringComparison.OrdinalIgnoreCase));
            if (st != null) return st;
            st = new ShopState { npc = npc, prefab = item.prefab, stock = item.stock, lastRestock = Now, lastHistory = 0 };
            ShopStates.Add(st);
            _dirty = true;
            return st;
        }

        /// <summary>
        /// Multiplier from the ratio of current to configured stock, with the ratio clamped to
        /// 0..2: factor = 1.5 - 0.5 * ratio. For a max of 10, stock 0 gives 1.5, stock 10 gives 1.0
        /// and stock 20 gives 0.5. Unlimited items (stock &lt;= 0) always use 1.
        /// </summary>
        private static float Factor(ShopItem item, int stock)
        {
            if (item.stock <= 0) return 1f;
            float cheap = Mathf.Clamp((float)stock / item.stock, 0f, 2f);
            return Mathf.Clamp(1.5f - 0.5f * cheap, 0.5f, 1.5f);
        }

        // Item do dia: muda uma vez por dia, igual para todos, por npc.
        private static string SaleOf(string npc, List<ShopItem> items)
        {
            // No sale when the percentage is zero or negative.
            if (Plugin.ShopSalePercent.Value <= 0) return "";
            var buyable = items.Where(i => i.buy > 0).OrderBy(i => i.prefab, StringComparer.Ordinal).ToList();
            // With fewer than two buyable items there is no sale.
            if (buyable.Count < 2) return "";
            // The seed combines the lowercased NPC name with the day number Now / 86400, so the
            // pick is the same for every player all day. Sorting by prefab first makes the pick
            // independent of file order.
            var rng = new System.Random((npc.ToLowerInvariant() + ":sale:" + (Now / 86400)).GetStableHashCode());
            return buyable[rng.Next(buyable.Count)].prefab;
        }

        private static long BuyPrice(string npc, List<ShopItem> items, ShopItem item, int stock)
        {
            // Example: buy 100 at factor 1.5 gives 150, and a 20% sale gives 120. The result is
            // rounded and never below 1.
            double price = item.buy * Factor(item, stock);
            if (string.Equals(SaleOf(npc, items), item.prefab, StringComparison.OrdinalIgnoreCase))
                price *= 1.0 - Plugin.ShopSalePercent.Value / 100.0;
            return Math.Max(1, (long)Math.Round(price));
        }

        private static long BuyPriceFor(PlayerData pl, long price)
        {
            // Without VIP the discount is 0. The discounted price is kept at 1 or more.
            var off = VipOf(pl)?.ShopOff ?? 0;
            return Math.Max(1, VipRules.Off(price, off));
        }

        private static long SellPrice(ShopItem item, int stock, long buyPrice)
        {
            // A sell value of 0 or less means the shop does not buy this item.
            if (item.sell <= 0) return 0;
            long sell = Math.Max(1, (long)Math.Round(item.sell * Factor(item, stock)));
            // When the item is also for sale, the sell price is capped at four fifths of the given
            // buy price using integer division. For example, buy 100 caps sell at 80.
            return item.buy > 0 ? Math.Min(sell, Math.Max(1, buyPrice * 4 / 5)) : sell;
        }

        private static int StockAfterSell(ShopItem item, ShopState st, int amount)
        {
            // Unlimited items keep their state stock. Otherwise stock grows by amount, capped at
            // twice the configured stock: max 10, stock 18, selling 5 gives 20.
            return item.stock <= 0 ? st.stock : Math.Min(item.stock * 2, st.stock + amount);
        }

        private static bool Locked(ShopItem item)
        {
            // An item with requires is locked until that global key is set, and it stays locked
            // while ZoneSystem is absent.
            return !string.IsNullOrEmpty(item.requires) && (ZoneSystem.instance == null || !ZoneSystem.instance.GetGlobalKey(item.requires));
        }

        // Pedidos da loja: ver, comprar e vender.
        private static void OnShop(long sender, PlayerData pl, string op, ZPackage pkg)
        {
            // Fields are read in the order the client writes them, and fromBag is clamped to zero
            // or more.
            if (op == "shop_view") { SendShop(sender, pkg.ReadString(), pl); return; }
            if (op == "shop_buy") { ShopBuy(sender, pl, pkg.ReadString(), pkg.ReadString(), pkg.ReadInt(), Math.Max(0L, pkg.ReadLong())); return; }
            if (op == "shop_sell") ShopSell(sender, pl, pkg.ReadString(), pkg.ReadString(), pkg.ReadInt());
        }

        private static void SendShop(long peer, string npc, PlayerData pl)
        {
            // Only NPCs with the shop role get an example shop created when first viewed.
            bool vendor = _data.npcs.Exists(n => string.Equals(n.name, npc, StringComparison.OrdinalIgnoreCase) && n.function == NpcComponent.RoleShop);
            var items = ShopOf(npc, vendor);
            var sale = SaleOf(npc, items);
            var view = new ShopView { npc = npc, salePercent = Plugin.ShopSalePercent.Value, showLocked = Plugin.ShopShowLocked.Value };
            foreach (var item in items)
            {
                var st = StateOf(npc, item);
                bool locked = Locked(item);
                // Quotes the unit price at the stock left after one purchase, the same way ShopBuy
                // prices it.
                long buy = item.buy > 0 ? BuyPriceFor(pl, BuyPrice(npc, items, item, Math.Max(0, st.stock - 1))) : 0;
                // The sell quote uses the stock after selling one unit, and the buy price at that
                // stock is used as the cap.
                int afterSell = StockAfterSell(item, st, 1);
                long sellBuySide = item.buy > 0 ? BuyPriceFor(pl, BuyPrice(npc, items, item, afterSell)) : 0;
                view.items.Add(new ShopViewItem {
                    prefab = item.prefab,
                    quality = item.quality,
                    buy = buy,
                    sell = SellPrice(item, afterSell, sellBuySide),
                    stock = item.stock > 0 ? st.stock : -1,
                    maxStock = item.stock,
                    sale = string.Equals(sale, item.prefab, StringComparison.OrdinalIgnoreCase),
                    locked = locked,
                    unlock = locked ? item.requires : "",
                    history = st.history
                });
            }
            var pkg = Pkg("shop");
            pkg.Write(Json.Serialize(view, false));
            Send(peer, pkg);
        }

        private static void ShopBuy(long sender, PlayerData pl, string npc, string prefab, int amount, long fromBag)
        {
            // Buying never creates a shop.
            var items = ShopOf(npc, false);
            var item = items.Find(i => string.Equals(i.prefab, prefab, StringComparison.OrdinalIgnoreCase));
            // The amount is clamped to 1..1000.
            amount = Mathf.Clamp(amount, 1, 1000);
            if (item == null || item.buy <= 0 || Locked(item))
            { RefundBag(sender, fromBag); SendShop(sender, npc, pl); return; }
            var st = StateOf(npc, item);
            if (item.stock > 0 && st.stock < amount)
            { RefundBag(sender, fromBag); Msg(sender, "msg_shop_no_stock", st.stock.ToString()); SendShop(sender, npc, pl); return; }
            // The whole order uses one unit price taken at stock - 1, not a price that changes per
            // unit. Five units at 12 cost 60.
            long total = BuyPriceFor(pl, BuyPrice(npc, items, item, Math.Max(0, st.stock - 1))) * amount;
            // fromBag counts toward the funds, so the bank balance only has to cover total minus
            // fromBag.
            if (Bank.Get(pl.bank, CurrencyPrefab) < total - fromBag)
            { RefundBag(sender, fromBag); Msg(sender, "msg_no_funds"); return; }
            Charge(pl, total, fromBag);
            // Only limited items lose stock. The check above keeps it from going negative.
            if (item.stock > 0) st.stock -= amount;
            _dirty = true;
            // Tells the client to hand over the items with the configured quality.
            var give = Pkg("give_q");
            give.Write(item.prefab);
            give.Write(amount);
            give.Write(item.quality);
            Send(sender, give);
            // true marks a purchase; ShopSell writes false.
            var done = Pkg("shop_done");
            done.Write(true);
            done.Write(item.prefab);
            done.Write(amount);
            done.Write(total);
            Send(sender, done);
            SendState(pl);
            SendShop(sender, npc, pl);
        }

        private static void ShopSell(long sender, PlayerData pl, string npc, string prefab, int amount)
        {
            // Bad requests are dropped without returning any items.
            if (amount <= 0 || string.IsNullOrEmpty(prefab)) return;
            var items = ShopOf(npc, false);
            var item = items.Find(i => string.Equals(i.prefab, prefab, StringComparison.OrdinalIgnoreCase));
            if (item == null || item.sell <= 0 || Locked(item))
            { GiveBack(sender, prefab, amount); SendShop(sender, npc, pl); return; }
            var st = StateOf(npc, item);
            // The whole batch is priced at the stock after the full sale, so large sales get a
            // lower unit price.
            int afterSell = StockAfterSell(item, st, amount);
            long buyReference = item.buy > 0 ? BuyPriceFor(pl, BuyPrice(npc, items, item, afterSell)) : 0;
            long total = SellPrice(item, afterSell, buyReference) * amount;
            // Earnings are credited straight to the bank, with no coins given.
            Bank.Add(pl.bank, CurrencyPrefab, total);
            st.stock = afterSell;
            _dirty = true;
            var done = Pkg("shop_done");
            done.Write(false);
            done.Write(item.prefab);
            done.Write(amount);
            done.Write(total);
            Send(sender, done);
            SendState(pl);
            SendShop(sender, npc, pl);
        }

        // Reabastece e anota o preco no historico.
        private static void ShopTick(float t)
        {
            // O recarregamento também aguarda o disco em uma tarefa, a cada 3 s.
            if (_shopStamp == null)
            {
                // The file stamp is computed on a worker task at most every 3 s, and only one task
                // runs at a time.
                if (t - _lastShopFileCheck > 3f) { _lastShopFileCheck = t; _shopStamp = Task.Run(() => ShopFiles.FilesStamp()); }
            }
            else if (_shopStamp.IsCompleted)
            {
                // A faulted or cancelled task yields null, so no reload happens.
                string stamp = _shopStamp.Status == TaskStatus.RanToCompletion ? _shopStamp.Result : null;
                _shopStamp = null;
                if (stamp != null && stamp != ShopFiles.Stamp)
                {
                    _shops = ShopFiles.LoadAll();
                    Plugin.Log.LogInfo("Arquivo de loja alterado: lojas recarregadas.");
                }
            }
            // Restock and history run at most once per BudgetPerSecond seconds.
            if (t - _lastShopTick < BudgetPerSecond) return;
            _lastShopTick = t;
            long now = Now;
            foreach (var pair in _shops)
            {
                foreach (var item in pair.Value)
                {
                    var st = StateOf(pair.Key, item);
                    if (item.stock > 0)
                    {
                        long window = (long)(item.restockMinutes * 60);
                        // steps counts whole restock windows since lastRestock. A window of 0
                        // never restocks.
                        long steps = window > 0 ? (now - st.lastRestock) / window : 0;
                        if (steps > 0)
                        {
                            long add = steps * item.restock;
                            // Stock moves toward the configured value from either side by restock
                            // per window. With max 10, stock 4, restock 2 and 2 windows, stock
                            // becomes 8; stock raised by sales above the max drains the same way.
                            if (st.stock < item.stock) st.stock = (int)Math.Min(item.stock, st.stock + add);
                            else if (st.stock > item.stock) st.stock = (int)Math.Max(item.stock, st.stock - add);
                            // Only whole windows are consumed, so the remainder carries over. With
                            // 150 s elapsed and a 60 s window, the clock advances 120 s.
                            st.lastRestock += steps * window;
                            _dirty = true;
                        }
                    }
                    else st.lastRestock = now;
                    // Samples the buy price at the current stock once an hour and keeps the last
                    // 24 samples.
                    if (item.buy > 0 && now - st.lastHistory >= 3600)
                    {
                        st.history.Add(BuyPrice(pair.Key, pair.Value, item, st.stock));
                        while (st.history.Count > 24) st.history.RemoveAt(0);
                        st.lastHistory = now;
                        _dirty = true;
                    }
                }
            }
        }
    }
}
