// Stand-in for UnityEngine's rendering and animation: meshes, materials, textures (PNG/JPEG size read, PNG written), renderers, cameras, lights, animators; values kept, nothing drawn.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using UnityEngine.Rendering;

namespace UnityEngine;

public struct BoneWeight
{
    public int boneIndex0, boneIndex1, boneIndex2, boneIndex3;
    public float weight0, weight1, weight2, weight3;
}

public sealed class Mesh : Object
{
    Vector3[] v = new Vector3[0], n = new Vector3[0];
    Vector4[] tan = new Vector4[0];
    Vector2[] uv0 = new Vector2[0];
    BoneWeight[] bw = new BoneWeight[0];
    Matrix4x4[] bp = new Matrix4x4[0];
    List<int[]> subs = new() { new int[0] };
    static T[] C<T>(T[] a) => a == null ? new T[0] : (T[])a.Clone();
    public Vector3[] vertices { get => C(v); set => v = C(value); }
    public Vector3[] normals { get => C(n); set => n = C(value); }
    public BoneWeight[] boneWeights { get => C(bw); set => bw = C(value); }
    public Matrix4x4[] bindposes { get => C(bp); set => bp = C(value); }
    public int[] triangles { get => subs.SelectMany(s => s).ToArray(); set { subs = new() { C(value) }; RecalculateBounds(); } }
    public int subMeshCount
    {
        get => subs.Count;
        set { while (subs.Count < value) subs.Add(new int[0]); if (value >= 0 && subs.Count > value) subs.RemoveRange(value, subs.Count - value); }
    }
    public Bounds bounds { get; set; }
    internal override Object Dup()
    {
        var m = (Mesh)base.Dup();
        m.subs = subs.Select(s => (int[])s.Clone()).ToList();
        return m;
    }
    public void SetVertices(List<Vector3> inVertices) => v = inVertices.ToArray();
    public void SetNormals(List<Vector3> inNormals) => n = inNormals.ToArray();
    /// <summary>
    /// Only channel 0 is kept and UVs for any other channel are dropped, while Unity stores every
    /// UV channel it supports.
    /// </summary>
    public void SetUVs(int channel, List<Vector2> uvs) { if (channel == 0) uv0 = uvs.ToArray(); }
    public void SetTriangles(int[] triangles, int submesh) => SetTriangles(triangles, submesh, true);
    public void SetTriangles(int[] triangles, int submesh, bool calculateBounds)
    {
        if (submesh >= subs.Count) throw new ArgumentOutOfRangeException(nameof(submesh));
        subs[submesh] = C(triangles);
        if (calculateBounds) RecalculateBounds();
    }
    public void RecalculateBounds()
    {
        if (v.Length == 0) { bounds = default; return; }
        Vector3 a = v[0], b = v[0];
        foreach (var p in v) { a = Vector3.Min(a, p); b = Vector3.Max(b, p); }
        var bo = new Bounds(); bo.SetMinMax(a, b); bounds = bo;
    }
    public void RecalculateNormals()
    {
        var sum = new Vector3[v.Length];
        foreach (var s in subs)
            for (int i = 0; i + 2 < s.Length; i += 3)
            {
                var f = Vector3.Cross(v[s[i + 1]] - v[s[i]], v[s[i + 2]] - v[s[i]]);
                sum[s[i]] += f; sum[s[i + 1]] += f; sum[s[i + 2]] += f;
            }
        n = sum.Select(x => x.normalized).ToArray();
    }
    /// <summary>
    /// Every tangent is set to (1, 0, 0, 1) whatever the mesh's shape, whereas Unity works tangents
    /// out from the normals and UVs.
    /// </summary>
    public void RecalculateTangents() => tan = Enumerable.Repeat(new Vector4(1, 0, 0, 1), v.Length).ToArray();
    internal static Mesh Box(string name, Vector3 size)
    {
        var h = size * 0.5f; var m = new Mesh { name = name };
        var corners = new List<Vector3>();
        for (int i = 0; i < 8; i++) corners.Add(new Vector3((i & 1) == 0 ? -h.x : h.x, (i & 2) == 0 ? -h.y : h.y, (i & 4) == 0 ? -h.z : h.z));
        m.SetVertices(corners);
        m.triangles = new[] { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 };
        m.RecalculateNormals();
        return m;
    }
}

public class Shader : Object
{
    static readonly Dictionary<string, Shader> found = new();
    /// <summary>
    /// Any name gives a shader, made and cached on first ask, while Unity returns null for a shader
    /// it can't find.
    /// </summary>
    public static Shader Find(string name) => found.TryGetValue(name, out var s) ? s : found[name] = new Shader { name = name };
}

