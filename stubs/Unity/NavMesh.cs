// Stand-in for UnityEngine.AI's NavMesh: the walkable ground is found with the physics stand-in, paths are straight.
using System.Linq;
using Q = UnityEngine.QueryTriggerInteraction;

namespace UnityEngine.AI;

public struct NavMeshHit
{
    public Vector3 position { get; set; }
    public Vector3 normal { get; set; }
    public float distance { get; set; }
    public int mask { get; set; }
    public bool hit { get; set; }
}
public enum NavMeshPathStatus { PathComplete, PathInvalid }
public sealed class NavMeshPath
{
    internal Vector3[] c = new Vector3[0];
    public Vector3[] corners => (Vector3[])c.Clone();
    public NavMeshPathStatus status { get; internal set; } = NavMeshPathStatus.PathInvalid;
    public void ClearCorners() => c = new Vector3[0];
}

// The walkable ground is the top of any solid collider on the level's ground layers, no steeper than 45°.
public static class NavMesh
{
    public const int AllAreas = -1;
    internal static readonly int Ground = LayerMask.GetMask("Default", "Room", "Colliders", "NavigationSurface", "MiscLevelGeometry", "Terrain");

    static bool Column(Vector3 p, Vector3 at, float max, ref NavMeshHit best)
    {
        bool any = false; var top = at + Vector3.up * max;
        foreach (var c in Physics.colliders)
        {
            if (!Physics.Counts(c, Ground, Q.Ignore) || !c.Sweep(top, Vector3.down, max * 2, Vector3.zero, Vector3.zero, 0, out var h) || h.normal.y < 0.7f) continue;
            var q = h.point; float d = (q - p).magnitude;
            if (d > max || best.hit && d >= best.distance) continue;
            var above = q + Vector3.up * 0.05f;
            if (Physics.colliders.Any(o => o != c && Physics.Counts(o, Ground, Q.Ignore) && o.Distance(above) == 0)) continue;
            best = new NavMeshHit { position = q, normal = h.normal, distance = d, hit = true, mask = 1 };
            any = true;
        }
        return any;
    }
    /// <summary>
    /// Unlike Unity, there is no baked navmesh here. The ground comes from the colliders on the
    /// ground layers, and every area mask other than zero is treated alike.
    /// </summary>
    public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
    {
        hit = new NavMeshHit { position = Vector3.positiveInfinity, distance = float.PositiveInfinity };
        if (areaMask == 0 || maxDistance <= 0) return false;
        var best = new NavMeshHit();
        if (!Column(sourcePosition, sourcePosition, maxDistance, ref best))
            for (int ring = 1; ring <= 2; ring++)
                for (int i = 0; i < 8; i++)
                    Column(sourcePosition, sourcePosition + Quaternion.Euler(0, i * 45, 0) * Vector3.forward * (maxDistance * 0.35f * ring), maxDistance, ref best);
        if (!best.hit) return false;
        hit = best; return true;
    }
    /// <summary>
    /// The path here always has two corners: the sampled start and the sampled end, joined by a
    /// straight line. Unity routes corners around obstacles on the navmesh.
    /// </summary>
    public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, int areaMask, NavMeshPath path)
    {
        path.ClearCorners(); path.status = NavMeshPathStatus.PathInvalid;
        if (!SamplePosition(sourcePosition, out var a, 1.5f, areaMask) || !SamplePosition(targetPosition, out var b, 1.5f, areaMask)) return false;
        path.c = new[] { a.position, b.position }; path.status = NavMeshPathStatus.PathComplete;
        return true;
    }
}
