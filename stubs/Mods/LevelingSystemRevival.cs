// Stand-in for the mod LevelingSystemRevival (ZenouvIX.LevelingSystemRevival): the player's
// PlayerLevelProgression (AddExperience) that src/Compat.cs reaches on the player, and the creature's
// RewardExpOnDeath (_character, Character_OnDeath) that src/Hunts.cs patches; the creature level comes from
// the ZDO key LevelingSystem.CustomCreatureLevel. Written from the plug-in's calls, not from the mod.
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace LevelingSystemRevival
{
    [BepInPlugin("ZenouvIX.LevelingSystemRevival", "LevelingSystemRevival", "1.0.0")]
    public class LevelingSystemRevivalPlugin : BaseUnityPlugin
    {
        Harmony _harmony;
        void Awake()
        {
            _harmony = new Harmony(Info.Metadata.GUID);
            _harmony.Patch(AccessTools.Method(typeof(Character), "Awake"), postfix: new HarmonyMethod(typeof(LevelingSystemRevivalPlugin), nameof(Attach)));
            _harmony.Patch(AccessTools.Method(typeof(Character), "OnDeath"), prefix: new HarmonyMethod(typeof(LevelingSystemRevivalPlugin), nameof(Died)));
        }
        void OnDestroy() => _harmony?.UnpatchSelf();

        static void Attach(Character __instance)
        {
            if (__instance.IsPlayer()) { if (__instance.GetComponent<PlayerLevelProgression>() == null) __instance.gameObject.AddComponent<PlayerLevelProgression>(); }
            else if (__instance.GetComponent<RewardExpOnDeath>() == null) __instance.gameObject.AddComponent<RewardExpOnDeath>().Setup(__instance);
        }
        static void Died(Character __instance) { var r = __instance.GetComponent<RewardExpOnDeath>(); if (r != null) r.Character_OnDeath(); }
    }

    public class PlayerLevelProgression : MonoBehaviour
    {
        public long m_experience;
        public int Level => 1 + (int)(m_experience / 1000);
        public void AddExperience(int exp)
        {
            m_experience += exp;
            var p = GetComponent<Player>();
            if (p != null) p.Message(MessageHud.MessageType.TopLeft, $"LevelingSystem: +{exp} XP (level {Level})");
        }
    }

    public class RewardExpOnDeath : MonoBehaviour
    {
        Character _character;
        internal void Setup(Character c) => _character = c;
        /// The local player who killed the creature gets 10 XP per creature level.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Character_OnDeath()
        {
            var killer = _character.m_lastHit?.GetAttacker() as Player;
            if (killer == null || killer != Player.m_localPlayer) return;
            var nv = _character.GetComponent<ZNetView>();
            int level = nv != null && nv.IsValid() ? nv.GetZDO().GetInt("LevelingSystem.CustomCreatureLevel", _character.GetLevel()) : _character.GetLevel();
            var prog = killer.GetComponent<PlayerLevelProgression>();
            if (prog != null) prog.AddExperience(level * 10);
        }
    }
}
