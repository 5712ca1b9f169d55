// Guerra declarada entre facções. Quem não é parte de nenhuma guerra passa
// por estes patches sem efeito: todos checam um flag.
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ValheimNPCs {
    // Com o PvP forçado pela guerra, o jogador local não troca o próprio PvP
    // para outro valor.
    [HarmonyPatch]
    internal static class PvpLockPatch {
        static MethodBase TargetMethod() {
            return AccessTools.DeclaredMethod(typeof(Player), "SetPVP");
        }

        static bool Prepare() {
            return TargetMethod() != null;
        }

        /// <summary>
        /// __0 is the requested PvP value. Only the local player is locked, and only to a value
        /// other than PvpForced. A null PvpForced means no lock.
        /// </summary>
        static bool Prefix(Player __instance, bool __0) {
            return __instance != Player.m_localPlayer || !Client.PvpForced.HasValue ||
                __0 == Client.PvpForced.Value;
        }
    }

    // Toda pancada chega por RPC_Damage: com PvP de guerra, ataque de jogador
    // que não é inimigo na guerra é descartado; o resto guarda quem bateu.
    [HarmonyPatch]
    internal static class WarThirdPartyPatch {
        static MethodBase TargetMethod() {
            return AccessTools.DeclaredMethod(typeof(Character), "RPC_Damage");
        }

        static bool Prepare() {
            return TargetMethod() != null;
        }

        static bool Prefix(Character __instance, HitData hit) {
            if (__instance != Player.m_localPlayer) return true;
            Player attacker = hit?.GetAttacker() as Player;
            // Non-player attackers and self-damage pass through untouched.
            if ((object)attacker == null || attacker == __instance) return true;
            // Returning false drops the whole hit. Only hits that are allowed are noted through
            // NoteHitBy.
            if (Client.PvpByWar && !Client.WarEnemies.Contains(attacker.GetPlayerID())) return false;
            Client.NoteHitBy(attacker.GetPlayerID());
            return true;
        }
    }

    // Morte do próprio jogador: se a última pancada é de outro jogador, o
    // servidor recebe quem matou e onde.
    [HarmonyPatch]
    internal static class PvpDeathPatch {
        static readonly FieldInfo LastHit = AccessTools.Field(typeof(Character), "m_lastHit");

        static MethodBase TargetMethod() {
            return AccessTools.DeclaredMethod(typeof(Player), "OnDeath");
        }

        static bool Prepare() {
            return TargetMethod() != null && LastHit != null;
        }

        static void Prefix(Player __instance) {
            try {
                if (__instance != Player.m_localPlayer) return;
                HitData hit = LastHit.GetValue(__instance) as HitData;
                Player attacker = hit != null ? hit.GetAttacker() as Player : null;
                // A self-kill is treated as having no attacker.
                if (attacker == __instance) attacker = null;
                long killerId = Client.OnLocalDeath(__instance, attacker);
                Vector3 spot = __instance.transform.position;
                // Sent only when OnLocalDeath returns a non-zero killer id. Only x and z are sent,
                // not height.
                if (killerId != 0L) Client.Send("pvp_death", w => {
                    w.Write(killerId);
                    w.Write(spot.x);
                    w.Write(spot.z);
                });
            } catch (Exception e) {
                Plugin.Log.LogDebug("Morte em PvP: " + e.Message);
            }
        }

        static void Postfix() {
            // WarDeath is cleared once OnDeath returns, so the tombstone and skill patches see it
            // only during that death.
            Client.WarDeath = false;
        }
    }

    // Morte em guerra não cria túmulo: o jogador fica com o que carrega.
    [HarmonyPatch(typeof(Player), "CreateTombStone")]
    internal static class WarKeepLootPatch {
        static bool Prefix() {
            // Returning false skips creating the tombstone.
            return !Client.WarDeath;
        }
    }

    // ...e o treino dura.
    [HarmonyPatch(typeof(Skills), "OnDeath")]
    internal static class WarKeepSkillsPatch {
        static bool Prefix() {
            // Returning false skips the skill loss on death.
            return !Client.WarDeath;
        }
    }
}
