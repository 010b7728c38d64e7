/*
 * Runs the lobby screen's island picker: a button under the seed field, a settings window, a
 * prompt shown when the host starts with players lacking the mod, and a timed warning banner.
 * Update handles keys and closes both windows whenever the lobby screen is gone. Draw issues the
 * IMGUI calls, so it must run in an OnGUI pass. The two windows exclude each other, since opening
 * either clears the other's flag. The host's edits go straight into the Plugin config entries,
 * while clients see the host's choice read-only.
 */
using System;
using MuckModsShared;
using UnityEngine;

namespace BigIslands
{
    internal static class IslandWindow
    {
        /// <summary>
        /// Window ids come from string hashes, so each GUI.Window keeps a fixed id across frames.
        /// </summary>
        private static readonly int WindowId = "BigIslandsWindow".GetHashCode();
        private static readonly int AskId = "BigIslandsAsk".GetHashCode();
        /// <summary>
        /// Parallel to PresetNames by index; 241 is the size SetNormal restores.
        /// </summary>
        private static readonly int[] PresetSizes = { 181, 241, 361, 481 };
        private static readonly string[] PresetNames = { "SMALL", "NORMAL", "LARGE", "HUGE" };
        /// <summary>
        /// Reused buffer for GetWorldCorners, which fills four corners per call.
        /// </summary>
        private static readonly Vector3[] Corners = new Vector3[4];

        private static bool _open, _asking;
        private static Rect _rect, _askRect;
        private static Vector2 _scroll;
        private static MenuUI _menu;
        private static string _toast;
        private static float _toastUntil;
        private static GUIStyle _toastStyle, _openStyle;

        /// <summary>
        /// True only on the lobby screen before a game exists. The MenuUI is looked up once and
        /// kept; once Unity destroys it, the null check fails and the search runs again.
        /// </summary>
        private static bool Available()
        {
            if (!LobbySync.InLobby || GameManager.instance != null) return false;
            if (_menu == null) _menu = UnityEngine.Object.FindObjectOfType<MenuUI>();
            return _menu != null && _menu.lobbyUi != null && _menu.lobbyUi.activeInHierarchy;
        }

        /// <summary>
        /// Timed against unscaled time, so the banner lasts 15 real seconds whatever the time
        /// scale.
        /// </summary>
        public static void Toast(string text) { _toast = text; _toastUntil = Time.unscaledTime + 15f; }

        public static void AskAboutMissing()
        {
            // Closes the settings window and centres the prompt, at most 560 wide and kept 20 from
            // each side on narrow screens.
            _open = false; _asking = true;
            float w = Mathf.Min(560f, Screen.width - 40f), h = 290f;
            _askRect = new Rect((Screen.width - w) * 0.5f, (Screen.height - h) * 0.5f, w, h);
        }

        private static void Toggle()
        {
            _open = !_open;
            if (_open)
            {
                // Opening the settings window hides any pending prompt; the window is re-centred
                // each time it opens, at most 620 by 780.
                _asking = false;
                float w = Mathf.Min(620f, Screen.width - 40f), h = Mathf.Min(780f, Screen.height - 40f);
                _rect = new Rect((Screen.width - w) * 0.5f, (Screen.height - h) * 0.5f, w, h);
            }
        }

        public static void Update()
        {
            // With nothing open, a cheap lobby check runs before Available, which may search the
            // scene.
            if (!_open && !_asking)
                if (!LobbySync.InLobby || GameManager.instance != null) return;
            // Leaving the lobby screen, or a game starting, closes whatever was open.
            if (!Available())
            {
                _open = _asking = false;
                return;
            }
            if ((_open || _asking) && Input.GetKeyDown(KeyCode.Escape))
            {
                _open = _asking = false;
                return;
            }

            // The window key is ignored while a TextMeshPro input field has focus, so typing a
            // letter that is also the key does not toggle the window. It is also ignored while
            // KeybindHub is open or capturing a key.
            var sel = UnityEngine.EventSystems.EventSystem.current != null ? UnityEngine.EventSystems.EventSystem.current.currentSelectedGameObject : null;
            if (sel != null && sel.GetComponent<TMPro.TMP_InputField>() != null) return;
            if (KeybindHub.IsOpen || KeybindHub.IsCapturing()) return;
            if (Plugin.WindowKey.Value != KeyCode.None && Input.GetKeyDown(Plugin.WindowKey.Value)) Toggle();
        }

