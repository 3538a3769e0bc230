// Stand-in for UnityEngine's math types (vectors, Quaternion with Unity's ZXY Euler order, Matrix4x4, Mathf, Color, Rect, Bounds, Ray, seedable Random).
using System;
using System.Globalization;

namespace UnityEngine;

public struct Vector2 : IEquatable<Vector2>
{
    public float x, y;
    public Vector2(float x, float y) { this.x = x; this.y = y; }
    public static Vector2 zero => new(0, 0);
    public static Vector2 up => new(0, 1);
    public static Vector2 down => new(0, -1);
    public static Vector2 left => new(-1, 0);
    public static Vector2 right => new(1, 0);
    public float sqrMagnitude => x * x + y * y;
    public float magnitude => (float)Math.Sqrt(sqrMagnitude);
    public Vector2 normalized { get { float m = magnitude; return m > 1e-5f ? this / m : zero; } }
    public void Normalize() => this = normalized;
    public static Vector2 operator +(Vector2 a, Vector2 b) => new(a.x + b.x, a.y + b.y);
    public static Vector2 operator *(Vector2 a, float d) => new(a.x * d, a.y * d);
    public static Vector2 operator /(Vector2 a, float d) => new(a.x / d, a.y / d);
    public bool Equals(Vector2 o) => x == o.x && y == o.y;
    public override bool Equals(object o) => o is Vector2 v && Equals(v);
    public override int GetHashCode() => x.GetHashCode() ^ (y.GetHashCode() << 2);
    public override string ToString() => ToString("F2");
    public string ToString(string f) => $"({Mathf.S(x, f)}, {Mathf.S(y, f)})";
}

