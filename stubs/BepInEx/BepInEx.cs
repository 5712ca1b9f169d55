// Stand-in for the BepInEx loader: written from the plug-in's calls, not from BepInEx.
namespace BepInEx
{
    public class BaseUnityPlugin : UnityEngine.MonoBehaviour {}
    [System.AttributeUsage(System.AttributeTargets.Class)] public class BepInPlugin : System.Attribute { public BepInPlugin(string guid, string name, string version) {} }
    [System.AttributeUsage(System.AttributeTargets.Class, AllowMultiple = true)] public class BepInDependency : System.Attribute { public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 } public BepInDependency(string guid, DependencyFlags flags = DependencyFlags.HardDependency) {} }
    public static class Paths {}
}
namespace BepInEx.Configuration { public class ConfigFile {} public class ConfigEntry<T> {} public struct KeyboardShortcut {} }
namespace BepInEx.Logging { public class ManualLogSource {} }
namespace BepInEx.Bootstrap { public static class Chainloader {} }