        public static void Draw()
        {
            // The toast is drawn even outside the lobby, so a warning raised at game start stays
            // visible in game.
            bool toast = _toast != null && Time.unscaledTime < _toastUntil;
            bool inLobby = Available();
            if (!toast && !inLobby) return;
            Ob.Ensure();
            if (toast) DrawToast();
            if (!inLobby) return;

            if (!_open && !_asking)
            {
                // The host shows its own pending choice; a client shows what the host published,
                // or Normal before anything arrives.
                var shown = LobbySync.IsOwner ? Plugin.ChosenWorld(out _) : LobbySync.HostChoice;
                string text = "ISLAND: " + (Plugin.Blocked ? "OFF" : Ob.Caps(shown != null ? shown.SizeName : "Normal"));
                if (Plugin.WindowKey.Value != KeyCode.None) text += "  (" + Plugin.WindowKey.Value.ToString() + ")";
                Rect r = OpenButtonRect();
                if (_openStyle == null) _openStyle = new GUIStyle(Ob.Primary);
                // Font size follows the button height: 42% of it, but never below 12.
                _openStyle.fontSize = Mathf.Max(12, Mathf.RoundToInt(r.height * 0.42f));
                if (GUI.Button(r, text, _openStyle)) Toggle();
            }
            else if (_asking)
                _askRect = GUI.Window(AskId, _askRect, DrawAsk, string.Empty, Ob.Window);
            else
                _rect = GUI.Window(WindowId, _rect, DrawWindow, string.Empty, Ob.Window);
        }

        // --- the island button, on the lobby screen's sliders panel ---------

        private static Rect OpenButtonRect()
        {
            // Example at 1920 by 1080: h = max(32, 51.84) = 51.84, and the fallback sits at x
            // 1551.36, y 658.8, 288 wide.
            float h = Mathf.Max(32f, Screen.height * 0.048f);
            Rect fallback = new Rect(Screen.width * 0.808f, Screen.height * 0.61f, Screen.width * 0.15f, h);

            var settings = LobbySettings.Instance;
            if (settings == null || settings.seed == null || !settings.seed.gameObject.activeInHierarchy)
                return fallback;

            var rt = (RectTransform)settings.seed.transform;
            var canvas = rt.GetComponentInParent<Canvas>();
            // RectTransformUtility wants a null camera for overlay canvases and the canvas camera
            // otherwise.
            Camera cam = canvas == null || canvas.rootCanvas.renderMode == RenderMode.ScreenSpaceOverlay
                ? null : canvas.rootCanvas.worldCamera;
            rt.GetWorldCorners(Corners);
            // GetWorldCorners fills bottom-left, top-left, top-right, bottom-right, so these are
            // the field's bottom-left and top-right corners. Screen y grows upward, hence the flip
            // to GUI coordinates below, plus a gap of 6% of the screen height under the field.
            Vector2 bottomLeft = RectTransformUtility.WorldToScreenPoint(cam, Corners[0]);
            Vector2 topRight = RectTransformUtility.WorldToScreenPoint(cam, Corners[2]);
            var r = new Rect(bottomLeft.x, Screen.height - bottomLeft.y + Screen.height * 0.06f, topRight.x - bottomLeft.x, h);

            // Too narrow or off screen: fall back to the fixed spot.
            bool fits = r.width >= 120f && r.x >= 0 && r.xMax <= Screen.width && r.y >= 0 && r.yMax <= Screen.height;
            return fits ? r : fallback;
        }

        private static void DrawToast()
        {
            // It only paints, so it needs no other event types.
            if (Event.current.type != EventType.Repaint) return;
            if (_toastStyle == null)
                _toastStyle = new GUIStyle(Ob.LabelStrong) { alignment = TextAnchor.MiddleCenter, wordWrap = true };
            float w = Mathf.Min(620f, Screen.width - 40f);
            var box = new Rect((Screen.width - w) * 0.5f, Screen.height * 0.16f, w, 64f);
            Ob.Panel9(box, Ob.Chamfer(Ob.Panel, 10, null, true), 12, 1f);
            GUI.DrawTexture(new Rect(box.x, box.y + 14f, 3f, box.height - 28f), Ob.Solid(Ob.Danger));
            GUI.Label(new Rect(box.x + 20f, box.y, box.width - 40f, box.height), _toast, _toastStyle);
        }

        // --- asking before a start with players missing the mod -------------

