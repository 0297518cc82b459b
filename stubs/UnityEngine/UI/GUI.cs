// Stand-in for Unity's immediate-mode GUI (Unity engine): GUI, GUILayout, GUILayoutOption, GUIStyle,
// GUIStyleState and GUISkin. Nothing is drawn; buttons and text fields answer the player's input
// (GUIInput) during the frame's OnGUI pass; labels are kept for the pass (GUIInput.labels).
namespace UnityEngine
{
    public static class GUI
    {
        /// <summary>
        /// Plain property here: usable outside OnGUI and null stays null, while Unity checks for
        /// OnGUI and swaps null for its default skin.
        /// </summary>
        public static GUISkin skin { get; set; }
    }

    public static class GUILayout
    {
        public static bool Button(string text, params GUILayoutOption[] options) { return GUIInput.Pressed(text); }
        public static void Label(string text, params GUILayoutOption[] options) { GUIInput.Shown(text); }
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) { GUIInput.Shown(text); }
        public static string TextField(string text, params GUILayoutOption[] options) { return GUIInput.Typed(text); }
        public static string TextArea(string text, params GUILayoutOption[] options) { return GUIInput.Typed(text); }
        public static void Space(float pixels) { }
        public static void BeginHorizontal(params GUILayoutOption[] options) { }
        public static void EndHorizontal() { }
        public static void BeginVertical(params GUILayoutOption[] options) { }
        public static void EndVertical() { }
        /// <summary>
        /// Nothing scrolls here, so the position comes back unchanged; Unity returns it moved by
        /// the user's scrolling.
        /// </summary>
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) { return scrollPosition; }
        public static void EndScrollView() { }
        public static void BeginArea(Rect screenRect) { }
        public static void EndArea() { }
        public static GUILayoutOption Width(float width) { return new GUILayoutOption(); }
        public static GUILayoutOption Height(float height) { return new GUILayoutOption(); }
        public static GUILayoutOption MinWidth(float minWidth) { return new GUILayoutOption(); }
        public static GUILayoutOption MaxWidth(float maxWidth) { return new GUILayoutOption(); }
        public static GUILayoutOption MinHeight(float minHeight) { return new GUILayoutOption(); }
    }

    public sealed class GUILayoutOption
    {
        internal GUILayoutOption() { }
    }

    public class GUIStyleState
    {
        public Color textColor { get; set; }
    }

    public class GUIStyle
    {
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public int fontSize { get; set; }
    }

    /// <summary>Asset JSON: {"$type": "GUISkin"}.</summary>
    public sealed class GUISkin : ScriptableObject { }
}
