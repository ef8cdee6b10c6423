/* Stand-in for UnityEngine's rendering types: meshes with sub-meshes and bounds, materials with
 * named colour and texture properties copied by new Material(m), shaders that list their
 * properties, textures that read a PNG's size, renderers with world bounds, particle systems whose
 * modules write through to the system, gradients, line renderers, lights and LOD groups. Nothing
 * is drawn. */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>Triangles over vertices, split into sub-meshes.</summary>
    public class Mesh : Object
    {
        List<Vector3> _vertices = new List<Vector3>(), _normals = new List<Vector3>();
        List<Vector2> _uvs = new List<Vector2>();
        List<List<int>> _subs = new List<List<int>> { new List<int>() };
        public IndexFormat indexFormat;
        public Bounds bounds;

        public Vector3[] vertices { get => _vertices.ToArray(); set => _vertices = value.ToList(); }
        public void SetVertices(List<Vector3> v) => _vertices = v.ToList();
        public void SetNormals(List<Vector3> n) => _normals = n.ToList();
        public void SetUVs(int channel, List<Vector2> uvs) => _uvs = uvs.ToList();
        public int subMeshCount
        {
            get => _subs.Count;
            set { while (_subs.Count < value) _subs.Add(new List<int>()); if (_subs.Count > value) _subs.RemoveRange(value, _subs.Count - value); }
        }
        public void SetTriangles(List<int> triangles, int submesh) => _subs[submesh] = triangles.ToList();
        public int[] GetTriangles(int submesh) => _subs[submesh].ToArray();

        public void RecalculateBounds()
        {
            bounds = new Bounds(_vertices.Count > 0 ? _vertices[0] : Vector3.zero, Vector3.zero);
            foreach (Vector3 v in _vertices) bounds.Encapsulate(v);
        }

        /// <summary>Tangents are only used for lighting, which the stand-in doesn't do.</summary>
        public void RecalculateTangents() { }
    }

    /// <summary>A shader: the names and types of its properties.</summary>
    public class Shader : Object
    {
        readonly List<(string name, ShaderPropertyType type)> _props;
        public Shader(string name, params (string, ShaderPropertyType)[] props) { this.name = name; _props = props.ToList(); }
        public int GetPropertyCount() => _props.Count;
        public string GetPropertyName(int i) => _props[i].name;
        public ShaderPropertyType GetPropertyType(int i) => _props[i].type;
        internal bool Has(string n) => _props.Any(p => p.name == n);
    }

    /// <summary>A shader with values for its properties.</summary>
    public class Material : Object
    {
        readonly Dictionary<string, Color> _colors;
        readonly Dictionary<string, Texture> _textures;
        readonly Dictionary<string, Vector2> _scales, _offsets;
        readonly HashSet<string> _keywords;
        public Shader shader;

        public Material(Shader shader)
        {
            this.shader = shader;
            _colors = new Dictionary<string, Color>();
            _textures = new Dictionary<string, Texture>();
            _scales = new Dictionary<string, Vector2>();
            _offsets = new Dictionary<string, Vector2>();
            _keywords = new HashSet<string>();
        }

        /// <summary>A copy with the same shader and values.</summary>
        public Material(Material m)
        {
            shader = m.shader;
            name = m.name;
            _colors = new Dictionary<string, Color>(m._colors);
            _textures = new Dictionary<string, Texture>(m._textures);
            _scales = new Dictionary<string, Vector2>(m._scales);
            _offsets = new Dictionary<string, Vector2>(m._offsets);
            _keywords = new HashSet<string>(m._keywords);
        }

        public bool HasProperty(string n) => shader != null && shader.Has(n);
        public Color GetColor(string n) => _colors.TryGetValue(n, out Color c) ? c : default;
        public void SetColor(string n, Color c) => _colors[n] = c;
        public void SetTexture(string n, Texture t) => _textures[n] = t;
        public void SetTextureScale(string n, Vector2 v) => _scales[n] = v;
        public void SetTextureOffset(string n, Vector2 v) => _offsets[n] = v;
        public void EnableKeyword(string k) => _keywords.Add(k);
    }

    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat, Clamp }

    /// <summary>Base of textures.</summary>
    public class Texture : Object
    {
        public int width, height;
        public TextureWrapMode wrapMode;
    }

    /// <summary>A 2D texture; LoadImage takes the size of a PNG.</summary>
    public class Texture2D : Texture
    {
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) { this.width = width; this.height = height; }

        /// <summary>Reads the PNG header's width and height; false when the data is not a PNG.</summary>
        public bool LoadImage(byte[] data)
        {
            byte[] sig = { 137, 80, 78, 71, 13, 10, 26, 10 };
            if (data == null || data.Length < 24 || !data.Take(8).SequenceEqual(sig)) return false;
            int Int(int at) => data[at] << 24 | data[at + 1] << 16 | data[at + 2] << 8 | data[at + 3];
            width = Int(16);
            height = Int(20);
            return true;
        }
    }

    /// <summary>Holds the mesh a MeshRenderer draws.</summary>
    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    /// <summary>Draws something with materials; bounds are in world space.</summary>
    public class Renderer : Component
    {
        Material[] _materials = new Material[0];
        public bool enabled = true;
        public bool forceRenderingOff;
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;

        public Material[] sharedMaterials { get => (Material[])_materials.Clone(); set => _materials = (Material[])value.Clone(); }
        public Material sharedMaterial
        {
            get => _materials.Length > 0 ? _materials[0] : null;
            set { if (_materials.Length == 0) _materials = new Material[1]; _materials[0] = value; }
        }

        /// <summary>The world box around the mesh (a point at the object for renderers without one).</summary>
        public Bounds bounds
        {
            get
            {
                Mesh m = GetComponent<MeshFilter>()?.sharedMesh;
                return Physics.WorldBox(transform, m != null ? m.bounds : default);
            }
        }
    }

    public class MeshRenderer : Renderer { }
    public class ParticleSystemRenderer : Renderer { }

    /// <summary>A line through points.</summary>
    public class LineRenderer : Renderer
    {
        Vector3[] _points = new Vector3[0];
        public bool useWorldSpace;
        public float startWidth, endWidth;
        public Color startColor, endColor;
        public void SetPositions(Vector3[] points) => _points = (Vector3[])points.Clone();
    }

    public enum LightType { Spot, Directional, Point }
    public enum LightShadows { None, Hard, Soft }

    /// <summary>A light source.</summary>
    public class Light : Behaviour
    {
        public LightType type;
        public Color color;
        public float range, intensity;
        public LightShadows shadows;
    }

    /// <summary>Switches renderers by distance; here only its enabled flag matters.</summary>
    public class LODGroup : Behaviour { }

    public enum GradientMode { Blend, Fixed }
    public enum ParticleSystemGradientMode { Color, Gradient, TwoColors, TwoGradients, RandomColor }
    public enum ParticleSystemScalingMode { Hierarchy, Local, Shape }

    /// <summary>A colour key of a gradient.</summary>
    public struct GradientColorKey
    {
        public Color color;
        public float time;
        public GradientColorKey(Color color, float time) { this.color = color; this.time = time; }
    }

    /// <summary>An alpha key of a gradient.</summary>
    public struct GradientAlphaKey
    {
        public float alpha, time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    /// <summary>Colour and alpha keys over 0..1.</summary>
    public class Gradient
    {
        public GradientMode mode;
        public GradientColorKey[] colorKeys = new GradientColorKey[0];
        public GradientAlphaKey[] alphaKeys = new GradientAlphaKey[0];
        public void SetKeys(GradientColorKey[] colors, GradientAlphaKey[] alphas) { colorKeys = colors; alphaKeys = alphas; }
    }

    /// <summary>A particle system: colours and scaling through its modules, and its play state.</summary>
    public class ParticleSystem : Component
    {
        internal MinMaxGradient _startColor = new MinMaxGradient(Color.white);
        internal ParticleSystemScalingMode _scaling = ParticleSystemScalingMode.Local;
        internal bool[] _colorOn = new bool[2];
        internal MinMaxGradient[] _colors = new MinMaxGradient[2];
        public bool isPlaying { get; private set; }
        public int particleCount { get; private set; }

        public MainModule main => new MainModule { ps = this };
        public ColorModule colorOverLifetime => new ColorModule { ps = this, at = 0 };
        public ColorModule colorBySpeed => new ColorModule { ps = this, at = 1 };
        public void Clear() => particleCount = 0;
        public void Play() => isPlaying = true;

        /// <summary>Start values; writes go to the system.</summary>
        public struct MainModule
        {
            internal ParticleSystem ps;
            public MinMaxGradient startColor { get => ps._startColor; set => ps._startColor = value; }
            public ParticleSystemScalingMode scalingMode { get => ps._scaling; set => ps._scaling = value; }
        }

        /// <summary>A colour module (over lifetime or by speed); writes go to the system.</summary>
        public struct ColorModule
        {
            internal ParticleSystem ps;
            internal int at;
            public bool enabled { get => ps._colorOn[at]; set => ps._colorOn[at] = value; }
            public MinMaxGradient color { get => ps._colors[at]; set => ps._colors[at] = value; }
        }

        /// <summary>A colour, two colours, a gradient or two gradients.</summary>
        public struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode;
            public Color color, colorMin, colorMax;
            public Gradient gradient, gradientMin, gradientMax;
            public MinMaxGradient(Color c) : this() { mode = ParticleSystemGradientMode.Color; color = c; }
            public MinMaxGradient(Color min, Color max) : this() { mode = ParticleSystemGradientMode.TwoColors; colorMin = min; colorMax = max; }
            public MinMaxGradient(Gradient g) : this() { mode = ParticleSystemGradientMode.Gradient; gradient = g; }
            public MinMaxGradient(Gradient min, Gradient max) : this() { mode = ParticleSystemGradientMode.TwoGradients; gradientMin = min; gradientMax = max; }
            public static implicit operator MinMaxGradient(Color c) => new MinMaxGradient(c);
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16, UInt32 }
    public enum ShaderPropertyType { Color, Vector, Float, Range, Texture }
    public enum ShadowCastingMode { Off, On }
}
