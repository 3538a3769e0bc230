using System.Collections.Generic;
using UnityEngine;

namespace PegasusMod;

// what is dangerous on a moon, asked of the moon : quicksand triggers,
// floor lasers ( KillLocalPlayer ) and out-of-bounds pits. all of them are
// triggers, so ordinary raycasts against solid ground never see them
internal static class Hazard
{
    private class Zone
    {
        internal Collider Shape;
        internal bool Deadly;
    }

    private static readonly List<Zone> zones = new List<Zone>();

    // how far out from the feet anything counts as under them, so spilling
    // over the edge still forecloses the step
    internal const float Margin = 1.5f;

    // how far out the ring around a landing spot is asked, and the height
    // of the top of a body
    internal const float Edge = 2.2f;

    internal const float Drop = 2.5f;

    // how far below a point solid ground is looked for
    internal const float Deep = 90f;

    internal const float Above = 2f;

    private static float lookAt;

    /// <summary>
    /// The game's mask for solid level geometry. Hazard triggers are found separately and never
    /// through this.
    /// </summary>
    private static int Solid => StartOfRound.Instance.collidersAndRoomMaskAndDefault;

    // drops what's known, so the next ask looks again
    internal static void Forget()
    {
        zones.Clear();
        lookAt = 0f;
    }

    // how many hazard triggers the moon has now
    internal static int Count
    {
        get
        {
            Look();
            return zones.Count;
        }
    }

    private static void Look()
    {
        // Triggers are looked for at most every 10 s. A deadline more than 10 s ahead, which only
        // happens if the clock went back, forces a fresh look. Forget sets 0, so the next ask also
        // looks again.
        if (Time.time < lookAt && lookAt <= Time.time + 10f)
        {
            return;
        }

        lookAt = Time.time + 10f;
        zones.Clear();

        // quicksand counts, but not water a body is already inside of
        foreach (QuicksandTrigger p in Object.FindObjectsOfType<QuicksandTrigger>())
        {
            if (!p.isWater || !p.isInsideWater)
            {
                Add(p, false);
            }
        }

        foreach (KillLocalPlayer k in Object.FindObjectsOfType<KillLocalPlayer>())
        {
            Add(k, true);
        }

        // out-of-bounds pits, except those switched off when the round starts
        foreach (OutOfBoundsTrigger o in Object.FindObjectsOfType<OutOfBoundsTrigger>())
        {
            if (!o.disableWhenRoundStarts)
            {
                Add(o, true);
            }
        }
    }

    private static void Add(Component on, bool deadly)
    {
        // what the ship carries with it isn't the moon's
        if (on.transform.IsChildOf(StartOfRound.Instance.elevatorTransform))
        {
            return;
        }

        // Only trigger colliders count. A solid collider on the same object is left to the ground
        // raycasts.
        foreach (Collider c in on.GetComponents<Collider>())
        {
            if (c.isTrigger)
            {
                zones.Add(new Zone { Shape = c, Deadly = deadly });
            }
        }
    }

    /// <summary>
    /// Zones are kept for up to 10 s, so destroyed or switched-off colliders are filtered out on
    /// every ask.
    /// </summary>
    private static bool Live(Zone z)
    {
        return z.Shape != null && z.Shape.enabled && z.Shape.gameObject.activeInHierarchy;
    }

    // whether a point is within a trigger, or within margin of it
    private static bool Within(Collider c, Vector3 at, float margin)
    {
        // The bounds test cheaply rules out far points. The 0.0001 slack lets a margin of 0 still
        // count a point on the surface.
        if (c.bounds.SqrDistance(at) > margin * margin + 0.0001f)
        {
            return false;
        }

        // ClosestPoint on a non-convex mesh doesn't answer, so anything
        // within its bounding box counts as inside
        if (c is MeshCollider m && !m.convex)
        {
            return true;
        }

        // ClosestPoint returns the point itself when it is inside, so inside gives a distance of
        // 0.
        return (c.ClosestPoint(at) - at).sqrMagnitude <= margin * margin + 0.0001f;
    }

