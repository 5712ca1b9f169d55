// O menu do jogo não reage enquanto uma janela do mod está aberta, nem no
// quadro em que ela fechou.
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ValheimNPCs {
    [HarmonyPatch]
    internal static class MenuUpdatePatch {
        static MethodBase TargetMethod() {
            return AccessTools.Method(typeof(Menu), "Update");
        }

        static bool Prepare() {
            return TargetMethod() != null;
        }

        static bool Prefix() {
            // Returning false skips Menu.Update. It also skips it on the frame a mod window
            // closed, so that frame's input doesn't reach the menu.
            return !UI.UiState.AnyOpen && UI.UiState.ClosedFrame != Time.frameCount;
        }
    }
}
