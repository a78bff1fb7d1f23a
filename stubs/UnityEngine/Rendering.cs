// Stand-in for Unity's rendering types (UnityEngine): meshes, materials, textures, sprites, renderers and lights
// as plain data. Nothing is drawn; ImageConversion.LoadImage reads a PNG's header for the texture size.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine;

public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, DXT1 = 10, DXT5 = 12 }
public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
public enum FilterMode { Point, Bilinear, Trilinear }
public enum LightType { Spot, Directional, Point, Area }
public enum LightShadows { None, Hard, Soft }
public enum LightRenderMode { Auto, ForcePixel, ForceVertex }

public partial class Mesh : Object
{
    private Vector3[] v = new Vector3[0];
    private Vector2[] uv0 = new Vector2[0];
    private List<int[]> subs = new List<int[]> { new int[0] };

    public Bounds bounds { get; set; }
    public Vector3[] vertices { get => (Vector3[])v.Clone(); set => v = (Vector3[])value?.Clone() ?? new Vector3[0]; }
    public Vector2[] uv { get => (Vector2[])uv0.Clone(); set => uv0 = (Vector2[])value?.Clone() ?? new Vector2[0]; }
    public int[] triangles
    {
        get => subs.SelectMany(s => s).ToArray();
        set { subs = new List<int[]> { (int[])value.Clone() }; RecalculateBounds(); }
    }
    public int subMeshCount
    {
        get => subs.Count;
        set { while (subs.Count < value) subs.Add(new int[0]); if (value < subs.Count) subs.RemoveRange(value, subs.Count - value); }
    }
    public int[] GetTriangles(int submesh) => (int[])subs[submesh].Clone();
    public void SetTriangles(int[] triangles, int submesh, bool calculateBounds = true, int baseVertex = 0)
    {
        if (submesh >= subs.Count) throw new IndexOutOfRangeException("Submesh index is out of bounds.");
        subs[submesh] = triangles.Select(i => i + baseVertex).ToArray();
        if (calculateBounds) RecalculateBounds();
    }

    public void RecalculateBounds()
    {
        if (v.Length == 0) { bounds = default; return; }
        var b = new Bounds(v[0], Vector3.zero);
        foreach (var p in v) b.Encapsulate(p);
        bounds = b;
    }
    // Nothing is shaded here, so normals and tangents are not kept.
    public void RecalculateNormals() { }
    public void RecalculateTangents() { }
    internal override Object Copy()
    {
        var m = (Mesh)base.Copy();
        m.subs = subs.Select(s => (int[])s.Clone()).ToList();
        return m;
    }
}

public partial class Shader : Object
{
    private static readonly Dictionary<string, Shader> Found = new();
    internal Shader() { }
    /// <summary>
    /// Any name returns a shader here, created once and then cached, unlike Unity, which returns
    /// null when no shader of that name is found.
    /// </summary>
    public static Shader Find(string name)
    {
        if (!Found.TryGetValue(name, out var shader)) Found[name] = shader = new Shader { name = name };
        return shader;
    }
}

public partial class Material : Object
{
    private static readonly HashSet<string> Standard = new HashSet<string>
        { "_Color", "_MainTex", "_Metallic", "_Glossiness", "_BumpMap", "_BumpScale", "_EmissionColor", "_MetallicGlossMap" };
    private Dictionary<string, float> floats = new();
    private Dictionary<string, Color> colors = new Dictionary<string, Color> { ["_Color"] = Color.white };
    private Dictionary<string, Texture> textures = new();
    private HashSet<string> keywords = new();
    public Shader shader;
    public int renderQueue = 2000;

    public Material(Shader shader) { this.shader = shader; }
    public Material(Material source) { CopyFrom(source); name = source.name; }
    private void CopyFrom(Material s)
    {
        shader = s.shader; renderQueue = s.renderQueue;
        floats = new Dictionary<string, float>(s.floats); colors = new Dictionary<string, Color>(s.colors);
        textures = new Dictionary<string, Texture>(s.textures); keywords = new HashSet<string>(s.keywords);
    }
    internal override Object Copy() { var m = (Material)base.Copy(); m.CopyFrom(this); return m; }

    public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
    public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
    /// <summary>
    /// Only a fixed list of standard names counts, whatever the shader, where Unity asks the
    /// material's shader for its properties.
    /// </summary>
    public bool HasProperty(string name) => Standard.Contains(name);
    public void SetFloat(string name, float value) => floats[name] = value;
    public float GetFloat(string name) => floats.TryGetValue(name, out var f) ? f : 0f;
    public void SetColor(string name, Color value) => colors[name] = value;
    public Color GetColor(string name) => colors.TryGetValue(name, out var c) ? c : default;
    public void SetTexture(string name, Texture value) => textures[name] = value;
    public Texture GetTexture(string name) => textures.TryGetValue(name, out var t) ? t : null;
    public void EnableKeyword(string keyword) => keywords.Add(keyword);
    public void DisableKeyword(string keyword) => keywords.Remove(keyword);
}

