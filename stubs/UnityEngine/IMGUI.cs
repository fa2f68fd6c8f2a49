// Stand-in for Unity's immediate-mode GUI (GUI, GUILayout, GUIStyle, GUIContent, GUISkin, GUIUtility): nothing is drawn;
// a button or selection grid entry is clicked only through GUI.Click (the start's `press`), on the next OnGUI pass;
// toggles/fields return the value they were given, layout windows call their window function once per OnGUI as Unity's
// layout pass does.
namespace UnityEngine
{
    public class GUIStyleState
    {
        public Color textColor { get; set; } = Color.black;
    }

    public class GUIStyle
    {
        GUIStyleState m_Normal = new GUIStyleState();

        public GUIStyle()
        {
        }

        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            font = other.font;
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            wordWrap = other.wordWrap;
            richText = other.richText;
            m_Normal = new GUIStyleState { textColor = other.normal.textColor };
        }

        public Font font { get; set; }

        public int fontSize { get; set; }

        public FontStyle fontStyle { get; set; }

        public bool wordWrap { get; set; }

        public bool richText { get; set; } = true;

        public GUIStyleState normal
        {
            get => m_Normal;
            set => m_Normal = value ?? new GUIStyleState();
        }

        // A plain estimate: lines of text (wrapped at the given width when wordWrap) times a line height.
        public float CalcHeight(GUIContent content, float width)
        {
            string text = content?.text ?? "";
            float size = fontSize > 0 ? fontSize : 13f;
            float lineHeight = Mathf.Ceil(size * 1.25f);
            float charWidth = size * 0.55f;
            int lines = 0;
            foreach (string line in text.Split('\n'))
            {
                int wrapped = 1;
                if (wordWrap && width > charWidth) wrapped = Mathf.Max(1, Mathf.CeilToInt(line.Length * charWidth / width));
                lines += wrapped;
            }
            return lines * lineHeight;
        }
    }

    public class GUIContent
    {
        public GUIContent()
        {
        }

        public GUIContent(string text)
        {
            this.text = text;
        }

        public string text { get; set; }
    }

    public sealed class GUISkin : ScriptableObject
    {
        public GUIStyle label { get; set; } = new GUIStyle { wordWrap = false };

        public GUIStyle box { get; set; } = new GUIStyle();
    }

    public sealed class GUILayoutOption
    {
        internal GUILayoutOption()
        {
        }
    }

    public static class GUIUtility
    {
        public static string systemCopyBuffer { get; set; } = "";
    }

    public static class GUI
    {
        public delegate void WindowFunction(int id);

        static GUISkin s_Skin;

        public static GUISkin skin
        {
            get
            {
                if (s_Skin == null) s_Skin = ScriptableObject.CreateInstance<GUISkin>();
                return s_Skin;
            }
            set => s_Skin = value;
        }

        public static bool enabled { get; set; } = true;

        static readonly System.Collections.Generic.List<string> s_Drawn = new System.Collections.Generic.List<string>();

        // The labels of the buttons and grid entries the last frame drew, and the one clicked for the next OnGUI pass.
        static readonly System.Collections.Generic.HashSet<string> s_Controls = new System.Collections.Generic.HashSet<string>();
        static string s_Clicked;

        static GUI()
        {
            Engine.FrameStarted += () => { s_Drawn.Clear(); s_Controls.Clear(); };
            Engine.FrameEnded += () => s_Clicked = null;
        }

        // A mouse click on the button or grid entry with that label that the last frame drew: the next OnGUI pass answers
        // it (the button returns true once, the grid returns that entry). False when no such control was drawn.
        public static bool Click(string label)
        {
            if (!s_Controls.Contains(label)) return false;
            s_Clicked = label;
            return true;
        }

        internal static bool Clicked(string label)
        {
            s_Controls.Add(label);
            if (s_Clicked != label) return false;
            s_Clicked = null;
            return true;
        }

        // What the last frame's OnGUI drew, in order (the screen's immediate-mode part; the start's `show` prints it).
        public static System.Collections.Generic.IReadOnlyList<string> DrawnText => s_Drawn;

        internal static void Draw(string text)
        {
            if (!string.IsNullOrEmpty(text)) s_Drawn.Add(text);
        }

        public static void Box(Rect position, string text) => Draw(text);

        public static void Label(Rect position, string text, GUIStyle style) => Draw(text);

        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect) => scrollPosition;

        public static void EndScrollView()
        {
        }

        public static void DragWindow(Rect position)
        {
        }
    }

    public static class GUILayout
    {
        public static Rect Window(int id, Rect screenRect, GUI.WindowFunction func, string text)
        {
            GUI.Draw(text);
            func?.Invoke(id);
            return screenRect;
        }

        public static void BeginArea(Rect screenRect, GUIStyle style)
        {
        }

        public static void EndArea()
        {
        }

        public static void BeginHorizontal(params GUILayoutOption[] options)
        {
        }

        public static void EndHorizontal()
        {
        }

        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) => scrollPosition;

        public static void EndScrollView()
        {
        }

        public static void Space(float pixels)
        {
        }

        public static void Label(string text, params GUILayoutOption[] options) => GUI.Draw(text);

        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.Draw(text);

        public static bool Button(string text, params GUILayoutOption[] options)
        {
            GUI.Draw("[button] " + text);
            return GUI.Clicked(text);
        }

        public static bool Toggle(bool value, string text, params GUILayoutOption[] options)
        {
            GUI.Draw("[toggle " + (value ? "on" : "off") + "] " + text);
            return value;
        }

        public static string TextField(string text, params GUILayoutOption[] options) => text;

        public static int SelectionGrid(int selected, string[] texts, int xCount, params GUILayoutOption[] options)
        {
            for (int i = 0; i < texts.Length; i++)
            {
                if (GUI.Clicked(texts[i])) selected = i;
            }
            GUI.Draw("[grid " + System.Linq.Enumerable.ElementAtOrDefault(texts, selected) + "] " + string.Join(" | ", texts));
            return selected;
        }

        public static GUILayoutOption Width(float width) => new GUILayoutOption();

        public static GUILayoutOption Height(float height) => new GUILayoutOption();
    }
}
