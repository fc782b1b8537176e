// Stand-in for Unity's IMGUI: records what is drawn instead of drawing it; the host queues clicks and slides.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace UnityEngine
{
    public static class GUI
    {
        public struct Drawn { public string Kind; public string Text; public Rect Rect; public bool Enabled; public Color Color; }

        // A queued click: the host's text and, once resolved, the button text and occurrence it clicks.
        private class Click { public string Query; public string Target; public int Occurrence; public bool Waits; public bool Done; }

        public static Color color = Color.white;
        public static bool enabled = true;
        public static Matrix4x4 matrix = Matrix4x4.identity;
        public static GUISkin skin = new GUISkin();
        public static string LastClickResult;

        private static List<Drawn> _current = new List<Drawn>(), _last = new List<Drawn>();
        private static readonly Dictionary<string, int> _occurrences = new Dictionary<string, int>();
        private static readonly Queue<Click> _clicks = new Queue<Click>();
        private static readonly Dictionary<string, float> _slides = new Dictionary<string, float>();
        private static readonly Stack<Vector2> _origins = new Stack<Vector2>();
        private static Vector2 _origin;
        private static int _passes, _sliderStart, _groupStart;
        private static readonly Regex Tags = new Regex("</?(b|i|color|size)(=[^>]*)?>", RegexOptions.IgnoreCase);

        public static IReadOnlyList<Drawn> LastPass => _last;

        public static void Label(Rect position, string text, GUIStyle style) => Record("label", text, position, enabled);
        public static bool Button(Rect position, string text, GUIStyle style) => DoButton(position, text);

        // Nothing is drawn; the texture's place and tint are recorded.
        public static void DrawTexture(Rect position, Texture image) => Record("texture", "", position, enabled);

        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect)
        {
            // The scroll position stays within the part of the view that does not fit.
            scrollPosition.x = Mathf.Clamp(scrollPosition.x, 0f, Mathf.Max(0f, viewRect.width - position.width));
            scrollPosition.y = Mathf.Clamp(scrollPosition.y, 0f, Mathf.Max(0f, viewRect.height - position.height));
            PushOrigin(position.x - scrollPosition.x, position.y - scrollPosition.y);
            return scrollPosition;
        }

        public static void EndScrollView() => PopOrigin();

        public static void QueueClick(string text)
        {
            var c = new Click { Query = (text ?? "").Trim(), Waits = _passes == 0 };
            _clicks.Enqueue(c);
            if (_clicks.Count == 1 && !c.Waits) Resolve(c, _last);
        }

        public static void QueueSlide(string label, float value) => _slides[label] = value;

        // Clip groups (areas, scroll views) move the origin of what is drawn inside them.
        internal static void PushOrigin(float dx, float dy)
        {
            _origins.Push(_origin);
            _origin = new Vector2(_origin.x + dx, _origin.y + dy);
            _groupStart = _current.Count;
        }

        internal static void PopOrigin()
        {
            if (_origins.Count > 0) _origin = _origins.Pop();
        }

        internal static string Strip(string text) => text == null ? "" : Tags.Replace(text, "");

        internal static void Record(string kind, string text, Rect r, bool on)
        {
            // The rect goes to screen space: group origin, then GUI.matrix applied to its centre.
            float cx = r.x + _origin.x + r.width / 2f, cy = r.y + _origin.y + r.height / 2f;
            float sx = matrix.m00 * cx + matrix.m01 * cy + matrix.m03;
            float sy = matrix.m10 * cx + matrix.m11 * cy + matrix.m13;
            _current.Add(new Drawn { Kind = kind, Text = Strip(text), Rect = new Rect(sx - r.width / 2f, sy - r.height / 2f, r.width, r.height), Enabled = on, Color = color });
        }

        internal static bool DoButton(Rect r, string text)
        {
            string t = Strip(text);
            bool on = enabled;
            Record("button", t, r, on);
            _occurrences.TryGetValue(t, out int n);
            _occurrences[t] = n + 1;
            var c = _clicks.Count > 0 ? _clicks.Peek() : null;
            if (!on || c == null || c.Done || c.Target != t || c.Occurrence != n) return false;
            c.Done = true;
            return true;
        }

        internal static float DoSlider(float value, float min, float max, Rect r)
        {
            // Labels since the last slider name it; the first one since the enclosing group began is its title.
            string title = null;
            bool hit = false;
            float v = value;
            for (int i = _sliderStart; i < _current.Count; i++)
            {
                if (_current[i].Kind != "label") continue;
                if (title == null && i >= _groupStart) title = _current[i].Text;
                if (!hit && enabled && _slides.TryGetValue(_current[i].Text, out v))
                {
                    hit = true;
                    title = _current[i].Text;
                    _slides.Remove(title);
                }
            }
            Record("slider", title ?? "", r, enabled);
            _sliderStart = _current.Count;
            if (!hit) return value;
            return min <= max ? Mathf.Clamp(v, min, max) : Mathf.Clamp(v, max, min);
        }

        // Picks the button of a pass a click means: exact text, then first line, then a substring.
        private static bool Resolve(Click c, List<Drawn> pass)
        {
            int best = 0, at = -1;
            for (int i = 0; i < pass.Count && best < 3; i++)
            {
                var d = pass[i];
                if (d.Kind != "button" || !d.Enabled || c.Query.Length == 0) continue;
                string t = d.Text.Trim();
                int nl = t.IndexOf('\n');
                int rank = t == c.Query ? 3 : (nl >= 0 ? t.Substring(0, nl).Trim() : t) == c.Query ? 2
                    : t.IndexOf(c.Query, StringComparison.OrdinalIgnoreCase) >= 0 ? 1 : 0;
                if (rank > best) { best = rank; at = i; }
            }
            if (at < 0)
            {
                if (!c.Waits) LastClickResult = "no button '" + c.Query + "'";
                return false;
            }
            c.Target = pass[at].Text;
            c.Occurrence = 0;
            for (int i = 0; i < at; i++)
                if (pass[i].Kind == "button" && pass[i].Text == c.Target) c.Occurrence++;
            c.Waits = false;
            LastClickResult = "clicked " + c.Target;
            return true;
        }

        internal static void BeginPass()
        {
            _current = new List<Drawn>();
            _occurrences.Clear();
            _origins.Clear();
            _origin = new Vector2(0f, 0f);
            _sliderStart = _groupStart = 0;
            color = Color.white;
            enabled = true;
            matrix = Matrix4x4.identity;
            GUILayout.BeginPass();
        }

        internal static void EndPass()
        {
            _last = _current;
            _passes++;
            _slides.Clear();
            // A click that fired is done; one that did not is aimed again at this pass or dropped.
            while (_clicks.Count > 0)
            {
                var c = _clicks.Peek();
                // Queued before any pass, a click waits for the first pass that has its button.
                if (!c.Done && (Resolve(c, _last) || c.Waits)) break;
                _clicks.Dequeue();
            }
        }

        internal static void ResetState()
        {
            _current = new List<Drawn>();
            _last = new List<Drawn>();
            _occurrences.Clear();
            _clicks.Clear();
            _slides.Clear();
            _origins.Clear();
            _origin = new Vector2(0f, 0f);
            _passes = _sliderStart = _groupStart = 0;
            LastClickResult = null;
            color = Color.white;
            enabled = true;
            matrix = Matrix4x4.identity;
            skin = new GUISkin();
            GUILayout.BeginPass();
        }
    }

    public static class GUIUtility
    {
        // Rotates everything drawn afterwards by angle degrees around pivot (screen space).
        public static void RotateAroundPivot(float angle, Vector2 pivot)
        {
            float a = angle * Mathf.Deg2Rad, c = Mathf.Cos(a), s = Mathf.Sin(a);
            var m = Matrix4x4.identity;
            m.m00 = c; m.m01 = -s; m.m10 = s; m.m11 = c;
            m.m03 = pivot.x - c * pivot.x + s * pivot.y;
            m.m13 = pivot.y - s * pivot.x - c * pivot.y;
            GUI.matrix = m * GUI.matrix;
        }
    }
}