public class Material : Object
{
    Dictionary<string, object> props = new();
    HashSet<string> words = new();
    public Material(Shader shader) => this.shader = shader;
    public Material(Material source)
    {
        shader = source.shader; name = source.name; renderQueue = source.renderQueue;
        props = new(source.props); words = new(source.words);
    }
    internal override Object Dup() => new Material(this);
    public Shader shader { get; set; }
    public int renderQueue { get; set; } = 2000;
    T Get<T>(string n) => props.TryGetValue(n, out var o) && o is T t ? t : default;
    /// <summary>
    /// True only for properties set on this material, while Unity answers from the shader's
    /// properties whether or not they were set.
    /// </summary>
    public bool HasProperty(string name) => props.ContainsKey(name);
    public void SetColor(string name, Color value) => props[name] = value;
    public Color GetColor(string name) => Get<Color>(name);
    public void SetFloat(string name, float value) => props[name] = value;
    public void SetTexture(string name, Texture value) => props[name] = value;
    public Texture GetTexture(string name) => Get<Texture>(name);
}

public enum TextureFormat { Alpha8 = 1, ARGB4444 = 2, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGB565 = 7, R16 = 9, RGBA4444 = 13, RHalf = 15, RGHalf = 16, RGBAHalf = 17, RFloat = 18, RGFloat = 19, RGBAFloat = 20, RG16 = 62, R8 = 63 }
public enum TextureWrapMode { Clamp = 1 }

public class Texture : Object
{
    public virtual int width { get; set; }
    public virtual int height { get; set; }
    public TextureWrapMode wrapMode { get; set; }
}

public class Texture2D : Texture
{
    byte[] data;
    internal byte[] encoded;
    public TextureFormat format { get; private set; }
    public bool isReadable { get; private set; } = true;
    public int mipmapCount { get; private set; }
    public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
    public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
    public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear) => Init(width, height, textureFormat, mipChain);
    void Init(int w, int h, TextureFormat f, bool mips)
    {
        base.width = w; base.height = h; format = f; data = null;
        mipmapCount = mips ? 1 + (int)Math.Floor(Math.Log(Math.Max(1, Math.Max(w, h)), 2)) : 1;
    }
    public override int width { get => base.width; set => throw new NotSupportedException("width is read-only on Texture2D"); }
    public override int height { get => base.height; set => throw new NotSupportedException("height is read-only on Texture2D"); }
    int Bpp => format switch
    {
        TextureFormat.Alpha8 or TextureFormat.R8 => 1, TextureFormat.RGB24 => 3,
        TextureFormat.R16 or TextureFormat.RHalf or TextureFormat.RG16 or TextureFormat.RGB565 or TextureFormat.ARGB4444 or TextureFormat.RGBA4444 => 2,
        TextureFormat.RGHalf or TextureFormat.RFloat => 4, TextureFormat.RGBAHalf or TextureFormat.RGFloat => 8, TextureFormat.RGBAFloat => 16, _ => 4
    };
    byte[] Data => data ??= new byte[width * height * Bpp];
    public void SetPixelData<T>(T[] data, int mipLevel, int sourceDataStartIndex = 0) where T : struct
    {
        // Mip levels above 0 are ignored here; Unity writes the data into the named mip level.
        if (mipLevel != 0) return;
        var bytes = MemoryMarshal.AsBytes(new ReadOnlySpan<T>(data, sourceDataStartIndex, data.Length - sourceDataStartIndex));
        bytes.Slice(0, Math.Min(bytes.Length, Data.Length)).CopyTo(Data);
        encoded = null;
    }
    public byte[] GetRawTextureData() => (byte[])Data.Clone();
    internal Color32 GetPixel32(int i)
    {
        var d = Data; int o = i * Bpp;
        return format switch
        {
            TextureFormat.RGB24 => new Color32(d[o], d[o + 1], d[o + 2], 255),
            TextureFormat.RGBA32 => new Color32(d[o], d[o + 1], d[o + 2], d[o + 3]),
            TextureFormat.ARGB32 => new Color32(d[o + 1], d[o + 2], d[o + 3], d[o]),
            _ => new Color32(0, 0, 0, 255)
        };
    }
    void SetPixel32(int i, Color32 c)
    {
        var d = Data; int o = i * Bpp;
        switch (format)
        {
            case TextureFormat.RGB24: d[o] = c.r; d[o + 1] = c.g; d[o + 2] = c.b; break;
            case TextureFormat.RGBA32: d[o] = c.r; d[o + 1] = c.g; d[o + 2] = c.b; d[o + 3] = c.a; break;
            case TextureFormat.ARGB32: d[o] = c.a; d[o + 1] = c.r; d[o + 2] = c.g; d[o + 3] = c.b; break;
        }
        encoded = null;
    }
    /// <summary>
    /// Apply only records makeNoLongerReadable and uploads nothing, and ReadPixels has an empty
    /// body, so nothing is copied from the active render target as Unity would.
    /// </summary>
    public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { if (makeNoLongerReadable) isReadable = false; }
    public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true) { }
    static Texture2D white;
    public static Texture2D whiteTexture
    {
        get
        {
            if (white is null) { white = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "UnityWhite" }; for (int i = 0; i < 16; i++) white.SetPixel32(i, Color.white); }
            return white;
        }
    }
    internal void Loaded(byte[] bytes, int w, int h, TextureFormat f) { Init(w, h, f, mipmapCount > 1); encoded = (byte[])bytes.Clone(); }
}

