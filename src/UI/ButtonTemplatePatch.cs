/*
 * Runs after each InventoryGui.Awake, ahead of other postfixes, and passes the new instance to
 * V.KeepButtonTemplate.
 */
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ValheimNPCs.UI
{
    [HarmonyPatch(typeof(InventoryGui), "Awake")]
    static class ButtonTemplatePatch
    {
        [HarmonyPriority(Priority.First)]
        static void Postfix(InventoryGui __instance) => V.KeepButtonTemplate(__instance);
    }
}