public partial class Texture : Object
{
    public int width { get; internal set; }
    public int height { get; internal set; }
    public TextureWrapMode wrapMode;
    public FilterMode filterMode = FilterMode.Bilinear;
}

public partial class Texture2D : Texture
{
    public TextureFormat format { get; private set; }
    public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
    public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) { this.width = width; this.height = height; format = textureFormat; }
    internal void Resize(int w, int h) { width = w; height = h; format = TextureFormat.RGBA32; }
}

public static partial class ImageConversion
{
    private static readonly byte[] Signature = { 137, 80, 78, 71, 13, 10, 26, 10 };
    /// <summary>Reads a PNG's signature and IHDR size and resizes the texture; false for anything else.</summary>
    public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable = false)
    {
        // Only PNG data is accepted, and only its size is read, unlike Unity, which also decodes
        // JPG and loads the pixels.
        if (tex is null || data == null || data.Length < 24 || !data.Take(8).SequenceEqual(Signature)
            || data[12] != 'I' || data[13] != 'H' || data[14] != 'D' || data[15] != 'R') return false;
        int w = data[16] << 24 | data[17] << 16 | data[18] << 8 | data[19], h = data[20] << 24 | data[21] << 16 | data[22] << 8 | data[23];
        if (w <= 0 || h <= 0) return false;
        tex.Resize(w, h);
        return true;
    }
}

public partial class Sprite : Object
{
    internal Sprite() { }
    public Texture2D texture { get; private set; }
    public Rect rect { get; private set; }
    public Vector2 pivot { get; private set; }
    /// <summary>
    /// pixelsPerUnit is dropped, while Unity keeps it on the sprite.
    /// </summary>
    public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f)
        => new Sprite { texture = texture, rect = rect, pivot = Vector2.Scale(pivot, rect.size) };
}

public partial class MeshFilter : Component
{
    [SerializeField] private Mesh m;
    [NonSerialized] private bool own;
    public Mesh sharedMesh { get => m; set { m = value; own = false; } }
    public Mesh mesh
    {
        get
        {
            if (m && !own) { var copy = Instantiate(m); copy.name = m.name + " Instance"; m = copy; own = true; }
            return m;
        }
        set { m = value; own = true; }
    }
}

public partial class Renderer : Component
{
    public bool enabled = true;
    [SerializeField] private Material[] mats = new Material[0];
    [NonSerialized] private readonly List<Material> made = new();
    public Material[] sharedMaterials { get => (Material[])mats.Clone(); set => mats = (Material[])(value ?? new Material[0]).Clone(); }
    public Material sharedMaterial
    {
        get => mats.Length > 0 ? mats[0] : null;
        set { mats = mats.Length == 0 ? new Material[1] : (Material[])mats.Clone(); mats[0] = value; }
    }
    private Material Own(Material s)
    {
        if (!s || made.Contains(s)) return s;
        var copy = Instantiate(s);
        copy.name = s.name + " (Instance)";
        made.Add(copy);
        return copy;
    }
    public Material material { get { if (mats.Length > 0) mats[0] = Own(mats[0]); return sharedMaterial; } set => sharedMaterial = value; }
    public Material[] materials { get { for (int i = 0; i < mats.Length; i++) mats[i] = Own(mats[i]); return sharedMaterials; } set => sharedMaterials = value; }
    public Bounds bounds
    {
        get
        {
            var mesh = this is SkinnedMeshRenderer skin ? skin.sharedMesh : GetComponent<MeshFilter>()?.sharedMesh;
            // Renderers without a mesh, such as line renderers, get a zero-size box at the
            // transform's position, where Unity bounds the geometry they draw.
            return mesh ? Engine.WorldBox(transform, mesh.bounds.center, mesh.bounds.extents) : new Bounds(transform.position, Vector3.zero);
        }
    }
}

public partial class MeshRenderer : Renderer { }
public partial class SkinnedMeshRenderer : Renderer { public Mesh sharedMesh; }
public partial class ParticleSystemRenderer : Renderer { }

public partial class LineRenderer : Renderer
{
    [SerializeField] private Vector3[] points = { Vector3.zero, Vector3.forward };
    public float widthMultiplier = 1f;
    public Color startColor = Color.white, endColor = Color.white;
    public bool loop;
    public int positionCount { get => points.Length; set => Array.Resize(ref points, Math.Max(0, value)); }
    public void SetPosition(int index, Vector3 position) => points[index] = position;
    public Vector3 GetPosition(int index) => points[index];
}

public partial class Light : Behaviour
{
    public LightType type = LightType.Point;
    public Color color = Color.white;
    public float range = 10f, intensity = 1f;
    public LightShadows shadows;
    public LightRenderMode renderMode;
}
