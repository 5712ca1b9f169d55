// Stand-in for the mod EpicMMOSystem (WackyMole.EpicMMOSystem): its LevelSystem with AddExp(int) that
// src/Compat.cs (LevelXp) finds by name, and the kill XP a creature's ZDO overrides (EpicMMOSystem_XPOverride,
// EpicMMOSystem_LevelOverride, set by the plug-in on hunt creatures). Written from the plug-in's calls, not from the mod.
using BepInEx;
using HarmonyLib;

namespace EpicMMOSystem
{
    [BepInPlugin("WackyMole.EpicMMOSystem", "EpicMMOSystem", "1.0.0")]
    public class EpicMMOSystemPlugin : BaseUnityPlugin
    {
        Harmony _harmony;
        void Awake()
        {
            LevelSystem.Instance = new LevelSystem();
            _harmony = new Harmony(Info.Metadata.GUID);
            _harmony.Patch(AccessTools.Method(typeof(Character), "OnDeath"), prefix: new HarmonyMethod(typeof(EpicMMOSystemPlugin), nameof(Killed)));
        }
        void OnDestroy() => _harmony?.UnpatchSelf();

        /// A creature the local player killed gives XP: the ZDO's override, else 10 per level.
        static void Killed(Character __instance)
        {
            if (__instance.IsPlayer() || __instance.m_lastHit?.GetAttacker() != Player.m_localPlayer || Player.m_localPlayer == null) return;
            var nv = __instance.GetComponent<ZNetView>();
            var z = nv != null && nv.IsValid() ? nv.GetZDO() : null;
            int level = z != null ? z.GetInt("EpicMMOSystem_LevelOverride", __instance.GetLevel()) : __instance.GetLevel();
            LevelSystem.Instance.AddExp(z != null ? z.GetInt("EpicMMOSystem_XPOverride", level * 10) : level * 10);
        }
    }

    public class LevelSystem
    {
        public static LevelSystem Instance { get; internal set; }
        public long Exp;
        public int Level => 1 + (int)(Exp / 1000);
        public void AddExp(int exp)
        {
            Exp += exp;
            var p = Player.m_localPlayer;
            if (p != null) p.Message(MessageHud.MessageType.TopLeft, $"EpicMMO: +{exp} XP (level {Level})");
        }
    }
}
