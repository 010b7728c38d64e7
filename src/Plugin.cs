/*
 * Entry point: Awake binds the settings and applies every Harmony patch in the assembly, Start
 * checks for conflicting plugins once all are loaded, and each frame is passed on to the keybind
 * hub, lobby sync and island window. ChosenWorld picks a new world's settings, preferring what
 * SavedWorlds recorded for the selected save's seed over the configuration. SavedWorlds keeps that
 * record as seed=settings lines, read once and rewritten for each new world. TerrainMath limits
 * slopes with two envelopes and maps new heights back to noise values.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace BigIslands
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public class Plugin : BaseUnityPlugin
    {
        public const string PluginGuid = "com.bigislands.muck";
        public const string PluginName = "Big Islands";
        public const string PluginVersion = "1.1.0";

        internal static new ManualLogSource Log { get; private set; }
        internal static ConfigEntry<KeyCode> WindowKey { get; private set; }
        internal static ConfigEntry<int> Size { get; private set; }
        internal static ConfigEntry<bool> AutoBalance { get; private set; }
        internal static ConfigEntry<bool> Optimize { get; private set; }
        internal static ConfigEntry<int> Shrines { get; private set; }
        internal static ConfigEntry<int> Buildings { get; private set; }
        internal static ConfigEntry<int> Caves { get; private set; }
        internal static ConfigEntry<int> Camps { get; private set; }
        internal static ConfigEntry<int> Wildlife { get; private set; }

        /// <summary>Names of mods this one refuses to run alongside, or null.</summary>
        internal static string ConflictNames { get; private set; }

        // Other mods that change the island; with any of them loaded this one stays off.
        private static readonly string[] Conflicting = { "BiggerMap", "BetterBiggerMaps" };

        /// <summary>
        /// Set only in Start; while true ChosenWorld returns vanilla settings and the performance
        /// patches do nothing.
        /// </summary>
        internal static bool Blocked { get { return ConflictNames != null; } }


        private void Awake()
        {
            Log = Logger;
            WindowKey = Config.Bind("General", "WindowKey", KeyCode.F10, "In the lobby: opens the island settings.");
            // The range only clamps to 181–601; rounding to steps of 30 happens in ChosenWorld
            // through SnapSize.
            Size = Config.Bind("Island", "Size", WorldSettings.VanillaSize, new ConfigDescription(
                "Island width in cells of 12 m: 181 small, 241 normal, 361 large, 481 huge. Other values are rounded to steps of 30.",
                new AcceptableValueRange<int>(WorldSettings.MinSize, WorldSettings.MaxSize)));
            AutoBalance = Config.Bind("Density", "AutoBalance", true,
                "Everything on the island grows in proportion to its size. Off: use the percentages below.");
            Shrines = Percent("Shrines", "Shrines");
            Buildings = Percent("Buildings", "Houses and ruins");
            Caves = Percent("Caves", "Caves");
            Camps = Percent("Camps", "Woodman camps");
            Wildlife = Percent("Wildlife", "Animal and enemy areas");
            Optimize = Config.Bind("Performance", "Optimize", true,
                "Draws less of what can't be seen. Turn off only if something looks wrong. Applies to the next game.");
            MuckModsShared.KeybindHub.Init(this);
            new Harmony(PluginGuid).PatchAll();
            Log.LogInfo(PluginName + " v" + PluginVersion + " loaded. Press " + WindowKey.Value + " in a lobby to pick the island.");
        }

        private ConfigEntry<int> Percent(string key, string what)
        {
            // 0–300 is also what WorldSettings.FromInts accepts, so any configured value survives
            // encoding and decoding.
            return Config.Bind("Density", key, 100, new ConfigDescription(
                what + " compared to the normal game, in percent. The amount already grows with the island.",
                new AcceptableValueRange<int>(0, 300)));
        }

        private void Start()
        {
            // Deferred to Start: by now every plugin has been loaded.
            var found = BepInEx.Bootstrap.Chainloader.PluginInfos.Values.Select(p => p.Metadata.Name)
                            .Where(n => Conflicting.Contains(n, StringComparer.OrdinalIgnoreCase)).Distinct().ToArray();
            if (found.Length > 0)
            {
                ConflictNames = string.Join(" and ", found);
                Log.LogError(ConflictNames + " changes the island too. Big Islands stays off until you remove it.");
            }
        }

        /// <summary>
        /// The settings for a world that is about to be generated: those remembered for the
        /// selected save if there are any, otherwise the configured ones.
        /// </summary>
        internal static WorldSettings ChosenWorld(out bool fromSave)
        {
            fromSave = false;
            // Order matters: a block always gives the vanilla world, then a remembered save beats
            // the configuration.
            if (Blocked) return WorldSettings.Vanilla;
            var saved = SavedWorlds.ForSelectedSave(out _);
            if (saved != null) { fromSave = true; return saved; }
            var size = WorldSettings.SnapSize(Size.Value);
            // Auto balance sets only the size; every percentage stays at 100.
            if (AutoBalance.Value) return new WorldSettings { Size = size };
            return new WorldSettings
            {
                Size = size,
                Shrines = Shrines.Value,
                Buildings = Buildings.Value,
                Caves = Caves.Value,
                Camps = Camps.Value,
                Wildlife = Wildlife.Value,
            };
        }

        private void Update()
        {
            MuckModsShared.KeybindHub.Update();
            LobbySync.Tick();
            IslandWindow.Update();
        }

        private void OnGUI()
        {
            IslandWindow.Draw();
            MuckModsShared.KeybindHub.Draw();
        }
    }

    /// <summary>
    /// Remembers, per world seed, the settings the world was generated with, in a text file
    /// in the config folder. Only the most recent worlds are kept.
    /// </summary>
    internal static class SavedWorlds
    {
        private const int Keep = 300;

        private static string FilePath { get { return Path.Combine(Paths.ConfigPath, "BigIslands.worlds.txt"); } }

        private static Dictionary<int, string> _worlds;
        private static List<int> _order;
        private static bool _looked;
        private static FieldInfo _selectedSave;

        private static void Load()
        {
            if (_worlds != null) return;
            _worlds = new Dictionary<int, string>();
            _order = new List<int>();
            // A read failure is only logged, and entries read before it stay loaded.
            try
            {
                if (!File.Exists(FilePath)) return;
                foreach (var line in File.ReadAllLines(FilePath))
                {
                    var eq = line.IndexOf('=');
                    // Lines without '=' or with nothing before it are skipped; for a seed listed
                    // twice the first line wins.
                    if (eq <= 0) continue;
                    int seed;
                    if (!int.TryParse(line.Substring(0, eq), out seed) || _worlds.ContainsKey(seed)) continue;
                    _worlds[seed] = line.Substring(eq + 1);
                    _order.Add(seed);
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("couldn't read saved worlds: " + e.Message); }
        }

        public static void Remember(int seed, WorldSettings settings)
        {
            Load();
            // Remembering a seed again replaces its settings and moves it to the end as the
            // newest.
            _worlds[seed] = settings.Encode();
            _order.Remove(seed);
            _order.Add(seed);
            // Only the last Keep seeds are written: with 301 remembered, Skip(1) drops the oldest.
            // The in-memory record isn't trimmed, and a failed write still leaves it updated.
            try { File.WriteAllLines(FilePath, _order.Skip(Math.Max(0, _order.Count - Keep)).Select(s => s + "=" + _worlds[s]).ToArray()); }
            catch (Exception e) { Plugin.Log.LogWarning("couldn't remember this world: " + e.Message); }
        }

        /// <summary>
        /// The settings remembered for the save selected in MuckSaveGame, found by reflection so
        /// the dependency stays optional; the save's file name is its seed.
        /// <paramref name="saveSelected"/> says whether a save was being loaded at all.
        /// </summary>
        public static WorldSettings ForSelectedSave(out bool saveSelected)
        {
            saveSelected = false;
            if (!_looked)
            {
                _looked = true;
                // The save plugin is looked up by assembly name, so it stays optional; when it is
                // absent no warning is logged and no save is ever found.
                var asm = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == "MuckSaveGame");
                var load = asm != null ? AccessTools.GetTypesFromAssembly(asm).FirstOrDefault(t => t.Name == "LoadManager") : null;
                _selectedSave = load != null ? AccessTools.Field(load, "selectedSavePath") : null;
                // GetValue(null) needs a static field, so any other shape is dropped with a
                // warning.
                if (asm != null && (_selectedSave == null || !_selectedSave.IsStatic))
                {
                    _selectedSave = null;
                    Plugin.Log.LogWarning("this MuckSaveGame version isn't supported: pick the save's island size yourself");
                }
            }
            var path = _selectedSave != null ? _selectedSave.GetValue(null) as string : null;
            // No path means no save is being loaded, and saveSelected stays false.
            if (string.IsNullOrEmpty(path)) return null;
            saveSelected = true;
            Load();
            int seed;
            string text;
            // A path ending in a file named 12345, with any extension, gives seed 12345. A name
            // that isn't a number, or a seed never remembered, returns null with saveSelected
            // still true.
            if (!int.TryParse(Path.GetFileNameWithoutExtension(path), out seed) || !_worlds.TryGetValue(seed, out text)) return null;
            return WorldSettings.Decode(text);
        }
    }

    /// <summary>
    /// Reshapes heightmaps: limiting every slope to a maximum, or turning new heights back
    /// into the noise values a height curve maps to them.
    /// </summary>
    public static class TerrainMath
    {
        public const float CellWidth = 12f;

        /// <summary>
        /// Limits the slope between neighbouring cells: the result is the average of the surface's
        /// slope-limited envelopes from above and from below.
        /// </summary>
        public static float[,] LimitSlope(float[,] h, float maxDegrees)
        {
            // Step is the allowed difference between axis neighbours. Dividing by √2 keeps
            // diagonals within the limit too: two steps over the 12√2 m diagonal give exactly tan.
            // At 45° the step is 12/√2 ≈ 8.49 m.
            float step = (float)(Math.Tan(maxDegrees * Math.PI / 180.0) * CellWidth / Math.Sqrt(2));
            // above lies on or under h and below on or over it; where h already keeps the limit
            // both equal h, so the result does too.
            var above = Envelope(h, step, 1);
            var below = Envelope(h, step, -1);
            int w = h.GetLength(0), d = h.GetLength(1);
            var result = new float[w, d];
            // Averaging keeps the limit, since each envelope's neighbours differ by at most step.
            // With step 8.49 and a row 0, 20, 0: above is 0, 8.49, 0, below is 11.51, 20, 11.51,
            // and the result is 5.76, 14.24, 5.76.
            for (int j = 0; j < d; j++)
                for (int i = 0; i < w; i++)
                    result[i, j] = (above[i, j] + below[i, j]) * 0.5f;
            return result;
        }

        /// <summary>
        /// With <paramref name="sign"/> 1, the highest surface not above <paramref name="h"/> whose
        /// neighbouring cells differ by at most <paramref name="step"/>; with -1, the lowest such
        /// surface not below it. One forward and one backward sweep, like a distance transform.
        /// </summary>
        private static float[,] Envelope(float[,] h, float step, float sign)
        {
            // Negating for sign -1 lets the same min sweeps build the lower envelope; the last
            // loop negates back.
            int w = h.GetLength(0), d = h.GetLength(1);
            var e = new float[w, d];
            for (int j = 0; j < d; j++)
                for (int i = 0; i < w; i++)
                    e[i, j] = h[i, j] * sign;
            // The forward sweep pulls values down from left and upper neighbours and the backward
            // sweep from right and lower ones, so each cell ends as the least of any cell's value
            // plus step times their Manhattan distance.
            for (int j = 0; j < d; j++)
                for (int i = 0; i < w; i++)
                {
                    if (i > 0) e[i, j] = Math.Min(e[i, j], e[i - 1, j] + step);
                    if (j > 0) e[i, j] = Math.Min(e[i, j], e[i, j - 1] + step);
                }
            for (int j = d - 1; j >= 0; j--)
                for (int i = w - 1; i >= 0; i--)
                {
                    if (i < w - 1) e[i, j] = Math.Min(e[i, j], e[i + 1, j] + step);
                    if (j < d - 1) e[i, j] = Math.Min(e[i, j], e[i, j + 1] + step);
                }
            for (int j = 0; j < d; j++)
                for (int i = 0; i < w; i++)
                    e[i, j] *= sign;
            return e;
        }

        /// <summary>
        /// For every cell whose height changed from <paramref name="before"/> to <paramref name="after"/>,
        /// writes into <paramref name="noise"/> the value in [0, <paramref name="top"/>] that
        /// <paramref name="curve"/> times <paramref name="heightMultiplier"/> maps to the new height.
        /// The curve is sampled into a non-decreasing table and searched by bisection, with linear
        /// interpolation between samples. Unchanged cells keep their noise value.
        /// </summary>
        public static void ApplyHeights(float[,] noise, float[,] before, float[,] after,
                                        Func<float, float> curve, float top, float heightMultiplier)
        {
            const int SampleCount = 4096;
            var sample = new float[SampleCount + 1];
            for (int k = 0; k <= SampleCount; k++)
            {
                float x = top * k / SampleCount;
                float v = curve(x) * heightMultiplier;
                // The running maximum keeps the table non-decreasing where the curve dips, which
                // bisection needs; a height inside a dip maps to the earliest noise reaching it.
                sample[k] = k > 0 ? Math.Max(v, sample[k - 1]) : v;
            }
            for (int i = 0; i < noise.GetLength(1); i++)
                for (int j = 0; j < noise.GetLength(0); j++)
                {
                    float a = after[j, i];
                    // Cells moved by under 1 mm keep their noise, so untouched ground isn't
                    // resampled.
                    if (Math.Abs(a - before[j, i]) < 0.001f) continue;
                    // Bisection ends with sample[low] ≤ a < sample[high] for a inside the table;
                    // below the first sample it ends at low 0 with frac 0, giving noise 0, and at
                    // or above the last at low 4095 with frac 1, giving top.
                    int low = 0, high = SampleCount;
                    while (high - low > 1)
                    {
                        int mid = (low + high) / 2;
                        if (sample[mid] <= a) low = mid; else high = mid;
                    }
                    float span = sample[high] - sample[low];
                    float frac = span > 1e-6f ? Math.Max(0f, Math.Min(1f, (a - sample[low]) / span)) : 0f;
                    // With top 1, a height halfway between samples 2048 and 2049 gives 2048.5 /
                    // 4096 ≈ 0.5001.
                    noise[j, i] = top * (low + frac) / SampleCount;
                }
        }
    }
}