    internal static bool Inside(Vector3 at, float margin)
    {
        Look();
        foreach (Zone z in zones)
        {
            if (Live(z) && Within(z.Shape, at, margin))
            {
                return true;
            }
        }

        return false;
    }

    // a body asked at three heights : near the feet, the middle and the
    // top of the head
    internal static bool Body(Vector3 feet, float margin)
    {
        return Inside(feet + Vector3.up * 0.2f, margin)
            || Inside(feet + Vector3.up * 1.2f, margin)
            || Inside(feet + Vector3.up * Edge, margin);
    }

    // whether a point is inside the known area and below its top
    private static bool In(Vector3 p)
    {
        // With no known area, every point counts as in. Only the top is bounded in height.
        return !Area.Known
            || (p.x > Area.Min.x && p.x < Area.Max.x && p.z > Area.Min.z && p.z < Area.Max.z
                && p.y < Area.Max.y);
    }

    // the solid ground below a point, and whether it can be reached without
    // passing through anything deadly on the way down
    internal static bool GroundBelow(Vector3 at, out Vector3 ground)
    {
        ground = at;
        // Cast from 0.5 m above, so ground level with the point is still hit.
        if (!Physics.Raycast(at + Vector3.up * 0.5f, Vector3.down, out RaycastHit hit,
            Deep, Solid, QueryTriggerInteraction.Ignore))
        {
            return false;
        }

        ground = hit.point;
        Look();

        Ray down = new Ray(at + Vector3.up * 0.5f, Vector3.down);
        foreach (Zone z in zones)
        {
            if (!z.Deadly || !Live(z))
            {
                continue;
            }

            // A ray starting inside a collider doesn't hit it, hence this check first.
            if (Within(z.Shape, down.origin, 0f))
            {
                // already in what's deadly
                return false;
            }

            // Limited to the distance to ground, so a deadly trigger beneath the ground doesn't
            // count.
            if (z.Shape.Raycast(down, out _, hit.distance))
            {
                return false;
            }
        }

        return true;
    }

    // whether a point is a safe place to set down : level enough ground,
    // no hazard around the body, and ground all round it rather than a drop
    internal static bool Safe(Vector3 at)
    {
        // A normal y of 0.6 or more means a slope no steeper than about 53 degrees.
        if (!In(at) || !Physics.Raycast(at + Vector3.up * Margin, Vector3.down, out RaycastHit hit,
            4f, Solid, QueryTriggerInteraction.Ignore) || hit.normal.y < 0.6f)
        {
            return false;
        }

        if (Body(hit.point, Margin) || !GroundBelow(hit.point + Vector3.up * 0.5f, out _))
        {
            return false;
        }

        // a ring around the spot : each way is either walled off or has
        // ground below it
        for (int i = 0; i < 8; i++)
        {
            // Eight directions, 45 degrees apart, each 2.2 m (Edge) out.
            Vector3 side = hit.point + Quaternion.Euler(0f, i * 45f, 0f) * Vector3.forward * Edge;

            // Blocked at chest height means that way can't be walked off, so it needs no ground.
            if (Physics.Linecast(hit.point + Vector3.up * 1.2f,
                    side + Vector3.up * 1.2f, Solid, QueryTriggerInteraction.Ignore))
            {
                continue;
            }

            // Casts from 2.6 m above over 5.2 m, so ground must lie within 2.6 m above or below
            // the spot's level.
            if (!Physics.Raycast(side + Vector3.up * 2.6f, Vector3.down, out _,
                5.2f, Solid, QueryTriggerInteraction.Ignore))
            {
                return false;
            }
        }

        return true;
    }

