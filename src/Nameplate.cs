// Placa de nome dos jogadores no hud de inimigos.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace ValheimNPCs {
    // Nome de jogador com tag <font=...>: os estilos de caixa da placa
    // (minúsculas, maiúsculas, versalete) saem enquanto a tag estiver no nome
    // e voltam quando ela some.
    [HarmonyPatch]
    internal static class PlayerHudNameFont {
        /// <summary>
        /// These are the font styles that change letter case. They are cleared while a player name
        /// carries a font tag.
        /// </summary>
        const FontStyles CaseStyles = FontStyles.LowerCase | FontStyles.UpperCase | FontStyles.SmallCaps;

        static readonly System.Type HudData = AccessTools.Inner(typeof(EnemyHud), "HudData");
        static readonly FieldInfo Huds = AccessTools.Field(typeof(EnemyHud), "m_huds");
        static readonly FieldInfo Char = HudData != null ? AccessTools.Field(HudData, "m_character") : null;
        static readonly FieldInfo Name = HudData != null ? AccessTools.Field(HudData, "m_name") : null;
        /// <summary>
        /// Maps a TMP_Text instance ID to the style it had before the first change, so that style
        /// can be restored once.
        /// </summary>
        static readonly Dictionary<int, FontStyles> Original = new Dictionary<int, FontStyles>();

        static MethodBase TargetMethod() {
            return AccessTools.Method(typeof(EnemyHud), "LateUpdate");
        }

        static bool Prepare() {
            return TargetMethod() != null && Huds != null && Char != null && Name != null;
        }

        /// <summary>
        /// Runs after LateUpdate for each player hud. A name containing "&lt;font=" has its
        /// original style saved, the case bits cleared and rich text turned on. A name without the
        /// tag gets its saved style back, and the entry is removed.
        /// </summary>
        static void Postfix(EnemyHud __instance) {
            var dict = Huds.GetValue(__instance) as IDictionary;
            if (dict == null || dict.Count == 0) return;
            foreach (object hud in dict.Values) {
                if (!(Char.GetValue(hud) is Player)) continue;
                var text = Name.GetValue(hud) as TMP_Text;
                if (text == null) continue;
                int id = text.GetInstanceID();
                if (text.text != null && text.text.IndexOf("<font=", StringComparison.Ordinal) >= 0) {
                    // Only the first sighting is saved, because later frames would otherwise
                    // record the already-stripped style.
                    if (!Original.ContainsKey(id)) Original[id] = text.fontStyle;
                    if ((text.fontStyle & CaseStyles) != 0) text.fontStyle &= ~CaseStyles;
                    if (!text.richText) text.richText = true;
                } else {
                    FontStyles style;
                    if (Original.TryGetValue(id, out style)) {
                        text.fontStyle = style;
                        Original.Remove(id);
                    }
                }
            }
            // Entries leave the map otherwise only when a name loses its tag. Clearing the map
            // past 200 entries limits growth, but any saved styles are lost.
            if (Original.Count > 200) Original.Clear();
        }
    }

    // Nome do jogador na placa: embaixo e centrado, numa linha só, sem corte.
    [HarmonyPatch]
    internal static class PlayerNameplatePatch {
        /// <summary>
        /// These field handles are resolved lazily on the first Postfix and then cached.
        /// </summary>
        static FieldInfo _huds;
        static FieldInfo _name;

        /// <summary>
        /// Targets LateUpdate and falls back to UpdateHuds when LateUpdate isn't found.
        /// </summary>
        static MethodBase TargetMethod() {
            return AccessTools.Method(typeof(EnemyHud), "LateUpdate")
                ?? AccessTools.Method(typeof(EnemyHud), "UpdateHuds");
        }

        static bool Prepare() {
            return TargetMethod() != null;
        }

        static void Postfix(EnemyHud __instance) {
            try {
                if (_huds == null) _huds = AccessTools.Field(typeof(EnemyHud), "m_huds");
                var dict = _huds == null ? null : _huds.GetValue(__instance) as IDictionary;
                if (dict == null) return;
                foreach (DictionaryEntry pair in dict) {
                    if (!(pair.Key is Player) || pair.Value == null) continue;
                    // The field is resolved from the first player hud's runtime type and reused
                    // for all later huds.
                    if (_name == null) _name = AccessTools.Field(pair.Value.GetType(), "m_name");
                    var text = _name == null ? null : _name.GetValue(pair.Value) as TMP_Text;
                    // Huds already aligned to the bottom are skipped, so the three settings are
                    // written once per hud rather than every frame.
                    if (text == null || text.alignment == TextAlignmentOptions.Bottom) continue;
                    text.alignment = TextAlignmentOptions.Bottom;
                    text.textWrappingMode = TextWrappingModes.NoWrap;
                    text.overflowMode = TextOverflowModes.Overflow;
                }
            } catch (Exception e) {
                Plugin.Log.LogDebug("Nome do jogador: " + e.Message);
            }
        }
    }
}
