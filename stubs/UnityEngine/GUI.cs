/*
 * Stand-in for Unity's immediate-mode GUI (UnityEngine.GUI, GUILayout). Nothing is drawn: each
 * frame the controls are recorded as text lines, a horizontal group on one line, and buttons and
 * toggles are numbered in order. A click that the host queues with GUI.Click answers the control
 * of that number or the first of that label in the next frame, never while GUI.enabled is false.
 */
using System.Collections.Generic;
using System.Text;

namespace UnityEngine
{
    public sealed class GUIStyle { }
    public sealed class GUISkin { public GUIStyle button { get; } = new GUIStyle(); public GUIStyle box { get; } = new GUIStyle(); }
    public sealed class GUILayoutOption { }

    public static class GUI
    {
        public delegate void WindowFunction(int id);
        public static bool enabled { get; set; } = true;
        public static GUISkin skin { get; } = new GUISkin();
        /// <summary>The lines recorded in the last frame.</summary>
        public static IReadOnlyList<string> Screen { get; private set; } = new string[0];
        /// <summary>The last texture drawn with a label.</summary>
        public static Texture LastTexture { get; internal set; }
        private static List<string> _lines = new List<string>();
        private static StringBuilder _row;
        private static int _controls;
        private static string _click;
        public static void Click(string target) => _click = target;
        public static void DragWindow(Rect position) { }
        internal static void BeginFrame() { _lines = new List<string>(); _row = null; _controls = 0; }
        internal static void EndFrame() { Flush(); Screen = _lines; _click = null; }
        internal static void Put(string text) { if (_row != null) _row.Append(_row.Length > 0 ? "  " : "").Append(text); else _lines.Add(text); }
        internal static void Row() { Flush(); _row = new StringBuilder(); }
        internal static void Flush() { if (_row != null && _row.Length > 0) _lines.Add(_row.ToString()); _row = null; }
        /// <summary>Records a button or toggle and tells whether the queued click is for it.</summary>
        internal static bool Control(string label, string shown)
        {
            var number = ++_controls; Put("[" + number + "] " + shown + (enabled ? "" : " (disabled)"));
            if (!enabled || (_click != number.ToString() && _click != label)) return false;
            _click = null; return true;
        }
    }

    public static class GUILayout
    {
        public static Rect Window(int id, Rect screenRect, GUI.WindowFunction func, string text) { GUI.Flush(); GUI.Put("== " + text + " =="); func(id); GUI.Flush(); return screenRect; }
        public static GUILayoutOption Width(float width) => new GUILayoutOption();
        public static GUILayoutOption Height(float height) => new GUILayoutOption();
        public static void BeginHorizontal(params GUILayoutOption[] options) => GUI.Row();
        public static void EndHorizontal() => GUI.Flush();
        public static void BeginVertical(params GUILayoutOption[] options) => GUI.Flush();
        public static void EndVertical() { }
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) { GUI.Flush(); return scrollPosition; }
        public static void EndScrollView() { }
        public static void Label(string text, params GUILayoutOption[] options) => GUI.Put(text);
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.Put(text);
        public static void Label(Texture image, params GUILayoutOption[] options) { GUI.LastTexture = image; GUI.Put("<image " + image.width + "x" + image.height + ">"); }
        public static bool Button(string text, params GUILayoutOption[] options) => GUI.Control(text, text);
        public static bool Toggle(bool value, string text, GUIStyle style, params GUILayoutOption[] options) => GUI.Control(text, (value ? "(x) " : "( ) ") + text) ? !value : value;
    }
}
