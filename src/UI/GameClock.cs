using UnityEngine;

namespace ValheimNPCs.UI
{
    /// <summary>
    /// Dia e horário do jogo, logo abaixo do minimapa; sem minimapa visível, no canto superior
    /// direito da tela. O ajuste vertical vem da configuração do plugin.
    /// </summary>
    internal class GameClock : MonoBehaviour
    {
        private RectTransform _root;
        private TMPro.TMP_Text _text;
        /// <summary>
        /// -1 matches no real key, so the first shown frame always writes the text.
        /// </summary>
        private int _shown = -1;

        // Última ancoragem: só re-posiciona quando o minimapa ou o ajuste mudam.
        private bool _placed;
        private Vector3 _placedAt;
        private float _placedOffset;

        // Quando o relógio não aparece.
        private static bool Hidden =>
            Player.m_localPlayer == null
            || EnvMan.instance == null
            || Menu.IsVisible()
            || Minimap.IsOpen()
            || Hud.instance == null
            || Hud.IsUserHidden();

        private void LateUpdate()
        {
            if (!Plugin.ShowClock.Value || Hidden)
            {
                if (_root != null && _root.gameObject.activeSelf) _root.gameObject.SetActive(false);
                return;
            }
            if (_root == null) Build();
            if (!_root.gameObject.activeSelf) _root.gameObject.SetActive(true);
            Place();

            // Hora do mod; o texto só é refeito quando o minuto muda.
            float hour = NpcLife.Hour;
            // Hour 13.75 gives 13:45. Hours of 24 or more wrap through % 24.
            int h = (int)hour % 24, m = (int)((hour - (int)hour) * 60f);
            int day = EnvMan.instance.GetDay();
            // Minutes counted across days: day 3 at 13:45 gives 3·1440 + 825 = 5145. The key
            // changes with either the day or the minute.
            int key = day * 1440 + h * 60 + m;
            if (key == _shown) return;
            _shown = key;
            _text.text = Translations.F("clock", day, string.Format("{0:00}:{1:00}", h, m));
        }

        /// <summary>Ancora abaixo do minimapa, a partir dos cantos dele na tela.</summary>
        private void Place()
        {
            var mini = Minimap.instance != null && Minimap.instance.m_smallRoot != null
                       && Minimap.instance.m_smallRoot.activeInHierarchy
                ? Minimap.instance.m_smallRoot.transform as RectTransform
                : null;

            if (mini == null)
            {
                // Sem minimapa: canto superior direito.
                _placed = false;
                _root.anchorMin = _root.anchorMax = _root.pivot = new Vector2(1f, 1f);
                _root.anchoredPosition = new Vector2(-30f, -20f - Plugin.ClockOffset.Value);
                return;
            }

            // Meio da borda de baixo do minimapa.
            var c = Corners; mini.GetWorldCorners(c);
            // GetWorldCorners returns bottom-left, top-left, top-right, bottom-right. Corners 0
            // and 3 give the midpoint of the bottom edge.
            var bottomMid = (c[0] + c[3]) * 0.5f;

            float offset = Plugin.ClockOffset.Value;
            // Movements under 0.1 world units with the same offset are ignored.
            if (_placed && (bottomMid - _placedAt).sqrMagnitude < 0.01f
                && Mathf.Approximately(offset, _placedOffset)) return;

            _placed = true;
            _placedAt = bottomMid;
            _placedOffset = offset;
            _root.anchorMin = _root.anchorMax = new Vector2(0.5f, 0.5f);
            _root.pivot = new Vector2(0.5f, 1f);
            // With a top-centre pivot the clock hangs under the edge. The offset is then applied
            // in local units.
            _root.position = bottomMid;
            _root.anchoredPosition += new Vector2(0f, -offset);
        }

        private void Build()
        {
            _root = V.Rect(V.Overlay, "ValheimNPCs_Clock");
            _root.sizeDelta = new Vector2(220f, 30f);
            _text = V.NameLabel(_root, 20f, V.Gold);
            _text.alignment = TMPro.TextAlignmentOptions.Center;
            // The clock doesn't catch clicks meant for the HUD under it.
            _text.raycastTarget = false;
            var r = _text.rectTransform;
            r.anchorMin = Vector2.zero; r.anchorMax = Vector2.one;
            r.offsetMin = r.offsetMax = Vector2.zero;
        }

        /// <summary>
        /// Shared buffer, so GetWorldCorners allocates nothing per frame.
        /// </summary>
        private static readonly Vector3[] Corners = new Vector3[4];
    }
}
