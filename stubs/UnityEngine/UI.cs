// Stand-in for Unity UI, EventSystems and TextMeshPro: written from the plug-in's calls, not from Unity.
// Widgets keep what is set; Button/Toggle/Slider/TMP_InputField raise real events; layout groups, fitters,
// masks and canvases are holders (no layout maths). The text screen is in UI/ScreenText.cs.
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction(); public delegate void UnityAction<T0>(T0 arg0);
    public abstract class UnityEventBase { }
    // Listeners are kept in a delegate: Instantiate gives a clone its own empty event, as Unity does with
    // runtime listeners.
    public class UnityEvent : UnityEventBase
    {
        UnityAction _calls;
        public void AddListener(UnityAction call) => _calls += call;
        public void RemoveListener(UnityAction call) => _calls -= call;
        public void RemoveAllListeners() => _calls = null;
        public void Invoke() => _calls?.Invoke();
    }
    public class UnityEvent<T0> : UnityEventBase
    {
        UnityAction<T0> _calls;
        public void AddListener(UnityAction<T0> call) => _calls += call;
        public void RemoveListener(UnityAction<T0> call) => _calls -= call;
        public void RemoveAllListeners() => _calls = null;
        public void Invoke(T0 arg0) => _calls?.Invoke(arg0);
    }
}

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }
    [RequireComponent(typeof(RectTransform))] public class Canvas : Behaviour
    {
        public delegate void WillRenderCanvases();
        /// Raised once a frame after LateUpdate (by the frame loop) and before the screen is printed.
        public static event WillRenderCanvases willRenderCanvases;
        internal static void RaiseWillRenderCanvases() => willRenderCanvases?.Invoke();
        public RenderMode renderMode; public int sortingOrder; public float scaleFactor = 1f; public Camera worldCamera;
        /// The outermost Canvas at or above this one.
        public Canvas rootCanvas { get { Canvas root = this; for (var t = transform.parent; t != null; t = t.parent) { var c = t.GetComponent<Canvas>(); if (c != null) root = c; } return root; } }
    }
    public class CanvasGroup : Behaviour { public float alpha = 1f; public bool interactable = true, blocksRaycasts = true; }
    public class Font : Object { }
    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
    }
    /// Screen space = canvas space here: an overlay canvas at scale 1 with its origin at the screen's bottom left.
    public static class RectTransformUtility
    {
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint) => cam != null ? (Vector2)cam.WorldToScreenPoint(worldPoint) : new Vector2(worldPoint.x, worldPoint.y);
        /// <summary>
        /// The camera is ignored and the result is always true: the screen point is taken as a
        /// point already on the rect's plane. Unity, given a camera, casts a ray from it through
        /// the point and returns false when the ray misses the rect's plane.
        /// </summary>
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            Vector3 p = rect.InverseTransformPoint(new Vector3(screenPoint.x, screenPoint.y, rect.position.z));
            localPoint = new Vector2(p.x, p.y); return true;
        }
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
            => ScreenPointToLocalPointInRectangle(rect, screenPoint, cam, out var local) && rect.rect.Contains(local);
    }
}

namespace UnityEngine.EventSystems
{
    public class UIBehaviour : MonoBehaviour { }
    public class PointerEventData { public Vector2 position, delta; }
    public interface IPointerEnterHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler { void OnPointerExit(PointerEventData eventData); }
    public interface IDragHandler { void OnDrag(PointerEventData eventData); }
    public class EventSystem : UIBehaviour
    {
        /// The last enabled EventSystem.
        public static EventSystem current { get; set; }
        public GameObject currentSelectedGameObject { get; private set; }
        /// <summary>
        /// Only a previously selected TMP_InputField is told of the change, by losing focus. Unity
        /// also sends deselect and select events to the old and new objects.
        /// </summary>
        public void SetSelectedGameObject(GameObject selected)
        {
            if (currentSelectedGameObject == selected) return;
            var f = currentSelectedGameObject != null ? currentSelectedGameObject.GetComponent<TMPro.TMP_InputField>() : null;
            currentSelectedGameObject = selected;
            if (f != null) f.DeactivateInputField();
        }
        /// <summary>
        /// Each enabling makes this the current one, and disabling it leaves none. Unity keeps a
        /// list of enabled event systems, where current stays the first one enabled and falls back
        /// to another when that one is disabled.
        /// </summary>
        void OnEnable() => current = this;
        void OnDisable() { if (current == this) current = null; }
    }
}

namespace UnityEngine.UI
{
    using UnityEngine.Events;
    using UnityEngine.EventSystems;

