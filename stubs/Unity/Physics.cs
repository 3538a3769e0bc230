// Stand-in for UnityEngine's physics over box-shaped colliders (a sphere or capsule cast is a ray against boxes grown by it) and CharacterController.
using System;
using System.Collections.Generic;
using System.Linq;
using Q = UnityEngine.QueryTriggerInteraction;

namespace UnityEngine;

public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
[Flags] public enum CollisionFlags { None = 0, Sides = 1, Above = 2, Below = 4 }

public struct RaycastHit
{
    internal Collider c;
    public Vector3 point { get; set; }
    public Vector3 normal { get; set; }
    public float distance { get; set; }
    public Collider collider => c;
}

// Oriented-box maths shared by the colliders and queries.
internal static class Box
{
    // Entry of the ray o + d*t into the box of half size h at the origin; axis is the entered face (1-based, signed).
    internal static bool Slab(Vector3 o, Vector3 d, Vector3 h, out float t, out int axis)
    {
        float lo = float.NegativeInfinity, hi = float.PositiveInfinity; t = 0; axis = 0;
        for (int i = 0; i < 3; i++)
        {
            if (Math.Abs(d[i]) < 1e-9f) { if (Math.Abs(o[i]) > h[i]) return false; continue; }
            float a = (-h[i] - o[i]) / d[i], b = (h[i] - o[i]) / d[i];
            int s = d[i] > 0 ? -(i + 1) : i + 1;
            if (a > b) (a, b) = (b, a);
            if (a > lo) { lo = a; axis = s; }
            if (b < hi) hi = b;
            if (lo > hi) return false;
        }
        t = lo;
        return hi >= 0;
    }
    internal static Vector3 Axis(int axis) { var v = Vector3.zero; v[Math.Abs(axis) - 1] = Math.Sign(axis); return v; }
}

public class Collider : Component
{
    public bool enabled = true;
    public bool isTrigger;
    internal override void Attached() => Physics.colliders.Add(this);
    internal override void Detached() => Physics.colliders.Remove(this);
    internal virtual bool Local(out Vector3 center, out Vector3 size) { center = size = Vector3.zero; return false; }
    int ver = -1; bool had; Vector3 kc, kl, ks, kh; Quaternion kr;
    internal bool World(out Vector3 c, out Quaternion r, out Vector3 h)
    {
        bool has = Local(out var lc, out var ls);
        if (ver != Transform.Version || lc != kl || ls != ks || has != had)
        {
            var t = transform; ver = Transform.Version; kl = lc; ks = ls; had = has; kr = t.rotation;
            kc = t.TransformPoint(lc);
            var s = Vector3.Scale(t.lossyScale, ls) * 0.5f;
            kh = new Vector3(Math.Abs(s.x), Math.Abs(s.y), Math.Abs(s.z));
        }
        c = kc; r = kr; h = kh;
        return has;
    }
    public Bounds bounds
    {
        get
        {
            if (!World(out var c, out var r, out var h)) return new Bounds(transform.position, Vector3.zero);
            Vector3 ax = r * Vector3.right, ay = r * Vector3.up, az = r * Vector3.forward;
            var e = new Vector3(Math.Abs(ax.x) * h.x + Math.Abs(ay.x) * h.y + Math.Abs(az.x) * h.z,
                                Math.Abs(ax.y) * h.x + Math.Abs(ay.y) * h.y + Math.Abs(az.y) * h.z,
                                Math.Abs(ax.z) * h.x + Math.Abs(ay.z) * h.y + Math.Abs(az.z) * h.z);
            return new Bounds(c, e * 2f);
        }
    }
    public Vector3 ClosestPoint(Vector3 position)
    {
        if (!World(out var c, out var r, out var h)) return position;
        var l = Quaternion.Inverse(r) * (position - c);
        return c + r * new Vector3(Mathf.Clamp(l.x, -h.x, h.x), Mathf.Clamp(l.y, -h.y, h.y), Mathf.Clamp(l.z, -h.z, h.z));
    }
    public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance) => Sweep(ray.origin, ray.direction, maxDistance, Vector3.zero, Vector3.zero, 0, out hitInfo);
    // A shape (box of half size e on the world axes, plus segment ±s, plus radius r) moved along dir, against this box grown by it.
    internal bool Sweep(Vector3 o, Vector3 dir, float max, Vector3 e, Vector3 s, float rad, out RaycastHit hit)
    {
        hit = default;
        if (!World(out var c, out var r, out var h)) return false;
        var grow = Vector3.one * rad;
        if (e != Vector3.zero || s != Vector3.zero)
            for (int i = 0; i < 3; i++)
            {
                var a = r * Box.Axis(i + 1);
                grow[i] += Math.Abs(a.x) * e.x + Math.Abs(a.y) * e.y + Math.Abs(a.z) * e.z + Math.Abs(Vector3.Dot(a, s));
            }
        var ri = Quaternion.Inverse(r);
        if (!Box.Slab(ri * (o - c), ri * dir, h + grow, out float t, out int axis) || t < 0 || t > max) return false;
        var n = r * Box.Axis(axis);
        hit = new RaycastHit { c = this, distance = t, normal = n, point = ClosestPoint(o + dir * t - n * rad) };
        return true;
    }
    internal float Distance(Vector3 p) => (ClosestPoint(p) - p).magnitude;
}