public class RenderTexture : Texture
{
    public RenderTexture(int width, int height, int depth) { this.width = width; this.height = height; this.depth = depth; }
    public int depth { get; set; }
    public static RenderTexture active { get; set; }
}

public static class ImageConversion
{
    public static bool LoadImage(this Texture2D tex, byte[] data) => LoadImage(tex, data, false);
    // Only the size is read from the header; the bytes are kept and the pixels stay blank.
    public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
    {
        // markNonReadable is never used, so the texture stays readable, while Unity makes it
        // non-readable when the flag is true.
        if (data == null || data.Length < 24) return false;
        int U16(int i) => data[i] << 8 | data[i + 1];
        if (data[0] == 0x89 && data[1] == 'P' && data[2] == 'N' && data[3] == 'G')
        {
            tex.Loaded(data, U16(16) << 16 | U16(18), U16(20) << 16 | U16(22), TextureFormat.ARGB32);
            return true;
        }
        if (data[0] == 0xFF && data[1] == 0xD8)
            for (int i = 2; i + 9 < data.Length;)
            {
                if (data[i] != 0xFF) { i++; continue; }
                int m = data[i + 1];
                if (m == 0xD8 || m == 0x01 || m >= 0xD0 && m <= 0xD7 || m == 0xFF) { i++; continue; }
                if (m >= 0xC0 && m <= 0xCF && m != 0xC4 && m != 0xC8 && m != 0xCC)
                {
                    tex.Loaded(data, U16(i + 7), U16(i + 5), TextureFormat.RGB24);
                    return true;
                }
                i += 2 + U16(i + 2);
            }
        return false;
    }
    public static byte[] EncodeToPNG(this Texture2D tex)
    {
        int w = tex.width, h = tex.height, k = 0;
        var raw = new byte[h * (w * 4 + 1)];
        for (int y = h - 1; y >= 0; y--)
        {
            k++;
            for (int x = 0; x < w; x++) { var c = tex.GetPixel32(y * w + x); raw[k++] = c.r; raw[k++] = c.g; raw[k++] = c.b; raw[k++] = c.a; }
        }
        uint a = 1, b = 0;
        foreach (var v in raw) { a = (a + v) % 65521; b = (b + a) % 65521; }
        var idat = new MemoryStream(); idat.WriteByte(0x78); idat.WriteByte(0x01);
        using (var z = new DeflateStream(idat, CompressionLevel.Fastest, true)) z.Write(raw, 0, raw.Length);
        BE(idat, b << 16 | a);
        var png = new MemoryStream();
        png.Write(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }, 0, 8);
        var hdr = new MemoryStream(); BE(hdr, (uint)w); BE(hdr, (uint)h); hdr.Write(new byte[] { 8, 6, 0, 0, 0 }, 0, 5);
        Chunk(png, "IHDR", hdr.ToArray()); Chunk(png, "IDAT", idat.ToArray()); Chunk(png, "IEND", new byte[0]);
        return png.ToArray();
    }
    static void BE(Stream s, uint v) { s.WriteByte((byte)(v >> 24)); s.WriteByte((byte)(v >> 16)); s.WriteByte((byte)(v >> 8)); s.WriteByte((byte)v); }
    static void Chunk(Stream s, string type, byte[] body)
    {
        BE(s, (uint)body.Length);
        var all = System.Text.Encoding.ASCII.GetBytes(type).Concat(body).ToArray();
        s.Write(all, 0, all.Length);
        uint crc = 0xFFFFFFFF;
        foreach (var x in all) { crc ^= x; for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1; }
        BE(s, ~crc);
    }
}

