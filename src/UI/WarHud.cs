/*
 * Shows a score panel at the top of the screen while Client.WarZoneHere returns a war, and hides
 * it whenever there is none or the player is missing, V.CanBuild is false, or a menu, hidden HUD
 * or the minimap is up. The panel is built lazily on the first frame it is needed and stays
 * inactive until then. Visibility is checked every frame, but the text is rebuilt at most every
 * 0.25 s. It has a score line coloured by relation to the player's side, then an info block with
 * the timer, one dot per conquest point and banner capture or downtime lines, and its height
 * follows the info line count.
 */
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ValheimNPCs.UI
{
    // The score bar for a live war. Standing inside a war's zone is enough, and it
    // hides itself again as soon as you are no longer in one.
    internal class WarHud : MonoBehaviour
    {
        /// <summary>
        /// Null until Build runs; both labels are children of it.
        /// </summary>
        private RectTransform _root;
        private TMP_Text _score, _info;
        /// <summary>
        /// Time.time after which the text may be rebuilt again.
        /// </summary>
        private float _nextText;

        // Coloured by relation: mine, the enemy's, and neutral for unowned.
        static readonly Color Mine = new Color(0.45f, 0.8f, 1f), Enemy = new Color(1f, 0.45f, 0.38f),
                              Neutral = new Color(0.85f, 0.82f, 0.75f);
        /// <summary>
        /// Gives "#RRGGBB" for use inside TMP rich-text color tags.
        /// </summary>
        internal static string Hex(Color c) => "#" + ColorUtility.ToHtmlStringRGB(c);
        /// <summary>
        /// Side 0 means an unowned point. Any other side is Mine when it equals Client.MySide(w)
        /// and Enemy otherwise; with MySide 2, side 2 is Mine and side 1 is Enemy.
        /// </summary>
        internal static Color SideColor(GuildWar w, int side) => side == 0 ? Neutral
            : (side == Client.MySide(w) ? Mine : Enemy);

        private void LateUpdate()
        {
            GuildWar w = Client.WarZoneHere;
            if (w == null || Player.m_localPlayer == null || !V.CanBuild
                || Menu.IsVisible() || Hud.IsUserHidden() || Minimap.IsOpen())
            { if (_root != null && _root.gameObject.activeSelf) _root.gameObject.SetActive(false); return; }
            // Build leaves the root inactive, so the next line must still switch it on.
            if (_root == null) Build();
            if (!_root.gameObject.activeSelf) _root.gameObject.SetActive(true);
            // Showing and hiding above run every frame; only the text work below is throttled.
            if (Time.time < _nextText) return;
            _nextText = Time.time + 0.25f;

            int side = Client.MySide(w);
            // Coloured by RELATION, not by attacker/defender — any side can be either.
            string attacker = "<color=" + Hex(SideColor(w, 1)) + ">" + w.attackerName + "</color>";
            string defender = "<color=" + Hex(SideColor(w, 2)) + ">" + w.defenderName + "</color>";
            string score = $"{attacker}  <b>{w.attackerScore}</b>  <size=70%>x</size>  <b>{w.defenderScore}</b>  {defender}";
            // The text is assigned only when the string differs, as is done for the info text
            // below.
            if (_score.text != score) _score.text = score;

            // The clock first, then one coloured dot per conquest point.
            string timer = Client.Now < w.prepUntil
                ? "<color=#FFD54A>" + Translations.F("war_hud_prep", Clock(w.prepUntil - Client.Now)) + "</color>"
                : !w.live ? "<color=#c8bca8>" + Translations.Get("war_hud_paused") + "</color>"
                : Translations.F("war_hud_left", Clock(w.endsAt - Client.Now));
            // Prep time takes precedence over the paused state, and time left shows only when the
            // war is neither in prep nor paused.
            var dots = new StringBuilder(timer);
            if (w.points != null && w.points.Count > 0)
            {
                dots.Append("   ");
                foreach (var pt in w.points) dots.Append("<color=" + Hex(SideColor(w, pt.owner)) + ">●</color>");
            }
            // Capture progress on your banner, or how long it stays down; then the same for theirs.
            float mineCapture = side == 1 ? w.aCapture : w.dCapture;
            // A side of 1 makes the attacker fields "mine"; any other value makes the defender
            // fields mine.
            float theirCapture = side == 1 ? w.dCapture : w.aCapture;
            long mineDown = side == 1 ? w.aBannerDown : w.dBannerDown;
            long theirDown = side == 1 ? w.dBannerDown : w.aBannerDown;
            // A capture in progress outranks the downtime line; a capture of 0.37 shows as 37.
            // Each banner adds at most one line.
            if (mineCapture > 0) dots.Append("\n<color=" + Hex(Enemy) + ">" + Translations.F("war_hud_banner_danger", Mathf.RoundToInt(mineCapture * 100)) + "</color>");
            else if (mineDown > Client.Now) dots.Append("\n<color=#c8bca8>" + Translations.F("war_hud_banner_down_mine", Clock(mineDown - Client.Now)) + "</color>");
            if (theirCapture > 0) dots.Append("\n<color=" + Hex(Mine) + ">" + Translations.F("war_hud_banner_taking", Mathf.RoundToInt(theirCapture * 100)) + "</color>");
            else if (theirDown > Client.Now) dots.Append("\n<color=#c8bca8>" + Translations.F("war_hud_banner_down_theirs", Clock(theirDown - Client.Now)) + "</color>");
            string info = dots.ToString();
            // The height is 44 px plus 21 per line, so the timer plus both banner lines gives 44 +
            // 3 × 21 = 107. The width is kept.
            if (_info.text != info) { _info.text = info; _root.sizeDelta = new Vector2(_root.sizeDelta.x, 44 + info.Split('\n').Length * 21); }
        }

        /// <summary>
        /// Negative times clamp to zero. Under an hour it gives m:ss (125 gives "2:05"), otherwise
        /// h:mm:ss (3725 gives "1:02:05").
        /// </summary>
        static string Clock(long seconds)
        {
            if (seconds < 0) seconds = 0;
            return seconds < 3600 ? $"{seconds / 60}:{seconds % 60:00}" : $"{seconds / 3600}:{seconds % 3600 / 60:00}:{seconds % 60:00}";
        }

        private void Build()
        {
            _root = V.Rect(V.Overlay, "ValheimNPCs_WarHud");
            // Top-centre anchor and pivot, so the panel hangs 70 px below the top edge and grows
            // downward.
            _root.anchorMin = _root.anchorMax = _root.pivot = new Vector2(0.5f, 1f);
            _root.anchoredPosition = new Vector2(0f, -70f);
            // The height grows with the info lines in LateUpdate.
            _root.sizeDelta = new Vector2(560, 65);
            _root.gameObject.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.4f);
            // The panel lets clicks pass through to whatever is under it.
            _root.GetComponent<Image>().raycastTarget = false;
            _score = V.Label(_root, "", 24, V.TextColor, TextAlignmentOptions.Center);
            _score.rectTransform.anchorMin = new Vector2(0, 1);
            _score.rectTransform.anchorMax = new Vector2(1, 1);
            _score.rectTransform.pivot = new Vector2(0.5f, 1f);
            _score.rectTransform.anchoredPosition = new Vector2(0, -6);
            // With stretched horizontal anchors, a width of -16 insets the score by 8 px on each
            // side, on a 32 px strip at the top.
            _score.rectTransform.sizeDelta = new Vector2(-16, 32);
            _score.outlineWidth = 0.2f; _score.outlineColor = new Color32(0, 0, 0, 220);
            _info = V.Label(_root, "", 16, V.TextColor, TextAlignmentOptions.Top, true);
            _info.rectTransform.anchorMin = Vector2.zero;
            _info.rectTransform.anchorMax = Vector2.one;
            // Below the score.
            _info.rectTransform.offsetMin = new Vector2(8, 4);
            // The top 40 px are left free for the score line.
            _info.rectTransform.offsetMax = new Vector2(-8, -40);
            _info.outlineWidth = 0.2f; _info.outlineColor = new Color32(0, 0, 0, 220);
            // It starts hidden, and LateUpdate shows it.
            _root.gameObject.SetActive(false);
        }
    }
}
