// Stand-in for Unity (UnityEngine core): written from the plug-in's calls, not from Unity.
namespace UnityEngine
{
    public struct RaycastHit {} public struct LayerMask {}
    public enum KeyCode { None, Mouse0, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6 } public enum AnimatorControllerParameterType { Float } public enum TextureFormat { RGBA32 }
    public enum QueryTriggerInteraction { UseGlobal } public enum TextureWrapMode { Clamp } public enum FilterMode { Bilinear }
    public enum RenderTextureFormat { ARGB32 } public enum TextAnchor { MiddleCenter }
    public class Sprite : Object {} public class Texture : Object {} public class Texture2D : Texture {} public class RenderTexture : Texture {}
    public class Material : Object {} public class Mesh : Object {} public class Shader : Object {}
    public class Renderer : Component {} public class SkinnedMeshRenderer : Renderer {} public class MeshRenderer : Renderer {} public class SpriteRenderer : Renderer {} public class LineRenderer : Renderer {}
    public class MeshFilter : Component {} public class Light : Behaviour {} public class Camera : Behaviour {}
    public class Collider : Component {} public class BoxCollider : Collider {} public class CapsuleCollider : Collider {} public class Rigidbody : Component {}
    public class Animator : Behaviour {} public class RuntimeAnimatorController : Object {} public class ScriptableObject : Object {}
    public class Gradient {}
    public class DefaultExecutionOrderAttribute : System.Attribute { public DefaultExecutionOrderAttribute(int order) {} }
    public static class Physics {} public static class RenderSettings {} public static class Screen {} public static class Resources {}
    public static class Application {} public static class SystemInfo {} public static class Graphics {} public static class Cursor {}
}
namespace UnityEngine.Rendering { public enum ShadowCastingMode { Off } public enum GraphicsDeviceType { Null } }
namespace UnityEngine.SceneManagement { public static class SceneManager {} }
namespace UnityEngine.TextCore.LowLevel { public enum GlyphRenderMode { SDFAA } }
