using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using System.Linq;

namespace ValheimNPCs
{
  // VIP kit: items handed to a VIP. Differences from a normal item: unbreakable and
  // stamina-free while VIP.
  internal static class VipKit
  {
    internal const string Key = "ValheimNPCs.VipKit";
    private static float _next;

    // Hand a copy of each kit item, stamped with our customData and the owner's id.
    internal static void Give(string csv)
    {
      var player = Player.m_localPlayer;
      if (player == null || ObjectDB.instance == null) return;
      bool dropped = false;
      foreach (var entry in (csv ?? "").Split(','))
      {
        var prefab = ObjectDB.instance.GetItemPrefab(entry.Trim());
        var drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null) continue; // invalid id: skip
        var item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = 1;
        item.m_quality = 1;
        item.m_durability = item.GetMaxDurability();
        item.m_crafterID = player.GetPlayerID();
        item.m_crafterName = player.GetPlayerName();
        item.m_customData = new Dictionary<string, string>(
          item.m_customData ?? new Dictionary<string, string>()) { [Key] = player.GetPlayerID().ToString() };
        // True from AddOrDrop marks an item that fell to the ground; one message covers all of
        // them.
        dropped |= ItemUtil.AddOrDrop(item);
      }
      Client.Show(Translations.Get("msg_vip_kit_got"));
      if (dropped) Client.Show(Translations.Get("msg_dropped"));
    }

    internal static bool IsKit(ItemDrop.ItemData item) =>
      item?.m_customData != null && item.m_customData.ContainsKey(Key);

    // Only the owner's kit piece, and only while VIP: losing VIP deactivates, doesn't delete.
    internal static bool Active(ItemDrop.ItemData item)
    {
      var player = Player.m_localPlayer;
      // Not VIP or no player: every kit piece reads as inactive, and its data stays on the item.
      if (player == null || !Client.IsVip) return false;
      string id;
      return item?.m_customData != null && item.m_customData.TryGetValue(Key, out id) &&
        id == player.GetPlayerID().ToString();
    }

    // Upkeep once a second: tools/weapons wear durability on every hit, and the contract is
    // that the kit never breaks.
    internal static void Tick(float now)
    {
      // At most one pass per second, so wear between passes is repaired up to a second late.
      if (now < _next) return;
      _next = now + 1f;
      var player = Player.m_localPlayer;
      if (player == null || !Client.IsVip) return;
      foreach (var item in player.GetInventory().GetAllItems())
        if (item.m_shared.m_useDurability && Active(item))
        {
          float max = item.GetMaxDurability();
          // Only raises durability, never lowers it.
          if (item.m_durability < max) item.m_durability = max;
        }
    }
  }

  // Placing with a kit piece is stamina-free while VIP. The prefix arms a flag for this
  // call (the finalizer disarms it on exceptions) and the postfix rolls back any stamina
  // drain and restores the piece's durability.
  [HarmonyPatch(typeof(Player), "UpdatePlacement")]
  internal static class VipKitPlacementPatch
  {
    private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> RightItem =
      AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_rightItem");

    private static readonly AccessTools.FieldRef<Player, float> Stamina =
      AccessTools.FieldRefAccess<Player, float>("m_stamina");

    internal static bool Free;

    private static ItemDrop.ItemData Right(Player p) => RightItem(p);

    private static void Prefix(Player __instance, out float __state)
    {
      // Stamina before the call, so the postfix can undo only what this call drained.
      __state = __instance.GetStamina();
      // Only the local player's own active kit piece in the right hand arms the flag.
      Free = __instance == Player.m_localPlayer && VipKit.Active(Right(__instance));
    }

    private static void Postfix(Player __instance, float __state)
    {
      if (!Free) return;
      Free = false;
      // Only a drop is rolled back; stamina gained during the call stays.
      if (__instance.GetStamina() < __state) Stamina(__instance) = __state;
      var item = Right(__instance);
      if (item != null) item.m_durability = item.GetMaxDurability();
    }

    // Exception inside the call: disarm (a leaked Free = true would make stamina free
    // everywhere).
    private static void Finalizer() => Free = false;
  }

  // While placement is armed, HaveStamina always answers true.
  [HarmonyPatch(typeof(Player), "HaveStamina")]
  internal static class VipKitStaminaPatch
  {
    private static bool Prefix(ref bool __result)
    {
      // Not armed: the original check runs unchanged.
      if (!VipKitPlacementPatch.Free) return true;
      __result = true;
      return false;
    }
  }

  // Attack drain: 0 for the kit piece wielded by the local player.
  [HarmonyPatch(typeof(Attack), "GetAttackStamina")]
  internal static class VipKitAttackPatch
  {
    private static readonly AccessTools.FieldRef<Attack, Humanoid> Who =
      AccessTools.FieldRefAccess<Attack, Humanoid>("m_character");

    private static readonly AccessTools.FieldRef<Attack, ItemDrop.ItemData> Weapon =
      AccessTools.FieldRefAccess<Attack, ItemDrop.ItemData>("m_weapon");

    private static void Postfix(Attack __instance, ref float __result)
    {
      if (__result <= 0f) return; // already free: nothing to touch
      var who = Who(__instance);
      if (who && who == Player.m_localPlayer && VipKit.Active(Weapon(__instance))) __result = 0f;
    }
  }

  // Loyalty marks: the war trophy and the VIP kit say what they are on the tooltip.
  [HarmonyPatch(typeof(ItemDrop.ItemData), "GetTooltip",
    new Type[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) })]
  internal static class ItemTooltipPatch
  {
    private static void Postfix(ItemDrop.ItemData item, ref string __result)
    {
      // The war trophy line is independent of the kit line, and both can appear.
      if (item?.m_customData != null && item.m_customData.TryGetValue("ValheimNPCs.WarTrophy", out var war))
        __result += "\n\n<color=#FF9F43>" + Translations.F("war_trophy_tip", war) + "</color>";
      if (!VipKit.IsKit(item)) return;
      // A kit piece whose owner lost VIP, or that belongs to someone else, shows the "off" text.
      __result += "\n\n<color=#FFD54A>" + Translations.Get(
        VipKit.Active(item) ? "vip_kit_tip" : "vip_kit_tip_off") + "</color>";
    }
  }
}
