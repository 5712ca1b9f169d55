// Stand-in for the game Valheim (the player's crafting, gathering, cooking, fishing and taming, as the start's verbs
// `craft`, `pick`, `cook`, `fish`, `tame`): each goes through the game's own method. Written from the plug-in's calls.
using System;
using System.Linq;
using UnityEngine;

public static partial class GameHost
{
    /// The nearest live T (not the player, nor its placement ghost) whose object name or hover name holds the name; a hover
    /// name that can't be read counts as no match.
    static T Nearest<T>(string name, bool hoverableOnly = false) where T : MonoBehaviour
    {
        var me = Player.m_localPlayer;
        var from = me != null ? me.transform.position : Vector3.zero;
        bool Named(string s) => (s ?? "").IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0;
        bool Matches(T c)
        {
            if (!(c is Hoverable h)) return !hoverableOnly && Named(c.gameObject.name);
            try { return Named(UnityEngine.UI.ScreenText.StripTags(Localization.instance.Localize(h.GetHoverName() ?? ""))) || Named(c.gameObject.name); }
            catch { return false; }
        }
        return UnityEngine.Object.FindObjectsOfType<T>().Where(c => c != me && c.transform.root.gameObject != me?.m_placementGhost && c.gameObject.activeInHierarchy && Matches(c))
            .OrderBy(c => Vector3.Distance(from, c.transform.position)).FirstOrDefault();
    }

    /// `craft ITEM`: the recipe (a switched-on one: the panel lists no other) is picked in the crafting panel and its Craft button pressed (InventoryGui.DoCrafting).
    static string Craft(string item)
    {
        var gui = InventoryGui.instance;
        if (Player.m_localPlayer == null || gui == null) return "no player";
        var r = ObjectDB.instance.m_recipes.FirstOrDefault(x => x.m_item != null && x.m_enabled && (string.Equals(x.m_item.gameObject.name, item, StringComparison.OrdinalIgnoreCase)
            || string.Equals(Localization.instance.Localize(x.m_item.m_itemData.m_shared.m_name), item, StringComparison.OrdinalIgnoreCase)));
        if (r == null) return "no recipe: " + item;
        gui.Show(null);
        gui.SetRecipe(r);
        gui.m_craftButton.onClick.Invoke();
        Run(0.2f);
        gui.Hide();
        return null;
    }

    /// `pick NAME`: E on the nearest pickable of that name.
    static string Pick(string name)
    {
        if (Player.m_localPlayer == null) return "no player";
        var p = Nearest<Pickable>(name);
        if (p == null) return "nothing to pick: " + name;
        bool ok = p.Interact(Player.m_localPlayer, false, false);
        Run(0.3f);
        return ok ? null : "nothing happens";
    }

    /// `cook ITEM` (raw or cooked name): E on the nearest cooking station puts the raw item in, it cooks, E takes it out.
    static string Cook(string item)
    {
        var me = Player.m_localPlayer;
        if (me == null) return "no player";
        var st = Nearest<CookingStation>("");
        var c = st?.m_conversion.FirstOrDefault(x => string.Equals(x.m_from?.gameObject.name, item, StringComparison.OrdinalIgnoreCase)
            || string.Equals(x.m_to?.gameObject.name, item, StringComparison.OrdinalIgnoreCase));
        if (c == null) return st == null ? "no cooking station" : "it does not cook " + item;
        if (!st.Interact(me, false, false)) return "nothing to cook";
        Run(c.m_cookTime + 0.5f);
        bool taken = st.Interact(me, false, false);
        Run(0.2f);
        return taken ? null : "nothing cooked";
    }

    /// `fish ITEM`: a float cast before the player catches that fish (FishingFloat.Catch).
    static string Fish(string item)
    {
        var me = Player.m_localPlayer;
        if (me == null) return "no player";
        var prefab = ObjectDB.instance.GetItemPrefab(item);
        if (prefab == null || prefab.GetComponent<global::Fish>() == null) return "no fish: " + item;
        var at = me.transform.position + me.transform.forward * 10f;
        var fl = new GameObject("FishingFloat").AddComponent<FishingFloat>();
        fl.transform.position = at;
        fl.Setup(me);
        fl.CatchNow(UnityEngine.Object.Instantiate(prefab, at, Quaternion.identity).GetComponent<global::Fish>());
        UnityEngine.Object.Destroy(fl.gameObject);
        Run(0.3f);
        return null;
    }

    /// `tame NAME`: the nearest tameable creature of that name becomes tame (the game does it by feeding over time).
    static string Tame(string name)
    {
        if (Player.m_localPlayer == null) return "no player";
        var t = Nearest<Tameable>(name);
        if (t == null) return "nothing to tame: " + name;
        if (t.IsTamed()) return "already tame";
        t.TameNow();
        Run(0.3f);
        return null;
    }
}
