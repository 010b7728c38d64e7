/*
 * Stand-in for the Unity engine: colliders, layer masks and Physics.Raycast. A stand-in only:
 * mesh colliders are the only shape, tested triangle by triangle in world space (position and
 * scale, no rotation), through a coarse x,z grid of triangles that each collider keeps.
 */
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct LayerMask
    {
        public int value;
        public static implicit operator int(LayerMask m) { return m.value; }
        public static implicit operator LayerMask(int v) { return new LayerMask { value = v }; }
    }

    public struct RaycastHit
    {
        public Vector3 point, normal;
        public float distance;
        public Collider collider;
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }

        // The grid is rebuilt when the mesh, its arrays or the transform change.
        private Mesh _mesh;
        private int _version;
        private Vector3 _position, _scale;
        private Vector3[] _world;
        private List<int>[] _cells;
        private static readonly List<int> None = new List<int>();
        private int _n;
        private float _x0, _z0, _x1, _z1, _cell;

        private void Build()
        {
            var m = sharedMesh;
            var t = transform;
            if (_mesh == m && _version == m.version && _position == t.position && _scale == t.lossyScale) return;
            _mesh = m;
            _version = m.version;
            _position = t.position;
            _scale = t.lossyScale;
            _world = Array.ConvertAll(m.vertices, t.TransformPoint);
            _x0 = _z0 = float.MaxValue;
            _x1 = _z1 = float.MinValue;
            foreach (var p in _world)
            {
                _x0 = Math.Min(_x0, p.x); _x1 = Math.Max(_x1, p.x);
                _z0 = Math.Min(_z0, p.z); _z1 = Math.Max(_z1, p.z);
            }
            // About three triangles a cell, at most 256 cells a side.
            var tris = m.triangles;
            _n = Math.Max(1, Math.Min(256, (int)Math.Sqrt(tris.Length / 9)));
            _cell = Math.Max(Math.Max(_x1 - _x0, _z1 - _z0) / _n, 1e-4f);
            _cells = new List<int>[_n * _n];
            for (int i = 0; i < tris.Length; i += 3)
            {
                Vector3 a = _world[tris[i]], b = _world[tris[i + 1]], c = _world[tris[i + 2]];
                Vector3 lo = Vector3.Min(a, Vector3.Min(b, c)), hi = Vector3.Max(a, Vector3.Max(b, c));
                for (int z = Cell(lo.z, _z0); z <= Cell(hi.z, _z0); z++)
                    for (int x = Cell(lo.x, _x0); x <= Cell(hi.x, _x0); x++)
                        (_cells[z * _n + x] ?? (_cells[z * _n + x] = new List<int>())).Add(i);
            }
        }

        private int Cell(float v, float origin) { return Math.Max(0, Math.Min(_n - 1, (int)((v - origin) / _cell))); }

        /// <summary>
        /// Keeps the nearest hit along the unit direction d within max, testing only the triangles
        /// of the cells the ray passes over (one cell for a vertical ray).
        /// </summary>
        internal bool Cast(Vector3 o, Vector3 d, float max, ref RaycastHit best)
        {
            if (sharedMesh == null || sharedMesh.triangles.Length == 0) return false;
            Build();
            float t0 = 0f, t1 = max;
            if (!Clip(o.x, d.x, _x0, _x1, ref t0, ref t1) || !Clip(o.z, d.z, _z0, _z1, ref t0, ref t1)) return false;
            // Still endless only for a vertical ray, whose x and z don't change.
            if (float.IsInfinity(t1)) t1 = t0;
            // Walks the strips of cells across the ray's main x,z axis; in each strip, only the
            // cells the ray passes over there.
            bool alongX = Math.Abs(d.x) >= Math.Abs(d.z);
            float o1 = alongX ? o.x : o.z, d1 = alongX ? d.x : d.z, s1 = alongX ? _x0 : _z0;
            float o2 = alongX ? o.z : o.x, d2 = alongX ? d.z : d.x, s2 = alongX ? _z0 : _x0;
            var tris = _mesh.triangles;
            bool found = false;
            for (int a = Cell(o1 + d1 * (d1 < 0f ? t1 : t0), s1); a <= Cell(o1 + d1 * (d1 < 0f ? t0 : t1), s1); a++)
            {
                float u0 = t0, u1 = t1;
                Clip(o1, d1, s1 + a * _cell - 1e-3f, s1 + (a + 1) * _cell + 1e-3f, ref u0, ref u1);
                float w0 = o2 + d2 * u0, w1 = o2 + d2 * u1;
                for (int b = Cell(Math.Min(w0, w1), s2); b <= Cell(Math.Max(w0, w1), s2); b++)
                    foreach (int i in _cells[alongX ? b * _n + a : a * _n + b] ?? None)
                        found |= Hit(o, d, _world[tris[i]], _world[tris[i + 1]], _world[tris[i + 2]], max, ref best);
            }
            return found;
        }

        /// <summary>Narrows [t0, t1] to where o + d t lies within [lo, hi] on one axis.</summary>
        private static bool Clip(float o, float d, float lo, float hi, ref float t0, ref float t1)
        {
            if (Math.Abs(d) < 1e-9f) return o >= lo && o <= hi;
            float a = (lo - o) / d, b = (hi - o) / d;
            t0 = Math.Max(t0, Math.Min(a, b));
            t1 = Math.Min(t1, Math.Max(a, b));
            return t0 <= t1;
        }

        /// <summary>Möller–Trumbore on both faces; the normal is turned to face the ray.</summary>
        private bool Hit(Vector3 o, Vector3 d, Vector3 a, Vector3 b, Vector3 c, float max, ref RaycastHit best)
        {
            Vector3 e1 = b - a, e2 = c - a, h = Vector3.Cross(d, e2), s = o - a, k = Vector3.Cross(s, e1);
            float det = Vector3.Dot(e1, h);
            if (Math.Abs(det) < 1e-12f) return false;
            float u = Vector3.Dot(s, h) / det, v = Vector3.Dot(d, k) / det, t = Vector3.Dot(e2, k) / det;
            if (u < 0f || v < 0f || u + v > 1f || t < 0f || t > max || (best.collider != null && t >= best.distance)) return false;
            var n = Vector3.Cross(e1, e2).normalized;
            best = new RaycastHit { point = o + d * t, normal = Vector3.Dot(n, d) > 0f ? -n : n, distance = t, collider = this };
            return true;
        }
    }

    public static class Physics
    {
        /// <summary>
        /// The nearest hit on the enabled mesh colliders of active objects whose layer is in the
        /// mask. There are no triggers, so the trigger setting changes nothing.
        /// </summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
                                   int layerMask = -1, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = new RaycastHit();
            var d = direction.normalized;
            bool found = false;
            if (d == Vector3.zero) return false;
            foreach (var g in GameObject.All)
                if (g.activeInHierarchy && ((layerMask >> g.layer) & 1) != 0)
                    foreach (var c in g.Components)
                        if (c is MeshCollider m && m.enabled) found |= m.Cast(origin, d, maxDistance, ref hitInfo);
            return found;
        }
    }
}
