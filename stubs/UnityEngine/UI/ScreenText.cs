// Stand-in for Unity's screen (stand-in only, no Unity counterpart): prints the active UI under every active
// Canvas as text so a person can read a window, and clicks buttons / types into input fields through their
// real events. Format: `# window` headers, labels as plain text, `[button]`, `[x] toggle`, `{n: input text}`,
// `<slider value>`; the children of a horizontal layout group share one line.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public static class ScreenText
    {
        sealed class Walk { public readonly List<Selectable> Clickables = new List<Selectable>(); public readonly List<TMP_InputField> Inputs = new List<TMP_InputField>(); }

        static readonly Regex Tags = new Regex(@"<(?:/?(?:b|i|u|s|color|size|font|sprite|align|alpha|mark|sup|sub|noparse|nobr|link|voffset|cspace|mspace|pos|space|indent|line-height|margin|width|style|lowercase|uppercase|smallcaps|material|gradient|rotate|font-weight|strikethrough|allcaps)(?:[=\s][^<>]*)?|#[0-9a-fA-F]{3,8})>", RegexOptions.IgnoreCase);

        /// Rich-text tags taken out (`<br>` becomes a line break).
        public static string StripTags(string s) => Tags.Replace(Regex.Replace(s ?? "", @"<br\s*/?>", "\n", RegexOptions.IgnoreCase), "");

        /// The active root canvases in drawing order (lowest sorting order first).
        static List<Canvas> Canvases() => Object.FindObjectsOfType<Canvas>()
            .Where(c => c != null && c.enabled && c.gameObject.activeInHierarchy && c.rootCanvas == c)
            .OrderBy(c => c.sortingOrder).ToList();

        public static string Render()
        {
            var w = new Walk(); var sb = new StringBuilder();
            foreach (var c in Canvases())
            {
                var body = new List<string>();
                for (int i = 0; i < c.transform.childCount; i++)
                {
                    var child = c.transform.GetChild(i);
                    var lines = Lines(child, w);
                    if (lines.Count == 0) continue;
                    body.Add("# " + child.name);
                    body.AddRange(lines.Select(l => "  " + l));
                }
                if (body.Count == 0) continue;
                sb.Append("== ").Append(c.name).Append(" ==\n");
                foreach (var l in body) sb.Append(l).Append('\n');
            }
            return sb.ToString();
        }

        /// Clicks the first visible interactable Button/Toggle whose label is `text` (ignoring case), else the first
        /// whose label contains it: a Button's onClick runs, a Toggle flips isOn.
        public static bool Click(string text)
        {
            var w = Scan(); string want = (text ?? "").Trim(); int nth = 1, cut = want.LastIndexOf(" #", StringComparison.Ordinal);
            if (cut > 0 && int.TryParse(want.Substring(cut + 2), out nth)) want = want.Substring(0, cut); else nth = 1;   // `click Send #2`: the second of that label
            var hit = w.Clickables.Where(s => s.IsInteractable() && string.Equals(Label(s), want, StringComparison.OrdinalIgnoreCase)).Skip(nth - 1).FirstOrDefault()
                   ?? w.Clickables.Where(s => s.IsInteractable() && Label(s).IndexOf(want, StringComparison.OrdinalIgnoreCase) >= 0).Skip(nth - 1).FirstOrDefault();
            if (hit == null) return false;
            var es = EventSystem.current;
            if (es != null) es.SetSelectedGameObject(hit.gameObject);
            if (hit is Toggle t) t.isOn = !t.isOn;
            else ((Button)hit).onClick.Invoke();
            return true;
        }

        /// Types into input field n (numbered as Render numbers them, from 1): the field takes focus, its text is
        /// replaced (filtered by its content type and character limit), then onValueChanged, onEndEdit and
        /// onSubmit are raised and the field loses focus.
        public static bool Type(int n, string text)
        {
            var w = Scan();
            if (n < 1 || n > w.Inputs.Count) return false;
            var f = w.Inputs[n - 1];
            if (f.readOnly || !f.IsInteractable()) return false;
            f.ActivateInputField();
            f.text = Filter(f, text ?? "");
            string v = f.text;
            f.DeactivateInputField();
            f.onEndEdit.Invoke(v);
            f.onSubmit.Invoke(v);
            return true;
        }

        static Walk Scan() { var w = new Walk(); foreach (var c in Canvases()) for (int i = 0; i < c.transform.childCount; i++) Lines(c.transform.GetChild(i), w); return w; }

        /// What typing the text into the field leaves: number fields take only the characters of a number.
        static string Filter(TMP_InputField f, string s)
        {
            if (f.contentType != TMP_InputField.ContentType.IntegerNumber && f.contentType != TMP_InputField.ContentType.DecimalNumber) return s;
            var sb = new StringBuilder(); bool dot = false;
            foreach (char ch in s)
            {
                if (char.IsDigit(ch)) sb.Append(ch);
                else if (ch == '-' && sb.Length == 0) sb.Append(ch);
                else if ((ch == '.' || ch == ',') && !dot && f.contentType == TMP_InputField.ContentType.DecimalNumber) { dot = true; sb.Append(ch); }
            }
            return sb.ToString();
        }

        static bool On(Behaviour b) => b != null && b.enabled;

        static string Text(TMP_Text t)
        {
            string s = t.richText ? StripTags(t.text) : t.text;
            if ((t.fontStyle & FontStyles.UpperCase) != 0) s = s.ToUpperInvariant();
            else if ((t.fontStyle & FontStyles.LowerCase) != 0) s = s.ToLowerInvariant();
            return s.Trim();
        }

        /// A Button/Toggle's label: the visible texts below it, or its object's name when it has none.
        static string Label(Selectable s)
        {
            var parts = new List<string>(); Texts(s.transform, parts);
            string l = string.Join(" ", parts).Replace('\n', ' ');
            return l.Length > 0 ? l : s.name;
        }
        static void Texts(Transform t, List<string> into)
        {
            if (!t.gameObject.activeSelf || Hidden(t)) return;
            var tx = t.GetComponent<TMP_Text>();
            if (On(tx)) { var s = Text(tx); if (s.Length > 0) into.Add(s); }
            for (int i = 0; i < t.childCount; i++) Texts(t.GetChild(i), into);
        }
        static bool Hidden(Transform t) { var g = t.GetComponent<CanvasGroup>(); return On(g) && g.alpha <= 0f; }

        static List<string> Lines(Transform t, Walk w)
        {
            var o = new List<string>();
            if (!t.gameObject.activeSelf || Hidden(t)) return o;
            var input = t.GetComponent<TMP_InputField>();
            if (On(input))
            {
                w.Inputs.Add(input);
                string ph = input.text.Length == 0 && input.placeholder is TMP_Text p && On(p) ? Text(p) : "";
                o.Add("{" + w.Inputs.Count + ": " + input.text.Replace("\n", "\\n") + "}" + (ph.Length > 0 ? " (" + ph + ")" : "") + (input.readOnly || !input.IsInteractable() ? " (off)" : ""));
                return o;
            }
            var toggle = t.GetComponent<Toggle>();
            if (On(toggle)) { w.Clickables.Add(toggle); o.Add((toggle.isOn ? "[x] " : "[ ] ") + Label(toggle) + (toggle.IsInteractable() ? "" : " (off)")); return o; }
            var button = t.GetComponent<Button>();
            // a button that holds other controls (a popup's backdrop) is a surface: its controls are read and clicked
            if (On(button) && !button.GetComponentsInChildren<Selectable>().Any(c => c != button)) { w.Clickables.Add(button); o.Add("[" + Label(button) + "]" + (button.IsInteractable() ? "" : " (off)")); return o; }
            var slider = t.GetComponent<Slider>();
            if (On(slider)) { o.Add("<slider " + slider.value.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + ">"); return o; }
            if (On(t.GetComponent<Scrollbar>())) return o;

            var tx = t.GetComponent<TMP_Text>();
            if (On(tx)) { var s = Text(tx); if (s.Length > 0) o.AddRange(s.Split('\n').Select(l => l.TrimEnd()).Where(l => l.Length > 0)); }
            var kids = new List<List<string>>();
            for (int i = 0; i < t.childCount; i++) { var k = Lines(t.GetChild(i), w); if (k.Count > 0) kids.Add(k); }
            if (On(t.GetComponent<HorizontalLayoutGroup>()) && o.Count <= 1 && kids.All(k => k.Count == 1))
            {
                var row = o.Concat(kids.Select(k => k[0])).ToList();
                o.Clear(); if (row.Count > 0) o.Add(string.Join("  ", row));
                return o;
            }
            string indent = On(t.GetComponent<ScrollRect>()) ? "  " : "";
            foreach (var k in kids) o.AddRange(k.Select(l => indent + l));
            return o;
        }
    }
}