public class BoxCollider : Collider
{
    public Vector3 center;
    public Vector3 size = Vector3.one;
    internal override bool Local(out Vector3 c, out Vector3 s) { c = center; s = size; return true; }
}

public class SphereCollider : Collider
{
    public Vector3 center;
    public float radius = 0.5f;
    /// <summary>
    /// This stub treats a sphere as the cube around it, so hits and overlaps reach into its
    /// corners, where Unity's round collider ends sooner.
    /// </summary>
    internal override bool Local(out Vector3 c, out Vector3 s) { c = center; s = Vector3.one * (radius * 2); return true; }
}

public class CapsuleCollider : Collider
{
    public Vector3 center;
    public float radius = 0.5f, height = 2f;
    public int direction = 1;
    internal override bool Local(out Vector3 c, out Vector3 s)
    {
        // This stub treats a capsule as the box around it, so its rounded ends act as square ones.
        c = center; s = Vector3.one * (radius * 2); s[direction] = Math.Max(height, radius * 2); return true;
    }
}

public class MeshCollider : Collider
{
    public Mesh sharedMesh;
    public bool convex;
    internal override bool Local(out Vector3 c, out Vector3 s)
    {
        // This stub reduces the mesh to its bounding box whether or not it is convex. Unity tests
        // a non-convex mesh's triangles and a convex one's hull.
        var m = sharedMesh ?? GetComponent<MeshFilter>()?.sharedMesh;
        c = m?.bounds.center ?? Vector3.zero; s = m?.bounds.size ?? Vector3.zero;
        return m is not null;
    }
}

public class CharacterController : Collider
{
    public Vector3 center;
    public float radius = 0.5f, height = 2f, slopeLimit = 45f, stepOffset = 0.3f, skinWidth = 0.08f;
    public bool detectCollisions = true;
    Vector3 vel; bool grounded; CollisionFlags flags;
    public Vector3 velocity => vel;
    public bool isGrounded => grounded;
    internal override bool Local(out Vector3 c, out Vector3 s) { c = center; s = new Vector3(radius * 2, Math.Max(height, radius * 2), radius * 2); return true; }
    // What a player collides with: the level's solid layers.
    internal static readonly int Solid = LayerMask.GetMask("Default", "Room", "Colliders", "MiscLevelGeometry", "Terrain", "Railing", "PlaceableShipObjects", "DecalStickableSurface");
    bool Cast(Vector3 c, Vector3 e, Vector3 dir, float len, out RaycastHit hit) =>
        Physics.Nearest(q => !q.transform.IsChildOf(transform), Solid, Q.Ignore, q => q.Sweep(c, dir, len, e, Vector3.zero, 0, out var h) ? h : null, out hit);
    /// <summary>
    /// Sideways motion stops at the first solid it meets, where Unity's controller slides along the
    /// surface. slopeLimit and detectCollisions are not read here. Ground counts wherever the hit
    /// normal's y is above 0.3, whatever the slope limit says.
    /// </summary>
    public CollisionFlags Move(Vector3 motion)
    {
        var t = transform; var start = t.position; var f = CollisionFlags.None;
        var c = start + center; float hy = Math.Max(height / 2, radius);
        var e = new Vector3(radius, hy, radius);
        var side = new Vector3(motion.x, 0, motion.z); float d = side.magnitude;
        if (d > 1e-6f)
        {
            var lift = new Vector3(radius, hy - stepOffset / 2, radius);
            float go = Cast(c + Vector3.up * (stepOffset / 2), lift, side / d, d + skinWidth, out var h) ? Math.Max(0, h.distance - skinWidth) : d;
            if (go < d) f |= CollisionFlags.Sides;
            c += side / d * go;
        }
        if (motion.y > 0)
        {
            if (Cast(c, e, Vector3.up, motion.y + skinWidth, out var h)) { c.y += Math.Max(0, h.distance - skinWidth); f |= CollisionFlags.Above; }
            else c.y += motion.y;
        }
        else
        {
            var from = c + Vector3.up * stepOffset;
            if (Cast(from, e, Vector3.down, stepOffset - motion.y + skinWidth, out var h) && h.normal.y > 0.3f)
            { c = from + Vector3.down * Math.Max(0, h.distance - skinWidth); f |= CollisionFlags.Below; }
            else c.y += motion.y;
        }
        t.position = c - center;
        grounded = (f & CollisionFlags.Below) != 0; flags = f;
        vel = (t.position - start) / Math.Max(Time.deltaTime, 1e-6f);
        return f;
    }
}