public static class ScreenCapture
{
    public static void CaptureScreenshot(string filename) => CaptureScreenshot(filename, 1);
    // A small blank picture stands for the screen.
    public static void CaptureScreenshot(string filename, int superSize) => File.WriteAllBytes(filename, new Texture2D(16, 9).EncodeToPNG());
}

public sealed class Sprite : Object
{
    public Texture2D texture { get; private set; }
    public Rect rect { get; private set; }
    public Vector2 pivot { get; private set; }
    public float pixelsPerUnit { get; private set; }
    public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f)
        => new() { texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), pixelsPerUnit = pixelsPerUnit, name = texture?.name ?? "" };
}

public enum SkinQuality { Bone4 = 4 }

public class Renderer : Component
{
    public bool enabled = true;
    public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
    public bool forceRenderingOff;
    internal Material[] mats = new Material[0];
    public Bounds localBounds;
    public Material sharedMaterial
    {
        get => mats.Length > 0 ? mats[0] : null;
        set { if (mats.Length == 0) mats = new[] { value }; else mats[0] = value; }
    }
    public Material[] sharedMaterials { get => (Material[])mats.Clone(); set => mats = value == null ? new Material[0] : (Material[])value.Clone(); }
    /// <summary>
    /// Only the enabled flag and the object's active state count here; Unity's isVisible is true
    /// only when some camera actually sees the renderer.
    /// </summary>
    public bool isVisible => enabled && go.activeInHierarchy;
    internal virtual Mesh Shown => GetComponent<MeshFilter>()?.sharedMesh;
    public Bounds bounds
    {
        get
        {
            var m = Shown; var t = transform;
            var lb = m?.bounds ?? localBounds;
            var b = new Bounds(t.TransformPoint(lb.center), Vector3.zero);
            for (int i = 0; i < 8; i++)
                b.Encapsulate(t.TransformPoint(lb.center + Vector3.Scale(lb.extents, new Vector3((i & 1) * 2 - 1, (i & 2) - 1, (i & 4) / 2 - 1))));
            return b;
        }
    }
}
public class MeshRenderer : Renderer { }
public class SkinnedMeshRenderer : Renderer
{
    public Mesh sharedMesh;
    public Transform[] bones = new Transform[0];
    public Transform rootBone;
    public SkinQuality quality;
    internal override Mesh Shown => sharedMesh;
}
public class MeshFilter : Component
{
    public Mesh sharedMesh;
}

public class Camera : Behaviour
{
    internal static readonly List<Camera> all = new();
    internal override void Attached() => all.Add(this);
    internal override void Detached() => all.Remove(this);
    public float fieldOfView = 60f, nearClipPlane = 0.3f, farClipPlane = 1000f, depth;
    public int cullingMask = -1;
    public RenderTexture targetTexture;
    public float aspect => targetTexture != null ? targetTexture.width / (float)targetTexture.height : Screen.width / (float)Screen.height;
    public void CopyFrom(Camera other)
    {
        fieldOfView = other.fieldOfView; nearClipPlane = other.nearClipPlane; farClipPlane = other.farClipPlane;
        cullingMask = other.cullingMask; targetTexture = other.targetTexture; depth = other.depth;
        transform.SetPositionAndRotation(other.transform.position, other.transform.rotation);
    }
    public Vector3 WorldToViewportPoint(Vector3 position)
    {
        var l = transform.InverseTransformDirection(position - transform.position);
        float k = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad), z = l.z == 0 ? 1e-6f : l.z;
        return new Vector3(0.5f + l.x / (z * k * aspect) * 0.5f, 0.5f + l.y / (z * k) * 0.5f, l.z);
    }
}

public enum LightType { Spot, Point }
public class Light : Behaviour
{
    public LightType type = LightType.Point;
    public float intensity = 1f, range = 10f, spotAngle = 30f;
}

public class Animator : Behaviour
{
    readonly Dictionary<int, object> p = new();
    public static int StringToHash(string name)
    {
        unchecked { int h = (int)2166136261; foreach (char c in name) h = (h ^ c) * 16777619; return h; }
    }
    T Get<T>(int id) => p.TryGetValue(id, out var o) && o is T t ? t : default;
    static int H(string n) => StringToHash(n);
    public bool GetBool(string name) => Get<bool>(H(name));
    public void SetBool(string name, bool value) => p[H(name)] = value;
}