    [RequireComponent(typeof(RectTransform))] public class Graphic : UIBehaviour
    {
        public Color color = Color.white; public bool raycastTarget = true; public Material material;
        public RectTransform rectTransform => transform as RectTransform;
        public Canvas canvas => GetComponentInParent<Canvas>();
    }
    public class MaskableGraphic : Graphic { }
    public class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public Sprite sprite, overrideSprite; public Type type; public bool preserveAspect;
    }
    public class RawImage : MaskableGraphic { public Texture texture; }

    public struct ColorBlock { public Color normalColor, highlightedColor, pressedColor, selectedColor, disabledColor; public float colorMultiplier, fadeDuration; }
    [RequireComponent(typeof(RectTransform))] public class Selectable : UIBehaviour
    {
        public bool interactable = true; public Graphic targetGraphic;
        public ColorBlock colors = new ColorBlock { normalColor = Color.white, highlightedColor = Color.white, pressedColor = Color.white, selectedColor = Color.white, disabledColor = Color.white, colorMultiplier = 1f, fadeDuration = 0.1f };
        public Image image { get => targetGraphic as Image; set => targetGraphic = value; }
        /// Interactable itself and under no CanvasGroup that blocks interaction.
        public bool IsInteractable()
        {
            if (!interactable) return false;
            for (var t = transform; t != null; t = t.parent) { var g = t.GetComponent<CanvasGroup>(); if (g != null && g.enabled && !g.interactable) return false; }
            return true;
        }
    }
    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
    }
    public class Toggle : Selectable
    {
        public class ToggleEvent : UnityEvent<bool> { }
        public ToggleEvent onValueChanged { get; set; } = new ToggleEvent();
        bool _isOn = true;
        public bool isOn { get => _isOn; set { if (_isOn == value) return; _isOn = value; onValueChanged.Invoke(value); } }
    }
    public class Slider : Selectable
    {
        public class SliderEvent : UnityEvent<float> { }
        public SliderEvent onValueChanged { get; set; } = new SliderEvent();
        public RectTransform fillRect, handleRect;
        float _min, _max = 1f, _value; bool _whole;
        public float minValue { get => _min; set { _min = value; Set(_value, true); } }
        public float maxValue { get => _max; set { _max = value; Set(_value, true); } }
        public bool wholeNumbers { get => _whole; set { _whole = value; Set(_value, true); } }
        public float value { get => _value; set => Set(value, true); }
        public void SetValueWithoutNotify(float input) => Set(input, false);
        /// <summary>
        /// Nothing moves fillRect or handleRect here when the value changes. Unity's Slider sets
        /// their anchors from where the value lies between minValue and maxValue.
        /// </summary>
        void Set(float v, bool notify)
        {
            v = Mathf.Clamp(v, Mathf.Min(_min, _max), Mathf.Max(_min, _max));
            if (_whole) v = Mathf.Round(v);
            if (v == _value) return;
            _value = v; if (notify) onValueChanged.Invoke(v);
        }
    }
    public class Scrollbar : Selectable
    {
        public enum Direction { LeftToRight, RightToLeft, BottomToTop, TopToBottom }
        public RectTransform handleRect; public Direction direction;
    }
    public class ScrollRect : UIBehaviour
    {
        public enum MovementType { Unrestricted, Elastic, Clamped }
        public enum ScrollbarVisibility { Permanent, AutoHide, AutoHideAndExpandViewport }
        public RectTransform content, viewport; public bool horizontal = true, vertical = true;
        public MovementType movementType = MovementType.Elastic; public float scrollSensitivity = 1f;
        public Scrollbar verticalScrollbar; public ScrollbarVisibility verticalScrollbarVisibility; public Vector2 velocity;
        /// 1 at the top, 0 at the bottom: the content's y offset over the part taller than the viewport.
        public float verticalNormalizedPosition
        {
            get { float m = Range(); return m <= 0f || content == null ? 1f : 1f - Mathf.Clamp01(content.anchoredPosition.y / m); }
            set { if (content == null) return; var p = content.anchoredPosition; p.y = (1f - Mathf.Clamp01(value)) * Mathf.Max(0f, Range()); content.anchoredPosition = p; }
        }
        float Range() => content == null ? 0f : content.rect.height - (viewport != null ? viewport.rect.height : ((RectTransform)transform).rect.height);
    }

    public class LayoutElement : UIBehaviour
    {
        public float minWidth = -1f, minHeight = -1f, preferredWidth = -1f, preferredHeight = -1f, flexibleWidth = -1f, flexibleHeight = -1f;
        public bool ignoreLayout;
    }
    public class LayoutGroup : UIBehaviour { public RectOffset padding = new RectOffset(); public TextAnchor childAlignment; }
    public class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        public float spacing; public bool childControlWidth = true, childControlHeight = true, childForceExpandWidth = true, childForceExpandHeight = true;
    }
    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup { }
    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup { }
    public class GridLayoutGroup : LayoutGroup
    {
        public enum Constraint { Flexible, FixedColumnCount, FixedRowCount }
        public Vector2 cellSize = new Vector2(100f, 100f), spacing; public Constraint constraint; public int constraintCount = 2;
    }
    public class ContentSizeFitter : UIBehaviour
    {
        public enum FitMode { Unconstrained, MinSize, PreferredSize }
        public FitMode horizontalFit, verticalFit;
    }
    public class Outline : UIBehaviour { public Color effectColor = new Color(0f, 0f, 0f, 0.5f); public Vector2 effectDistance = new Vector2(1f, -1f); public bool useGraphicAlpha = true; }
    public class RectMask2D : UIBehaviour { } public class Mask : UIBehaviour { }
    public class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }
        public ScaleMode uiScaleMode; public Vector2 referenceResolution = new Vector2(800f, 600f); public float matchWidthOrHeight;
    }
    public class GraphicRaycaster : UIBehaviour { }
    /// No layout maths in the stand-in: sizes and positions are what the code set.
    public static class LayoutRebuilder { public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot) { } }
}

