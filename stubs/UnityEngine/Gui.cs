// Stand-in for the Unity engine: the immediate-mode GUI (IMGUI), written from what the game calls.
// Nothing is drawn; labels of the repaint pass are recorded so the host can show what the screen says.

namespace UnityEngine
{
    /// <summary>Text and texture drawing in GUI pixels (origin top-left), called from OnGUI.</summary>
    public static class GUI
    {
        public static GUISkin skin { get; internal set; } = new GUISkin();
        public static Color color { get; set; } = Color.white;

        public static void Label(Rect position, string text, GUIStyle style)
        {
            if (Host._painting) Host.Labels.Add((position, text));
        }

        public static void DrawTexture(Rect position, Texture image) { }
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords) { }
    }

    /// <summary>The default styles of GUI controls.</summary>
    public sealed class GUISkin
    {
        public GUIStyle label { get; set; } = new GUIStyle();
    }

    /// <summary>Colours of a style in one state.</summary>
    public sealed class GUIStyleState
    {
        public Color textColor { get; set; }
    }

    /// <summary>Text looks of a GUI control.</summary>
    public sealed class GUIStyle
    {
        public GUIStyle() { }

        // A copy owns its own state, so changing the copy's text colour leaves the original alone.
        public GUIStyle(GUIStyle other)
        {
            normal = new GUIStyleState { textColor = other.normal.textColor };
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            richText = other.richText;
            alignment = other.alignment;
            wordWrap = other.wordWrap;
        }

        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public bool richText { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
    }

    /// <summary>Font weight and slant.</summary>
    public enum FontStyle { Normal, Bold }

    /// <summary>Where text sits inside its rect.</summary>
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

    /// <summary>Kinds of GUI event.</summary>
    public enum EventType { MouseDown, Repaint, Used }

    /// <summary>The GUI event being handled by the current OnGUI pass.</summary>
    public sealed class Event
    {
        public static Event current { get; set; }

        public EventType type { get; set; }
        public int button { get; set; }
        public Vector2 mousePosition { get; set; }

        // A used event is skipped by the controls handled after it.
        public void Use() => type = EventType.Used;
    }
}
