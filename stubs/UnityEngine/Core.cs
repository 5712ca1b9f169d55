// Stand-in for Unity (UnityEngine core): written from the plug-in's calls, not from Unity.
namespace UnityEngine
{
    public struct Vector2 {} public struct Vector3 {} public struct Vector4 {} public struct Quaternion {}
    public struct Color {} public struct Color32 {} public struct Rect {} public struct RectInt {} public struct Bounds {} public struct Matrix4x4 {}
    public struct RaycastHit {} public struct Ray {} public struct LayerMask {}
    public enum KeyCode { None } public enum AnimatorControllerParameterType { Float } public enum TextureFormat { RGBA32 }
    public enum Space { World, Self } public enum QueryTriggerInteraction { UseGlobal } public enum TextureWrapMode { Clamp } public enum FilterMode { Bilinear }
    public enum RenderTextureFormat { ARGB32 } public enum TextAnchor { MiddleCenter }
    public class Object {} public class GameObject : Object {} public class Component : Object {} public class Transform : Component {} public class RectTransform : Transform {}
    public class Behaviour : Component {} public class MonoBehaviour : Behaviour {}
    public class Sprite : Object {} public class Texture : Object {} public class Texture2D : Texture {} public class RenderTexture : Texture {}
    public class Material : Object {} public class Mesh : Object {} public class Shader : Object {}
    public class Renderer : Component {} public class SkinnedMeshRenderer : Renderer {} public class MeshRenderer : Renderer {} public class SpriteRenderer : Renderer {} public class LineRenderer : Renderer {}
    public class MeshFilter : Component {} public class Light : Behaviour {} public class Camera : Behaviour {}
    public class Collider : Component {} public class BoxCollider : Collider {} public class CapsuleCollider : Collider {} public class Rigidbody : Component {}
    public class Animator : Behaviour {} public class RuntimeAnimatorController : Object {} public class ScriptableObject : Object {}
    public class Gradient {}
    public class DefaultExecutionOrderAttribute : System.Attribute { public DefaultExecutionOrderAttribute(int order) {} }
    public static class Mathf {} public static class Time {} public static class Input {} public static class ColorUtility {} public static class Random {}
    public static class Physics {} public static class RenderSettings {} public static class Debug {} public static class Screen {} public static class Resources {}
    public static class Application {} public static class SystemInfo {} public static class Graphics {} public static class Cursor {}
}
namespace UnityEngine.Rendering { public enum ShadowCastingMode { Off } public enum GraphicsDeviceType { Null } }
namespace UnityEngine.SceneManagement { public static class SceneManager {} }
namespace UnityEngine.TextCore.LowLevel { public enum GlyphRenderMode { SDFAA } }
