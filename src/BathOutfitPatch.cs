/*
 * Harmony prefixes on VisEquipment's equipment setters set the incoming item hashes to 0 whenever
 * the instance is in NpcLife.Bathers. Any other instance keeps the values its caller passed.
 */
using HarmonyLib;
using System.Collections.Generic;
using System.Reflection;

namespace ValheimNPCs
{
    [HarmonyPatch]
    internal static class BathOutfitPatch
    {
        private static readonly string[] Methods =
        {
            "SetChestEquipped", "SetLegEquipped", "SetHelmetEquipped", "SetShoulderEquipped",
            "SetUtilityEquipped", "SetRightHandEquipped", "SetLeftHandEquipped", "SetTrinketEquipped"
        };

        /// <summary>
        /// Harmony patches every method yielded here with the same Prefix. Names that VisEquipment
        /// lacks are skipped instead of failing the patch.
        /// </summary>
        private static IEnumerable<MethodBase> TargetMethods()
        {
            foreach (string m in Methods)
            {
                MethodInfo mi = AccessTools.Method(typeof(VisEquipment), m);
                if (mi != null) yield return mi;
            }
        }

        /// <summary>
        /// Harmony binds hash by name, so every target must call that parameter hash.
        /// </summary>
        private static void Prefix(VisEquipment __instance, ref int hash)
        {
            if (NpcLife.Bathers.Count > 0 && NpcLife.Bathers.Contains(__instance))
                hash = 0;
        }
    }

    [HarmonyPatch]
    internal static class BathBackPatch
    {
        private static MethodBase TargetMethod() => AccessTools.Method(typeof(VisEquipment), "SetBackEquipped");
        /// <summary>
        /// When SetBackEquipped is absent, this returns false and Harmony skips the class.
        /// </summary>
        private static bool Prepare() => TargetMethod() != null;

        private static void Prefix(VisEquipment __instance, ref int leftItem, ref int rightItem)
        {
            if (NpcLife.Bathers.Count == 0 || !NpcLife.Bathers.Contains(__instance)) return;
            leftItem = 0;
            rightItem = 0;
        }
    }
}