public static class Physics
{
    public const int DefaultRaycastLayers = -5, AllLayers = -1;
    public static bool queriesHitTriggers { get; set; } = true;
    internal static readonly List<Collider> colliders = new();
    /// <summary>
    /// This does nothing in the stub. Queries read each collider's transform directly and rebuild
    /// its box whenever Transform.Version changes, so moved objects count at once without a sync.
    /// </summary>
    public static void SyncTransforms() { }

    internal static bool Counts(Collider c, int mask, Q q) =>
        !c.dead && c.enabled && (mask & (1 << c.go.layer)) != 0
        && (!c.isTrigger || q == Q.Collide || q == Q.UseGlobal && queriesHitTriggers) && c.go.activeInHierarchy;

    internal static bool Nearest(Func<Collider, bool> ok, int mask, Q q, Func<Collider, RaycastHit?> test, out RaycastHit hit)
    {
        hit = default; bool any = false;
        foreach (var c in colliders)
        {
            if (!Counts(c, mask, q) || !ok(c) || test(c) is not { } h) continue;
            if (!any || h.distance < hit.distance) { hit = h; any = true; }
        }
        return any;
    }
    /// <summary>
    /// Sphere and capsule casts test against each box grown by the radius, which gives the grown
    /// box square edges. Near a box's edge or corner they can report a hit that Unity's rounded
    /// sweep would pass by.
    /// </summary>
    static bool Sweep(Vector3 o, Vector3 dir, float max, Vector3 s, float r, int mask, Q q, out RaycastHit hit)
    {
        hit = default;
        if (dir.sqrMagnitude < 1e-12f) return false;
        dir = dir.normalized;
        return Nearest(_ => true, mask, q, c => c.Sweep(o, dir, max, Vector3.zero, s, r, out var h) ? h : null, out hit);
    }

    public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, Q queryTriggerInteraction = Q.UseGlobal)
        => Sweep(origin, direction, maxDistance, Vector3.zero, 0, layerMask, queryTriggerInteraction, out hitInfo);
    public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, Q queryTriggerInteraction = Q.UseGlobal)
        => Sweep(ray.origin, ray.direction, maxDistance, Vector3.zero, 0, layerMask, queryTriggerInteraction, out hitInfo);
    public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers, Q queryTriggerInteraction = Q.UseGlobal)
        => Linecast(start, end, out _, layerMask, queryTriggerInteraction);
    public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = DefaultRaycastLayers, Q queryTriggerInteraction = Q.UseGlobal)
        => Sweep(start, end - start, (end - start).magnitude, Vector3.zero, 0, layerMask, queryTriggerInteraction, out hitInfo);
    public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, Q queryTriggerInteraction = Q.UseGlobal)
        => Sweep(origin, direction, maxDistance, Vector3.zero, radius, layerMask, queryTriggerInteraction, out hitInfo);
    public static bool CapsuleCast(Vector3 point1, Vector3 point2, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, Q queryTriggerInteraction = Q.UseGlobal)
        => Sweep((point1 + point2) * 0.5f, direction, maxDistance, (point2 - point1) * 0.5f, radius, layerMask, queryTriggerInteraction, out hitInfo);

    // Distance from a segment to a box is convex along the segment, so a ternary search finds its least.
    static float SegDist(Collider c, Vector3 a, Vector3 b)
    {
        float lo = 0, hi = 1;
        for (int i = 0; i < 40 && hi - lo > 1e-4f; i++)
        {
            float m1 = lo + (hi - lo) / 3, m2 = hi - (hi - lo) / 3;
            if (c.Distance(Vector3.LerpUnclamped(a, b, m1)) <= c.Distance(Vector3.LerpUnclamped(a, b, m2))) hi = m2; else lo = m1;
        }
        return c.Distance(Vector3.LerpUnclamped(a, b, (lo + hi) / 2));
    }
    static Collider[] Overlap(Vector3 a, Vector3 b, float r, int mask, Q q) =>
        colliders.Where(c => Counts(c, mask, q) && c.World(out _, out _, out _) && SegDist(c, a, b) <= r).ToArray();

    public static bool CheckSphere(Vector3 position, float radius, int layerMask = DefaultRaycastLayers, Q queryTriggerInteraction = Q.UseGlobal)
        => Overlap(position, position, radius, layerMask, queryTriggerInteraction).Length > 0;
    public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask = DefaultRaycastLayers, Q queryTriggerInteraction = Q.UseGlobal)
        => Overlap(start, end, radius, layerMask, queryTriggerInteraction).Length > 0;
    public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers, Q queryTriggerInteraction = Q.UseGlobal)
        => Overlap(position, position, radius, layerMask, queryTriggerInteraction);
    public static Collider[] OverlapCapsule(Vector3 point0, Vector3 point1, float radius, int layerMask = AllLayers, Q queryTriggerInteraction = Q.UseGlobal)
        => Overlap(point0, point1, radius, layerMask, queryTriggerInteraction);
}