public struct Vector3 : IEquatable<Vector3>
{
    public float x, y, z;
    public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
    public static Vector3 zero => new(0, 0, 0);
    public static Vector3 one => new(1, 1, 1);
    public static Vector3 up => new(0, 1, 0);
    public static Vector3 down => new(0, -1, 0);
    public static Vector3 left => new(-1, 0, 0);
    public static Vector3 right => new(1, 0, 0);
    public static Vector3 forward => new(0, 0, 1);
    public static Vector3 back => new(0, 0, -1);
    public static Vector3 positiveInfinity => new(float.PositiveInfinity, float.PositiveInfinity, float.PositiveInfinity);
    public float this[int i]
    {
        get => i == 0 ? x : i == 1 ? y : z;
        set { if (i == 0) x = value; else if (i == 1) y = value; else z = value; }
    }
    public float sqrMagnitude => x * x + y * y + z * z;
    public float magnitude => (float)Math.Sqrt(sqrMagnitude);
    public Vector3 normalized => Normalize(this);
    public void Normalize() => this = Normalize(this);
    public static Vector3 Normalize(Vector3 v) { float m = v.magnitude; return m > 1e-5f ? v / m : zero; }
    public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
    public static Vector3 Cross(Vector3 a, Vector3 b) => new(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
    public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
    public static Vector3 Lerp(Vector3 a, Vector3 b, float t) => LerpUnclamped(a, b, Mathf.Clamp01(t));
    public static Vector3 LerpUnclamped(Vector3 a, Vector3 b, float t) => a + (b - a) * t;
    public static Vector3 Scale(Vector3 a, Vector3 b) => new(a.x * b.x, a.y * b.y, a.z * b.z);
    public static Vector3 Min(Vector3 a, Vector3 b) => new(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Min(a.z, b.z));
    public static Vector3 Max(Vector3 a, Vector3 b) => new(Math.Max(a.x, b.x), Math.Max(a.y, b.y), Math.Max(a.z, b.z));
    public static Vector3 Project(Vector3 v, Vector3 n) { float d = Dot(n, n); return d < 1e-15f ? zero : n * (Dot(v, n) / d); }
    public static Vector3 ProjectOnPlane(Vector3 v, Vector3 n) => v - Project(v, n);
    public static Vector3 MoveTowards(Vector3 a, Vector3 b, float step)
    {
        var d = b - a; float m = d.magnitude;
        return m <= step || m == 0f ? b : a + d / m * step;
    }
    public static float Angle(Vector3 a, Vector3 b)
    {
        float d = (float)Math.Sqrt(a.sqrMagnitude * b.sqrMagnitude);
        return d < 1e-15f ? 0f : (float)Math.Acos(Mathf.Clamp(Dot(a, b) / d, -1f, 1f)) * Mathf.Rad2Deg;
    }
    public static float SignedAngle(Vector3 a, Vector3 b, Vector3 axis) => Angle(a, b) * Math.Sign(Dot(axis, Cross(a, b)) >= 0 ? 1 : -1);
    public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
    public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
    public static Vector3 operator -(Vector3 a) => new(-a.x, -a.y, -a.z);
    public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
    public static Vector3 operator *(float d, Vector3 a) => new(a.x * d, a.y * d, a.z * d);
    public static Vector3 operator /(Vector3 a, float d) => new(a.x / d, a.y / d, a.z / d);
    public static bool operator ==(Vector3 a, Vector3 b) => (a - b).sqrMagnitude < 9.99999944E-11f;
    public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
    public bool Equals(Vector3 o) => x == o.x && y == o.y && z == o.z;
    public override bool Equals(object o) => o is Vector3 v && Equals(v);
    public override int GetHashCode() => x.GetHashCode() ^ (y.GetHashCode() << 2) ^ (z.GetHashCode() >> 2);
    public override string ToString() => ToString("F2");
    public string ToString(string f) => $"({Mathf.S(x, f)}, {Mathf.S(y, f)}, {Mathf.S(z, f)})";
}

public struct Vector4
{
    public float x, y, z, w;
    public Vector4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
    public override string ToString() => $"({x:F2}, {y:F2}, {z:F2}, {w:F2})";
}

public struct Quaternion : IEquatable<Quaternion>
{
    public float x, y, z, w;
    public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
    public static Quaternion identity => new(0, 0, 0, 1);
    public static Quaternion operator *(Quaternion a, Quaternion b) => new(
        a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
        a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
        a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x,
        a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);
    public static Vector3 operator *(Quaternion q, Vector3 v)
    {
        float x2 = q.x * 2, y2 = q.y * 2, z2 = q.z * 2;
        float xx = q.x * x2, yy = q.y * y2, zz = q.z * z2, xy = q.x * y2, xz = q.x * z2, yz = q.y * z2;
        float wx = q.w * x2, wy = q.w * y2, wz = q.w * z2;
        return new((1 - (yy + zz)) * v.x + (xy - wz) * v.y + (xz + wy) * v.z,
                   (xy + wz) * v.x + (1 - (xx + zz)) * v.y + (yz - wx) * v.z,
                   (xz - wy) * v.x + (yz + wx) * v.y + (1 - (xx + yy)) * v.z);
    }
    public static float Dot(Quaternion a, Quaternion b) => a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w;
    public static Quaternion Inverse(Quaternion q) => new(-q.x, -q.y, -q.z, q.w);
    public Quaternion normalized { get { float m = (float)Math.Sqrt(Dot(this, this)); return m < 1e-6f ? identity : new(x / m, y / m, z / m, w / m); } }
    public static Quaternion AngleAxis(float angle, Vector3 axis)
    {
        axis = axis.normalized; if (axis == Vector3.zero) return identity;
        float h = angle * Mathf.Deg2Rad * 0.5f, s = (float)Math.Sin(h);
        return new(axis.x * s, axis.y * s, axis.z * s, (float)Math.Cos(h));
    }
    // Unity applies z, then x, then y.
    public static Quaternion Euler(float x, float y, float z) => AngleAxis(y, Vector3.up) * AngleAxis(x, Vector3.right) * AngleAxis(z, Vector3.forward);
    public static Quaternion Euler(Vector3 e) => Euler(e.x, e.y, e.z);
    public Vector3 eulerAngles
    {
        get
        {
            float m12 = 2 * (y * z - w * x), m02 = 2 * (x * z + w * y), m22 = 1 - 2 * (x * x + y * y);
            float m10 = 2 * (x * y + w * z), m11 = 1 - 2 * (x * x + z * z), m20 = 2 * (x * z - w * y), m00 = 1 - 2 * (y * y + z * z);
            float ex, ey, ez;
            if (Math.Abs(m12) < 0.99999f) { ex = (float)Math.Asin(-m12); ey = (float)Math.Atan2(m02, m22); ez = (float)Math.Atan2(m10, m11); }
            else { ex = m12 < 0 ? Mathf.PI / 2 : -Mathf.PI / 2; ey = (float)Math.Atan2(-m20, m00); ez = 0; }
            return new(Wrap(ex * Mathf.Rad2Deg), Wrap(ey * Mathf.Rad2Deg), Wrap(ez * Mathf.Rad2Deg));
        }
        set => this = Euler(value);
    }
    static float Wrap(float a) { a %= 360f; if (a < 0) a += 360f; return a >= 360f ? 0 : a; }
    public static Quaternion LookRotation(Vector3 forward) => LookRotation(forward, Vector3.up);
    public static Quaternion LookRotation(Vector3 forward, Vector3 up)
    {
        var f = forward.normalized;
        if (f == Vector3.zero) return identity;
        var r = Vector3.Cross(up, f);
        if (r.sqrMagnitude < 1e-10f) return FromToRotation(Vector3.forward, f);
        r = r.normalized; var u = Vector3.Cross(f, r);
        return FromMatrix(r.x, u.x, f.x, r.y, u.y, f.y, r.z, u.z, f.z);
    }
    internal static Quaternion FromMatrix(float m00, float m01, float m02, float m10, float m11, float m12, float m20, float m21, float m22)
    {
        float t = m00 + m11 + m22;
        Quaternion q;
        if (t > 0) { float s = (float)Math.Sqrt(t + 1) * 2; q = new((m21 - m12) / s, (m02 - m20) / s, (m10 - m01) / s, s / 4); }
        else if (m00 > m11 && m00 > m22) { float s = (float)Math.Sqrt(1 + m00 - m11 - m22) * 2; q = new(s / 4, (m01 + m10) / s, (m02 + m20) / s, (m21 - m12) / s); }
        else if (m11 > m22) { float s = (float)Math.Sqrt(1 + m11 - m00 - m22) * 2; q = new((m01 + m10) / s, s / 4, (m12 + m21) / s, (m02 - m20) / s); }
        else { float s = (float)Math.Sqrt(1 + m22 - m00 - m11) * 2; q = new((m02 + m20) / s, (m12 + m21) / s, s / 4, (m10 - m01) / s); }
        return q.normalized;
    }
    public static Quaternion FromToRotation(Vector3 from, Vector3 to)
    {
        from = from.normalized; to = to.normalized;
        float d = Vector3.Dot(from, to);
        if (d > 0.999999f) return identity;
        if (d < -0.999999f)
        {
            var axis = Vector3.Cross(Vector3.right, from);
            if (axis.sqrMagnitude < 1e-6f) axis = Vector3.Cross(Vector3.up, from);
            return AngleAxis(180f, axis);
        }
        var c = Vector3.Cross(from, to);
        return new Quaternion(c.x, c.y, c.z, 1 + d).normalized;
    }
    public static Quaternion Slerp(Quaternion a, Quaternion b, float t) => SlerpUnclamped(a, b, Mathf.Clamp01(t));
    public static Quaternion SlerpUnclamped(Quaternion a, Quaternion b, float t)
    {
        float d = Dot(a, b);
        if (d < 0) { d = -d; b = new(-b.x, -b.y, -b.z, -b.w); }
        float ka, kb;
        if (d > 0.9995f) { ka = 1 - t; kb = t; }
        else { double th = Math.Acos(d), s = Math.Sin(th); ka = (float)(Math.Sin((1 - t) * th) / s); kb = (float)(Math.Sin(t * th) / s); }
        return new Quaternion(a.x * ka + b.x * kb, a.y * ka + b.y * kb, a.z * ka + b.z * kb, a.w * ka + b.w * kb).normalized;
    }
    public bool Equals(Quaternion o) => x == o.x && y == o.y && z == o.z && w == o.w;
    public override bool Equals(object o) => o is Quaternion q && Equals(q);
    public override int GetHashCode() => x.GetHashCode() ^ (y.GetHashCode() << 2) ^ (z.GetHashCode() >> 2) ^ (w.GetHashCode() >> 1);
    public override string ToString() => $"({x:F5}, {y:F5}, {z:F5}, {w:F5})";
}

public struct Matrix4x4
{
    public float m00, m10, m20, m30, m01, m11, m21, m31, m02, m12, m22, m32, m03, m13, m23, m33;
    public float this[int row, int col]
    {
        get => this[row + col * 4];
        set => this[row + col * 4] = value;
    }
    float[] A() => new[] { m00, m10, m20, m30, m01, m11, m21, m31, m02, m12, m22, m32, m03, m13, m23, m33 };
    public float this[int i]
    {
        get => A()[i];
        set { var a = A(); a[i] = value; (m00, m10, m20, m30, m01, m11, m21, m31, m02, m12, m22, m32, m03, m13, m23, m33) = (a[0], a[1], a[2], a[3], a[4], a[5], a[6], a[7], a[8], a[9], a[10], a[11], a[12], a[13], a[14], a[15]); }
    }
    public Vector3 MultiplyPoint3x4(Vector3 p) => new(m00 * p.x + m01 * p.y + m02 * p.z + m03, m10 * p.x + m11 * p.y + m12 * p.z + m13, m20 * p.x + m21 * p.y + m22 * p.z + m23);
    public Vector3 lossyScale => new(new Vector3(m00, m10, m20).magnitude, new Vector3(m01, m11, m21).magnitude, new Vector3(m02, m12, m22).magnitude);
    public Quaternion rotation
    {
        get
        {
            var s = lossyScale;
            if (s.x == 0 || s.y == 0 || s.z == 0) return Quaternion.identity;
            return Quaternion.FromMatrix(m00 / s.x, m01 / s.y, m02 / s.z, m10 / s.x, m11 / s.y, m12 / s.z, m20 / s.x, m21 / s.y, m22 / s.z);
        }
    }
}

public static class Mathf
{
    public const float PI = (float)Math.PI, Deg2Rad = PI / 180f, Rad2Deg = 180f / PI, Infinity = float.PositiveInfinity;
    public static readonly float Epsilon = float.Epsilon;
    internal static string S(float v, string f) => v.ToString(f, CultureInfo.InvariantCulture);
    public static float Sin(float f) => (float)Math.Sin(f);
    public static float Cos(float f) => (float)Math.Cos(f);
    public static float Tan(float f) => (float)Math.Tan(f);
    public static float Atan2(float y, float x) => (float)Math.Atan2(y, x);
    public static float Sqrt(float f) => (float)Math.Sqrt(f);
    public static float Abs(float f) => Math.Abs(f);
    public static float Min(float a, float b) => a < b ? a : b;
    public static int Min(int a, int b) => a < b ? a : b;
    public static float Max(float a, float b) => a > b ? a : b;
    public static int Max(int a, int b) => a > b ? a : b;
    public static float Pow(float f, float p) => (float)Math.Pow(f, p);
    public static float Exp(float p) => (float)Math.Exp(p);
    public static float Floor(float f) => (float)Math.Floor(f);
    public static int CeilToInt(float f) => (int)Math.Ceiling(f);
    public static int RoundToInt(float f) => (int)Math.Round(f);
    public static float Sign(float f) => f >= 0f ? 1f : -1f;
    public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
    public static int Clamp(int v, int min, int max) => v < min ? min : v > max ? max : v;
    public static float Clamp01(float v) => v < 0 ? 0 : v > 1 ? 1 : v;
    public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
    public static float MoveTowards(float c, float target, float d) => Math.Abs(target - c) <= d ? target : c + Sign(target - c) * d;
    public static float MoveTowardsAngle(float c, float target, float d)
    {
        float delta = DeltaAngle(c, target);
        if (-d < delta && delta < d) return target;
        return MoveTowards(c, c + delta, d);
    }
    public static float Repeat(float t, float length) => Clamp(t - Floor(t / length) * length, 0f, length);
    public static float DeltaAngle(float a, float b) { float d = Repeat(b - a, 360f); if (d > 180f) d -= 360f; return d; }
    public static float SmoothStep(float from, float to, float t) { t = Clamp01(t); t = -2f * t * t * t + 3f * t * t; return to * t + from * (1f - t); }
    public static bool Approximately(float a, float b) => Math.Abs(b - a) < Math.Max(1E-06f * Math.Max(Math.Abs(a), Math.Abs(b)), Epsilon * 8f);
    public static float LinearToGammaSpace(float c) => c <= 0.0031308f ? c * 12.92f : (float)(1.055 * Math.Pow(c, 1 / 2.4) - 0.055);
}

public struct Color : IEquatable<Color>
{
    public float r, g, b, a;
    public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    public Color(float r, float g, float b) : this(r, g, b, 1f) { }
    public static Color white => new(1, 1, 1);
    public Color gamma => new(Mathf.LinearToGammaSpace(r), Mathf.LinearToGammaSpace(g), Mathf.LinearToGammaSpace(b), a);
    public bool Equals(Color o) => r == o.r && g == o.g && b == o.b && a == o.a;
    public override bool Equals(object o) => o is Color c && Equals(c);
    public override int GetHashCode() => r.GetHashCode() ^ (g.GetHashCode() << 2) ^ (b.GetHashCode() >> 2) ^ (a.GetHashCode() >> 1);
    public override string ToString() => $"RGBA({r:F3}, {g:F3}, {b:F3}, {a:F3})";
}

public struct Color32
{
    public byte r, g, b, a;
    public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    static byte B(float f) => (byte)Math.Round(Mathf.Clamp01(f) * 255f);
    public static implicit operator Color32(Color c) => new(B(c.r), B(c.g), B(c.b), B(c.a));
}

public struct Rect
{
    public float x, y, width, height;
    public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    public float yMax => y + height;
    public override string ToString() => $"(x:{x:F2}, y:{y:F2}, width:{width:F2}, height:{height:F2})";
}

public struct Bounds
{
    public Vector3 center, extents;
    public Bounds(Vector3 center, Vector3 size) { this.center = center; extents = size * 0.5f; }
    public Vector3 size { get => extents * 2f; set => extents = value * 0.5f; }
    public Vector3 min { get => center - extents; set => SetMinMax(value, max); }
    public Vector3 max { get => center + extents; set => SetMinMax(min, value); }
    public void SetMinMax(Vector3 min, Vector3 max) { extents = (max - min) * 0.5f; center = min + extents; }
    public void Encapsulate(Vector3 p) => SetMinMax(Vector3.Min(min, p), Vector3.Max(max, p));
    public void Encapsulate(Bounds b) { Encapsulate(b.min); Encapsulate(b.max); }
    public void Expand(float amount) => extents += Vector3.one * (amount * 0.5f);
    public bool Contains(Vector3 p) { var a = min; var b = max; return p.x >= a.x && p.x <= b.x && p.y >= a.y && p.y <= b.y && p.z >= a.z && p.z <= b.z; }
    public Vector3 ClosestPoint(Vector3 p) => Vector3.Min(Vector3.Max(p, min), max);
    public float SqrDistance(Vector3 p) => (ClosestPoint(p) - p).sqrMagnitude;
    public override string ToString() => $"Center: {center}, Extents: {extents}";
}

public struct Ray
{
    Vector3 o, d;
    public Ray(Vector3 origin, Vector3 direction) { o = origin; d = direction.normalized; }
    public Vector3 origin { get => o; set => o = value; }
    public Vector3 direction { get => d; set => d = value.normalized; }
}

// A seedable xorshift128 generator, as in Unity.
public static class Random
{
    static uint s0, s1, s2, s3;
    /// <summary>
    /// The seed is fixed, so every run gives the same sequence until InitState is called. Unity
    /// seeds from a different value at each start.
    /// </summary>
    static Random() => InitState(0x5eed);
    public static void InitState(int seed)
    {
        s0 = (uint)seed; s1 = s0 * 1812433253u + 1; s2 = s1 * 1812433253u + 1; s3 = s2 * 1812433253u + 1;
    }
    static uint Next()
    {
        uint t = s0 ^ (s0 << 11); s0 = s1; s1 = s2; s2 = s3;
        return s3 = s3 ^ (s3 >> 19) ^ t ^ (t >> 8);
    }
    public static float value => (Next() & 0x7FFFFF) / 8388607f;
    public static float Range(float min, float max) => min + (max - min) * value;
    public static int Range(int min, int max) => max <= min ? min : min + (int)(Next() % (uint)(max - min));
    public static Vector3 onUnitSphere
    {
        get
        {
            float z = Range(-1f, 1f), a = Range(0f, 2f * Mathf.PI), r = Mathf.Sqrt(1 - z * z);
            return new(r * Mathf.Cos(a), r * Mathf.Sin(a), z);
        }
    }
    public static Vector3 insideUnitSphere => onUnitSphere * Mathf.Pow(value, 1f / 3f);
}

public struct LayerMask
{
    // The game's project settings: Unity's built-in layers and the game's own.
    static readonly string[] names =
    {
        "Default", "TransparentFX", "Ignore Raycast", "Player", "Water", "UI", "Props", "HelmetVisor",
        "Room", "InteractableObject", "Foliage", "Colliders", "PhysicsObject", "Triggers", "MapRadar", "NavigationSurface",
        "RoomLight", "Anomaly", "LineOfSight", "Enemies", "PlayerRagdoll", "MapHazards", "ScanNode", "EnemiesNotRendered",
        "MiscLevelGeometry", "Terrain", "PlaceableShipObjects", "PlacementBlocker", "Railing", "DecalStickableSurface", "", ""
    };
    public static int NameToLayer(string name) => name == "" ? -1 : Array.IndexOf(names, name);
    public static int GetMask(params string[] layerNames)
    {
        int m = 0;
        foreach (var n in layerNames) { int l = NameToLayer(n); if (l >= 0) m |= 1 << l; }
        return m;
    }
}
