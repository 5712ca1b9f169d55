// Stand-in for Unity (UnityEngine core): written from the plug-in's calls, not from Unity.
// The object model is in Objects.cs/Transform.cs/Engine.cs, maths in Math.cs, data holders in Assets.cs/Components.cs.
namespace UnityEngine.SceneManagement { public static class SceneManager {} }
