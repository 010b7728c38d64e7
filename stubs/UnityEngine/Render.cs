/*
 * Stand-in for the Unity engine: meshes, mesh filters and renderers, materials and shaders,
 * RenderSettings fog and AnimationCurve. A stand-in only: nothing is drawn; a mesh keeps its
 * arrays and works out its bounds and normals, and a renderer's bounds come from its mesh and
 * transform.
 */
using System;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16, UInt32 }
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum LightProbeUsage { Off, BlendProbes }
    public enum ReflectionProbeUsage { Off, BlendProbes, Simple }
}

namespace UnityEngine
{
    /// <summary>
    /// Arrays kept as set. A 16-bit mesh refuses more than 65535 vertices, and triangles that index
    /// missing vertices are refused too: each logs an error line and changes nothing.
    /// </summary>
    public class Mesh : Object
    {
        private Vector3[] _vertices = new Vector3[0];
        private int[] _triangles = new int[0];

        /// <summary>Counts changes of vertices and triangles, so colliders know when to rebuild.</summary>
        internal int version;

        public IndexFormat indexFormat { get; set; }
        public Bounds bounds { get; set; }
        public int vertexCount { get { return _vertices.Length; } }

        public Vector3[] vertices
        {
            get { return _vertices; }
            set
            {
                if (indexFormat == IndexFormat.UInt16 && value.Length > 65535) { Refuse(value.Length + " vertices need a 32-bit index format"); return; }
                _vertices = value;
                version++;
                RecalculateBounds();
            }
        }

        public int[] triangles
        {
            get { return _triangles; }
            set
            {
                if (value.Length % 3 != 0 || Array.Exists(value, i => i < 0 || i >= _vertices.Length)) { Refuse("triangles index missing vertices"); return; }
                _triangles = value;
                version++;
            }
        }

        public Vector3[] normals { get; set; } = new Vector3[0];
        public Vector2[] uv { get; set; } = new Vector2[0];

        private void Refuse(string why) { Console.WriteLine("[Error  :  Unity] Mesh '" + name + "': " + why + ", not set"); }

        public void RecalculateBounds()
        {
            if (_vertices.Length == 0) { bounds = new Bounds(); return; }
            Vector3 lo = _vertices[0], hi = _vertices[0];
            foreach (var v in _vertices) { lo = Vector3.Min(lo, v); hi = Vector3.Max(hi, v); }
            bounds = new Bounds((lo + hi) * 0.5f, hi - lo);
        }

        /// <summary>Each vertex gets the average of the face normals of the triangles around it.</summary>
        public void RecalculateNormals()
        {
            var sum = new Vector3[_vertices.Length];
            for (int i = 0; i + 2 < _triangles.Length; i += 3)
            {
                int a = _triangles[i], b = _triangles[i + 1], c = _triangles[i + 2];
                var n = Vector3.Cross(_vertices[b] - _vertices[a], _vertices[c] - _vertices[a]).normalized;
                sum[a] += n;
                sum[b] += n;
                sum[c] += n;
            }
            for (int i = 0; i < sum.Length; i++) sum[i] = sum[i].normalized;
            normals = sum;
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public bool receiveShadows { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public LightProbeUsage lightProbeUsage { get; set; }
        public ReflectionProbeUsage reflectionProbeUsage { get; set; }
        public Material[] sharedMaterials { get; set; } = new Material[0];
        public Material sharedMaterial { get { return sharedMaterials.Length > 0 ? sharedMaterials[0] : null; } set { sharedMaterials = new[] { value }; } }

        /// <summary>The box of this object's MeshFilter mesh in the world; without one, an empty box at the position.</summary>
        public Bounds bounds
        {
            get
            {
                var f = GetComponent<MeshFilter>();
                if (f == null || f.sharedMesh == null) return new Bounds(transform.position, Vector3.zero);
                var b = f.sharedMesh.bounds;
                var e = Vector3.Scale(b.extents, transform.lossyScale);
                return new Bounds(transform.TransformPoint(b.center), 2f * new Vector3(Math.Abs(e.x), Math.Abs(e.y), Math.Abs(e.z)));
            }
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    public class Material : Object
    {
        public Material(Shader shader) { this.shader = shader; }
        public Shader shader { get; set; }
        public string[] shaderKeywords { get; set; } = new string[0];
        public bool enableInstancing { get; set; }
    }

    public class Shader : Object
    {
        /// <summary>A shader that is only its name.</summary>
        public static Shader Find(string name) { return new Shader { name = name }; }
    }

    public enum FogMode { Linear = 1, Exponential, ExponentialSquared }

    public static class RenderSettings
    {
        public static bool fog;
        public static FogMode fogMode = FogMode.Linear;
        public static float fogEndDistance, fogDensity;
    }

    public struct Keyframe
    {
        public float time, value;
        public Keyframe(float time, float value) { this.time = time; this.value = value; }
    }

    /// <summary>Keys sorted by time, straight lines between them, flat past the ends.</summary>
    public class AnimationCurve
    {
        public AnimationCurve(params Keyframe[] keys)
        {
            this.keys = (Keyframe[])keys.Clone();
            Array.Sort(this.keys, (a, b) => a.time.CompareTo(b.time));
        }

        public Keyframe[] keys { get; }
        public int length { get { return keys.Length; } }
        public Keyframe this[int index] { get { return keys[index]; } }

        public float Evaluate(float time)
        {
            var k = keys;
            if (k.Length == 0) return 0f;
            if (time <= k[0].time) return k[0].value;
            for (int i = 1; i < k.Length; i++)
                if (time <= k[i].time)
                    return k[i - 1].value + (k[i].value - k[i - 1].value) * (time - k[i - 1].time) / (k[i].time - k[i - 1].time);
            return k[k.Length - 1].value;
        }
    }
}
