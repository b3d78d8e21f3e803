// Stand-in for UnityEngine (rendering): meshes, renderers, materials, shaders, lights and cameras keep state and draw nothing.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum BlendMode { Zero, One, DstColor, SrcColor, OneMinusDstColor, SrcAlpha, OneMinusSrcColor, DstAlpha, OneMinusDstAlpha, SrcAlphaSaturate, OneMinusSrcAlpha }
}

namespace UnityEngine
{
    using UnityEngine.Rendering;

    public class Mesh : Object
    {
        private Vector3[] _vertices = Array.Empty<Vector3>();
        public Vector3[] vertices { get => (Vector3[])_vertices.Clone(); set { _vertices = (Vector3[])(value ?? Array.Empty<Vector3>()).Clone(); RecalculateBounds(); } }
        public int[] triangles { get; set; } = Array.Empty<int>();
        public Color[] colors { get; set; } = Array.Empty<Color>();
        public Bounds bounds { get; set; }

        public void RecalculateBounds()
        {
            if (_vertices.Length == 0) { bounds = default; return; }
            var b = new Bounds(_vertices[0], Vector3.zero);
            foreach (var v in _vertices) b.Encapsulate(v);
            bounds = b;
        }

        private static Mesh _cube;
        // The built-in unit cube (shared by every primitive cube).
        internal static Mesh Cube
        {
            get
            {
                if (_cube != null) return _cube;
                // Unity's built-in cube mesh has 24 vertices with normals and UVs. This one has 8
                // shared corners and 12 triangles.
                var v = new Vector3[8];
                for (var i = 0; i < 8; i++) v[i] = new Vector3((i & 1) - 0.5f, ((i >> 1) & 1) - 0.5f, ((i >> 2) & 1) - 0.5f);
                return _cube = new Mesh
                {
                    name = "Cube", vertices = v,
                    triangles = new[] { 0, 2, 3, 0, 3, 1, 4, 5, 7, 4, 7, 6, 0, 1, 5, 0, 5, 4, 2, 6, 7, 2, 7, 3, 0, 4, 6, 0, 6, 2, 1, 3, 7, 1, 7, 5 },
                };
            }
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        private Material[] _materials = Array.Empty<Material>();
        public bool enabled { get; set; } = true;
        public bool isPartOfStaticBatch { get; set; }
        public bool receiveShadows { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;

        public Material[] sharedMaterials { get => (Material[])_materials.Clone(); set => _materials = (Material[])(value ?? Array.Empty<Material>()).Clone(); }
        public Material sharedMaterial
        {
            get => _materials.Length > 0 ? _materials[0] : null;
            set { if (_materials.Length == 0) _materials = new[] { value }; else _materials[0] = value; }
        }

        internal virtual Mesh Shape => GetComponent<MeshFilter>()?.sharedMesh;

        // The mesh's box in world space (a point at the transform without a mesh).
        public Bounds bounds { get { var m = Shape; return m == null ? new Bounds(transform.position, Vector3.zero) : transform.ToWorld(m.bounds); } }
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        internal override Mesh Shape => sharedMesh != null ? sharedMesh : base.Shape;
    }

    public class Shader : Object
    {
        internal readonly HashSet<string> Properties;
        internal static readonly Dictionary<string, Shader> World = new();
        internal Shader(string name, IEnumerable<string> properties) { this.name = name; Properties = new HashSet<string>(properties); }

        // Only the shaders the world provides (EngineHost.AddShader).
        public static Shader Find(string name) => World.TryGetValue(name ?? "", out var s) && s != null ? s : null;
    }

    public class Texture : Object { }
    public class Sprite : Object { }

    public class Material : Object
    {
        private readonly Dictionary<string, Color> _colors = new();
        private readonly Dictionary<string, float> _floats = new();
        private readonly Dictionary<string, Texture> _textures = new();
        private readonly HashSet<string> _keywords = new();
        private readonly Dictionary<string, string> _tags = new();
        private int _queue = -1;

        public Shader shader { get; set; }
        public Material(Shader shader) { this.shader = shader; }

        public Material(Material source)
        {
            shader = source.shader; name = source.name; _queue = source._queue;
            _colors = new(source._colors); _floats = new(source._floats); _textures = new(source._textures);
            _keywords = new(source._keywords); _tags = new(source._tags);
        }

        // -1 follows the shader (the opaque queue, 2000).
        public int renderQueue { get => _queue >= 0 ? _queue : 2000; set => _queue = value; }

        public bool HasProperty(string p) => shader != null && shader.Properties.Contains(p)
            || _colors.ContainsKey(p) || _floats.ContainsKey(p) || _textures.ContainsKey(p);

        public Color GetColor(string p) => _colors.TryGetValue(p, out var c) ? c : HasProperty(p) ? Color.white : default;
        public void SetColor(string p, Color c) => _colors[p] = c;
        public void SetFloat(string p, float f) => _floats[p] = f;
        public Texture GetTexture(string p) => _textures.TryGetValue(p, out var t) ? t : null;
        public void SetTexture(string p, Texture t) => _textures[p] = t;
        public void EnableKeyword(string k) => _keywords.Add(k);
        public void SetOverrideTag(string tag, string value) => _tags[tag] = value;

        private static Material _default;
        // What a new primitive renders with.
        internal static Material Default => _default != null ? _default
            : _default = new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = "Default-Material" };
    }

    public enum LightType { Spot, Directional, Point, Area }
    public enum LightShadows { None, Hard, Soft }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public LightShadows shadows { get; set; }
    }

    public class Camera : Behaviour
    {
        /// <summary>
        /// Unity's Camera.main is read-only and finds the first enabled camera tagged MainCamera.
        /// This stub returns only what was assigned.
        /// </summary>
        private static Camera _main;
        // The player's camera; the host sets it.
        public static Camera main { get => _main != null ? _main : null; set => _main = value; }
        public float fieldOfView { get; set; } = 60f;
    }
}
