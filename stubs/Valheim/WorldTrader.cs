// Stand-in for the game Valheim (a trader, Haldor, whose store sells a few items for coins through StoreGui):
// written from the plug-in's calls, not from the game.
using System;
using UnityEngine;

public static class TraderPrefabs
{
    static GameObject s_haldor;

    public static GameObject Haldor(Func<string, GameObject> item)
    {
        if (s_haldor != null) return s_haldor;
        s_haldor = CharacterPrefabs.New("Haldor");
        s_haldor.AddComponent<ZNetView>();
        var t = s_haldor.AddComponent<Trader>();
        t.m_name = "Haldor";
        t.m_items.Add(new Trader.TradeItem { m_prefab = item("CapeLinen").GetComponent<ItemDrop>(), m_price = 120 });
        t.m_items.Add(new Trader.TradeItem { m_prefab = item("ArrowWood").GetComponent<ItemDrop>(), m_stack = 50, m_price = 30 });
        return s_haldor;
    }
}
