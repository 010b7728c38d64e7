/*
 * Keeps the chosen world's settings and the ground made for one seed, and uses them through
 * Harmony hooks to reshape the game's generation. Begin resets that state for each new world. The
 * noise-map postfix shapes the ground and stores it, and the prefix hands the stored map back for
 * the same seed so it is not regenerated. After GenerateMap, PrepareGenerators scales the spawner
 * counts, widens the sea and publishes the terrain. Other hooks let ground meshes pass the 16-bit
 * index limit and make the map picture follow the chosen size.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace BigIslands;

/// <summary>
/// What the chosen world keeps from generation to generation, and how it
/// tells each step what to make. Also the place that copes with worlds
/// bigger than the game expects: more chunks to draw, an index bigger than
/// two bytes, and counts the game takes as fixed.
/// </summary>
internal static class WorldState
{
    /// <summary>The steepest slope the ground may keep, in degrees.</summary>
    private const float MaxSlope = 40f;

    /// <summary>
    /// Ground squares per chunk side: a size of 241 gives (241 - 1) / 15 = 16 chunks a side, so 256
    /// chunks.
    /// </summary>
    private const int ChunkCells = 15;

    public static WorldSettings Current { get; private set; } = WorldSettings.Vanilla;

    /// <summary>True once a big world has been chosen, until the next world starts without one.</summary>
    public static bool Active => !Current.IsVanilla;

    /// <summary>
    /// The ground kept for _terrainSeed; it only counts as usable for that seed.
    /// </summary>
    private static float[,] _terrain;
    private static int _terrainSeed;

    public static void Begin(WorldSettings settings)
    {
        Current = settings ?? WorldSettings.Vanilla;
        // Cleared so ground from an earlier world is never handed to this one, even with the same
        // seed.
        _terrain = null;
        LobbySync.NewWorld();
        // The static size is read later by LastRow, so the map picture follows whatever is set
        // here.
        MapGenerator.mapChunkSize = Current.Size;
        Plugin.Log.LogInfo($"world: {Current.Describe()}, gentle slopes {Current.ShapesTerrain}, seed {GameManager.GetSeed()}");
        if (LocalClient.serverOwner)
            SavedWorlds.Remember(GameManager.GetSeed(), Current);
    }

    public static bool TryGetTerrain(int seed, out float[,] map)
    {
        map = _terrain;
        // The map is set even when the call returns false, so callers must check the result.
        return map != null && seed == _terrainSeed;
    }

    /// <summary>
    /// Takes the finished ground and, when chosen, limits how steep it may
    /// rise. The result is kept so the same seed gets the same ground again.
    /// </summary>
    public static void ShapeTerrain(MapGenerator gen, int seed, float[,] noise)
    {
        if (Current.ShapesTerrain)
        {
            // Slopes are limited on real heights (curve times multiplier), not on raw noise, so
            // the MaxSlope angle holds in the world.
            var data = gen.terrainData;
            int w = noise.GetLength(0), h = noise.GetLength(1);
            var heights = new float[w, h];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    heights[x, y] = data.heightCurve.Evaluate(noise[x, y]) * data.heightMultiplier;

            var level = TerrainMath.LimitSlope(heights, MaxSlope);

            // The time of the curve's last key, handed to ApplyHeights together with both height
            // grids.
            float top = data.heightCurve[data.heightCurve.length - 1].time;
            TerrainMath.ApplyHeights(noise, heights, level, data.heightCurve.Evaluate, top, data.heightMultiplier);
        }
        // Stored whether or not it was shaped, so the prefix can reuse it and the postfix sees it
        // as done.
        _terrain = noise;
        _terrainSeed = seed;
    }

    /// <summary>
    /// The counts the game sets for one island, redone for the chosen one.
    /// Runs once the land is up, which is when the spawners switch themselves on.
    /// </summary>
    public static void PrepareGenerators(MapGenerator gen)
    {
        var resources = GameManager.instance != null ? GameManager.instance.resourceGen : null;
        if (resources == null)
        {
            Plugin.Log.LogError("resource generators not found, structure counts stay as in the normal game");
            return;
        }
        // Counts must be set before the generators switch on, or they have already spawned with
        // the normal numbers.
        if (resources.activeSelf)
            Plugin.Log.LogWarning("resource generators were already on, structure counts may be off");

        int chunksPerSide = (Current.Size - 1) / ChunkCells;

        foreach (var c in resources.GetComponentsInChildren<DrawChunks>(true))
            c.nChunks = chunksPerSide * chunksPerSide;

        foreach (var s in resources.GetComponentsInChildren<StructureSpawner>(true))
            s.nShrines = Scale(s.nShrines, s.name == "ShrineGenerator" ? Current.Shrines : Current.Buildings);

        foreach (var c in resources.GetComponentsInChildren<CaveSpawner>(true))
        {
            c.minCaves = Scale(c.minCaves, Current.Caves);
            // Rounding could leave max under min, so max is raised to at least min.
            c.maxCaves = Math.Max(c.minCaves, Scale(c.maxCaves, Current.Caves));
        }

        foreach (var c in resources.GetComponentsInChildren<CampSpawner>(true))
        {
            // Camp spawners keep their counts in fields named minCaves and maxCaves too.
            c.minCaves = Scale(c.minCaves, Current.Camps);
            c.maxCaves = Math.Max(c.minCaves, Scale(c.maxCaves, Current.Camps));
        }

        foreach (var z in resources.GetComponentsInChildren<MobZoneGenerator>(true))
            z.nZones = Scale(z.nZones, Current.Wildlife);

        foreach (var z in resources.GetComponentsInChildren<PickupZoneGenerator>(true))
            z.nZones = Scale(z.nZones, 100); // trees, stones, plants etc: same density as a normal island

        StretchWater();
        LobbySync.PublishTerrain(gen, gen.heightMap);
    }

    private static int Scale(int vanilla, int percent)
    {
        if (percent <= 0) return 0;
        // A zero or negative percent turns a spawner off; otherwise at least one is kept. Example:
        // vanilla 10, area factor 4, 50 percent gives 10 * 4 * 50 / 100 = 20.
        return Math.Max(1, (int)Math.Round(vanilla * Current.AreaFactor * percent / 100f));
    }

    private const float SeaOverSize = 12f;

    private static void StretchWater()
    {
        var sea = World.Instance != null ? World.Instance.water : null;
        var box = sea != null ? sea.GetComponent<Renderer>() : null;
        if (box == null) { Plugin.Log.LogWarning("sea not found, left as it is"); return; }

        // Measured from the sheet itself rather than assumed, so whatever shape it was made as gets the same treatment.
        float thin = Mathf.Min(box.bounds.extents.x, box.bounds.extents.z);
        float need = Current.Size * SeaOverSize;
        // Skipped when the sheet is degenerate or already wide enough, so the sea never shrinks.
        // Example: size 241 needs 2892; a half-width of 1000 gives spread 2.892.
        if (thin <= 1f || thin >= need) return;
        float spread = need / thin;

        // Standing up, the sheet keeps its thickness and widens; lying flat it keeps its height and widens.
        var up = sea.InverseTransformDirection(Vector3.up);
        // The axis most aligned with world up in local space is the thickness and keeps its scale;
        // the other two widen.
        var size = sea.localScale;
        float across = Mathf.Abs(up.x), tall = Mathf.Abs(up.y), deep = Mathf.Abs(up.z);
        bool standing = across > tall && across > deep, lying = !standing && deep > tall;
        size.x *= standing ? 1f : spread;
        size.y *= standing || lying ? spread : 1f;
        size.z *= lying ? 1f : spread;
        sea.localScale = size;
        Plugin.Log.LogInfo($"sea widened x{spread:0.00}");
    }
}

/// <summary>The hooks that keep a big world whole on the way up and down.</summary>
[HarmonyPatch]
internal static class WorldPatches
{
    [HarmonyPatch(typeof(MapGenerator), nameof(MapGenerator.GeneratePerlinNoiseMap), new[] { typeof(int) })]
    [HarmonyPrefix]
    private static bool ReuseTerrain(int __0, ref float[,] __result)
    {
        if (!WorldState.Active || !WorldState.TryGetTerrain(__0, out var map)) return true;
        __result = map;
        // Returning false skips the original, so the stored, already shaped map is used as is.
        return false;
    }

    [HarmonyPatch(typeof(MapGenerator), nameof(MapGenerator.GeneratePerlinNoiseMap), new[] { typeof(int) })]
    [HarmonyPostfix]
    private static void ShapeTerrain(MapGenerator __instance, int __0, float[,] __result)
    {
        // When the prefix returned the stored map, TryGetTerrain is true here, so the same ground
        // is never shaped twice.
        if (WorldState.Active && !WorldState.TryGetTerrain(__0, out _)) WorldState.ShapeTerrain(__instance, __0, __result);
    }

    [HarmonyPatch(typeof(MapGenerator), nameof(MapGenerator.GenerateMap))]
    [HarmonyPostfix]
    private static void GroundReady(MapGenerator __instance)
    {
        if (WorldState.Active) WorldState.PrepareGenerators(__instance);
    }

    /// <summary>Unity meshes normally hold at most 65535 vertices; the ground of a big world needs more.</summary>
    [HarmonyPatch(typeof(MeshData), nameof(MeshData.CreateMesh))]
    [HarmonyPrefix]
    private static bool BigMesh(MeshData __instance, ref Mesh __result)
    {
        // Small meshes take the game's own path unchanged.
        if (__instance.vertices.Length <= 65535) return true;
        // The 32-bit index format is set before the triangles are assigned, since indices past
        // 65535 cannot be stored otherwise.
        var m = new Mesh { indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
        m.vertices = __instance.vertices;
        m.triangles = __instance.triangles;
        m.uv = __instance.uvs;
        m.RecalculateNormals();
        __result = m;
        return false;
    }

    private static int LastRow() => MapGenerator.mapChunkSize - 1;

    /// <summary>
    /// The picture of the island is drawn up to a fixed last row of 240;
    /// this swaps that count for the last row of the chosen size.
    /// </summary>
    [HarmonyPatch(typeof(TextureGenerator), nameof(TextureGenerator.ColorTextureFromHeightMap))]
    [HarmonyTranspiler]
    private static System.Collections.Generic.IEnumerable<CodeInstruction> MapPicture(System.Collections.Generic.IEnumerable<CodeInstruction> code)
    {
        int found = 0;
        foreach (var line in code)
        {
            // 240 is too big for the short ldc.i4.s form, so only the full Ldc_I4 form is matched.
            // The call to LastRow pushes an int in its place, so the stack stays the same.
            if (line.opcode == System.Reflection.Emit.OpCodes.Ldc_I4 && line.operand is int n && n == 240)
            {
                found++;
                line.opcode = System.Reflection.Emit.OpCodes.Call;
                line.operand = AccessTools.Method(typeof(WorldPatches), nameof(LastRow));
            }
            yield return line;
        }
        // The code is yielded either way; a count other than one is only logged.
        if (found != 1) Plugin.Log.LogError($"map picture patch matched {found} places instead of 1");
    }
}
