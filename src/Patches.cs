using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ValheimNPCs;

[HarmonyPatch(typeof(ZNetScene), "Awake")]
internal static class ZNetSceneAwakePatch
{
    private static void Postfix(ZNetScene __instance)
    {
        // NpcPrefab registers first, so the hammer's AddNpcPiece finds the NPC prefab.
        NpcPrefab.Register(__instance);
        NpcHammer.RegisterZNetScene(__instance);
        GuildBannerPiece.RegisterZNetScene(__instance);
    }
}

[HarmonyPatch(typeof(ObjectDB), "Awake")]
internal static class ObjectDBAwakePatch
{
    private static void Postfix(ObjectDB __instance)
    {
        NpcHammer.RegisterObjectDB(__instance);
        GuildBannerPiece.RegisterObjectDB(__instance);
        GuildCapeMirror.Register(__instance);
    }
}

[HarmonyPatch]
internal static class EquipHammerPatch
{
    private static MethodBase TargetMethod()
        => AccessTools.Method(typeof(Humanoid), nameof(Humanoid.EquipItem), [typeof(ItemDrop.ItemData), typeof(bool)]);

    /// <summary>
    /// Skips the patch when this EquipItem overload does not exist.
    /// </summary>
    private static bool Prepare() => TargetMethod() != null;

    /// <summary>Só admins equipam o martelo: ele constrói NPCs.</summary>
    private static bool Prefix(Humanoid __instance, ItemDrop.ItemData item, ref bool __result)
    {
        // Only the local player's equip of the hammer is blocked. Other humanoids and admins pass
        // through.
        if (Client.IsAdmin || __instance != Player.m_localPlayer || !NpcHammer.IsHammer(item))
        {
            return true;
        }

        Client.Show(Translations.Get("msg_hammer_admin"));
        __result = false;
        return false; // Humanoid.EquipItem retorna false: não equipa.
    }

    private static void Postfix(Humanoid __instance, ItemDrop.ItemData item, bool __result)
    {
        // After a successful equip the template pieces are rebuilt, so the menu shows the current
        // list.
        if (__result && __instance == Player.m_localPlayer && NpcHammer.IsHammer(item))
        {
            NpcHammer.RefreshTemplates();
        }
    }
}

/// <summary>Ao iniciar o jogo: registra a rede e, fora do servidor dedicado, pré-carrega brasões e fontes.</summary>
[HarmonyPatch(typeof(Game), "Start")]
internal static class GameStartPatch
{
    private static void Postfix()
    {
        // Network registration runs everywhere, the dedicated server included. A null ZNet counts
        // as not dedicated.
        Net.Register();
        if (ZNet.instance == null || !ZNet.instance.IsDedicated())
        {
            Crest.Preload();
            _ = NameStyle.Fonts;
        }
    }
}

/// <summary>Ao sair da sessão: salva e limpa o estado do servidor, do cliente e das telas.</summary>
[HarmonyPatch]
internal static class ZNetDestroyPatch
{
    private static MethodBase TargetMethod()
        => AccessTools.Method(typeof(ZNet), "OnDestroy");

    private static bool Prepare() => TargetMethod() != null;

    /// <summary>
    /// A prefix, so saving happens before ZNet tears down. State is reset only after the save.
    /// </summary>
    private static void Prefix()
    {
        Server.Save(true);
        Server.Reset();
        Client.Reset();
        UI.UiState.CloseAll();
    }
}

/// <summary>
/// O jogo libera o cursor enquanto a loja está visível: os painéis do mod e o chat aproveitam isso.</summary>
[HarmonyPatch(typeof(StoreGui), nameof(StoreGui.IsVisible))]
internal static class StoreGuiVisiblePatch
{
    private static void Postfix(ref bool __result)
    {
        if (UI.UiState.AnyOpen || UI.ChatChannels.WantCursor)
        {
            // Reporting the store as visible is what frees the cursor; a store that is really open
            // is never reported hidden.
            __result = true;
        }
    }
}

