// Stand-in for Unity UI, EventSystems and TextMeshPro: written from the plug-in's calls, not from Unity.
namespace UnityEngine { public class CanvasGroup : Behaviour {} public class Canvas : Behaviour {} }
namespace UnityEngine.EventSystems
{
    public class PointerEventData {} public interface IPointerEnterHandler {} public interface IPointerExitHandler {} public interface IDragHandler {}
    public class EventSystem : MonoBehaviour {} public class UIBehaviour : MonoBehaviour {}
}
namespace UnityEngine.UI
{
    public class Graphic : EventSystems.UIBehaviour {} public class MaskableGraphic : Graphic {} public class Image : MaskableGraphic {} public class RawImage : MaskableGraphic {}
    public class Selectable : EventSystems.UIBehaviour {} public class Button : Selectable {} public class Toggle : Selectable {} public class Slider : Selectable {} public class Scrollbar : Selectable {}
    public class ScrollRect : EventSystems.UIBehaviour {} public class LayoutElement : EventSystems.UIBehaviour {}
    public class HorizontalOrVerticalLayoutGroup : EventSystems.UIBehaviour {} public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup {} public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup {} public class GridLayoutGroup : EventSystems.UIBehaviour {}
    public class ContentSizeFitter : EventSystems.UIBehaviour {} public class Outline : EventSystems.UIBehaviour {} public class RectMask2D : EventSystems.UIBehaviour {} public class Mask : EventSystems.UIBehaviour {}
    public class CanvasScaler : EventSystems.UIBehaviour {} public class GraphicRaycaster : EventSystems.UIBehaviour {}
    public static class LayoutRebuilder {}
}
namespace TMPro
{
    public class TMP_Text : UnityEngine.UI.MaskableGraphic {} public class TextMeshProUGUI : TMP_Text {} public class TextMeshPro : TMP_Text {}
    public class TMP_InputField : UnityEngine.UI.Selectable {} public class TMP_Dropdown : UnityEngine.UI.Selectable {} public class TMP_FontAsset : UnityEngine.Object {}
    public enum TextAlignmentOptions { Center, Left } public enum FontStyles { Normal, LowerCase, UpperCase, SmallCaps }
}
