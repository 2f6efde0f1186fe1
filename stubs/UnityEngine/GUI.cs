// Stand-in for the Unity engine (UnityEngine): immediate-mode GUI that records what was drawn for the host.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum FontStyle { Normal, Bold }
    public enum TextAnchor { UpperLeft, UpperCenter, MiddleCenter }

    public class GUIStyle
    {
        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            fontSize = other.fontSize; alignment = other.alignment; fontStyle = other.fontStyle;
        }
        public int fontSize { get; set; }
        public TextAnchor alignment { get; set; }
        public FontStyle fontStyle { get; set; }
    }

    public class GUISkin
    {
        public GUIStyle box { get; set; } = new GUIStyle { alignment = TextAnchor.UpperCenter };
        public GUIStyle label { get; set; } = new GUIStyle();
        public GUIStyle button { get; set; } = new GUIStyle { alignment = TextAnchor.MiddleCenter };
    }

    public static class GUI
    {
        public sealed class Drawn // host: one recorded GUI call
        {
            public string Kind, Text;
            public Rect Rect;
            public Color Color;
            public override string ToString() => $"{Kind} {Rect} \"{Text}\" {Color}";
        }

        static List<Drawn> current = new List<Drawn>();
        static Vector2? click, frameClick;

        public static IReadOnlyList<Drawn> LastFrame { get; private set; } = new List<Drawn>(); // host: what OnGUI drew in the last frame
        public static void Click(Vector2 point) => click = point; // host: a click at a GUI point (origin top left) for the next frame

        public static Color color { get; set; } = Color.white;
        /// <summary>
        /// skin has no public setter in this stub, unlike Unity's GUI.skin, which scripts can
        /// assign.
        /// </summary>
        public static GUISkin skin { get; private set; } = new GUISkin();

        public static void Box(Rect position, string text) => Record("Box", position, text);
        /// <summary>
        /// The style argument is ignored and the box is recorded just as the unstyled overload
        /// records it, while Unity draws it with the given style.
        /// </summary>
        public static void Box(Rect position, string text, GUIStyle style) => Record("Box", position, text);
        public static void Label(Rect position, string text) => Record("Label", position, text);
        public static void DrawTexture(Rect position, Texture image) => Record("Texture", position, image ? image.name : "");
        public static bool Button(Rect position, string text)
        {
            Record("Button", position, text);
            // A pending click makes only the first button drawn that frame whose rect contains it
            // return true, and is then used up; Unity's Button instead reports a press and release
            // over the button.
            if (frameClick is Vector2 p && position.Contains(p)) { frameClick = null; return true; }
            return false;
        }

        static void Record(string kind, Rect rect, string text) => current.Add(new Drawn { Kind = kind, Rect = rect, Text = text, Color = color });

        internal static void BeginFrame()
        {
            current = new List<Drawn>();
            frameClick = click;
            click = null;
            color = Color.white;
        }

        internal static void EndFrame() { LastFrame = current; frameClick = null; }

        internal static void Reset()
        {
            current = new List<Drawn>(); LastFrame = current;
            click = frameClick = null; color = Color.white; skin = new GUISkin();
        }
    }
}