namespace TMPro
{
    using UnityEngine;
    using UnityEngine.Events;

    public enum TextAlignmentOptions { TopLeft, Top, TopRight, Left, Center, Right, MidlineLeft, BottomLeft, Bottom, BottomRight }
    [System.Flags] public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4, LowerCase = 8, UpperCase = 16, SmallCaps = 32 }
    public enum TextOverflowModes { Overflow, Ellipsis, Truncate }
    public enum TextWrappingModes { NoWrap, Normal }

    public class TMP_Text : UnityEngine.UI.MaskableGraphic
    {
        string _text = "";
        public string text { get => _text; set => _text = value ?? ""; }
        public void SetText(string sourceText) => text = sourceText;
        public TMP_FontAsset font; public Material fontSharedMaterial; public FontStyles fontStyle;
        public float fontSize = 36f, fontSizeMin = 18f, fontSizeMax = 72f, outlineWidth; public Color32 outlineColor = new Color32(0, 0, 0, 255);
        public bool enableAutoSizing, richText = true; public Vector4 margin;
        public TextAlignmentOptions alignment = TextAlignmentOptions.TopLeft; public TextWrappingModes textWrappingMode = TextWrappingModes.Normal;
        public TextOverflowModes overflowMode;
        /// <summary>
        /// Does nothing here, whereas TextMeshPro rebuilds the text's mesh and layout data at once
        /// on this call.
        /// </summary>
        public void ForceMeshUpdate() { }
        public Vector2 GetPreferredValues(string text) => GetPreferredValues(text, 0f, 0f);
        /// A plain font model: each visible character is half the font size wide, a line is 1.2 times the size high;
        /// with a width given (and wrapping on) lines break at that width.
        public Vector2 GetPreferredValues(string text, float width, float height)
        {
            string plain = richText ? UnityEngine.UI.ScreenText.StripTags(text ?? "") : (text ?? "");
            float cw = fontSize * 0.5f, widest = 0f; int lines = 0;
            foreach (var line in plain.Split('\n'))
            {
                float w = line.Length * cw; int n = 1;
                if (width > 0f && textWrappingMode != TextWrappingModes.NoWrap && w > width) { n = Mathf.CeilToInt(w / width); w = width; }
                widest = Mathf.Max(widest, w); lines += n;
            }
            return new Vector2(widest + margin.x + margin.z, lines * fontSize * 1.2f + margin.y + margin.w);
        }
    }
    public class TextMeshProUGUI : TMP_Text { }
    public class TextMeshPro : TMP_Text { public int sortingOrder; }

    public class TMP_InputField : UnityEngine.UI.Selectable
    {
        public enum ContentType { Standard, Autocorrected, IntegerNumber, DecimalNumber, Alphanumeric, Name, EmailAddress, Password, Pin, Custom }
        public enum LineType { SingleLine, MultiLineSubmit, MultiLineNewline }
        public class OnChangeEvent : UnityEvent<string> { } public class SubmitEvent : UnityEvent<string> { }
        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();
        public SubmitEvent onEndEdit { get; set; } = new SubmitEvent(); public SubmitEvent onSubmit { get; set; } = new SubmitEvent();
        public ContentType contentType; public LineType lineType; public int characterLimit; public bool readOnly;
        public bool customCaretColor; public Color caretColor = Color.white, selectionColor = new Color(0.66f, 0.8f, 1f, 0.75f);
        public RectTransform textViewport; public TMP_Text textComponent; public UnityEngine.UI.Graphic placeholder;
        public TMP_FontAsset fontAsset { get => textComponent != null ? textComponent.font : null; set { if (textComponent != null) textComponent.font = value; } }
        public float pointSize { get => textComponent != null ? textComponent.fontSize : 0f; set { if (textComponent != null) textComponent.fontSize = value; } }
        string _text = ""; int _caret;
        public string text { get => _text; set => SetText(value, true); }
        public void SetTextWithoutNotify(string input) => SetText(input, false);
        void SetText(string v, bool notify)
        {
            v = Limit(v ?? "");
            if (v == _text) return;
            _text = v; _caret = Mathf.Min(_caret, v.Length);
            if (textComponent != null) textComponent.text = v;
            if (notify) onValueChanged.Invoke(v);
        }
        internal string Limit(string v)
        {
            if (lineType == LineType.SingleLine) v = v.Replace("\r", "").Replace("\n", "");
            if (characterLimit > 0 && v.Length > characterLimit) v = v.Substring(0, characterLimit);
            return v;
        }
        public int caretPosition { get => _caret; set => _caret = Mathf.Clamp(value, 0, _text.Length); }
        public bool isFocused { get; private set; }
        /// <summary>
        /// Focus is taken at once and the caret goes to the end. TextMeshPro's input field takes
        /// focus on its next LateUpdate, so there isFocused is still false straight after the call.
        /// </summary>
        public void ActivateInputField()
        {
            if (!IsInteractable() || !enabled || !gameObject.activeInHierarchy) return;
            isFocused = true; _caret = _text.Length;
            var es = UnityEngine.EventSystems.EventSystem.current;
            if (es != null) es.SetSelectedGameObject(gameObject);
        }
        /// <summary>
        /// Only drops focus here, so onEndEdit is not raised. TextMeshPro's input field raises
        /// onEndEdit with its text when it is deactivated.
        /// </summary>
        public void DeactivateInputField() => isFocused = false;
        void OnDisable() => isFocused = false;
    }
    public class TMP_Dropdown : UnityEngine.UI.Selectable { }

    public class TMP_Character { public uint unicode; public TMP_Character(uint unicode) { this.unicode = unicode; } }
    public struct TMP_FontWeightPair { public TMP_FontAsset regularTypeface, italicTypeface; }
    public class TMP_FontAsset : Object
    {
        public Material material; public Texture2D atlasTexture; public int hashCode, materialHashCode;
        public List<TMP_Character> characterTable = new List<TMP_Character>();
        public TMP_FontWeightPair[] fontWeightTable = new TMP_FontWeightPair[10];
        /// A font asset from a font file: null when the file can't be read. Glyphs are not drawn in the stand-in.
        public static TMP_FontAsset CreateFontAsset(string fontFilePath, int faceIndex, int samplingPointSize, int atlasPadding,
            UnityEngine.TextCore.LowLevel.GlyphRenderMode renderMode, int atlasWidth, int atlasHeight)
        {
            if (!System.IO.File.Exists(fontFilePath) || new System.IO.FileInfo(fontFilePath).Length == 0) return null;
            string n = System.IO.Path.GetFileNameWithoutExtension(fontFilePath);
            return new TMP_FontAsset { name = n, hashCode = TMP_TextUtilities.GetHashCode(n) };
        }
        public static TMP_FontAsset CreateFontAsset(Font font)
            => font == null ? null : new TMP_FontAsset { name = font.name, hashCode = TMP_TextUtilities.GetHashCode(font.name) };
        /// Adds the characters to the table; the stand-in's fonts have every glyph, so none is missing.
        public bool TryAddCharacters(string characters, out string missingCharacters)
        {
            foreach (char c in characters ?? "")
                if (!characterTable.Exists(x => x.unicode == c)) characterTable.Add(new TMP_Character(c));
            missingCharacters = ""; return true;
        }
    }
    public static class TMP_TextUtilities
    {
        /// Case-insensitive hash of a name.
        public static int GetHashCode(string s) => GetSimpleHashCode((s ?? "").ToUpperInvariant());
        public static int GetSimpleHashCode(string s) { int h = 0; foreach (char c in s ?? "") h = ((h << 5) + h) ^ c; return h; }
    }
    /// Fonts that rich-text font tags can name, by hash code.
    public static class MaterialReferenceManager
    {
        static readonly Dictionary<int, TMP_FontAsset> Fonts = new Dictionary<int, TMP_FontAsset>();
        public static void AddFontAsset(TMP_FontAsset fontAsset) { if (fontAsset != null) Fonts[fontAsset.hashCode] = fontAsset; }
    }
}
