// Stand-in for the game Valheim (what the quest jobs gather, grow, cook and craft: pickables, a crop, a cooking
// station and a few recipes), made in code like the other prefabs: written from the plug-in's calls, not from the game.
using System;
using System.Collections.Generic;
using UnityEngine;

public static class FarmPrefabs
{
    static readonly List<GameObject> s_pickables = new List<GameObject>();

    /// The pickables (a bush and the grown crop): E gives their item.
    public static List<GameObject> Pickables(Func<string, GameObject> item)
    {
        if (s_pickables.Count > 0 && s_pickables[0] != null) return s_pickables;
        s_pickables.Clear();   // a new world after Engine.Reset makes them again
        foreach (var (name, drop) in new[] { ("RaspberryBush", "Raspberry"), ("Pickable_Carrot", "Carrot") })
        {
            var go = CharacterPrefabs.New(name);
            go.AddComponent<ZNetView>();
            var p = go.AddComponent<Pickable>();
            p.m_itemPrefab = item(drop);
            new GameObject("visual").transform.SetParent(go.transform, false);
            s_pickables.Add(go);
        }
        return s_pickables;
    }

    /// The pieces of WorldPrefabs.Pieces that cook and grow: a cooking station (raw meat to cooked) and a carrot sapling.
    public static void Pieces(Func<string, string, (string, int)[], Piece> make, Func<string, GameObject> item)
    {
        var station = make("piece_cookingstation", "$piece_cookingstation", new[] { ("Stone", 2) }).gameObject.AddComponent<CookingStation>();
        station.m_slots = new[] { station.transform, station.transform };
        station.m_conversion.Add(new CookingStation.ItemConversion { m_from = item("RawMeat")?.GetComponent<ItemDrop>(), m_to = item("CookedMeat")?.GetComponent<ItemDrop>(), m_cookTime = 10f });
        var plant = make("sapling_carrot", "$piece_sapling_carrot", new[] { ("CarrotSeeds", 1) }).gameObject.AddComponent<Plant>();
        plant.m_name = "Carrot sapling"; plant.m_growTime = 60f;
        plant.m_grownPrefabs = new[] { Pickables(item)[1] };
    }

    /// The recipes ObjectDB knows (crafting at a workbench).
    public static void Recipes(ObjectDB db, Func<string, GameObject> item)
    {
        Recipe R(string product, params (string, int)[] cost)
        {
            var r = ScriptableObject.CreateInstance<Recipe>();
            r.name = "Recipe_" + product; r.m_item = item(product).GetComponent<ItemDrop>();
            var reqs = new List<Piece.Requirement>();
            foreach (var (res, n) in cost) reqs.Add(new Piece.Requirement { m_resItem = item(res).GetComponent<ItemDrop>(), m_amount = n });
            r.m_resources = reqs.ToArray();
            return r;
        }
        db.m_recipes.Add(R("KnifeFlint", ("Wood", 2), ("Stone", 1)));
        db.m_recipes.Add(R("AxeFlint", ("Wood", 4), ("Stone", 2)));
    }
}
