/*
 * Keeps per-prefab balances in a list, matching prefab names case-insensitively: Get returns a
 * balance or 0 when absent, and Add applies a signed change, creating the entry on first use.
 */
using System;
using System.Collections.Generic;
// The rules of the players' deposits: with no balance - the entry is deleted.
namespace ValheimNPCs
{
    internal static class Bank
    {
        internal static long Get(List<BankEntry> bank, string prefab)
        {
            return bank.Find(b => string.Equals(b.prefab, prefab, StringComparison.OrdinalIgnoreCase))?.amount ?? 0;
        }

        internal static void Add(List<BankEntry> bank, string prefab, long delta)
        {
            BankEntry e = bank.Find(b => string.Equals(b.prefab, prefab, StringComparison.OrdinalIgnoreCase));
            if (e == null)
            {
                e = new BankEntry { prefab = prefab };
                bank.Add(e);
            }

            // The balance never goes negative: 5 + (-8) gives 0, so the entry is then removed.
            e.amount = Math.Max(0L, e.amount + delta);
            if (e.amount == 0)
            {
                bank.Remove(e);
            }
        }
    }
}
