// Stand-in for the mod Path of Valheim (treextr.pathofvalheiman): the XP grant that src/Compat.cs (LevelXp)
// finds by name, Valheiman.Api.Grant.TreeXp. Written from the plug-in's calls, not from the mod.
using System.Collections.Generic;
using BepInEx;

namespace Valheiman
{
    [BepInPlugin("treextr.pathofvalheiman", "Path of Valheim", "1.0.0")]
    public class PathOfValheimPlugin : BaseUnityPlugin
    {
        void Awake() => Api.Grant.Earned.Clear();
    }
}

namespace Valheiman.Api
{
    public enum XpKind { Combat, Kills }

    public static class Grant
    {
        /// XP the local player earned in this world, by kind.
        public static readonly Dictionary<XpKind, float> Earned = new Dictionary<XpKind, float>();
        public static void TreeXp(float xp, XpKind kind, string source)
        {
            Earned[kind] = (Earned.TryGetValue(kind, out var had) ? had : 0f) + xp;
            var p = Player.m_localPlayer;
            if (p != null) p.Message(MessageHud.MessageType.TopLeft, $"Path of Valheim: +{xp} {kind} XP ({source})");
        }
    }
}
