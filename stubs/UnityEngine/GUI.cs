/*
 * Stand-in for the Unity engine's immediate-mode GUI: GUI, GUILayout, styles, Event and textures.
 * Nothing is painted. Every control drawn in a frame is recorded (kind, text, value, enabled) so
 * the example can print the screen. Input that the example queues for the next frame (click,
 * slide, switch) is answered by the first enabled control of that kind known by that text: its
 * own text, or for a control without text (a slider) the last label drawn before it. Layout
 * calls only keep track of nesting. GUI.Window runs its function at once.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, MiddleLeft, MiddleCenter }
    public enum FontStyle { Normal, Bold }
    public enum EventType { Layout, Repaint }
    public enum FilterMode { Point, Bilinear }
    public enum TextureWrapMode { Repeat, Clamp }

    /// <summary>The stand-in runs a single OnGUI pass a frame, which is the Repaint one.</summary>
    public class Event
    {
        public static Event current { get; } = new Event();
        public EventType type { get { return EventType.Repaint; } }
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
    }

    /// <summary>A picture kept as colours, row by row from the bottom.</summary>
    public class Texture2D : Texture
    {
        private readonly Color[] _pixels;

        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
            _pixels = new Color[width * height];
        }

        public void SetPixel(int x, int y, Color color)
        {
            if (x >= 0 && y >= 0 && x < width && y < height) _pixels[y * width + x] = color;
        }

        /// <summary>Coordinates outside the picture read its nearest edge.</summary>
        public Color GetPixel(int x, int y)
        {
            return _pixels[Mathf.Max(0, Mathf.Min(height - 1, y)) * width + Mathf.Max(0, Mathf.Min(width - 1, x))];
        }

        /// <summary>Nothing to upload: the pixels read back as they were set.</summary>
        public void Apply() { }
    }

    public class GUIStyleState
    {
        public Texture2D background;
        public Color textColor;
    }

    public class GUIStyle
    {
        public GUIStyleState normal = new GUIStyleState(), hover = new GUIStyleState();
        public int fontSize;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public bool wordWrap;

        public GUIStyle() { }

        /// <summary>A copy with its own states, so changing it leaves the original alone.</summary>
        public GUIStyle(GUIStyle other)
        {
            normal = Copy(other.normal);
            hover = Copy(other.hover);
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            alignment = other.alignment;
            wordWrap = other.wordWrap;
        }

        private static GUIStyleState Copy(GUIStyleState s) { return new GUIStyleState { background = s.background, textColor = s.textColor }; }
    }

    /// <summary>A layout option; the stand-in lays nothing out, so it holds nothing.</summary>
    public sealed class GUILayoutOption
    {
        internal GUILayoutOption() { }
    }

    public static class GUI
    {
        public delegate void WindowFunction(int id);

        /// <summary>Stand-in only: one control drawn in a frame.</summary>
        public sealed class Drawn
        {
            /// <summary>
            /// Kind: button, label, slider or switch. Text: its own text, or for a slider the last
            /// label drawn before it. Value: a slider's number or a switch's on/off after this
            /// frame's input, else null.
            /// </summary>
            public string Kind, Text, Value;
            public bool Enabled;

            public override string ToString()
            {
                return Kind + " \"" + Text + "\"" + (Value != null ? " = " + Value : "") + (Enabled ? "" : " (greyed)");
            }
        }

        /// <summary>One input from the example: click, slide or switch, by text.</summary>
        internal sealed class Order
        {
            public string Verb, Text;
            public float Value;

            public override string ToString()
            {
                return Verb + " " + Text + (Verb == "slide" ? " " + Value.ToString(CultureInfo.InvariantCulture) : "");
            }
        }

        private static List<Order> _queued = new List<Order>(), _active = new List<Order>();
        private static List<Drawn> _drawing = new List<Drawn>(), _last = new List<Drawn>();
        private static List<string> _unused = new List<string>();
        private static string _lastLabel;
        internal static int Depth;

        public static bool enabled { get; set; } = true;
        public static bool changed { get; set; }

        /// <summary>Stand-in only: the controls of the last finished frame, in drawing order.</summary>
        public static IReadOnlyList<Drawn> LastFrame { get { return _last; } }
        /// <summary>Stand-in only: the inputs the last frame found no enabled control for.</summary>
        public static IReadOnlyList<string> Unused { get { return _unused; } }

        /// <summary>
        /// Stand-in only: presses the button with this text next frame. Like a mouse click
        /// elsewhere, it also takes the focus from the selected object.
        /// </summary>
        public static void Click(string text)
        {
            _queued.Add(new Order { Verb = "click", Text = text });
            var events = EventSystems.EventSystem.current;
            if (events != null) events.SetSelectedGameObject(null);
        }

        /// <summary>Stand-in only: sets the slider known by this text next frame.</summary>
        public static void Slide(string text, float value) { _queued.Add(new Order { Verb = "slide", Text = text, Value = value }); }

        /// <summary>Stand-in only: flips the switch with this text next frame.</summary>
        public static void Switch(string text) { _queued.Add(new Order { Verb = "switch", Text = text }); }

        internal static void BeginFrame()
        {
            _active = _queued;
            _queued = new List<Order>();
            _drawing = new List<Drawn>();
            _lastLabel = null;
            enabled = true;
            changed = false;
            Depth = 0;
        }

        internal static void EndFrame()
        {
            _last = _drawing;
            _unused = _active.Select(o => o.ToString()).ToList();
            _active = new List<Order>();
            if (Depth != 0) Console.WriteLine("[Error  :  Unity] GUILayout: Begin and End calls don't match (" + Depth + " left open)");
        }

        /// <summary>Records a control and takes the frame's first input meant for it, if enabled.</summary>
        internal static Order Record(string kind, string verb, string text, out Drawn drawn)
        {
            string name = kind == "label" || !string.IsNullOrEmpty(text) ? text ?? "" : _lastLabel ?? "";
            if (kind == "label") _lastLabel = name;
            drawn = new Drawn { Kind = kind, Text = name, Enabled = enabled };
            _drawing.Add(drawn);
            if (verb == null || !enabled) return null;
            var order = _active.FirstOrDefault(o => o.Verb == verb && o.Text == name);
            if (order != null) _active.Remove(order);
            return order;
        }

        internal static float Slider(float value, float min, float max)
        {
            var order = Record("slider", "slide", null, out var drawn);
            if (order != null)
            {
                float v = Mathf.Clamp(order.Value, min, max);
                if (v != value) changed = true;
                value = v;
            }
            drawn.Value = value.ToString("0.##", CultureInfo.InvariantCulture);
            return value;
        }

        internal static bool Toggle(bool value, string text)
        {
            var order = Record("switch", "switch", text, out var drawn);
            if (order != null)
            {
                value = !value;
                changed = true;
            }
            drawn.Value = value ? "on" : "off";
            return value;
        }

        public static bool Button(Rect position, string text, GUIStyle style) { return Record("button", "click", text, out _) != null; }
        public static void Label(Rect position, string text, GUIStyle style) { Record("label", null, text, out _); }

        /// <summary>Nothing is painted.</summary>
        public static void DrawTexture(Rect position, Texture image) { }
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords) { }

        /// <summary>Runs the window's function at once; the window stays where it is.</summary>
        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text, GUIStyle style)
        {
            func(id);
            return clientRect;
        }

        /// <summary>Nothing is dragged here.</summary>
        public static void DragWindow(Rect position) { }
    }

    public static class GUILayout
    {
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) { return GUI.Record("button", "click", text, out _) != null; }
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) { GUI.Record("label", null, text, out _); }
        public static float HorizontalSlider(float value, float leftValue, float rightValue, params GUILayoutOption[] options) { return GUI.Slider(value, leftValue, rightValue); }
        public static bool Toggle(bool value, string text, GUIStyle style, params GUILayoutOption[] options) { return GUI.Toggle(value, text); }

        /// <summary>A box is decoration, not a control: nothing is recorded.</summary>
        public static void Box(string text, GUIStyle style, params GUILayoutOption[] options) { }

        public static void BeginHorizontal(params GUILayoutOption[] options) { GUI.Depth++; }
        public static void EndHorizontal() { GUI.Depth--; }
        public static void BeginVertical(params GUILayoutOption[] options) { GUI.Depth++; }
        public static void EndVertical() { GUI.Depth--; }

        /// <summary>Nothing scrolls: the position comes back as given.</summary>
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options)
        {
            GUI.Depth++;
            return scrollPosition;
        }

        public static void EndScrollView() { GUI.Depth--; }

        /// <summary>Nothing is laid out.</summary>
        public static void Space(float pixels) { }
        public static void FlexibleSpace() { }

        public static GUILayoutOption Width(float width) { return new GUILayoutOption(); }
        public static GUILayoutOption Height(float height) { return new GUILayoutOption(); }
        public static GUILayoutOption ExpandHeight(bool expand) { return new GUILayoutOption(); }
    }
}
