/*
 * Works out the box that pegasi are kept inside, from every outdoor AI node position plus the ship
 * spawn point. The box is padded by Edge on each side and below, and by the configured MaxHeight
 * above.
 */
using System.Linq;
using UnityEngine;

namespace PegasusMod;

internal static class Area
{
    internal static bool Known;
    internal static Vector3 Min, Max, Ship;

    internal const float Edge = 35f;

    internal static void Work()
    {
        // Known stays false if anything below throws, so bounds left over from an earlier call are
        // not trusted.
        Known = false;
        var sor = StartOfRound.Instance;
        var points = GameObject.FindGameObjectsWithTag("OutsideAINode")
            .Select(g => g.transform.position).ToList();
        Ship = sor.outsideShipSpawnPosition.position;
        if (points.Count == 0)
        {
            Plugin.Log.LogInfo("No outdoor points on this moon, so pegasi can go 200 m from the ship");
            // With no nodes, two points 200 m off on the diagonal give a 400 m square centred on
            // the ship.
            points.Add(Ship + new Vector3(200f, 0f, 200f));
            points.Add(Ship - new Vector3(200f, 0f, 200f));
        }

        points.Add(Ship);
        Min = points.Aggregate(Vector3.Min) - Vector3.one * Edge;
        Max = points.Aggregate(Vector3.Max) + new Vector3(Edge, Plugin.C.MaxHeight.Value, Edge);
        Known = true;
        Plugin.Log.LogInfo($"Pegasi can go from {Min} to {Max}");
    }
}
