using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace ValheimNPCs.UI;

// =====================================================================================
// Channels: a column of buttons to the left of the chat input (Say / Whisper / Party /
// Guild / Global). The channel key cycles through them and clicking a button selects it.
// The active one is highlighted and the others are dimmed. A tooltip names each channel.
// The input's placeholder shows the active channel in its colour. On sending, a message
// on any channel but Say gets the matching command put in front of it.
// =====================================================================================

[HarmonyPatch]
internal static class ChatChannelsClickPatch
{
    private static IEnumerable<MethodBase> TargetMethods()
    {
        // Both the GetKeyDown and GetKey overloads taking (KeyCode, bool) are patched. Any
        // overload that cannot be found is skipped, so one missing method does not stop the other
        // from being patched.
        var methods = new[] { AccessTools.Method(typeof(ZInput), nameof(ZInput.GetKeyDown), new[] { typeof(KeyCode), typeof(bool) }),
                              AccessTools.Method(typeof(ZInput), nameof(ZInput.GetKey), new[] { typeof(KeyCode), typeof(bool) }) };
        foreach (var m in methods)
            if (m != null) yield return m;
    }

    // Mouse0 / Mouse1 swallowed while the pointer is over the chat column: the click only
    // selects the channel.
    private static void Postfix(KeyCode key, ref bool __result)
    {
        // Only a true result for Mouse0 or Mouse1 is cleared. Other keys, and clicks away from the
        // column, pass through unchanged.
        if (__result && (key == KeyCode.Mouse0 || key == KeyCode.Mouse1) && ChatChannels.PointerOver)
            __result = false;
    }
}

[HarmonyPatch]
internal static class ChatChannelsUpdatePatch
{
    private static MethodBase TargetMethod() => AccessTools.Method(typeof(Chat), "Update");
    private static bool Prepare() => TargetMethod() != null;

    private static void Postfix(Terminal __instance)
    {
        if (__instance is not Chat chat) return;
        // A failure is only logged, so one bad frame does not break the chat's own Update.
        try { ChatChannels.Update(chat); }
        catch (Exception e) { Plugin.Log.LogWarning("Canais do chat: " + e.Message); }
    }
}

// Puts the channel's command in front of the text before the chat sends it.
[HarmonyPatch]
internal static class ChatChannelsSendPatch
{
    /// <summary>
    /// Falls back to Terminal's InputText, which also runs for other terminals. The prefix
    /// therefore checks for Chat before touching anything.
    /// </summary>
    private static MethodBase TargetMethod() =>
        AccessTools.Method(typeof(Chat), "InputText") ?? AccessTools.Method(typeof(Terminal), "InputText");

    private static bool Prepare() => TargetMethod() != null;

    private static void Prefix(Terminal __instance)
    {
        if (__instance is Chat chat) ChatChannels.BeforeSend(chat);
    }
}

internal static class ChatChannels
{
    /// <summary>
    /// Must match Whisper's position in the arrays above.
    /// </summary>
    private const int Whisper = 1;
    /// <summary>
    /// Keys, Icons, Prefix, Tips and Colors are parallel arrays indexed by channel. Keys.Length
    /// drives the loops and the cycling, so every array needs at least that many entries.
    /// </summary>
    private static readonly string[] Keys   = { "chan_say", "chan_whisper", "chan_party", "chan_guild", "chan_global" };
    private static readonly string[] Icons  = { "chan_say.png", "chan_whisper.png", "chan_party.png", "chan_guild.png", "chan_global.png" };
    /// <summary>
    /// Index 0 stays empty: Say sends the text as typed, and BeforeSend returns before using it.
    /// </summary>
    private static readonly string[] Prefix = { "", "/pm ", "/p ", "/g ", "/gl " };
    private static readonly string[] Tips   = { "chan_tip_say", "chan_tip_whisper", "chan_tip_party", "chan_tip_guild", "chan_tip_global" };

    private static readonly Color[] Colors = {
        new Color(1f, 1f, 1f),             // Say — white
        new Color(0.91f, 0.61f, 1f),       // Whisper — magenta
        new Color(0.55f, 0.95f, 0.45f),    // Party — green
        new Color(0.60f, 0.89f, 1f),       // Guild — light blue
        new Color(1f, 0.70f, 0.28f)        // Global — orange
    };

    /// <summary>
    /// Static, so the chosen channel survives a rebuild for a new Chat instance.
    /// </summary>
    internal static int Current;
    private static readonly Vector3[] Corners = new Vector3[4];
    private static RectTransform _row;
    private static Image[] _frames, _icons;
    private static TMPro.TMP_Text _placeholder;
    private static string _placeholderText;
    private static Chat _owner;
    private static RectTransform _tip;
    private static TMPro.TMP_Text _tipText;
    /// <summary>
    /// Starts far in the past, so at Time.time 0 the 0.5 s linger test already fails and the column
    /// stays hidden.
    /// </summary>
    private static float _lastFocus = -10f;

