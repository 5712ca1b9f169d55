/*
 * Shows transmog state in the inventory UI. After each grid update, a postfix turns on a small
 * corner icon for slots whose item has a look according to Looks.LookOf, and turns it off for the
 * rest. Icons are created lazily, cached per slot element, and pruned once the cache passes 512
 * entries. A tooltip postfix appends a line naming the look, or saying the item is hidden when the
 * look is "@none".
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace ValheimNPCs
{
  // Mark of a replaced slot: a small icon in the corner of the slot.
  [HarmonyPatch(typeof(InventoryGrid), "UpdateGui")]
  internal static class TransmogSlotMark
  {
    private const string MarkName = "VNPC_Transmog";

    /// <summary>
    /// Reads the grid's private inventory and element list without reflection on every call.
    /// </summary>
    private static readonly AccessTools.FieldRef<InventoryGrid, Inventory> GridInventory =
      AccessTools.FieldRefAccess<InventoryGrid, Inventory>("m_inventory");

    private static readonly AccessTools.FieldRef<InventoryGrid, List<InventoryElement>>
      GridElements = AccessTools.FieldRefAccess<InventoryGrid, List<InventoryElement>>(
        "m_elements");

    // Element → mark, created once and reused.
    private static readonly Dictionary<InventoryElement, GameObject> Marks =
      new Dictionary<InventoryElement, GameObject>();

    private static void Postfix(InventoryGrid __instance)
    {
      var inventory = GridInventory(__instance);
      var elements = GridElements(__instance);
      if (inventory == null || elements == null) return;

      foreach (var element in elements)
      {
        if (!element) continue;
        var pos = element.Position;
        var item = inventory.GetItemAt(pos.x, pos.y);
        bool marked = item != null && Looks.LookOf(item) != null;

        GameObject mark;
        // A mark that is missing or already destroyed is recreated only when the slot needs one;
        // slots with nothing to show are skipped.
        if (!Marks.TryGetValue(element, out mark) || !mark)
        {
          if (!marked) continue;
          mark = Marks[element] = Create(element.transform);
          // If the sprite is missing, null is cached. The !mark test then retries creation on the
          // next update.
          if (mark == null) continue;
        }
        if (mark.activeSelf != marked) mark.SetActive(marked);
      }

      // Drops entries whose element or mark has been destroyed once the cache grows past 512.
      if (Marks.Count > 512) Prune();
    }

    private static GameObject Create(Transform parent)
    {
      var sprite = Assets.Sprite("tm_mark.png");
      if (sprite == null) return null;
      // Reuses a child with the same name that already exists, for example after its cache entry
      // was pruned.
      var existing = parent.Find(MarkName);
      if (existing) return existing.gameObject;

      var go = new GameObject(MarkName, typeof(RectTransform));
      var rt = (RectTransform)go.transform;
      rt.SetParent(parent, false);
      // Top-left corner.
      rt.anchorMax = rt.anchorMin = new Vector2(0f, 1f);
      rt.pivot = new Vector2(0f, 1f);
      rt.anchoredPosition = new Vector2(3f, -3f);
      rt.sizeDelta = new Vector2(18f, 18f);
      var img = go.AddComponent<Image>();
      img.sprite = sprite;
      // Not a raycast target, so clicks and hovers pass through to the slot.
      img.raycastTarget = false;
      img.preserveAspect = true;
      return go;
    }

    private static void Prune()
    {
      var dead = new List<InventoryElement>();
      foreach (var kv in Marks)
        if (!kv.Key || !kv.Value) dead.Add(kv.Key);
      foreach (var k in dead) Marks.Remove(k);
    }
  }

  // Base item tooltip → "who it was cut from".
  [HarmonyPatch(typeof(ItemDrop.ItemData), "GetTooltip",
    new Type[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) })]
  internal static class TransmogTooltip
  {
    private static void Postfix(ItemDrop.ItemData item, ref string __result)
    {
      string look = Looks.LookOf(item);
      if (look == null) return;
      // "@none" marks a hidden look rather than a named one.
      var line = look == "@none"
        ? Translations.Get("tm_tooltip_hidden")
        : Translations.F("tm_tooltip", UI.NpcWindow.LookName(look));
      __result += "\n\n<color=#8CD7FF>" + line + "</color>";
    }
  }
}
