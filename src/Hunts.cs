// Patches da caça sorteada: a criatura marcada muda de tamanho, vida, dano e
// defesa, não dá XP pelo sistema de níveis e ganha prefixo no nome.
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ValheimNPCs {
    /// <summary>
    /// After Character.Awake, a non-player's localScale is multiplied by the hunt scale stored in
    /// its ZDO. The default is 1, which leaves the creature unchanged, while 1.5 makes it 50%
    /// larger.
    /// </summary>
    [HarmonyPatch(typeof(Character), "Awake")]
    internal static class HuntScalePatch {
        static void Postfix(Character __instance) {
            ZNetView view = __instance.GetComponent<ZNetView>();
            if (view == null || !view.IsValid() || __instance.IsPlayer()) return;
            float scale = view.GetZDO().GetFloat(Client.HHuntScale, 1f);
            if (!Mathf.Approximately(scale, 1f)) __instance.transform.localScale *= scale;
        }
    }

    // SetupMaxHealth recalcula a vida: o bônus da caça entra depois dele.
    [HarmonyPatch]
    internal static class HuntHealthPatch {
        static MethodBase TargetMethod() {
            return AccessTools.Method(typeof(Character), "SetupMaxHealth");
        }

        static bool Prepare() {
            return TargetMethod() != null;
        }

        /// <summary>
        /// The stored value is a fractional bonus, so 0.5 makes the max health 1.5 times larger. It
        /// is applied after SetupMaxHealth so that its recomputation doesn't overwrite it. Zero or
        /// negative values are ignored.
        /// </summary>
        static void Postfix(Character __instance) {
            ZNetView view = __instance.GetComponent<ZNetView>();
            if (view == null || !view.IsValid() || __instance.IsPlayer()) return;
            float hp = view.GetZDO().GetFloat(Client.HHuntHp, 0f);
            if (hp > 0f) __instance.SetMaxHealth(__instance.GetMaxHealth() * (1f + hp));
        }
    }

    // A caça marcada bate mais forte e apanha menos, pelos bônus gravados no ZDO.
    [HarmonyPatch]
    internal static class HuntDamagePatch {
        static MethodBase TargetMethod() {
            return AccessTools.DeclaredMethod(typeof(Character), "RPC_Damage");
        }

        static bool Prepare() {
            return TargetMethod() != null;
        }

        /// <summary>
        /// Scales the hit before RPC_Damage applies it. A non-player attacker with a damage bonus
        /// of 0.25 multiplies the hit by 1.25. A non-player target with a defense of 0.3 multiplies
        /// it by 0.7. Defense is clamped to 0..1, so a value above 1 gives ×0 rather than a
        /// negative factor.
        /// </summary>
        static void Prefix(Character __instance, HitData hit) {
            if (hit == null) return;
            Character attacker = hit.GetAttacker();
            if ((object)attacker != null && !attacker.IsPlayer()) {
                float bonus = Bonus(attacker, Client.HHuntDmg);
                if (bonus > 0f) hit.ApplyModifier(1f + bonus);
            }
            if (!__instance.IsPlayer()) {
                float defense = Bonus(__instance, Client.HHuntDef);
                if (defense > 0f) hit.ApplyModifier(1f - Mathf.Clamp01(defense));
            }
        }

        /// <summary>
        /// Returns 0 when the view is missing or invalid, which leaves the hit unmodified.
        /// </summary>
        static float Bonus(Character c, int key) {
            ZNetView view = c.GetComponent<ZNetView>();
            if (view == null || !view.IsValid()) return 0f;
            return view.GetZDO().GetFloat(key, 0f);
        }
    }

    // O LevelingSystemRevival não dá XP pela criatura marcada para isso.
    [HarmonyPatch]
    internal static class HuntLevelingXpPatch {
        /// <summary>
        /// Resolved by name, so Reward is null when that type isn't loaded, and Prepare then skips
        /// the patch.
        /// </summary>
        static readonly System.Type Reward = AccessTools.TypeByName("LevelingSystemRevival.RewardExpOnDeath");
        static readonly FieldInfo CharacterField = Reward != null ? AccessTools.Field(Reward, "_character") : null;

        static MethodBase TargetMethod() {
            return AccessTools.Method(Reward, "Character_OnDeath");
        }

        static bool Prepare() {
            return Reward != null && CharacterField != null && TargetMethod() != null;
        }

        /// <summary>
        /// Returning false skips Character_OnDeath, which means no XP is granted. That happens only
        /// when the dead character's ZDO has a nonzero vnpc_hunt_xp. A missing character or view
        /// lets the original method run.
        /// </summary>
        static bool Prefix(object __instance) {
            Character character = CharacterField.GetValue(__instance) as Character;
            ZNetView view = character != null ? character.GetComponent<ZNetView>() : null;
            return view == null || !view.IsValid() || view.GetZDO().GetInt("vnpc_hunt_xp", 0) == 0;
        }
    }

    // Sorteada a caça deixa de ser a criatura comum.
    [HarmonyPatch(typeof(Character), "GetHoverName")]
    internal static class HuntNamePatch {
        /// <summary>
        /// Checking Hunts.Count first avoids the ZDO lookup when no hunt is active. Hunt targets
        /// get a red bracketed translated tag in front of the game's own name.
        /// </summary>
        static void Postfix(Character __instance, ref string __result) {
            if (__instance.IsPlayer() || Client.Hunts.Count == 0) return;
            ZNetView view = __instance.GetComponent<ZNetView>();
            if (view != null && view.IsValid() && Client.IsHuntTarget(view.GetZDO())) {
                __result = "<color=#FF5A4A>[" + Translations.Get("hunt_wanted") + "]</color> " + __result;
            }
        }
    }
}
