// Stand-in for Unity's IMGUI styles and skin: plain settings, nothing renders them.
namespace UnityEngine
{
    /// <summary>
    /// This enum lacks UpperRight and LowerLeft, so its later members carry other numbers than in
    /// Unity, where MiddleCenter is 4 and not 3.
    /// </summary>
    public enum TextAnchor { UpperLeft, UpperCenter, MiddleLeft, MiddleCenter, MiddleRight, LowerCenter, LowerRight }

    public enum FontStyle { Normal, Bold }

    public class GUIStyleState
    {
        public Texture2D background;
        public Color textColor = Color.white;
    }

    public class GUIStyle
    {
        public TextAnchor alignment;
        public int fontSize;
        public FontStyle fontStyle;
        public bool wordWrap, richText;
        public GUIStyleState normal = new GUIStyleState(), hover = new GUIStyleState(), active = new GUIStyleState();
        public RectOffset padding = new RectOffset(0, 0, 0, 0), margin = new RectOffset(0, 0, 0, 0);

        public GUIStyle() { }

        // Copies every setting; states and offsets become new objects.
        public GUIStyle(GUIStyle other)
        {
            alignment = other.alignment;
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            wordWrap = other.wordWrap;
            richText = other.richText;
            normal = Copy(other.normal);
            hover = Copy(other.hover);
            active = Copy(other.active);
            padding = Copy(other.padding);
            margin = Copy(other.margin);
        }

        private static GUIStyleState Copy(GUIStyleState s) => new GUIStyleState { background = s.background, textColor = s.textColor };
        private static RectOffset Copy(RectOffset o) => new RectOffset(o.left, o.right, o.top, o.bottom);
    }

    public class GUISkin
    {
        public GUIStyle label = new GUIStyle { richText = true, padding = new RectOffset(2, 2, 2, 2) };
        public GUIStyle button = new GUIStyle { alignment = TextAnchor.MiddleCenter, richText = true, padding = new RectOffset(6, 6, 3, 3), margin = new RectOffset(4, 4, 4, 4) };
    }
}
