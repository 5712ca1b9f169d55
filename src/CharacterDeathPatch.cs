// Conta os abates de jogadores para os objetivos.
//
// Character.OnDeath roda em quem está simulando a criatura. Só a conta do DONO
// do ZNetView vale. O abate se credita a quem cometeu a última agressão.
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ValheimNPCs {
    /// <summary>
    /// Patches Character.OnDeath, and Prepare turns the patch off with a warning when either
    /// OnDeath or the m_lastHit field can't be found by reflection, so kills then go uncounted.
    /// </summary>
    [HarmonyPatch]
    internal static class CharacterDeathPatch {
        static readonly FieldInfo LastHit = AccessTools.Field(typeof(Character), "m_lastHit");

        static MethodBase TargetMethod() {
            return AccessTools.Method(typeof(Character), "OnDeath");
        }

        static bool Prepare() {
            bool found = TargetMethod() != null && LastHit != null;
            if (!found) Plugin.Log.LogWarning("Character.OnDeath/m_lastHit não encontrado: objetivos de matar não vão contar.");
            return found;
        }

        /// <summary>
        /// Runs before the death is processed, while m_lastHit still holds the final hit. Players
        /// and non-owner copies are skipped. A hunt death is reported with its index and the killer
        /// ID, which is 0 when no player landed the last hit. Only a player killer then gets the
        /// kill credited.
        /// </summary>
        static void Prefix(Character __instance) {
            try {
                if (__instance == null || __instance.IsPlayer()) return;
                ZNetView view = __instance.GetComponent<ZNetView>();
                if (view == null || !view.IsValid() || !view.IsOwner()) return;
                HitData hit = LastHit.GetValue(__instance) as HitData;
                Player killer = (hit != null) ? hit.GetAttacker() as Player : null;
                string hunt = view.GetZDO().GetString("vnpc_hunt", "");
                if (hunt.Length > 0) Client.HuntDied(hunt, view.GetZDO().GetInt("vnpc_hunt_i", 0), killer != null ? killer.GetPlayerID() : 0L);
                if (killer == null) return;
                string prefab = Utils.GetPrefabName(__instance.gameObject);
                // The size is 0 for hunt targets and tamed creatures and otherwise the max health.
                // For example, a wild creature with 200 max HP sends 200.
                float size = hunt.Length > 0 || __instance.IsTamed() ? 0f : __instance.GetMaxHealth();
                // The server records the kill directly, and a client forwards it.
                if (ZNet.instance != null && ZNet.instance.IsServer()) Server.RecordKill(killer.GetPlayerID(), prefab, size);
                else Client.SendKill(killer.GetPlayerID(), prefab, size);
            } catch (Exception e) {
                // Errors are only logged at debug level, so the death itself still goes ahead.
                Plugin.Log.LogDebug("Kill tracking: " + e.Message);
            }
        }
    }
}
