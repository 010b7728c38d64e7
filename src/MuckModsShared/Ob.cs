/*
 * The shared look of the plugin's windows: colours, styles and textures made once by Ensure, and
 * IMGUI building blocks (header with a close button, section title, slider and switch rows, rule
 * line, key hint). Call them only inside OnGUI.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MuckModsShared
{
    internal static class Ob
    {
        public static readonly Color Panel = new Color(0.11f, 0.12f, 0.14f, 0.97f);
        public static readonly Color Danger = new Color(0.86f, 0.27f, 0.22f);
        private static readonly Color Accent = new Color(0.96f, 0.68f, 0.22f);
        private static readonly Color Text = new Color(0.93f, 0.92f, 0.89f);
        private static readonly Color Dim = new Color(0.62f, 0.63f, 0.65f);
        private static readonly Color Good = new Color(0.47f, 0.8f, 0.47f);
        private static readonly Color Edge = new Color(1f, 1f, 1f, 0.14f);
        private static readonly Color Raised = new Color(0.22f, 0.24f, 0.27f);

        public static GUIStyle Window, Primary, Button, Ghost, DangerButton, LabelStrong, Muted, Warning, Status;
        private static GUIStyle _title, _section, _key, _rule;

        private static readonly Dictionary<Color, Texture2D> Solids = new Dictionary<Color, Texture2D>();
        private static readonly Dictionary<(Color, int, Color?, bool), Texture2D> Chamfers = new Dictionary<(Color, int, Color?, bool), Texture2D>();

        /// <summary>Makes the styles on first use; later calls return at once.</summary>
        public static void Ensure()
        {
            if (Window != null) return;
            Window = new GUIStyle();
            Window.normal.background = Chamfer(Panel, 10, Edge, true);
            Primary = ButtonStyle(Accent, new Color(0.1f, 0.08f, 0.05f));
            Button = ButtonStyle(Raised, Text);
            Ghost = ButtonStyle(Color.clear, Text);
            Ghost.normal.background = Chamfer(Color.clear, 4, Edge, false);
            DangerButton = ButtonStyle(Danger, Color.white);
            LabelStrong = LabelStyle(Text, 15, FontStyle.Bold);
            Muted = LabelStyle(Dim, 13, FontStyle.Normal);
            Warning = LabelStyle(Accent, 13, FontStyle.Bold);
            Status = LabelStyle(Good, 13, FontStyle.Normal);
            _title = LabelStyle(Text, 20, FontStyle.Bold);
            _section = LabelStyle(Accent, 12, FontStyle.Bold);
            _key = LabelStyle(Text, 12, FontStyle.Bold);
            _key.alignment = TextAnchor.MiddleCenter;
            _key.normal.background = Chamfer(Raised, 3, Edge, true);
            _rule = new GUIStyle();
            _rule.normal.background = Solid(Edge);
        }

        private static GUIStyle LabelStyle(Color color, int size, FontStyle font)
        {
            var s = new GUIStyle { fontSize = size, fontStyle = font, wordWrap = true };
            s.normal.textColor = color;
            return s;
        }

        /// <summary>A button that lightens under the mouse.</summary>
        private static GUIStyle ButtonStyle(Color fill, Color text)
        {
            var s = new GUIStyle { fontSize = 14, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
            s.normal.background = Chamfer(fill, 4, null, false);
            s.hover.background = Chamfer(Color.Lerp(fill, Color.white, 0.15f), 4, null, false);
            s.normal.textColor = s.hover.textColor = text;
            return s;
        }

        public static string Caps(string text) { return (text ?? string.Empty).ToUpperInvariant(); }

        /// <summary>A one-colour texture, made once per colour.</summary>
        public static Texture2D Solid(Color color)
        {
            if (Solids.TryGetValue(color, out var t) && t != null) return t;
            t = new Texture2D(1, 1) { wrapMode = TextureWrapMode.Clamp };
            t.SetPixel(0, 0, color);
            t.Apply();
            return Solids[color] = t;
        }

        /// <summary>
        /// A square texture 2 * cut + 8 wide with its corners cut off diagonally by cut pixels:
        /// all four, else only top-left and bottom-right. An edge colour gives a 1 pixel outline.
        /// Made once per set of arguments; Panel9 draws it with the corners kept square.
        /// </summary>
        public static Texture2D Chamfer(Color fill, int cut, Color? edge, bool allCorners)
        {
            var key = (fill, cut, edge, allCorners);
            if (Chamfers.TryGetValue(key, out var t) && t != null) return t;
            int n = cut * 2 + 8;
            t = new Texture2D(n, n) { filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp };
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                {
                    int dx = Math.Min(x, n - 1 - x), dy = Math.Min(y, n - 1 - y);
                    // Rows count from the bottom: the top-left corner has a small x, a large y.
                    bool cutHere = allCorners || (x < n / 2) == (y >= n / 2);
                    bool outline = dx == 0 || dy == 0 || (cutHere && dx + dy == cut);
                    Color c = cutHere && dx + dy < cut ? Color.clear : edge.HasValue && outline ? edge.Value : fill;
                    t.SetPixel(x, y, c);
                }
            t.Apply();
            return Chamfers[key] = t;
        }

        /// <summary>
        /// Draws a texture over a rectangle in nine pieces: its outer border pixels keep their size
        /// (times scale), only the edges and the middle stretch.
        /// </summary>
        public static void Panel9(Rect r, Texture2D tex, int border, float scale)
        {
            if (Event.current.type != EventType.Repaint || tex == null) return;
            float b = Mathf.Min(border * scale, Mathf.Min(r.width, r.height) * 0.5f);
            float u = (float)border / tex.width, v = (float)border / tex.height;
            float[] xs = { r.x, r.x + b, r.xMax - b, r.xMax }, ys = { r.y, r.y + b, r.yMax - b, r.yMax };
            // GUI y grows downward while texture v grows upward, so the rows run from v 1 to 0.
            float[] us = { 0f, u, 1f - u, 1f }, vs = { 1f, 1f - v, v, 0f };
            for (int j = 0; j < 3; j++)
                for (int i = 0; i < 3; i++)
                    GUI.DrawTextureWithTexCoords(new Rect(xs[i], ys[j], xs[i + 1] - xs[i], ys[j + 1] - ys[j]), tex,
                        new Rect(us[i], vs[j + 1], us[i + 1] - us[i], vs[j] - vs[j + 1]));
        }

        /// <summary>
        /// The top of a window: the subtitle in capitals over the title, any extra controls, then
        /// a close button "X" and a rule. True when the close button was pressed.
        /// </summary>
        public static bool Header(string title, string subtitle, Action[] extra)
        {
            GUILayout.Space(14f);
            GUILayout.BeginHorizontal();
            GUILayout.Space(22f);
            GUILayout.BeginVertical();
            if (!string.IsNullOrEmpty(subtitle)) GUILayout.Label(Caps(subtitle), _section);
            GUILayout.Label(title, _title);
            GUILayout.EndVertical();
            GUILayout.FlexibleSpace();
            if (extra != null)
                foreach (var draw in extra) draw();
            bool close = GUILayout.Button("X", Ghost, GUILayout.Width(36f), GUILayout.Height(32f));
            GUILayout.Space(14f);
            GUILayout.EndHorizontal();
            GUILayout.Space(10f);
            Line();
            return close;
        }

        public static void SectionTitle(string text)
        {
            GUILayout.Space(14f);
            GUILayout.Label(Caps(text), _section);
            GUILayout.Space(4f);
        }

        /// <summary>
        /// The title, then the slider with the value text beside it, then the hint if any. The
        /// title is the last label before the slider, so the slider is known by it.
        /// </summary>
        public static float SliderRow(float value, float min, float max, string title, string valueText, string hint)
        {
            GUILayout.Label(title, LabelStrong);
            GUILayout.BeginHorizontal();
            float v = GUILayout.HorizontalSlider(value, min, max, GUILayout.Height(22f));
            GUILayout.Space(12f);
            GUILayout.Label(valueText, Muted, GUILayout.Width(240f));
            GUILayout.EndHorizontal();
            if (hint != null) GUILayout.Label(hint, Muted);
            GUILayout.Space(6f);
            return v;
        }

        /// <summary>A switch whose own text is the title, then the hint if any.</summary>
        public static bool SwitchRow(bool value, string title, string hint)
        {
            bool v = GUILayout.Toggle(value, title, Button, GUILayout.Height(32f));
            if (hint != null) GUILayout.Label(hint, Muted);
            GUILayout.Space(6f);
            return v;
        }

        /// <summary>A thin horizontal rule.</summary>
        public static void Line() { GUILayout.Box(string.Empty, _rule, GUILayout.Height(1f)); }

        /// <summary>A key cap followed by what the key does.</summary>
        public static void KeyHint(string key, string what)
        {
            GUILayout.Label(key, _key, GUILayout.Width(44f), GUILayout.Height(24f));
            GUILayout.Space(6f);
            GUILayout.Label(what, Muted, GUILayout.Height(24f));
        }
    }
}