/// <summary>Esconde o nome em foco e a mira enquanto um painel do mod está aberto.</summary>
[HarmonyPatch]
internal static class HudCrosshairPatch
{
    private static MethodBase TargetMethod()
        => AccessTools.Method(typeof(Hud), "UpdateCrosshair");

    private static bool Prepare() => TargetMethod() != null;

    /// <summary>
    /// A missing field leaves null and its step below is skipped.
    /// </summary>
    private static readonly FieldInfo Hover = AccessTools.Field(typeof(Hud), "m_hoverName");
    private static readonly FieldInfo Cross = AccessTools.Field(typeof(Hud), "m_crosshair");
    private static readonly FieldInfo CrossBow = AccessTools.Field(typeof(Hud), "m_crosshairBow");

    private static void Postfix(Hud __instance)
    {
        // Vanilla sets these every frame, so the clearing has to repeat in each postfix.
        if (!UI.UiState.AnyOpen)
        {
            return;
        }

        // Text is rewritten only when not empty, so it is not reassigned every frame.
        if (Hover?.GetValue(__instance) is TMPro.TMP_Text hover && hover.text.Length > 0)
        {
            hover.text = "";
        }

        if (Cross?.GetValue(__instance) is UnityEngine.UI.Image crosshair)
        {
            crosshair.color = Color.clear;
        }

        if (CrossBow?.GetValue(__instance) is UnityEngine.UI.Image bowCrosshair)
        {
            bowCrosshair.color = Color.clear;
        }
    }
}

/// <summary>O personagem não recebe comandos com um painel aberto nem no frame logo após fechá-lo.</summary>
[HarmonyPatch]
internal static class TakeInputPatch
{
    private static IEnumerable<MethodBase> TargetMethods()
    {
        MethodInfo vanilla = AccessTools.Method(typeof(Player), "TakeInput");
        MethodInfo controller = AccessTools.Method(typeof(PlayerController), "TakeInput");
        // Either method may be absent; only those found are patched.
        if (vanilla != null)
        {
            yield return vanilla;
        }

        if (controller != null)
        {
            yield return controller;
        }
    }

    private static void Postfix(ref bool __result)
    {
        // O clique que fecha o painel não chega ao jogo no frame seguinte.
        if (UI.UiState.AnyOpen || Time.frameCount - UI.UiState.ClosedFrame <= 1)
        {
            // Closing on frame 100 blocks input on frames 100 and 101; it returns on 102.
            __result = false;
        }
    }
}

/// <summary>Enquanto se digita num painel, as consultas de botões e teclas do ZInput respondem false.</summary>
[HarmonyPatch]
internal static class ZInputTypingPatch
{
    /// <summary>
    /// Only the bool-returning public static overloads are patched.
    /// </summary>
    private static IEnumerable<MethodBase> TargetMethods()
        => typeof(ZInput).GetMethods(BindingFlags.Public | BindingFlags.Static)
            .Where(m => Names.Contains(m.Name) && m.ReturnType == typeof(bool));

    private static readonly HashSet<string> Names = ["GetButton", "GetButtonDown", "GetButtonUp", "GetKey", "GetKeyDown", "GetKeyUp"];

    /// <summary>Digitando no painel, nenhuma tecla do jogo vale.</summary>
    private static void Postfix(ref bool __result)
    {
        // Only turns true into false and never fakes a press.
        if (__result && UI.UiState.AnyOpen && UI.UiState.Typing)
        {
            __result = false;
        }
    }
}

/// <summary>Decora o nome mostrado ao passar o cursor sobre um jogador.</summary>
[HarmonyPatch(typeof(Player), nameof(Player.GetHoverName))]
internal static class PlayerNamePatch
{
    private static void Postfix(ref string __result)
    {
        __result = Client.Decorate(__result, true);
    }
}