        private static void DrawAsk(int id)
        {
            bool close = Ob.Header("Big Islands", "Not everyone is ready", Array.Empty<Action>());

            GUILayout.BeginHorizontal();
            GUILayout.Space(22f);
            GUILayout.BeginVertical();
            GUILayout.Space(14f);
            GUILayout.Label(string.Join(", ", LobbySync.Missing.ToArray()), Ob.LabelStrong);
            GUILayout.Space(6f);
            GUILayout.Label("They don't have Big Islands, so they would get the normal island while you play on another one. Ask them to install it, or play this game on the normal island.", Ob.Muted);
            GUILayout.FlexibleSpace();

            GUILayout.BeginHorizontal();
            bool start = GUILayout.Button("START ANYWAY", Ob.DangerButton, GUILayout.Width(150f), GUILayout.Height(40f));
            GUILayout.FlexibleSpace();
            bool normal = GUILayout.Button("USE NORMAL ISLAND", Ob.Primary, GUILayout.Width(210f), GUILayout.Height(40f));
            GUILayout.EndHorizontal();
            GUILayout.Space(20f);
            GUILayout.EndVertical();
            GUILayout.Space(22f);
            GUILayout.EndHorizontal();
            GUI.DragWindow(new Rect(0f, 0f, 10000f, 72f));

            // USE NORMAL ISLAND only resets the settings; it does not start the game.
            if (normal) SetNormal();
            if (close | start | normal) _asking = false;
            // StartAnyway lets the StartGame prefix in LobbySync pass once despite missing
            // players; the prefix clears it again.
            if (start && SteamLobby.Instance != null)
            {
                LobbySync.StartAnyway = true;
                SteamLobby.Instance.StartGame();
            }
        }

        private static void SetNormal()
        {
            // Same values as the NORMAL preset, with auto balance on and every density at 100%.
            Plugin.Size.Value = WorldSettings.VanillaSize;
            Plugin.AutoBalance.Value = true;
            Plugin.Shrines.Value = Plugin.Buildings.Value = Plugin.Caves.Value = Plugin.Camps.Value = Plugin.Wildlife.Value = 100;
        }

