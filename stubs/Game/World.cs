/*
 * Stand-in for the game's world: GameManager, World, MapGenerator (noise map, ground mesh, map
 * picture), MeshData, TextureGenerator, and GameScene (stand-in only), which builds the game scene
 * after the start: sea sheet, ground with a collider, the resource generators (Spawners.cs) switched
 * on once the map is made, nav mesh, player, camera and fog; and prints it for the example.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;
using UnityEngine.AI;
using Object = UnityEngine.Object;

/// <summary>The game's manager: its seed, the resource generators and the ground layer.</summary>
public class GameManager : MonoBehaviour
{
    public static GameManager instance;

    /// <summary>The seed of the game being started; the start packet's handler sets it.</summary>
    public static int seed;

    /// <summary>Parent of every spawner; inactive until the map is made.</summary>
    public GameObject resourceGen;
    public LayerMask whatIsGround;

    public static int GetSeed() { return seed; }

    private void Awake() { instance = this; }
}

/// <summary>The world's sea sheet and ground mesh.</summary>
public class World : MonoBehaviour
{
    public static World Instance;
    public Transform water;
    public MeshFilter worldMesh;

    private void Awake() { Instance = this; }
}

/// <summary>How noise values become heights.</summary>
public class TerrainSettings
{
    public AnimationCurve heightCurve;
    public float heightMultiplier;

    internal float Height(float noise) { return heightCurve.Evaluate(noise) * heightMultiplier; }
}

public class MapGenerator : MonoBehaviour
{
    /// <summary>Vertices per side of the map; the plugin sets it before the scene loads.</summary>
    public static int mapChunkSize = 241;
    public TerrainSettings terrainData = new TerrainSettings();
    public float[,] heightMap;
    internal Texture2D mapTexture;

    /// <summary>Values in [0, 1] for a seed: high in the middle, 0 at the edges, rough in detail.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float[,] GeneratePerlinNoiseMap(int seed)
    {
        int n = mapChunkSize;
        var offsets = new System.Random(seed);
        float ox = (float)offsets.NextDouble() * 5000f, oy = (float)offsets.NextDouble() * 5000f;
        var map = new float[n, n];
        for (int y = 0; y < n; y++)
            for (int x = 0; x < n; x++)
            {
                float u = x * 2f / (n - 1) - 1f, v = y * 2f / (n - 1) - 1f;
                float falloff = Mathf.Clamp01(2f * (1f - Mathf.Sqrt(u * u + v * v)));
                float px = x + ox, py = y + oy;
                float detail = 0.4f * Mathf.PerlinNoise(px / 40f, py / 40f) + 0.25f * Mathf.PerlinNoise(px / 15f, py / 15f)
                    + 0.2f * Mathf.PerlinNoise(px / 5f, py / 5f) + 0.15f * Mathf.PerlinNoise(px / 2.5f, py / 2.5f);
                map[x, y] = Mathf.Clamp01(falloff * (0.2f + 0.8f * detail));
            }
        return map;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GenerateMap()
    {
        float[,] noise = GeneratePerlinNoiseMap(GameManager.GetSeed());
        heightMap = noise;
        int n = noise.GetLength(0);
        var data = new MeshData(n);
        for (int y = 0, i = 0, t = 0; y < n; y++)
            for (int x = 0; x < n; x++, i++)
            {
                data.vertices[i] = GameScene.Point(x, y, n, terrainData.Height(noise[x, y]));
                data.uvs[i] = new Vector2(x / (n - 1f), y / (n - 1f));
                if (x < n - 1 && y < n - 1)
                    foreach (int k in new[] { i, i + n, i + n + 1, i, i + n + 1, i + 1 }) data.triangles[t++] = k;
            }
        var ground = World.Instance.worldMesh;
        ground.sharedMesh = data.CreateMesh();
        ground.gameObject.AddComponent<MeshCollider>().sharedMesh = ground.sharedMesh;
        mapTexture = TextureGenerator.ColorTextureFromHeightMap(heightMap);
    }
}

/// <summary>The ground's vertices, triangles and UVs before they become a mesh.</summary>
public class MeshData
{
    public Vector3[] vertices;
    public int[] triangles;
    public Vector2[] uvs;

    public MeshData(int side)
    {
        vertices = new Vector3[side * side];
        uvs = new Vector2[side * side];
        triangles = new int[(side - 1) * (side - 1) * 6];
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Mesh CreateMesh()
    {
        var mesh = new Mesh { name = "Ground" };
        mesh.vertices = vertices;
        mesh.triangles = triangles;
        mesh.uv = uvs;
        mesh.RecalculateNormals();
        return mesh;
    }
}

public static class TextureGenerator
{
    /// <summary>The map picture: rows 0 to the fixed last row 240 coloured, the rest left clear.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static Texture2D ColorTextureFromHeightMap(float[,] heightMap)
    {
        int w = heightMap.GetLength(0), h = heightMap.GetLength(1);
        var picture = new Texture2D(w, h);
        for (int y = 0; y <= 240 && y < h; y++)
            for (int x = 0; x < w; x++)
                picture.SetPixel(x, y, Color.Lerp(new Color(0.1f, 0.3f, 0.7f), new Color(0.4f, 0.7f, 0.2f), heightMap[x, y]));
        picture.Apply();
        return picture;
    }
}

/// <summary>Stand-in only: builds the game scene and describes it for the example.</summary>
public static class GameScene
{
    internal const int GroundLayer = 8;
    internal const float SeaLevel = 6f;
    private static GameObject _scene;
    internal static Mesh Box;
    internal static Material Standard;

    /// <summary>The game scene for GameManager's seed, at the size MapGenerator.mapChunkSize holds.</summary>
    public static void Load()
    {
        if (_scene != null) Object.Destroy(_scene);
        NavMesh.built = false;
        var corners = new Vector3[8];
        for (int i = 0; i < 8; i++) corners[i] = new Vector3((i & 1) - 0.5f, (i >> 1 & 1) - 0.5f, (i >> 2) - 0.5f);
        Box = new Mesh { name = "Box", vertices = corners, triangles = new[] { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 } };
        Box.RecalculateNormals();
        Standard = new Material(Shader.Find("Standard"));
        _scene = new GameObject("Game scene");

        var world = Make("World", null);
        var gen = world.AddComponent<MapGenerator>();
        gen.terrainData.heightCurve = new AnimationCurve(new Keyframe(0f, 0f), new Keyframe(0.3f, 0.1f), new Keyframe(1f, 1f));
        gen.terrainData.heightMultiplier = 100f;
        var w = world.AddComponent<World>();
        // A flat slab, half as wide as the normal island plus 200 m: 241 * 12 / 2 + 200 = 1646.
        w.water = Thing("Water", world.transform, new Material(Shader.Find("Custom/Water"))).transform;
        w.water.localPosition = new Vector3(0f, SeaLevel, 0f);
        w.water.localScale = new Vector3(3292f, 1f, 3292f);
        var ground = Make("World mesh", world.transform);
        ground.layer = GroundLayer;
        w.worldMesh = ground.AddComponent<MeshFilter>();
        ground.AddComponent<MeshRenderer>().sharedMaterial = Standard;

        var manager = Make("GameManager", null).AddComponent<GameManager>();
        manager.whatIsGround = 1 << GroundLayer;
        var res = manager.resourceGen = Make("ResourceGen", manager.transform);
        res.SetActive(false);
        Make("ShrineGenerator", res.transform).AddComponent<StructureSpawner>().nShrines = 20;
        Make("StructureGenerator", res.transform).AddComponent<StructureSpawner>().nShrines = 30;
        Make("CaveSpawner", res.transform).AddComponent<CaveSpawner>();
        Make("CampSpawner", res.transform).AddComponent<CampSpawner>();
        Make("MobZoneGenerator", res.transform).AddComponent<MobZoneGenerator>();
        Make("PickupZoneGenerator", res.transform).AddComponent<PickupZoneGenerator>();
        foreach (bool pickups in new[] { true, false })
        {
            var chunks = Make(pickups ? "Pickup chunks" : "Resource chunks", res.transform);
            chunks.AddComponent<ResourceGenerator>().resourcePrefabs = new[]
            {
                Prefab(pickups ? "Rock pickup" : "Tree", pickups, "Standard"),
                Prefab(pickups ? "Stick pickup" : "Rock", pickups, "Standard", "_NORMALMAP"),
                Prefab(pickups ? "Flower pickup" : "Bush", pickups, "Custom/Foliage"),
            };
            chunks.AddComponent<DrawChunks>();
        }

        RenderSettings.fog = true;
        RenderSettings.fogMode = FogMode.Linear;
        RenderSettings.fogEndDistance = 450f;
        gen.GenerateMap();
        res.SetActive(true);
        Make("Player", null).AddComponent<PlayerMovement>();
        Make("Camera", null).AddComponent<MoveCamera>();
        MovePlayer(0f, 0f);
        world.AddComponent<GenerateNavmesh>().GenerateNavMesh();
    }

    /// <summary>A new object under a parent, else the scene (under an inactive one its components sleep).</summary>
    internal static GameObject Make(string name, Transform parent)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent != null ? parent : _scene.transform, false);
        return go;
    }

    /// <summary>A box with a renderer.</summary>
    private static GameObject Thing(string name, Transform parent, Material material)
    {
        var go = Make(name, parent);
        go.AddComponent<MeshFilter>().sharedMesh = Box;
        go.AddComponent<MeshRenderer>().sharedMaterial = material;
        return go;
    }

    private static ResourcePrefab Prefab(string name, bool pickup, string shader, params string[] keywords)
    {
        var go = Thing(name, null, new Material(Shader.Find(shader)) { shaderKeywords = keywords });
        go.SetActive(false);
        if (pickup) go.AddComponent<PickupInteract>();
        return new ResourcePrefab { prefab = go };
    }

    internal static Vector3 Point(int x, int y, int n, float h)
    {
        return new Vector3((x - (n - 1) / 2f) * 12f, h, (y - (n - 1) / 2f) * 12f);
    }

    /// <summary>
    /// Asks the noise map for the seed again and places min to max objects on land, chosen by
    /// Random seeded from the seed and salt; a size other than zero makes each a box.
    /// </summary>
    internal static List<GameObject> Place(string what, int salt, int min, int max, Vector3 size)
    {
        var gen = Object.FindObjectOfType<MapGenerator>();
        float[,] noise = gen.GeneratePerlinNoiseMap(GameManager.GetSeed());
        int n = noise.GetLength(0);
        Random.InitState(GameManager.GetSeed() * 16 + salt);
        int count = Random.Range(min, max + 1);
        var placed = new List<GameObject>();
        for (int i = 0; i < count; i++)
        {
            var at = Vector3.zero;
            for (int tries = 0; tries < 100 && at.y < SeaLevel + 2f; tries++)
            {
                int x = Random.Range(1, n - 1), y = Random.Range(1, n - 1);
                at = Point(x, y, n, gen.terrainData.Height(noise[x, y]));
            }
            var go = size != Vector3.zero ? Thing(what + " " + i, null, Standard) : Make(what + " " + i, null);
            go.transform.position = at + Vector3.up * (size.y / 2f);
            go.transform.localScale = size != Vector3.zero ? size : Vector3.one;
            placed.Add(go);
        }
        return placed;
    }

    /// <summary>A mob of that kind standing on the nav mesh at a point: the agent first, then the mob.</summary>
    internal static void Spawn(System.Type kind, Vector3 at, float offset)
    {
        var go = Make(kind.Name, null);
        var agent = go.AddComponent<NavMeshAgent>();
        agent.navPosition = at;
        agent.baseOffset = offset;
        go.transform.position = at + Vector3.up * offset;
        go.AddComponent(kind);
    }

    /// <summary>Moves the player and the camera to 2 m above the ground at x, z.</summary>
    public static void MovePlayer(float x, float z)
    {
        bool hit = Physics.Raycast(new Vector3(x, 5000f, z), Vector3.down, out var ground, 10000f,
            GameManager.instance.whatIsGround, QueryTriggerInteraction.Ignore);
        var at = new Vector3(x, (hit ? ground.point.y : 0f) + 2f, z);
        PlayerMovement.Instance.transform.position = at;
        MoveCamera.Instance.transform.position = at;
    }

    /// <summary>A walking mob with its agent at that point, base offset 0, scale 1.</summary>
    public static void SpawnMob(Vector3 at) { Spawn(typeof(Mob), at, 0f); }

    /// <summary>The world as the example's world command prints it, one item a line.</summary>
    public static string Describe()
    {
        var text = new StringBuilder();
        if (World.Instance == null) return "no world\n";
        var v = World.Instance.worldMesh.sharedMesh.vertices;
        int side = Mathf.RoundToInt(Mathf.Sqrt(v.Length));
        float step = 0f;
        for (int i = 0; i < v.Length; i++)
        {
            if (i % side < side - 1) step = Mathf.Max(step, Mathf.Abs(v[i + 1].y - v[i].y));
            if (i + side < v.Length) step = Mathf.Max(step, Mathf.Abs(v[i + side].y - v[i].y));
        }
        var picture = Object.FindObjectOfType<MapGenerator>().mapTexture;
        int row = picture.height - 1;
        while (row >= 0 && !Drawn(picture, row)) row--;
        Line(text, "map size {0}", MapGenerator.mapChunkSize);
        Line(text, "ground vertices {0}", v.Length);
        Line(text, "steepest step {0:0.0} degrees", System.Math.Atan(step / 12f) * 180 / System.Math.PI);
        Line(text, "map picture last row {0}", row);

        var res = GameManager.instance.resourceGen;
        var structures = new List<GameObject>();
        foreach (var s in res.GetComponentsInChildren<StructureSpawner>(true))
        {
            Line(text, "{0}: nShrines {1}, placed {2}", s.name, s.nShrines, s.Placed.Count);
            structures.AddRange(s.Placed);
        }
        foreach (var s in res.GetComponentsInChildren<CaveSpawner>(true))
            structures.AddRange(Caves(text, s.name, s.minCaves, s.maxCaves, s.Placed));
        foreach (var s in res.GetComponentsInChildren<CampSpawner>(true))
            structures.AddRange(Caves(text, s.name, s.minCaves, s.maxCaves, s.Placed));
        foreach (var s in res.GetComponentsInChildren<MobZoneGenerator>(true))
            Line(text, "{0}: nZones {1}, placed {2}", s.name, s.nZones, s.zones.Count);
        foreach (var s in res.GetComponentsInChildren<PickupZoneGenerator>(true))
            Line(text, "{0}: nZones {1}, placed {2}", s.name, s.nZones, s.zones.Count);
        foreach (var c in res.GetComponentsInChildren<DrawChunks>(true))
        {
            Line(text, "{0}: nChunks {1}, minRenderDistance {2}, drawDistance {3}", c.name, c.nChunks, c.minRenderDistance, c.drawDistance);
            foreach (var p in c.resourceGen.resourcePrefabs)
            {
                var r = p.prefab.GetComponent<Renderer>();
                Line(text, "{0}: shadows {1}, instancing {2}", p.prefab.name, r.shadowCastingMode, r.sharedMaterial.enableInstancing);
            }
        }
        var scale = World.Instance.water.localScale;
        Line(text, "sea scale {0:0.##}, {1:0.##}, {2:0.##}", scale.x, scale.y, scale.z);
        var ground = World.Instance.worldMesh.transform;
        int pieces = 0;
        for (int i = 0; i < ground.childCount; i++)
            if (ground.GetChild(i).gameObject.name == "Ground piece") pieces++;
        if (pieces == 0 && ground.GetComponent<MeshRenderer>().enabled) pieces = 1;
        Line(text, "ground pieces {0}", pieces);
        Line(text, "player at {0}", At(PlayerMovement.Instance.transform.position));
        foreach (var s in structures)
            Line(text, "{0} at {1}: {2}", s.name, At(s.transform.position), s.GetComponent<Renderer>().forceRenderingOff ? "hidden" : "drawn");
        foreach (var m in Object.FindObjectsOfType<Mob>())
            Line(text, "{0} at {1}, base offset {2:0.##}", m.GetType().Name, At(m.transform.position), m.GetComponent<NavMeshAgent>().baseOffset);
        return text.ToString();
    }

    private static List<GameObject> Caves(StringBuilder text, string name, int min, int max, List<GameObject> placed)
    {
        Line(text, "{0}: minCaves {1}, maxCaves {2}, placed {3}", name, min, max, placed.Count);
        return placed;
    }

    private static bool Drawn(Texture2D picture, int row)
    {
        for (int x = 0; x < picture.width; x++)
            if (picture.GetPixel(x, row).a > 0f) return true;
        return false;
    }

    private static string At(Vector3 p)
    {
        return string.Format(CultureInfo.InvariantCulture, "{0:0.#}, {1:0.#}, {2:0.#}", p.x, p.y, p.z);
    }

    private static void Line(StringBuilder text, string format, params object[] args)
    {
        text.Append(string.Format(CultureInfo.InvariantCulture, format, args)).Append('\n');
    }
}
