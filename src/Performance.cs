/*
 * Splits the ground into separately culled pieces, stops drawing far spawned buildings, caves and
 * camps hidden by fog, and shortens chunk render distances. A postfix on the nav mesh build adds
 * this component to the world mesh's object once and calls Setup, which builds the ground pieces
 * and gathers each spawned object's renderers with a bounding sphere. Every half second Update
 * compares those spheres with the fog's far distance and switches renderers off or on, while
 * Measure logs frame timing each minute. Both patches do nothing while On is false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace BigIslands
{
    /// <summary>
    /// Draws less of what can't be seen, and skips work: the ground is split into tiles
    /// that can be culled on their own, far buildings behind the fog are not drawn, and
    /// resource chunks are drawn at a shorter distance.
    /// </summary>
    internal sealed class Performance : MonoBehaviour
    {
        private const float FullDetailDistance = 240f;
        private const float SmallThingsDistance = 300f;
        private const int TileCells = 60;              // grid squares per tile side
        private const float CullInterval = 0.5f;
        private const float LogInterval = 60f;

        /// <summary>
        /// Disabled once the pieces exist; Setup enables it again if splitting fails.
        /// </summary>
        private MeshRenderer _ground;
        private float _nextCull;
        private int _frames;
        private float _time;
        private float _slowest;

        private readonly List<Far> _structures = new List<Far>();
        private readonly List<MeshRenderer> _tiles = new List<MeshRenderer>();
        private readonly List<Mesh> _meshes = new List<Mesh>();

        /// <summary>
        /// Both patches check this first, so neither changes anything when a conflicting plugin was
        /// found or the setting is off.
        /// </summary>
        private static bool On
        {
            get { return Plugin.Optimize.Value && !Plugin.Blocked; }
        }

        /// <summary>
        /// Only the Standard shader with no keyword other than the normal map gets instancing.
        /// </summary>
        private static bool CanInstance(Material m)
        {
            // All is true for an empty keyword list, so a Standard material with no keywords
            // qualifies too.
            return m != null && m.shader != null && m.shader.name == "Standard"
                   && m.shaderKeywords.All(k => k == "_NORMALMAP");
        }

        /// <summary>
        /// Each stage has its own try so one failing leaves the other working; a failed split shows
        /// the original ground again and destroys any pieces made, so the ground is never drawn
        /// twice or not at all.
        /// </summary>
        private void Setup()
        {
            try { SplitGround(); }
            catch (Exception e)
            {
                Plugin.Log.LogError("splitting the ground failed, it is drawn in one piece: " + e);
                if (_ground != null) _ground.enabled = true;
                foreach (var t in _tiles) Destroy(t.gameObject);
                _tiles.Clear();
            }
            try { FindStructures(); }
            catch (Exception e)
            {
                Plugin.Log.LogError("collecting buildings failed, they are always drawn: " + e);
                _structures.Clear();
            }
            Plugin.Log.LogInfo(string.Format("performance: ground in {0} pieces, {1} buildings hidden behind the fog when far",
                _tiles.Count, _structures.Count));
        }

        private void SplitGround()
        {
            _ground = GetComponent<MeshRenderer>();
            var filter = GetComponent<MeshFilter>();
            var mesh = filter != null ? filter.sharedMesh : null;
            if (_ground == null || !_ground.enabled || mesh == null) return;
            // The mesh must be a square vertex grid: 58081 vertices give side 241. A side of 61 or
            // less is also left whole.
            int side = Mathf.RoundToInt(Mathf.Sqrt(mesh.vertexCount));
            if (side * side != mesh.vertexCount || side <= TileCells + 1)
            {
                Plugin.Log.LogWarning("the ground isn't a square grid, left in one piece");
                return;
            }
            var points = mesh.vertices;
            var normals = mesh.normals;
            var uvs = mesh.uv;
            foreach (var tile in GroundTiles.Split(mesh.triangles, side, TileCells))
            {
                var piece = new Mesh { name = "Ground piece" };
                _meshes.Add(piece);
                // A tile's points index the whole mesh's vertices and its triangles index those
                // points, so vertices are copied in the points' order.
                piece.vertices = Array.ConvertAll(tile.Points, i => points[i]);
                // Normals and UVs are copied only when there is one entry per vertex; otherwise
                // the piece has none.
                if (normals.Length == points.Length) piece.normals = Array.ConvertAll(tile.Points, i => normals[i]);
                if (uvs.Length == points.Length) piece.uv = Array.ConvertAll(tile.Points, i => uvs[i]);
                piece.triangles = tile.Triangles;
                // Its own bounds let the camera cull each piece by itself.
                piece.RecalculateBounds();
                var go = new GameObject("Ground piece") { layer = gameObject.layer };
                go.transform.SetParent(transform, false);
                go.AddComponent<MeshFilter>().sharedMesh = piece;
                var r = go.AddComponent<MeshRenderer>();
                r.sharedMaterials = _ground.sharedMaterials;
                r.receiveShadows = _ground.receiveShadows;
                r.lightProbeUsage = _ground.lightProbeUsage;
                r.reflectionProbeUsage = _ground.reflectionProbeUsage;
                _tiles.Add(r);
            }
            SyncGround();
            // Disabled only after every piece exists, so a failure part way leaves the ground
            // visible.
            _ground.enabled = false;
        }

        /// <summary>
        /// The tiles follow the ground's shadow mode, which may change after setup.
        /// </summary>
        private void SyncGround()
        {
            foreach (var t in _tiles)
                if (t.shadowCastingMode != _ground.shadowCastingMode) t.shadowCastingMode = _ground.shadowCastingMode;
        }

        private static IEnumerable<GameObject> Spawned(MonoBehaviour spawner)
        {
            // A missing field, or one that isn't a List<GameObject>, gives an empty list, so that
            // spawner adds nothing.
            var field = AccessTools.Field(spawner.GetType(), "structures");
            return field == null ? new List<GameObject>() : field.GetValue(spawner) as List<GameObject> ?? new List<GameObject>();
        }

        private void FindStructures()
        {
            var root = GameManager.instance != null ? GameManager.instance.resourceGen : null;
            if (root == null) return;
            // Everything the structure, cave and camp spawners placed; renderers of mobs are left alone.
            var things = root.GetComponentsInChildren<StructureSpawner>(true).Cast<MonoBehaviour>()
                .Concat(root.GetComponentsInChildren<CaveSpawner>(true))
                .Concat(root.GetComponentsInChildren<CampSpawner>(true))
                .SelectMany(Spawned).Where(s => s != null);
            foreach (var go in things.Distinct())
            {
                var own = go.GetComponentsInChildren<Renderer>(true)
                    .Where(r => r.GetComponentInParent<Mob>() == null).ToArray();
                if (own.Length == 0) continue;
                // Starting from the first renderer's bounds keeps the world origin out of the box;
                // the radius is half the box diagonal, so the sphere covers the whole box.
                var b = own[0].bounds;
                foreach (var r in own) b.Encapsulate(r.bounds);
                _structures.Add(new Far { Center = b.center, Radius = b.extents.magnitude, Renderers = own });
            }
        }

        private void Update()
        {
            Measure();
            // Culling runs every half second of unscaled time, so it continues while game time is
            // slowed or paused.
            if (Time.unscaledTime < _nextCull) return;
            _nextCull = Time.unscaledTime + CullInterval;
            if (_tiles.Count > 0) SyncGround();
            var cam = MoveCamera.Instance;
            if (cam == null) return;
            var at = cam.transform.position;
            float fog = FogEnd();
            foreach (var f in _structures)
            {
                // Hidden when the sphere's nearest point is past the fog end: 500 m to the centre,
                // radius 30 and fog end 400 give 470 > 400. Without fog the limit is
                // float.MaxValue and nothing hides.
                bool hide = Vector3.Distance(at, f.Center) - f.Radius > fog;
                if (hide == f.Hidden) continue;
                f.Hidden = hide;
                // forceRenderingOff only stops drawing; the objects stay active. Renderers
                // destroyed since setup compare equal to null and are skipped.
                foreach (var r in f.Renderers) if (r != null) r.forceRenderingOff = hide;
            }
        }

        /// <summary>
        /// The distance beyond which the fog hides everything, or no limit without fog.
        /// </summary>
        private static float FogEnd()
        {
            if (!RenderSettings.fog) return float.MaxValue;
            switch (RenderSettings.fogMode)
            {
                case FogMode.Linear: return RenderSettings.fogEndDistance;
                // Density is floored at 0.0001 so zero density can't divide by zero; the squared
                // mode uses the square root of the same constant.
                case FogMode.Exponential: return Mathf.Log(510f) / Mathf.Max(0.0001f, RenderSettings.fogDensity);
                default: return Mathf.Sqrt(Mathf.Log(510f)) / Mathf.Max(0.0001f, RenderSettings.fogDensity);
            }
        }

        private void OnDestroy()
        {
            // Meshes made with new Mesh aren't freed with their objects, so every piece's mesh is
            // destroyed here.
            foreach (var mesh in _meshes) Destroy(mesh);
        }

        /// <summary>
        /// Logs the average frame rate and the slowest frame once a minute.
        /// </summary>
        private void Measure()
        {
            float dt = Time.unscaledDeltaTime;
            _frames++;
            _time += dt;
            _slowest = Mathf.Max(_slowest, dt);
            // For example 3600 frames over 60 s logs 60 fps; all counters then restart.
            if (_time < LogInterval) return;
            Plugin.Log.LogInfo(string.Format("fps: {0:0} average, slowest frame {1:0} ms, {2} island",
                _frames / _time, _slowest * 1000f, WorldState.Current.SizeName));
            _frames = 0;
            _time = _slowest = 0f;
        }

        private sealed class Far
        {
            public Vector3 Center;
            public float Radius;
            public Renderer[] Renderers;
            public bool Hidden;
        }

        /// <summary>
        /// Caps the chunks' render distances; chunks made only of pickups are drawn less far
        /// and without shadows, and their materials get instancing where it is safe.
        /// </summary>
        [HarmonyPatch(typeof(DrawChunks), "Awake")]
        private static class ChunkDistances
        {
            /// <summary>
            /// Last, so its Min caps apply to whatever values other postfixes leave.
            /// </summary>
            [HarmonyPriority(Priority.Last)]
            private static void Postfix(DrawChunks __instance)
            {
                if (!On) return;
                __instance.minRenderDistance = Mathf.Min(__instance.minRenderDistance, FullDetailDistance);
                var generator = __instance.resourceGen;
                if (generator == null || generator.resourcePrefabs == null || generator.resourcePrefabs.Length == 0) return;
                // True only if every prefab exists and has a PickupInteract; one null prefab makes
                // it false.
                bool pickupsOnly = generator.resourcePrefabs.All(p => p.prefab != null
                          && p.prefab.GetComponent<PickupInteract>() != null);
                if (pickupsOnly) __instance.drawDistance = Mathf.Min(__instance.drawDistance, SmallThingsDistance);
                foreach (var r in generator.resourcePrefabs.Where(p => p.prefab != null)
                                            .SelectMany(p => p.prefab.GetComponentsInChildren<Renderer>(true)))
                {
                    // These are the prefabs' own renderers and shared materials, so the changes
                    // reach everything spawned from them and every other user of those materials.
                    if (pickupsOnly) r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    foreach (var m in r.sharedMaterials)
                        if (CanInstance(m)) m.enableInstancing = true;
                }
            }
        }

        /// <summary>
        /// Once the nav mesh is built the world is complete, and the optimisation is set up on its mesh.
        /// </summary>
        [HarmonyPatch(typeof(GenerateNavmesh), "GenerateNavMesh")]
        private static class WorldComplete
        {
            private static void Postfix()
            {
                if (!On || World.Instance == null || World.Instance.worldMesh == null) return;
                var go = World.Instance.worldMesh.gameObject;
                // The component check stops a second build on the same world mesh from splitting
                // it again.
                if (go.GetComponent<Performance>() == null) go.AddComponent<Performance>().Setup();
            }
        }
    }
}
