// Stand-in for Unity rendering (not the real one): shaders with property lists, materials, textures, meshes, renderers, lights, cameras, settings.
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine.Rendering;

namespace UnityEngine;

/// <summary>
/// Imitates Unity's rendering objects as plain holders of state: shaders are names with property
/// lists, materials copy their property dictionaries, textures keep a pixel array, renderers make
/// per-renderer material copies on first read, and primitives share one mesh per kind and one
/// default material; nothing here draws.
/// </summary>
public enum CameraClearFlags { Skybox = 1, SolidColor = 2 }
public enum FogMode { Exponential = 2, ExponentialSquared = 3 }
public enum LightType { Directional = 1, Point = 2 }
public enum LightShadows { None, Soft = 2 }
public enum LightRenderMode { ForcePixel = 1 }
[Flags] public enum MaterialGlobalIlluminationFlags { RealtimeEmissive = 1, EmissiveIsBlack = 4 }
public enum FilterMode { Bilinear = 1 }
public enum TextureWrapMode { Repeat, Clamp }
public enum TextureFormat { RGBA32 = 4 }

// A shader is a name and the property names it declares.
public class Shader : Object
{
    private static readonly Dictionary<string, Shader> _registry = new Dictionary<string, Shader>();
    private static readonly Dictionary<string, string[]> BuiltIn = new Dictionary<string, string[]>
    {
        ["Standard"] = new[] { "_Color", "_MainTex", "_Cutoff", "_Glossiness", "_GlossMapScale", "_Metallic", "_MetallicGlossMap", "_BumpScale", "_BumpMap",
            "_Parallax", "_ParallaxMap", "_OcclusionStrength", "_OcclusionMap", "_EmissionColor", "_EmissionMap", "_DetailMask", "_DetailAlbedoMap",
            "_DetailNormalMap", "_Mode", "_SrcBlend", "_DstBlend", "_ZWrite" },
    };

    private readonly List<string> _properties;
    private Shader(string name, IEnumerable<string> properties) { this.name = name; _properties = properties.ToList(); }

    public IReadOnlyList<string> Properties => _properties;

    public static Shader Find(string name)
    {
        if (name == null) return null;
        if (_registry.TryGetValue(name, out Shader s) && !IsNull(s)) return s;
        return BuiltIn.TryGetValue(name, out string[] props) ? Create(name, props) : null;
    }

    // Extra hook: registers (or replaces) a shader with the given properties; Find returns it.
    public static Shader Create(string name, params string[] properties) => _registry[name] = new Shader(name, properties ?? new string[0]);

    internal static void ResetShaders() => _registry.Clear();
}

public class Material : Object
{
    private Shader _shader;
    private Dictionary<string, float> _floats = new Dictionary<string, float>();
    private Dictionary<string, Color> _colors = new Dictionary<string, Color>();
    private Dictionary<string, Texture> _textures = new Dictionary<string, Texture>();
    private Dictionary<string, Vector2> _scales = new Dictionary<string, Vector2>(), _offsets = new Dictionary<string, Vector2>();
    private List<string> _keywords = new List<string>();

    public Material(Shader shader) { _shader = shader; }
    public Material(Material source) { name = source.name; CopyPropertiesFromMaterial(source); }

    public Shader shader { get => _shader; }
    public int renderQueue { get; set; } = 2000;
    public MaterialGlobalIlluminationFlags globalIlluminationFlags { get; set; } = MaterialGlobalIlluminationFlags.EmissiveIsBlack;
    public bool enableInstancing { get; set; }

    public Vector2 mainTextureOffset { set => SetTextureOffset("_MainTex", value); }

    public bool HasProperty(string name) => _shader != null && _shader.Properties.Contains(name);
    public void SetFloat(string name, float value) => _floats[name] = value;
    public void SetColor(string name, Color value) => _colors[name] = value;
    public void SetTexture(string name, Texture value) => _textures[name] = value;
    public void SetTextureScale(string name, Vector2 value) => _scales[name] = value;
    public void SetTextureOffset(string name, Vector2 value) => _offsets[name] = value;

