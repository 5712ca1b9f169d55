/*
 * Turns the local player's in-game actions into quest progress reports. Each Harmony patch class
 * looks up its target method by name, and its Prepare returns false when that lookup fails, so
 * Harmony skips the patch. A prefix saves what the action is about to change in __state, and the
 * postfix checks the result before calling QuestActions.Report. Report drops anything no loaded
 * quest objective asks for and sends the rest as a "quest_act" message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
namespace ValheimNPCs
{
    internal static class QuestActions
    {
        /// <summary>
        /// Sends only when some quest in Client.Quests has an objective of the same type whose
        /// target QuestRules.MatchAny accepts for this prefab, so unrelated actions send nothing.
        /// An empty prefab, a count of zero or less, or no local player ends the call first.
        /// </summary>
        internal static void Report(string type, string prefab, int count = 1)
        {
            if (string.IsNullOrEmpty(prefab) || count <= 0 || Player.m_localPlayer == null)
                return;
            if (!Client.Quests.Any(delegate (QuestDef d) { return d.objectives.Any(delegate (QuestObjective o) { return o.type == type && QuestRules.MatchAny(o.target, prefab); }); }))
                return;
            Client.Send("quest_act", delegate (ZPackage w) { w.Write(type); w.Write(prefab); w.Write(count); });
        }
        internal static bool IsFood(ItemDrop.ItemData.SharedData s)
        {
            // Any one of the three food values being positive is enough; null shared data is never
            // food.
            return s != null && (s.m_food > 0f || s.m_foodStamina > 0f || s.m_foodEitr > 0f);
        }
        /// <summary>
        /// Adds up stack sizes of every inventory item with the same m_name, so stacks of 20 and 5
        /// give 25; crafting is measured as the change in this total.
        /// </summary>
        internal static int CountOf(Player p, string sharedName)
        {
            var n = 0;
            foreach (var it in p.GetInventory().GetAllItems())
                if (it.m_shared.m_name == sharedName) n += it.m_stack;
            return n;
        }
    }
    [HarmonyPatch]
    internal static class CraftActionPatch
    {
        private static readonly AccessTools.FieldRef<InventoryGui, Recipe> CraftRecipe = AccessTools.FieldRefAccess<InventoryGui, Recipe>(AccessTools.Field(typeof(InventoryGui), "m_craftRecipe"));
        private static readonly AccessTools.FieldRef<InventoryGui, ItemDrop.ItemData> CraftUpgrade = AccessTools.FieldRefAccess<InventoryGui, ItemDrop.ItemData>(AccessTools.Field(typeof(InventoryGui), "m_craftUpgradeItem"));
        private static System.Reflection.MethodBase TargetMethod()
        {
            return AccessTools.Method(typeof(InventoryGui), "DoCrafting");
        }
        private static bool Prepare()
        {
            return TargetMethod() != null;
        }
        /// <summary>
        /// Saves the recipe's item and how many of it the player holds before DoCrafting runs.
        /// Other players, a missing recipe and upgrades (a non-null upgrade item) are not tracked.
        /// An exception is only logged and leaves __state at its default, whose null Item makes
        /// Postfix return.
        /// </summary>
        private static void Prefix(InventoryGui __instance, Player player, out Before __state)
        {
            __state = default(Before);
            try
            {
                var recipe = CraftRecipe(__instance);
                if (player != Player.m_localPlayer || recipe == null || recipe.m_item == null || CraftUpgrade(__instance) != null)
                    return;
                __state = new Before { Item = recipe.m_item, Count = QuestActions.CountOf(player, recipe.m_item.m_itemData.m_shared.m_name) };
            }
            catch (Exception e) { Plugin.Log.LogDebug("Craft tracking: " + e.Message); }
        }
        /// <summary>
        /// The crafted amount is the count after minus the count before: 2 arrows before and 22
        /// after reports 20. A difference of zero or less reports nothing. Food is reported a
        /// second time as "cook" with the same amount.
        /// </summary>
        private static void Postfix(Player player, Before __state)
        {
            if (__state.Item == null || player == null)
                return;
            var shared = __state.Item.m_itemData.m_shared;
            var made = QuestActions.CountOf(player, shared.m_name) - __state.Count;
            if (made <= 0)
                return;
            var prefab = __state.Item.gameObject.name;
            QuestActions.Report("craft", prefab, made);
            if (QuestActions.IsFood(shared))
                QuestActions.Report("cook", prefab, made);
        }
        private struct Before
        {
            public ItemDrop Item;
            public int Count;
        }
    }
    [HarmonyPatch]
    internal static class BuildActionPatch
    {
        private static System.Reflection.MethodBase TargetMethod()
        {
            return AccessTools.Method(typeof(Player), "PlacePiece");
        }
        private static bool Prepare()
        {
            return TargetMethod() != null;
        }
        private static void Postfix(Player __instance, Piece piece)
        {
            if (__instance != Player.m_localPlayer || piece == null)
                return;
            // A piece with a Plant component counts as planting, any other piece as building, one
            // per placement.
            var plant = piece.GetComponent<Plant>() != null;
            QuestActions.Report(plant ? "plant" : "build", piece.gameObject.name, 1);
        }
    }
    [HarmonyPatch]
    internal static class CookActionPatch
    {
        private static readonly System.Reflection.MethodInfo GetSlot = AccessTools.Method(typeof(CookingStation), "GetSlot");
        private static System.Reflection.MethodBase TargetMethod()
        {
            return AccessTools.Method(typeof(CookingStation), "OnInteract");
        }
        private static bool Prepare()
        {
            // GetSlot is called by reflection, so the patch is also skipped when it can't be
            // found.
            return TargetMethod() != null && GetSlot != null;
        }
        /// <summary>
        /// Remembers the prefab of the first slot whose GetSlot outputs are a non-empty prefab, a
        /// status value of exactly 1 and a false last flag. The array holds the slot index followed
        /// by placeholders that GetSlot fills as out values. Reflection errors are logged and leave
        /// __state null.
        /// </summary>
        private static void Prefix(CookingStation __instance, Humanoid user, out string __state)
        {
            __state = null;
            if (user != Player.m_localPlayer || __instance.m_slots == null)
                return;
            try
            {
                for (var i = 0; i < __instance.m_slots.Length; i++)
                {
                    object[] args = { i, null, 0f, null, false };
                    GetSlot.Invoke(__instance, args);
                    var prefab = args[1] as string;
                    if (string.IsNullOrEmpty(prefab)) continue;
                    if (Convert.ToInt32(args[3]) != 1 || (bool)args[4]) continue;
                    __state = prefab;
                    return;
                }
            }
            catch (Exception e) { Plugin.Log.LogDebug("Cook tracking: " + e.Message); }
        }
        /// <summary>
        /// One "cook" is reported only when OnInteract returned true and Prefix found a slot.
        /// </summary>
        private static void Postfix(bool __result, string __state)
        {
            if (__result && __state != null)
                QuestActions.Report("cook", __state, 1);
        }
    }
    [HarmonyPatch]
    internal static class HarvestActionPatch
    {
        private static readonly AccessTools.FieldRef<Pickable, bool> Picked = AccessTools.FieldRefAccess<Pickable, bool>(AccessTools.Field(typeof(Pickable), "m_picked"));
        private static readonly AccessTools.FieldRef<Pickable, int> Enabled = AccessTools.FieldRefAccess<Pickable, int>(AccessTools.Field(typeof(Pickable), "m_enabled"));
        private static readonly AccessTools.FieldRef<Pickable, ZNetView> View = AccessTools.FieldRefAccess<Pickable, ZNetView>(AccessTools.Field(typeof(Pickable), "m_nview"));
        /// <summary>
        /// Last report time per Pickable instance ID.
        /// </summary>
        private static readonly Dictionary<int, float> Recent = new Dictionary<int, float>();
        private static System.Reflection.MethodBase TargetMethod()
        {
            return AccessTools.Method(typeof(Pickable), "Interact");
        }
        private static bool Prepare()
        {
            return TargetMethod() != null;
        }
        private static void Prefix(Pickable __instance, Humanoid character, out bool __state)
        {
            // Read before Interact runs, so the picked and enabled state is judged as it was
            // before the pick.
            __state = character == Player.m_localPlayer && !Picked(__instance) && Enabled(__instance) != 0 && View(__instance) != null && View(__instance).IsValid();
        }
        private static void Postfix(Pickable __instance, bool __state)
        {
            if (!__state)
                return;
            var id = __instance.GetInstanceID();
            var now = Time.time;
            float last;
            // A second report for the same object within 3 seconds is ignored.
            if (Recent.TryGetValue(id, out last) && now - last < 3f)
                return;
            // Once the map holds over 200 entries it is emptied in one step instead of pruned.
            if (Recent.Count > 200) Recent.Clear();
            Recent[id] = now;
            var drop = Utils.GetPrefabName(__instance.gameObject);
            var item = __instance.m_itemPrefab != null ? __instance.m_itemPrefab.name : "";
            // The target is the item prefab name, a comma and the pickable's prefab name, or only
            // the latter when no item prefab is set; the count is m_amount, raised to at least 1.
            QuestActions.Report("harvest", item.Length > 0 ? item + "," + drop : drop, Math.Max(1, __instance.m_amount));
        }
    }
    [HarmonyPatch]
    internal static class FishActionPatch
    {
        private static System.Reflection.MethodBase TargetMethod()
        {
            return AccessTools.Method(typeof(FishingFloat), "Catch");
        }
        private static bool Prepare()
        {
            return TargetMethod() != null;
        }
        private static void Postfix(Fish fish, Character owner)
        {
            if (fish == null || owner != Player.m_localPlayer)
                return;
            QuestActions.Report("fish", Utils.GetPrefabName(fish.gameObject), 1);
        }
    }
    [HarmonyPatch]
    internal static class TameActionPatch
    {
        private static System.Reflection.MethodBase TargetMethod()
        {
            return AccessTools.Method(typeof(Tameable), "Tame");
        }
        private static bool Prepare()
        {
            return TargetMethod() != null;
        }
        /// <summary>
        /// The postfix gets no tamer, so a taming counts for the local player when the creature is
        /// within 30 units of them (900 is 30 squared).
        /// </summary>
        private static void Postfix(Tameable __instance)
        {
            var p = Player.m_localPlayer;
            if (p == null || (p.transform.position - __instance.transform.position).sqrMagnitude > 900f)
                return;
            QuestActions.Report("tame", Utils.GetPrefabName(__instance.gameObject), 1);
        }
    }
}
