/*
 * Rewrites a player's visual equipment right after the game's SetupVisEquipment has run. Each slot
 * whose item has a shown look, stored or previewed, is set to that look's item hash; slots without
 * a look keep what the game set. For the local player it then re-syncs the cape ZDO marks and
 * kicks the crest painter. Looks.Redraw calls the patched method to apply a new look at once.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace ValheimNPCs
{
    // Once the game has set up a player's visuals, every equipped item with a chosen
    // look is drawn with that look instead.
    [HarmonyPatch(typeof(Humanoid), "SetupVisEquipment")]
    internal static class TransmogVisPatch
    {
        /// <summary>
        /// The same private slot fields that Looks reads, resolved when the patch class is first
        /// used.
        /// </summary>
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> Right =
            AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_rightItem");

        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> Left =
            AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_leftItem");

        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> Chest =
            AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_chestItem");

        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> Legs =
            AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_legItem");

        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> Helmet =
            AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_helmetItem");

        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> Shoulder =
            AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_shoulderItem");

        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> Utility =
            AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_utilityItem");

        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> HiddenRight =
            AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_hiddenRightItem");

        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> HiddenLeft =
            AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_hiddenLeftItem");

        private static void Postfix(Humanoid __instance, VisEquipment visEq)
        {
            // Only players carry looks; other humanoids keep the game's visuals.
            if (!(__instance is Player) || visEq == null) return;
            try
            {
                string look;
                // Slots are handled independently; Hidden yields hash 0, so the slot draws
                // nothing.
                if ((look = Looks.ShownLook(Right(__instance))) != null)
                    visEq.SetRightItem(Looks.HashOf(look), 1);
                if ((look = Looks.ShownLook(Left(__instance))) != null)
                    visEq.SetLeftItem(Looks.HashOf(look), 0, 1);
                // Hidden hand items are the ones on the back, so their looks go to the back slots.
                if ((look = Looks.ShownLook(HiddenRight(__instance))) != null)
                    visEq.SetRightBackItem(Looks.HashOf(look), 1);
                if ((look = Looks.ShownLook(HiddenLeft(__instance))) != null)
                    visEq.SetLeftBackItem(Looks.HashOf(look), 0, 1);
                if ((look = Looks.ShownLook(Chest(__instance))) != null)
                    visEq.SetChestItem(Looks.HashOf(look));
                if ((look = Looks.ShownLook(Legs(__instance))) != null)
                    visEq.SetLegItem(Looks.HashOf(look));
                if ((look = Looks.ShownLook(Helmet(__instance))) != null)
                    visEq.SetHelmetItem(Looks.HashOf(look));
                if ((look = Looks.ShownLook(Shoulder(__instance))) != null)
                    visEq.SetShoulderItem(Looks.HashOf(look), 0, 1);
                if ((look = Looks.ShownLook(Utility(__instance))) != null)
                    visEq.SetUtilityItem(Looks.HashOf(look));
                // Only the local player owns its ZDO marks and the crest painter.
                if (__instance == Player.m_localPlayer)
                {
                    Looks.CapeMark((Player)__instance);
                    CrestPainter.Kick();
                }
            }
            catch (Exception e) { Plugin.Log.LogDebug("Transmog: " + e.Message); }
        }
    }
}
