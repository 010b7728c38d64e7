/*
 * One window, opened and closed with F1, listing the key settings (ConfigEntry<KeyCode>) of every
 * plugin that called Init, under the plugin's name. Clicking a setting waits for the next key
 * pressed and writes it to the entry, which the config saves; Escape cancels the wait.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace MuckModsShared
{
    internal static class KeybindHub
    {
        /// <summary>
        /// Computed once, so GUI.Window receives the same id on every frame of the process.
        /// </summary>
        private static readonly int WindowId = "MuckModsKeybindHub".GetHashCode();
        /// <summary>
        /// Scanned in enum order while waiting for a key, so if several keys go down in one frame
        /// the first in that order wins.
        /// </summary>
        private static readonly KeyCode[] Keys = (KeyCode[])Enum.GetValues(typeof(KeyCode));
        private static readonly List<BaseUnityPlugin> Plugins = new List<BaseUnityPlugin>();

        private static bool _open;
        /// <summary>
        /// The entry waiting for a key, or null when none is waiting. Draw sets it and Update fills
        /// it.
        /// </summary>
        private static ConfigEntry<KeyCode> _capturing;
        private static Rect _rect;
        private static Vector2 _scroll;
        // Each plugin calls Update and Draw every frame; these keep it to once a frame.
        private static int _updated = -1, _drawn = -1;

        public static bool IsOpen { get { return _open; } }
        public static bool IsCapturing() { return _capturing != null; }

        /// <summary>Lists the plugin's key settings in the window; plugins since destroyed are dropped.</summary>
        public static void Init(BaseUnityPlugin plugin)
        {
            // Unity's == treats a destroyed plugin as null, so plugins destroyed since the last
            // Init are removed here.
            Plugins.RemoveAll(p => p == null);
            if (!Plugins.Contains(plugin)) Plugins.Add(plugin);
        }

        public static void Update()
        {
            if (_updated == Time.frameCount) return;
            _updated = Time.frameCount;
            if (_capturing != null)
            {
                // Returning here stops the same Escape press from also closing the window below.
                if (Input.GetKeyDown(KeyCode.Escape)) { _capturing = null; return; }
                foreach (var key in Keys)
                    if (key != KeyCode.None && Input.GetKeyDown(key))
                    {
                        // Setting Value writes the plugin's config file.
                        _capturing.Value = key;
                        BigIslands.Plugin.Log.LogInfo(_capturing.Definition.Key + " is now " + key);
                        _capturing = null;
                        return;
                    }
                return;
            }
            // While waiting for a key the branch above returns first, so F1 gets bound as a key
            // instead of toggling the window.
            if (Input.GetKeyDown(KeyCode.F1) || (_open && Input.GetKeyDown(KeyCode.Escape)))
            {
                _open = !_open;
                // On a 1920 by 1080 screen this gives a 460 by 520 window at (730, 280). On a
                // screen 400 wide the width shrinks to 360.
                float w = Mathf.Min(460f, Screen.width - 40f), h = Mathf.Min(520f, Screen.height - 40f);
                _rect = new Rect((Screen.width - w) * 0.5f, (Screen.height - h) * 0.5f, w, h);
            }
        }

        public static void Draw()
        {
            if (!_open || _drawn == Time.frameCount) return;
            _drawn = Time.frameCount;
            // Styles must exist before Ob.Window is used.
            Ob.Ensure();
            _rect = GUI.Window(WindowId, _rect, DrawWindow, string.Empty, Ob.Window);
        }

        private static void DrawWindow(int id)
        {
            // Closing is applied only at the end of the method, so every Begin call still meets
            // its End call.
            bool close = Ob.Header("Keybinds", "All mods", Array.Empty<Action>());
            GUILayout.BeginHorizontal();
            GUILayout.Space(22f);
            GUILayout.BeginVertical();
            _scroll = GUILayout.BeginScrollView(_scroll, GUILayout.ExpandHeight(true));
            foreach (var plugin in Plugins)
            {
                if (plugin == null) continue;
                GUILayout.Space(10f);
                GUILayout.Label(plugin.Info.Metadata.Name, Ob.LabelStrong);
                foreach (var pair in plugin.Config)
                {
                    // Only KeyCode settings are listed, in the order the config enumerates them.
                    if (!(pair.Value is ConfigEntry<KeyCode> entry)) continue;
                    bool waiting = entry == _capturing;
                    string text = pair.Key.Key + ": " + (waiting ? "press a key" : entry.Value.ToString());
                    // Clicking the waiting entry again stops waiting.
                    if (GUILayout.Button(text, waiting ? Ob.Primary : Ob.Button, GUILayout.Height(34f)))
                        _capturing = waiting ? null : entry;
                }
            }
            GUILayout.EndScrollView();
            GUILayout.Space(8f);
            GUILayout.BeginHorizontal();
            Ob.KeyHint("ESC", _capturing != null ? "Cancel" : "Close");
            GUILayout.EndHorizontal();
            GUILayout.Space(14f);
            GUILayout.EndVertical();
            GUILayout.Space(22f);
            GUILayout.EndHorizontal();
            // A drag strip the full width and 72 pixels tall covers the header, whatever the
            // window's width.
            GUI.DragWindow(new Rect(0f, 0f, 10000f, 72f));
            if (close) { _open = false; _capturing = null; }
        }
    }
}