    private static readonly System.Reflection.FieldInfo InputField =
        AccessTools.Field(typeof(Chat), "m_input") ?? AccessTools.Field(typeof(Terminal), "m_input");

    internal static bool WantCursor => _row != null && _row.gameObject.activeInHierarchy;
    internal static bool PointerOver => WantCursor &&
        RectTransformUtility.RectangleContainsScreenPoint(_row, UnityEngine.Input.mousePosition, null);

    private static TMPro.TMP_InputField Input(Chat chat) => InputField?.GetValue(chat) as TMPro.TMP_InputField;

    internal static void Update(Chat chat)
    {
        if (chat == null || !V.CanBuild) return;
        var input = Input(chat);
        if (input == null) return;
        if (_row == null || _owner != chat) Build(chat, input);
        if (_row == null) return;
        if (chat.HasFocus() || input.gameObject.activeInHierarchy) _lastFocus = Time.time;

        // Only visible while the chat input is around (a half-second linger keeps it on
        // screen through short gaps).
        var visible = Player.m_localPlayer != null && Time.time - _lastFocus < 0.5f;
        if (_row.gameObject.activeSelf != visible) _row.gameObject.SetActive(visible);
        if (!visible) { ShowTip(-1); return; }
        Follow(input);

        // The channel key cycles the channels unless a command is being typed.
        if (Plugin.ChatChannelKey.Value.IsDown() && !input.text.StartsWith("/", StringComparison.Ordinal))
        {
            // Wraps around: with five channels, 4 goes to 0.
            Select((Current + 1) % Keys.Length);
            // Removes any tab character the key press left in the text.
            input.text = input.text.Replace("\t", "");
        }
    }

    // Follows the chat box: left of it, its bottom row next to the input row.
    private static void Follow(TMPro.TMP_InputField input)
    {
        var rt = (RectTransform)input.transform;
        rt.GetWorldCorners(Corners); // bottom-left, top-left, top-right, bottom-right
        var canvas = rt.GetComponentInParent<Canvas>();
        var rootCanvas = canvas != null ? canvas.rootCanvas : null;
        // A screen-space overlay canvas needs a null camera for WorldToScreenPoint.
        var cam = rootCanvas != null && rootCanvas.renderMode != RenderMode.ScreenSpaceOverlay ? rootCanvas.worldCamera : null;
        var screen = RectTransformUtility.WorldToScreenPoint(cam, Corners[0]);
        // The input's bottom-left corner becomes the column's bottom-right pivot, 6 units to its
        // left.
        if (RectTransformUtility.ScreenPointToLocalPointInRectangle((RectTransform)_row.parent, screen, null, out var local))
            _row.anchoredPosition = local + new Vector2(-6f, 0f);
    }

    private static void Build(Chat chat, TMPro.TMP_InputField input)
    {
        _owner = chat;
        _row = V.Rect(V.Canvas, "ValheimNPCs_ChatChannels");
        _row.anchorMin = _row.anchorMax = new Vector2(0.5f, 0.5f);
        _row.pivot = new Vector2(1f, 0f); // the buttons stack upwards from the bottom
        // Five buttons at 42 each make a column 210 tall.
        _row.sizeDelta = new Vector2(38f, Keys.Length * 42f);
        // Last in the canvas so the column draws on top.
        _row.SetAsLastSibling();

        _frames = new Image[Keys.Length];
        _icons = new Image[Keys.Length];
        for (var i = 0; i < Keys.Length; i++)
        {
            var index = i;
            var slot = V.Rect(_row, "Channel");
            slot.anchorMin = slot.anchorMax = slot.pivot = new Vector2(0f, 0f);
            // Button 0 (Say) is at the bottom, and each one is 42 higher (38 plus a 4 gap). Global
            // ends at y 168.
            slot.anchoredPosition = new Vector2(0f, i * 42f);
            slot.sizeDelta = new Vector2(38f, 38f);
            _frames[i] = slot.gameObject.AddComponent<Image>();
            var outline = slot.gameObject.AddComponent<Outline>();
            outline.effectColor = new Color(0.78f, 0.6f, 0.3f, 0.8f);
            outline.effectDistance = new Vector2(1.5f, 1.5f);

            var button = slot.gameObject.AddComponent<Button>();
            button.targetGraphic = _frames[i];
            button.onClick.AddListener(() => Select(index));
            V.ClickSound(button);
            var hover = slot.gameObject.AddComponent<HoverHandler>();
            hover.OnHover = on => ShowTip(on ? index : -1);

            var icon = V.Rect(slot, "Icon");
            icon.anchorMin = Vector2.zero; icon.anchorMax = Vector2.one;
            icon.offsetMin = new Vector2(5f, 5f); icon.offsetMax = new Vector2(-5f, -5f);
            _icons[i] = icon.gameObject.AddComponent<Image>();
            _icons[i].sprite = Assets.Sprite(Icons[i]);
            _icons[i].preserveAspect = true;
            // The icon ignores raycasts so clicks and hover reach the frame's Button and
            // HoverHandler.
            _icons[i].raycastTarget = false;
        }

        // The tab's name, shown to the left of the column on hover (narrow tooltip).
        _tip = V.Rect(_row, "Tip");
        _tip.anchorMin = _tip.anchorMax = new Vector2(0f, 0f);
        _tip.pivot = new Vector2(1f, 0.5f);
        _tip.gameObject.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.85f);
        _tip.gameObject.AddComponent<Outline>().effectColor = new Color(0.78f, 0.6f, 0.3f, 0.8f);
        var layout = _tip.gameObject.AddComponent<HorizontalLayoutGroup>();
        layout.padding = new RectOffset(10, 10, 5, 5);
        layout.childControlWidth = layout.childControlHeight = true;
        var fit = _tip.gameObject.AddComponent<ContentSizeFitter>();
        fit.horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
        fit.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
        _tipText = V.Label(_tip, "", 16f, V.TextColor, TMPro.TextAlignmentOptions.Left, false);
        _tipText.overflowMode = TMPro.TextOverflowModes.Overflow;
        _tip.gameObject.SetActive(false);

