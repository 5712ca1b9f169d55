using System.Linq;
using HarmonyLib;

// Trader bank:
//  - TraderCoinsPatch makes StoreGui count banked coins as purchasing power.
//  - TraderBuyPatch asks the server to pay the shortfall after the item arrives.
namespace ValheimNPCs
{
    [HarmonyPatch]
    internal static class TraderCoinsPatch
    {
        private static System.Reflection.MethodBase TargetMethod()
        {
            return AccessTools.Method(typeof(StoreGui), "GetPlayerCoins");                 // the patch is skipped if the game no longer has it
        }

        private static bool Prepare() { return TargetMethod() != null; }

        /// <summary>
        /// The sum is done in long and capped. 50 in the bag plus 3,000,000,000 banked gives
        /// int.MaxValue.
        /// </summary>
        private static void Postfix(StoreGui __instance, ref int __result)
        {
            // Pending payments are already subtracted from this figure.
            long bank = TraderBank.Available(TraderBank.CoinOf(__instance));
            if (bank > 0) __result = (int)System.Math.Min((long)int.MaxValue, __result + bank);
        }
    }

    internal static class TraderBank
    {
        internal static long Pending;                                                      // requested payments not yet settled

        internal static string CoinOf(StoreGui store)
        {
            return store != null && store.m_coinPrefab != null ? store.m_coinPrefab.gameObject.name : "";
        }

        // Only the currencies the server lists as bank items count.
        internal static long Available(string coin)
        {
            if (!Client.Ready || !Client.TraderBank || string.IsNullOrEmpty(coin)
                || !Client.BankItems.Any(x => string.Equals(x, coin, System.StringComparison.OrdinalIgnoreCase))) return 0;
            return System.Math.Max(0L, Client.Balance(coin, false) - Pending);             // never offer the same gold twice
        }

        internal static int CountBag(string sharedName)
        {
            var player = Player.m_localPlayer;
            return player != null ? player.GetInventory().CountItems(sharedName, -1, true) : 0;
        }
    }

    [HarmonyPatch]
    internal static class TraderBuyPatch
    {
        private static readonly AccessTools.FieldRef<StoreGui, Trader.TradeItem> Selected =
            AccessTools.FieldRefAccess<StoreGui, Trader.TradeItem>("m_selectedItem");

        private sealed class Before
        {
            public string Coin, CoinName, ItemName;
            public int Coins, Items, Price;
        }

        private static System.Reflection.MethodBase TargetMethod()
        {
            return AccessTools.Method(typeof(StoreGui), "BuySelectedItem");
        }

        private static bool Prepare() { return TargetMethod() != null; }

        /// <summary>
        /// A snapshot is taken only when the bank has coins and the bag alone is short. A null
        /// state makes the postfix do nothing.
        /// </summary>
        private static void Prefix(StoreGui __instance, out Before __state)
        {
            __state = null;
            var entry = Selected(__instance);
            string coin = TraderBank.CoinOf(__instance);
            if (entry == null || entry.m_prefab == null || TraderBank.Available(coin) <= 0) return;
            // m_coinPrefab is non-null here, because otherwise CoinOf gave "" and Available
            // returned 0.
            string coinName = __instance.m_coinPrefab.m_itemData.m_shared.m_name;
            int coins = TraderBank.CountBag(coinName);
            if (coins >= entry.m_price) return;                                            // vanilla can pay by itself; no bank role
            var item = entry.m_prefab.m_itemData.m_shared.m_name;
            __state = new Before { Coin = coin, CoinName = coinName, ItemName = item, Coins = coins,
                Items = TraderBank.CountBag(item), Price = entry.m_price };
        }

        private static void Postfix(Before __state)
        {
            if (__state == null || TraderBank.CountBag(__state.ItemName) <= __state.Items) return;    // the purchase did not go through
            // These are the coins the bag spent. With 30 before and 0 after, the bag paid 30, so a
            // price of 100 leaves 70 owed.
            int fromBag = System.Math.Max(0, __state.Coins - TraderBank.CountBag(__state.CoinName));
            long owe = __state.Price - fromBag;                                               // the server pays only what the bag could not
            if (owe <= 0) return;
            TraderBank.Pending += owe;                                                     // held back until the server answers
            // The lambda captures the snapshot and the amount, so later purchases cannot change
            // what is sent.
            Client.Send("trader_pay", w => {
                w.Write(__state.Coin); w.Write(owe);
            });
            Player.m_localPlayer?.Message(MessageHud.MessageType.TopLeft,
                Translations.F("trader_bank_paid", owe, ItemUtil.ItemName(__state.Coin)));
        }
    }
}