    public void EnableKeyword(string keyword) { if (!_keywords.Contains(keyword)) _keywords.Add(keyword); }
    public void DisableKeyword(string keyword) => _keywords.Remove(keyword);

    public void CopyPropertiesFromMaterial(Material m)
    {
        _shader = m._shader; renderQueue = m.renderQueue; globalIlluminationFlags = m.globalIlluminationFlags; enableInstancing = m.enableInstancing;
        _floats = new Dictionary<string, float>(m._floats); _colors = new Dictionary<string, Color>(m._colors);
        _textures = new Dictionary<string, Texture>(m._textures); _scales = new Dictionary<string, Vector2>(m._scales);
        _offsets = new Dictionary<string, Vector2>(m._offsets); _keywords = new List<string>(m._keywords);
    }
}

public class Texture : Object
{
    public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
    public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
}

// Keeps its pixels, row by row from the bottom as Unity does.
public class Texture2D : Texture
{
    private static Texture2D _white;
    private Color[] _pixels;
    private readonly int _w, _h;

    public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
    public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
    {
        _w = Math.Max(1, width); _h = Math.Max(1, height);
        _pixels = Enumerable.Repeat(new Color(0.804f, 0.804f, 0.804f, 1f), _w * _h).ToArray();
    }

    public int applyCount { get; private set; }

    public static Texture2D whiteTexture
    {
        get
        {
            if (IsNull(_white)) { _white = new Texture2D(4, 4) { name = "UnityWhite" }; Array.Fill(_white._pixels, Color.white); }
            return _white;
        }
    }

    private int Index(int x, int y) => wrapMode == TextureWrapMode.Clamp
        ? Math.Clamp(y, 0, _h - 1) * _w + Math.Clamp(x, 0, _w - 1)
        : ((y % _h) + _h) % _h * _w + ((x % _w) + _w) % _w;
    public void SetPixel(int x, int y, Color color) => _pixels[Index(x, y)] = color;
    /// <summary>
    /// Apply here only counts its calls in applyCount, whereas in Unity it uploads the changed
    /// pixels to the GPU.
    /// </summary>
    public void Apply() => applyCount++;
}

public class Sprite : Object
{
    public Texture2D texture;
    public Rect rect;

    /// <summary>
    /// Pivot and pixelsPerUnit are ignored in this stub and the sprite keeps only its texture and
    /// rect, while Unity uses both to build and place the sprite's geometry.
    /// </summary>
    public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f) => new Sprite { texture = texture, rect = rect };
}

public class Mesh : Object
{
    public Mesh() { }
    internal Mesh(string n, Bounds b) { name = n; bounds = b; }
    public Bounds bounds { get; set; }
}

public class MeshFilter : Component
{
    public Mesh sharedMesh { get; set; }
}

// Renderer: shared materials, per-renderer copies made on first read, world bounds from its mesh.
public class Renderer : Component
{
    private Material[] _materials = new Material[0];
    [NonSerialized] private bool[] _own;
    private Bounds? _localBounds;

    public bool enabled { get; set; } = true;
    public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;

    private bool[] Own() { if (_own == null || _own.Length != _materials.Length) Array.Resize(ref _own, _materials.Length); return _own; }
    public Material sharedMaterial
    {
        get => _materials.Length > 0 ? _materials[0] : null;
        set { if (_materials.Length == 0) _materials = new Material[1]; _materials[0] = value; Own()[0] = false; }
    }
    public Material material
    {
        get { InstanceAt(0); return sharedMaterial; }
        set { sharedMaterial = value; Own()[0] = true; }
    }
    public Il2CppReferenceArray<Material> materials
    {
        get { for (int i = 0; i < _materials.Length; i++) InstanceAt(i); return new Il2CppReferenceArray<Material>(_materials); }
    }
    private void InstanceAt(int i)
    {
        if (i >= _materials.Length || _materials[i] == null || Own()[i]) return;
        _materials[i] = new Material(_materials[i]) { name = _materials[i].name + " (Instance)" };
        _own[i] = true;
    }