        _placeholder = input.placeholder as TMPro.TMP_Text;
        // Must be read before Select overwrites the placeholder; otherwise the game's own hint is
        // lost for good.
        _placeholderText = _placeholder != null ? _placeholder.text : null;
        // Reapplies the stored channel so a rebuilt column keeps the previous selection and
        // colours.
        Select(Current);
        _row.gameObject.SetActive(false);
    }

    private static void ShowTip(int channel)
    {
        if (_tip == null) return;
        if (channel < 0)
        {
            _tip.gameObject.SetActive(false);
            return;
        }
        _tipText.text = "<color=#" + ColorUtility.ToHtmlStringRGB(Colors[channel]) + "><b>" + Translations.Get(Keys[channel]) + "</b></color>  <color=#c8bca8>" + Translations.Get(Tips[channel]) + "</color>";
        // Button i sits at i * 42 and is 38 tall, so +19 is its middle. For example, channel 2
        // gives 103.
        _tip.anchoredPosition = new Vector2(-8f, channel * 42f + 19f); // aligned with its button
        _tip.gameObject.SetActive(true);
        // Placed after the buttons, which were created earlier, so it draws over them.
        _tip.SetAsLastSibling(); // on top of the buttons
    }

    private static void Select(int channel)
    {
        Current = channel;
        // Select can run before Build. The channel is still stored and only the visuals are
        // skipped.
        if (_frames == null) return;
        for (var i = 0; i < _frames.Length; i++)
        {
            var on = i == Current;
            _frames[i].color = on ? new Color(0.55f, 0.38f, 0.12f, 0.95f) : new Color(0f, 0f, 0f, 0.6f);
            // Inactive icons keep their hue at 0.45 alpha.
            _icons[i].color = on ? Colors[i] : new Color(Colors[i].r, Colors[i].g, Colors[i].b, 0.45f);
        }
        // The placeholder names the active channel in its colour.
        if (_placeholder != null)
            _placeholder.text = "<color=#" + ColorUtility.ToHtmlStringRGB(Colors[Current]) + ">[" + Translations.Get(Keys[Current]) + "]</color> " + (Current == Whisper ? Translations.Get("chan_whisper_hint") : _placeholderText);
        var input = _owner != null ? Input(_owner) : null;
        if (input != null)
        {
            // Gives focus back to the input after a click and puts the caret at the end, so typing
            // continues.
            input.ActivateInputField();
            input.caretPosition = input.text.Length;
        }
    }

    // Called (through a prefix before the send itself) so the command ends up in front of
    // what the user typed; empty messages and those starting with "/" are left unchanged.
    internal static void BeforeSend(Chat chat)
    {
        if (Current == 0) return;
        var input = Input(chat);
        if (input == null) return;
        var text = input.text ?? "";
        // Whitespace-only text is left alone so a bare command is never produced.
        if (text.Trim().Length == 0 || text.StartsWith("/", StringComparison.Ordinal)) return;
        // For example, Party with "hi" sends "/p hi".
        input.text = Prefix[Current] + text;
    }
}
