using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ValheimNPCs.UI;

/// <summary>Adds a "Ranking" icon button to the inventory window. It opens the ranking window.</summary>
[HarmonyPatch]
internal static class InventoryRankButton
{
    private const string Name = "ValheimNPCs_RankButton";
    private static GameObject _button;

    private static MethodBase TargetMethod() => AccessTools.Method(typeof(InventoryGui), "Show");
    /// <summary>
    /// Without a Show method on InventoryGui, Prepare returns false and Harmony skips this patch.
    /// </summary>
    private static bool Prepare() => TargetMethod() != null;

    private static void Postfix(InventoryGui __instance)
    {
        // This runs on every Show. Errors are only logged at debug level, so a changed inventory
        // layout never stops the inventory from opening.
        try { Ensure(__instance); }
        catch (Exception e) { Plugin.Log.LogDebug("Botão de ranking no inventário: " + e.Message); }
    }

    /// <summary>Is this child an active icon (button or toggle) of a button bar?</summary>
    private static bool IsIcon(Transform t) =>
        t.gameObject.activeSelf && (t.GetComponent<Button>() != null || t.GetComponent<Toggle>() != null);

    /// <summary>
    /// Finds the bar that holds the PvP toggle among at least two icons, clones one of its buttons
    /// as the ranking button, and, when the bar has no layout group, spaces its icons evenly.
    /// </summary>
    private static void Ensure(InventoryGui gui)
    {
        if (gui.m_pvp == null) return;

        Transform bar = null;
        Transform pvp = gui.m_pvp.transform;
        // Climbs from the PvP toggle until an ancestor's parent holds at least two active icons.
        // That parent is the bar, and pvp becomes the bar's child that contains the toggle.
        for (var ancestor = pvp; ancestor != null && ancestor.parent != null && bar == null; ancestor = ancestor.parent)
            if (ancestor.parent.Cast<Transform>().Count(IsIcon) >= 2)
            {
                bar = ancestor.parent;
                pvp = ancestor;
            }
        if (bar == null) return;

        // The button is cloned once and reused on later Show calls. If Unity destroys it, this
        // check is true again and a new clone is made.
        if (_button == null)
        {
            // The template is the rightmost button that is neither the PvP entry nor an earlier
            // ranking button.
            var template = bar.Cast<Transform>()
                .Where(c => c != pvp && c.name != Name && c.GetComponent<Button>() != null)
                .OrderByDescending(c => ((RectTransform)c).anchoredPosition.x)
                .FirstOrDefault();
            if (template == null) return;

            _button = UnityEngine.Object.Instantiate(template.gameObject, bar, false);
            _button.name = Name;
            _button.SetActive(true);

            var btn = _button.GetComponent<Button>();
            // A fresh event drops every listener copied from the template, so a click only opens
            // the ranking.
            btn.onClick = new Button.ButtonClickedEvent();
            btn.onClick.AddListener(() =>
            {
                InventoryGui.instance?.Hide();
                RankWindow.Open();
            });

            // Only the icon image changes to the ranking sprite, not the background.
            var rank = Assets.Rank;
            var images = _button.GetComponentsInChildren<Image>(true).Where(i => i.sprite != null).ToList();
            // The last child image with a sprite is taken as the icon. The root's own image is
            // used only when there is no other.
            var icon = images.LastOrDefault(i => i.gameObject != _button) ?? images.FirstOrDefault();
            if (icon != null && rank != null)
            {
                icon.sprite = rank;
                icon.overrideSprite = null;
                icon.preserveAspect = true;
                icon.color = Color.white;
            }
            else
                Plugin.Log.LogWarning("Ícone do ranking não encontrado; o botão fica com o ícone de troféus.");

            var tip = _button.GetComponent<UITooltip>() ?? _button.GetComponentInChildren<UITooltip>(true);
            if (tip != null)
            {
                tip.m_text = Translations.Get("btn_rank_tooltip");
                // The field is looked up by reflection, and ?. skips the write when it does not
                // exist.
                AccessTools.Field(typeof(UITooltip), "m_topic")?.SetValue(tip, Translations.Get("btn_rank_tooltip"));
            }
            // Taking the PvP entry's index places the ranking button just before it.
            _button.transform.SetSiblingIndex(pvp.GetSiblingIndex());
        }

        if (bar.GetComponent<LayoutGroup>() != null) return;

        // No layout group: space the icons evenly between the leftmost and the rightmost one.
        var icons = bar.Cast<Transform>().Where(IsIcon).Select(t => (RectTransform)t).ToList();
        var others = icons.Where(r => r.gameObject != _button && r != pvp).OrderBy(r => r.anchoredPosition.x).ToList();
        // Row order is the other icons left to right, then the ranking button, then PvP last.
        var row = new List<RectTransform>(others) { _button.transform.GetComponent<RectTransform>() };
        if (icons.Contains(pvp as RectTransform))
            row.Add((RectTransform)pvp);
        if (row.Count < 2) return;

        float min = icons.Min(r => r.anchoredPosition.x);
        float max = icons.Max(r => r.anchoredPosition.x);
        if (Mathf.Approximately(min, max)) return;
        // With min 0, max 300 and four icons, step is 100 and x becomes 0, 100, 200, 300.
        float step = (max - min) / (row.Count - 1);
        // All icons take the leftmost icon's y, so the row stays level.
        float y = others.Count > 0 ? others[0].anchoredPosition.y : row[0].anchoredPosition.y;
        for (int n = 0; n < row.Count; n++)
            row[n].anchoredPosition = new Vector2(min + step * n, y);
    }
}
