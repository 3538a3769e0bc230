using System;
using System.Globalization;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AI;
using Random = UnityEngine.Random;

namespace PegasusMod;

// Where a wild one is in being broken in.
internal enum Breaking { None = 0, Throws }

// Wild pegasi: one turning up on landing, jumping on, the bucking, the climb and the throw, and taming.
[HarmonyPatch]
internal static class Wild
{
    private static readonly string[] grades = ["D", "C", "B", "A", "S", "S+", "S++", "S+++"];
    // How long it bucks on the ground, how fast it climbs, how long it bucks at the top and rests after.
    private const float Buck = 2f, Rise = 8f, TopBuck = 1.5f, Rest = 15f;
    // The round a wild one already came on, cleared when the ship leaves.
    private static StartOfRound came;

    [HarmonyPatch(typeof(StartOfRound), "ShipHasLeft"), HarmonyPostfix]
    private static void Left() => came = null;

    private static string Bare(string name) => (name ?? "").Trim().TrimStart("0123456789".ToCharArray()).Trim();

    internal static float Chance(string level, string risk, string moonChances, float safest, float riskiest)
    {
        foreach (var pair in (moonChances ?? "").Split(','))
        {
            var kv = pair.Split(':');
            if (kv.Length != 2 || Bare(kv[0]).Length == 0 ||
                !string.Equals(Bare(kv[0]), Bare(level), StringComparison.OrdinalIgnoreCase)) continue;
            if (float.TryParse(kv[1].Trim().TrimEnd('%').Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var v))
                return v;
        }

        var i = Array.FindIndex(grades, g => string.Equals(g, (risk ?? "").Trim(), StringComparison.OrdinalIgnoreCase));
        return i < 0 ? (safest + riskiest) / 2f : safest + (riskiest - safest) * i / (grades.Length - 1f);
    }

    internal static void Landed()
    {
        var s = StartOfRound.Instance;
        if (!Net.IsHost || s == null || s.currentLevel == null || Care.AtCompany || came == s) return;
        var c = Plugin.C;
        var l = s.currentLevel;
        var chance = Chance(l.PlanetName, l.riskLevel, c.MoonChances.Value, c.WildSafest.Value, c.WildRiskiest.Value);
        if (chance <= 0f || chance < 100f && Random.value * 100f >= chance) return;
        came = s;
        var p = Appear();
        Plugin.Log.LogInfo($"A wild pegasus is on {l.PlanetName}, {Vector3.Distance(p.transform.position, Area.Ship):0} m from the ship");
    }

    internal static Pegasus Appear()
    {
        var d = Store.New();
        d.Wild = true;
        return Net.LetOut(d, Spot(), Random.Range(0f, 360f), null);
    }

    // Safe ground by an outdoor node, away from the ship if it can be.
    private static Vector3 Spot()
    {
        var ship = StartOfRound.Instance.outsideShipSpawnPosition.position;
        var nodes = GameObject.FindGameObjectsWithTag("OutsideAINode");
        for (var i = 0; i < 60; i++)
        {
            var near = nodes.Length > 0 ? nodes[Random.Range(0, nodes.Length)].transform.position : ship + Random.insideUnitSphere * 60f;
            if (NavMesh.SamplePosition(near + Random.insideUnitSphere * 8f, out var nav, 10f, NavMesh.AllAreas) &&
                (i >= 40 || Vector3.Distance(nav.position, ship) > 20f) && Hazard.Safe(nav.position) &&
                Pegasus.Ground(nav.position, 1f, 3f, out var g))
                return g.point;
        }

        return Pegasus.Ground(ship, 1f, 5f, out var h) ? h.point : ship;
    }

    internal static float TameChance(int tries) =>
        Mathf.Min(1f, (Plugin.C.TameChance.Value + tries * Plugin.C.TameBonus.Value) / 100f);