    internal virtual Bounds? MeshBounds() => GetComponent<MeshFilter>()?.sharedMesh?.bounds;
    public Bounds localBounds { set => _localBounds = value; }
    public Bounds bounds => (_localBounds ?? MeshBounds()) is Bounds b ? Physics.WorldBox(transform, b) : new Bounds(transform.position, Vector3.zero);
}

public class MeshRenderer : Renderer { }
public class ParticleSystemRenderer : Renderer { }

public class TrailRenderer : Renderer
{
    public float time { get; set; } = 5f;
    public float startWidth { get; set; } = 1f;
    public float endWidth { get; set; } = 1f;
    public float minVertexDistance { get; set; } = 0.1f;
    public Color startColor { get; set; } = Color.white;
    public Color endColor { get; set; } = Color.white;
}

public class Light : Behaviour
{
    public LightType type { get; set; } = LightType.Point;
    public Color color { get; set; } = Color.white;
    public float intensity { get; set; } = 1f;
    public float range { get; set; } = 10f;
    public LightShadows shadows { get; set; }
    public LightRenderMode renderMode { get; set; }
}

public class Camera : Behaviour
{
    // The enabled, active camera tagged "MainCamera".
    public static Camera main => Live<Camera>(false).FirstOrDefault(c => c.enabled && c.CompareTag("MainCamera"));
    public static Il2CppReferenceArray<Camera> allCameras => new Il2CppReferenceArray<Camera>(Live<Camera>(false).Where(c => c.enabled).ToArray());

    public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
    public Color backgroundColor { get; set; } = new Color(0.192f, 0.302f, 0.475f, 0f);
}

public static class RenderSettings
{
    public static AmbientMode ambientMode { get; set; }
    public static Color ambientLight { get; set; }
    public static bool fog { get; set; }
    public static Color fogColor { get; set; }
    public static float fogDensity { get; set; }
    public static FogMode fogMode { get; set; }
    public static Material skybox { get; set; }

    static RenderSettings() => ResetSettings();
    internal static void ResetSettings()
    {
        ambientMode = AmbientMode.Skybox; ambientLight = new Color(0.212f, 0.227f, 0.259f);
        fog = false; fogColor = new Color(0.5f, 0.5f, 0.5f); fogDensity = 0.01f; fogMode = FogMode.ExponentialSquared;
        skybox = null;
    }
}

public static class QualitySettings
{
    public static int pixelLightCount { get; set; } = 4;
    internal static void ResetSettings() { pixelLightCount = 4; }
}

// GameObject.CreatePrimitive: Unity's sizes, one shared mesh per kind and one default material.
internal static class Primitives
{
    private static readonly Dictionary<PrimitiveType, Mesh> _meshes = new Dictionary<PrimitiveType, Mesh>();
    private static Material _default;

    internal static void ResetCache() { _meshes.Clear(); _default = null; }

    internal static GameObject Create(PrimitiveType type)
    {
        var go = new GameObject(type.ToString());
        if (!_meshes.TryGetValue(type, out Mesh mesh) || Object.IsNull(mesh))
        {
            Vector3 size = type == PrimitiveType.Capsule || type == PrimitiveType.Cylinder ? new Vector3(1f, 2f, 1f)
                : type == PrimitiveType.Plane ? new Vector3(10f, 0f, 10f) : type == PrimitiveType.Quad ? new Vector3(1f, 1f, 0f) : Vector3.one;
            _meshes[type] = mesh = new Mesh(type.ToString(), new Bounds(Vector3.zero, size));
        }
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        if (Object.IsNull(_default)) _default = new Material(Shader.Find("Standard")) { name = "Default-Material" };
        go.AddComponent<MeshRenderer>().sharedMaterial = _default;
        if (type == PrimitiveType.Cube) go.AddComponent<BoxCollider>();
        else if (type == PrimitiveType.Sphere) go.AddComponent<SphereCollider>();
        else if (type == PrimitiveType.Capsule || type == PrimitiveType.Cylinder) go.AddComponent<CapsuleCollider>();
        else go.AddComponent<MeshCollider>().sharedMesh = mesh;
        return go;
    }
}