    // whether a point in the air is clear of hazards and over safe ground
    internal static bool SafeAir(Vector3 at)
    {
        // The ground under the point has to be clear of hazards itself, with no margin.
        return In(at) && !Body(at, Margin) && GroundBelow(at, out Vector3 ground) && !Body(ground, 0f);
    }

    // whether every metre of a walk, and each of its corners, is a safe step
    internal static bool SafeWalk(Vector3[] corners)
    {
        for (int leg = 1; leg < corners.Length; leg++)
        {
            float far = Vector3.Distance(corners[leg - 1], corners[leg]);
            // Sampled every metre. The corner is checked as well because the samples may stop
            // short of it: a 2.5 m leg checks 0, 1 and 2 m and then the corner. A leg under 0.01 m
            // samples only its end.
            for (float along = 0f; along <= far; along += 1f)
            {
                if (!SafeStep(Vector3.Lerp(corners[leg - 1], corners[leg],
                        far < 0.01f ? 1f : along / far)))
                {
                    return false;
                }
            }

            if (!SafeStep(corners[leg]))
            {
                return false;
            }
        }

        return true;
    }

    // ground under the point, no hazard around a body standing on it, and
    // nothing deadly below
    internal static bool SafeStep(Vector3 at)
    {
        if (!Physics.Raycast(at + Vector3.up * Margin, Vector3.down, out RaycastHit hit, 4f, Solid,
            QueryTriggerInteraction.Ignore))
        {
            return false;
        }

        return !Body(hit.point, 0.5f) && GroundBelow(hit.point + Vector3.up * 0.5f, out _);
    }

    // whether a straight flight from one point to another, held at least at
    // the given height, stays in the area, clear of hazards and over ground
    internal static bool SafeFlight(Vector3 from, Vector3 to, float height)
    {
        float far = new Vector2(to.x - from.x, to.z - from.z).magnitude;
        // Starts 4 m out in 3 m steps and stops short of `to`. Neither end is sampled, and a
        // flight of 4 m or less checks nothing.
        for (float along = 4f; along < far; along += 3f)
        {
            Vector3 point = Vector3.Lerp(from, to, along / far);
            // The height is a floor: points already higher keep their own y.
            point.y = Mathf.Max(height, point.y);

            if (!In(point) || Body(point, 0.5f) || !GroundBelow(point, out _))
            {
                return false;
            }
        }

        return true;
    }

    // the height a body at these feet has to be raised to, to stand the
    // given clearance above any hazard trigger it is in
    internal static float Over(Vector3 feet, float clear)
    {
        Look();
        float to = feet.y;
        // Up to six passes. Raising the body can lift it into a trigger stacked above, so it is
        // asked again from the new height.
        for (int i = 0; i < 6; i++)
        {
            float top = float.MinValue;
            foreach (Zone z in zones)
            {
                if (!Live(z) || !BodyIn(z.Shape, new Vector3(feet.x, to, feet.z)))
                {
                    continue;
                }

                // asked from above the top of the trigger's box, down
                // through all of it
                Bounds b = z.Shape.bounds;
                Ray down = new Ray(new Vector3(feet.x, b.max.y + 1f, feet.z), Vector3.down);

                // Where the ray misses the trigger's surface at these x and z, the top of its box
                // is used.
                top = Mathf.Max(top, z.Shape.Raycast(down, out RaycastHit hit, b.size.y + 2f)
                    ? hit.point.y : b.max.y);
            }

            // Stops once no trigger touches the body, or the body already stands clear enough.
            if (top == float.MinValue || top + clear <= to)
            {
                break;
            }

            to = top + clear;
        }

        return to;
    }

    // the three heights of a body against one trigger
    private static bool BodyIn(Collider c, Vector3 feet)
    {
        // A fixed 0.3 m margin at each of the three heights.
        return Within(c, feet + Vector3.up * 0.2f, 0.3f)
            || Within(c, feet + Vector3.up * 1.2f, 0.3f)
            || Within(c, feet + Vector3.up * Edge, 0.3f);
    }
}