    internal static void JumpedOn(Pegasus p, PlayerControllerB player, float roll)
    {
        if (!Net.IsHost || p == null || p.Data == null || !p.Data.Wild || player == null || p.Rider >= 0) return;
        if (roll < TameChance(p.Data.Tries))
        {
            p.SetRider((int)player.playerClientId);
            Tame(p);
            return;
        }

        var c = Plugin.C;
        p.SetBreak(Breaking.Throws, Random.Range(Mathf.Min(c.ThrowMin.Value, c.ThrowMax.Value), Mathf.Max(c.ThrowMin.Value, c.ThrowMax.Value)));
        Begin(p);
        p.SetRider((int)player.playerClientId);
        Net.SendInfo(p);
    }

    private static void Begin(Pegasus p)
    {
        p.BreakStarted = true;
        p.BreakSince = Time.time;
        var at = p.Where;
        p.BreakFrom = p.Air ? Under(at, at.y) : at.y;
    }

    private static float Under(Vector3 at, float or) => Hazard.GroundBelow(at, out var g) || g != at ? g.y : or;

    internal static float Above(Pegasus p) => p.Where.y - Under(p.Where, p.BreakFrom);

    // Low enough to jump off: still on the ground, or under half its climb and 10 m, and not bucking at the top.
    internal static bool CanBail(Pegasus p) =>
        p != null && p.Break != Breaking.None && p.BuckAgain <= 0f &&
        (!p.Air || p.Where.y - p.BreakFrom < Mathf.Min(10f, p.BreakTop * 0.5f));

    // On the rider's machine: buck on the ground, climb to BreakTop, buck again, then ask the host to throw.
    internal static void Steer(Pegasus p, float dt)
    {
        if (!p.BreakStarted) Begin(p);
        var t = Time.time - p.BreakSince;
        var up = p.transform.position.y - p.BreakFrom;
        if (t < Buck)
        {
            p.Drive(Vector3.zero, 8f, 8f, dt);
            return;
        }

        if (p.BuckAgain <= 0f)
        {
            // A roof or the area's ceiling can stop it short, so the climb also ends in time.
            if (up < p.BreakTop && t < Buck + p.BreakTop / Rise + 5f)
            {
                p.TakeOff(4f);
                p.Yaw += 60f * dt;
                p.Drive(new Vector3(0f, Mathf.Clamp((p.BreakTop - up) * 1.5f, 1f, Rise), 0f), 6f, 6f, dt);
                return;
            }

            p.BuckAgain = Time.time + TopBuck;
        }

        p.Drive(Vector3.zero, 12f, 12f, dt);
        if (Time.time < p.BuckAgain || p.SaidThrown) return;
        p.SaidThrown = true;
        Net.Act("thrown", p.Id);
    }

    // On the host: the rider comes off where they are, and falls; a throw counts as a try.
    internal static void OffInTheAir(Pegasus p, bool thrown)
    {
        if (!Net.IsHost || p == null || p.Rider < 0) return;
        if (thrown && p.Data != null) p.Data.Tries++;
        p.Fall = true;
        p.SetRider(-1);
        Calm(p);
        p.Fall = false;
    }

    private static void Calm(Pegasus p)
    {
        p.SetBreak(Breaking.None, 0f);
        p.RestUntil = Time.time + Rest;
        Net.SendInfo(p);
    }

    // On the host: a wild one that has lost its rider some other way stops breaking in.
    internal static void Tick(Pegasus p)
    {
        if (p.Break != Breaking.None && p.Rider < 0) Calm(p);
    }

    internal static void Tame(Pegasus p)
    {
        if (p?.Data == null) return;
        p.SetBreak(Breaking.None, 0f);
        p.Data.Wild = false;
        p.Data.Tries = 0;
        if (string.IsNullOrEmpty(p.Data.Name)) p.Data.Name = "Pegasus " + p.Data.Id;
        Net.SendInfo(p);
        Plugin.Log.LogInfo(p.Data.Name + " was tamed");
    }
}
