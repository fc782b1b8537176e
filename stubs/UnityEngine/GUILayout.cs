// Stand-in for Unity's automatic IMGUI layout: rows stack top-down, horizontal groups go left to right.
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class GUILayoutOption
    {
        internal readonly bool IsWidth;
        internal readonly float Value;

        internal GUILayoutOption(bool isWidth, float value) { IsWidth = isWidth; Value = value; }
    }

    public static class GUILayout
    {
        // A layout group: its rect in the coordinates of the current clip, where the next control goes
        // along its axis (Cursor) and the largest size across it so far (Extent).
        private class Group { public Rect Rect; public bool Horizontal; public float Cursor, Extent; }

        private const float RowHeight = 22f, SliderHeight = 16f, CharWidth = 8f;
        private static readonly Stack<Group> _groups = new Stack<Group>();
        private static Group _top = new Group();

        public static GUILayoutOption Width(float width) => new GUILayoutOption(true, width);
        public static GUILayoutOption Height(float height) => new GUILayoutOption(false, height);

        public static void Label(string text, params GUILayoutOption[] options) => GUI.Record("label", text, Place(text, RowHeight, options), GUI.enabled);
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) => Label(text, options);
        public static bool Button(string text, params GUILayoutOption[] options) => GUI.DoButton(Place(text, RowHeight, options), text);
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) => Button(text, options);

        public static float HorizontalSlider(float value, float leftValue, float rightValue, params GUILayoutOption[] options)
            => GUI.DoSlider(value, leftValue, rightValue, Place(null, SliderHeight, options));

        public static void Space(float pixels) => _top.Cursor += pixels;

        public static void BeginArea(Rect screenRect)
        {
            // An area is a clip of its own: what it holds is placed from its top-left corner.
            GUI.PushOrigin(screenRect.x, screenRect.y);
            Push(new Group { Rect = new Rect(0f, 0f, screenRect.width, screenRect.height) });
        }

        public static void EndArea()
        {
            if (Pop() != null) GUI.PopOrigin();
        }

        public static void BeginHorizontal(params GUILayoutOption[] options)
        {
            var r = Slot(options, 0f, false);
            Push(new Group { Rect = r, Horizontal = true });
        }

        public static void EndHorizontal()
        {
            var g = Pop();
            if (g != null) Advance(_top, g.Cursor, g.Extent);
        }

        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options)
        {
            // The view fills the rest of its group; its content moves up and left by the scroll position.
            scrollPosition.x = Mathf.Max(0f, scrollPosition.x);
            scrollPosition.y = Mathf.Max(0f, scrollPosition.y);
            var r = Slot(options, _top.Horizontal ? _top.Rect.height : Mathf.Max(0f, _top.Rect.height - _top.Cursor), false);
            GUI.PushOrigin(r.x - scrollPosition.x, r.y - scrollPosition.y);
            Push(new Group { Rect = new Rect(0f, 0f, r.width, r.height) });
            return scrollPosition;
        }

        public static void EndScrollView()
        {
            var g = Pop();
            if (g == null) return;
            GUI.PopOrigin();
            Advance(_top, g.Rect.width, g.Rect.height);
        }

        internal static void BeginPass()
        {
            _groups.Clear();
            _top = new Group { Rect = new Rect(0f, 0f, Screen.width, Screen.height) };
        }

        // The rect of the next control: options first, else a text-sized width in a row, a full one in a column.
        private static Rect Place(string text, float height, GUILayoutOption[] options)
        {
            float est = text == null ? 100f : GUI.Strip(text).Length * CharWidth + 12f;
            var r = Slot(options, height, true, est);
            Advance(_top, r.width, r.height);
            return r;
        }

        private static Rect Slot(GUILayoutOption[] options, float height, bool sized, float est = 0f)
        {
            var g = _top;
            float free = Mathf.Max(0f, g.Rect.width - (g.Horizontal ? g.Cursor : 0f));
            float w = g.Horizontal && sized ? Mathf.Min(est, free) : free, h = height;
            foreach (var o in options ?? new GUILayoutOption[0])
            {
                if (o.IsWidth) w = o.Value;
                else h = o.Value;
            }
            return g.Horizontal ? new Rect(g.Rect.x + g.Cursor, g.Rect.y, w, h) : new Rect(g.Rect.x, g.Rect.y + g.Cursor, w, h);
        }

        private static void Advance(Group g, float w, float h)
        {
            g.Cursor += g.Horizontal ? w : h;
            g.Extent = Mathf.Max(g.Extent, g.Horizontal ? h : w);
        }

        private static void Push(Group g)
        {
            _groups.Push(_top);
            _top = g;
        }

        private static Group Pop()
        {
            if (_groups.Count == 0) return null;
            var g = _top;
            _top = _groups.Pop();
            return g;
        }
    }
}