        private static void DrawWindow(int id)
        {
            var world = Plugin.ChosenWorld(out bool fromSave);
            bool host = LobbySync.IsOwner;
            // Clients see the host's published choice, or the vanilla settings until one arrives.
            WorldSettings shown = host ? world : LobbySync.HostChoice ?? WorldSettings.Vanilla;
            // Only a host editing a fresh world, with no conflicting mod, may change anything;
            // everyone else gets the same controls greyed out.
            bool editable = host && !fromSave && !Plugin.Blocked;

            bool close = Ob.Header("Big Islands · " + Plugin.WindowKey.Value.ToString(), "Island", Array.Empty<Action>());

            GUILayout.BeginHorizontal();
            GUILayout.Space(22f);
            GUILayout.BeginVertical();

            _scroll = GUILayout.BeginScrollView(_scroll, GUILayout.ExpandHeight(true));
            GUILayout.Space(12f);

            GUILayout.Label(Note(host, fromSave, shown), Plugin.Blocked ? Ob.Warning : Ob.Muted);

            bool wasEnabled = GUI.enabled;
            // GUI.enabled is saved and restored so the greying does not spread to the header, the
            // player line or DONE.
            GUI.enabled = wasEnabled & editable;

            Ob.SectionTitle("Size");
            GUILayout.BeginHorizontal();
            for (int i = 0; i < PresetNames.Length; i++)
                if (GUILayout.Button(PresetNames[i], shown.Size == PresetSizes[i] ? Ob.Primary : Ob.Button, GUILayout.Height(38f)))
                    Plugin.Size.Value = PresetSizes[i];
            GUILayout.EndHorizontal();
            GUILayout.Space(6f);
            // The slider value is snapped by WorldSettings.SnapSize; it is only written back
            // below, and only for the host.
            int size = WorldSettings.SnapSize(Ob.SliderRow(shown.Size, WorldSettings.MinSize,
                WorldSettings.MaxSize, "Custom size", shown.Describe(),
                "Bigger islands take longer to load and need a faster PC."));

            Ob.SectionTitle("Balance");
            // A host on a fresh world edits the config flag; otherwise the switch mirrors whether
            // the shown settings are balanced.
            bool autoBalance = host && !fromSave ? Plugin.AutoBalance.Value : shown.IsBalanced;
            bool balance = Ob.SwitchRow(autoBalance, "Auto balance",
                "Shrines, houses, chests, caves, camps and creatures grow in proportion to the island.");
            int shrines = shown.Shrines, buildings = shown.Buildings, caves = shown.Caves,
                camps = shown.Camps, wildlife = shown.Wildlife;
            // Per-category sliders appear only with auto balance off; with it on, the shown values
            // pass through unchanged.
            if (!autoBalance)
            {
                GUILayout.Label("100% is as crowded as the normal island.", Ob.Muted);
                shrines = Percent(shrines, "Shrines");
                buildings = Percent(buildings, "Houses and ruins, with their chests");
                caves = Percent(caves, "Caves");
                camps = Percent(camps, "Woodman camps");
                wildlife = Percent(wildlife, "Animal and enemy areas");
            }
            GUI.enabled = wasEnabled;
            // Each value is written only if it differs from what was shown, so controls that were
            // not touched never overwrite config entries.
            if (editable && GUI.changed)
            {
                if (size != shown.Size) Plugin.Size.Value = size;
                if (balance != autoBalance) Plugin.AutoBalance.Value = balance;
                if (shrines != shown.Shrines) Plugin.Shrines.Value = shrines;
                if (buildings != shown.Buildings) Plugin.Buildings.Value = buildings;
                if (caves != shown.Caves) Plugin.Caves.Value = caves;
                if (camps != shown.Camps) Plugin.Camps.Value = camps;
                if (wildlife != shown.Wildlife) Plugin.Wildlife.Value = wildlife;
            }

            GUILayout.Space(10f);
            GUILayout.EndScrollView();

            GUILayout.Space(8f);
            bool ready = LobbySync.Missing.Count == 0;
            GUILayout.Label(Players(ready), ready ? Ob.Status : Ob.Warning);

            GUILayout.Space(8f);
            Ob.Line();
            GUILayout.Space(12f);
            GUILayout.BeginHorizontal();
            Ob.KeyHint("ESC", "Close");
            GUILayout.FlexibleSpace();
            // RESET is greyed like the other controls, but DONE and ESC always work.
            GUI.enabled = wasEnabled & editable;
            if (GUILayout.Button("RESET", Ob.Ghost, GUILayout.Width(100f), GUILayout.Height(40f))) SetNormal();
            GUI.enabled = wasEnabled;
            GUILayout.Space(8f);
            if (GUILayout.Button("DONE", Ob.Primary, GUILayout.Width(130f), GUILayout.Height(40f))) close = true;
            GUILayout.EndHorizontal();
            GUILayout.Space(18f);

            GUILayout.EndVertical();
            GUILayout.Space(22f);
            GUILayout.EndHorizontal();

            GUI.DragWindow(new Rect(0f, 0f, 10000f, 72f));
            if (close) _open = false;
        }

        private static string Note(bool host, bool fromSave, WorldSettings shown)
        {
            // Blocked comes before everything else, then the non-host case, then a save that fixes
            // the island.
            if (Plugin.Blocked) return Plugin.ConflictNames + " is installed and changes the island too. Remove it to use Big Islands.";
            if (!host) return "The host picks the island.";
            if (fromSave) return "The selected save was played on this island, so it can't be changed.";
            return shown.IsVanilla
                ? "This is Muck's own island. Friends don't need the mod for it."
                : "Everyone in the lobby needs Big Islands for this island.";
        }

        private static string Players(bool allReady)
        {
            // Missing lists only other members, so with nobody else it would read as ready; that
            // case gets its own line.
            if (LobbySync.OtherPlayers == 0) return "Nobody else is in the lobby.";
            return allReady
                ? "Everyone in the lobby has Big Islands."
                : "No Big Islands: " + string.Join(", ", LobbySync.Missing.ToArray());
        }

        private static int Percent(int value, string title)
        {
            float p = Ob.SliderRow(value, 0f, 300f, title, value == 0 ? "None" : value.ToString(System.Globalization.CultureInfo.InvariantCulture) + "%", null);
            // A moved slider snaps to 25% steps: 137 gives 5.48, rounded to 5, so 125.
            // Mathf.RoundToInt rounds halves to even, so 62.5 gives 2.5 and then 50. An untouched
            // one keeps its value, so a configured 110 isn't rewritten as 100.
            return p == value ? value : Mathf.RoundToInt(p / 25f) * 25;
        }
    }
}
