using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ValheimNPCs.UI;

/// <summary>
/// Envelope icon with the count of waiting mail, drawn at the position set in the config
/// while there is mail and the HUD is visible. The position is read once, when the icon
/// is created.
/// </summary>
internal class MailIndicator : MonoBehaviour
{
    private RectTransform _root;
    private Image _icon;
    private TMP_Text _count;
    private TMP_Text _label;
    private int _shown = -1;

    /// <summary>
    /// The icon is hidden with no local player, before the client is ready, over menus, the map or
    /// mod windows, and when the HUD is hidden.
    /// </summary>
    private static bool Hidden =>
        Player.m_localPlayer == null || !V.CanBuild || !Client.Ready || Menu.IsVisible() || Minimap.IsOpen()
        || UiState.AnyOpen || Hud.instance == null || Hud.IsUserHidden();

    private void LateUpdate()
    {
        bool show = Plugin.ShowMailIcon.Value && !Hidden && Client.Mail.Count > 0;
        if (!show)
        {
            // activeSelf is checked first, so SetActive is not called every frame.
            if (_root != null && _root.gameObject.activeSelf) _root.gameObject.SetActive(false);
            return;
        }

        // Built lazily the first time mail shows, which is when the config position is read.
        if (_root == null) Build();
        if (!_root.gameObject.activeSelf) _root.gameObject.SetActive(true);

        // _shown starts at -1, so the first visible frame always writes the count.
        if (_shown != Client.Mail.Count)
        {
            _shown = Client.Mail.Count;
            // 150 letters show "99+".
            _count.text = _shown > 99 ? "99+" : _shown.ToString();
        }
        // gentle pulse so it does not look stuck on screen
        float pulse = 0.75f + 0.25f * Mathf.Sin(Time.time * 3f);
        _icon.color = new Color(1f, 1f, 1f, pulse);
    }

    private void Build()
    {
        // pivot at the top centre: the envelope hangs below that point
        _root = V.Rect(V.Overlay, "ValheimNPCs_MailIcon");
        _root.anchorMin = _root.anchorMax = _root.pivot = new Vector2(0.5f, 1f);
        // Config Y is the distance down from the top edge. It is negated because positive y points
        // up, so Y 120 places the icon 120 px below the top.
        _root.anchoredPosition = new Vector2(Plugin.MailIconX.Value, -Plugin.MailIconY.Value);
        _root.sizeDelta = new Vector2(84f, 84f);

        var envelope = V.Rect(_root, "Envelope");
        envelope.anchorMin = envelope.anchorMax = envelope.pivot = new Vector2(0.5f, 1f);
        envelope.anchoredPosition = Vector2.zero;
        envelope.sizeDelta = new Vector2(64f, 48f);
        _icon = envelope.gameObject.AddComponent<Image>();
        _icon.sprite = Assets.Mail;
        _icon.preserveAspect = true;
        // The icon does not catch raycasts, so clicks pass through to the HUD.
        _icon.raycastTarget = false;

        _count = V.NameLabel(envelope, 22f, Color.white);
        _count.rectTransform.anchorMin = _count.rectTransform.anchorMax = _count.rectTransform.pivot =
            new Vector2(1f, 1f);
        // Anchored at the envelope's top-right and moved 10 px right and up, so the count
        // overhangs the corner.
        _count.rectTransform.anchoredPosition = new Vector2(10f, 10f);
        _count.rectTransform.sizeDelta = new Vector2(40f, 28f);

        _label = V.NameLabel(_root, 15f, V.Gold);
        // Stretched along the root's bottom edge, 4 px above it.
        _label.rectTransform.anchorMin = new Vector2(0f, 0f);
        _label.rectTransform.anchorMax = new Vector2(1f, 0f);
        _label.rectTransform.pivot = new Vector2(0.5f, 0f);
        _label.rectTransform.anchoredPosition = new Vector2(0f, 4f);
        _label.rectTransform.sizeDelta = new Vector2(40f, 24f);
        _label.text = Translations.Get("mail_icon");
    }
}
