using System;
using System.Globalization;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AI;
using Random = UnityEngine.Random;

namespace PegasusMod;

// Where a wild one is in being broken in.
internal enum Breaking
{
    // Not being broken in; a tame one is always this.
    None = 0,
    // Ridden by someone who jumped on: it bucks, climbs to BreakTop, bucks again and throws them.
    Throws
}

// Wild pegasi: one turning up on landing, jumping on, the bucking, the climb and the throw, and taming.
[HarmonyPatch]
internal static class Wild
{
    // The game's risk levels, safest first; the chance of a wild one is spread evenly over them.
    private static readonly string[] grades = ["D", "C", "B", "A", "S", "S+", "S++", "S+++"];
    // How long it bucks on the ground, how fast it climbs, how long it bucks at the top and rests after.
    private const float Buck = 2f, Rise = 8f, TopBuck = 1.5f, Rest = 15f;
    // The round a wild one already came on, cleared when the ship leaves.
    private static StartOfRound came;

    // Once the ship has left, the next landing may bring one again.
    [HarmonyPatch(typeof(StartOfRound), "ShipHasLeft"), HarmonyPostfix]
    private static void Left() => came = null;

    // A moon's name without its number and spaces, so "41 Experimentation" is "Experimentation".
    private static string Bare(string name) => (name ?? "").Trim().TrimStart("0123456789".ToCharArray()).Trim();

    // The chance in percent of a wild one on a moon: its own entry in moonChances ("Name: 10, ..."),
    // or else a share between safest and riskiest by its risk level, half-way for an unknown level.
    internal static float Chance(string level, string risk, string moonChances, float safest, float riskiest)
    {
        foreach (var pair in (moonChances ?? "").Split(','))
        {
            var kv = pair.Split(':');
            // An entry counts only as "name: number", and only for this moon; names are compared
            // without their numbers and case.
            if (kv.Length != 2 || Bare(kv[0]).Length == 0 ||
                !string.Equals(Bare(kv[0]), Bare(level), StringComparison.OrdinalIgnoreCase)) continue;
            // The number may end in %; an entry whose number can't be read is passed over.
            if (float.TryParse(kv[1].Trim().TrimEnd('%').Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var v))
                return v;
        }

        var i = Array.FindIndex(grades, g => string.Equals(g, (risk ?? "").Trim(), StringComparison.OrdinalIgnoreCase));
        return i < 0 ? (safest + riskiest) / 2f : safest + (riskiest - safest) * i / (grades.Length - 1f);
    }

    // On the host, as the ship lands: a wild one may turn up, at most one a landing.
    internal static void Landed()
    {
        var s = StartOfRound.Instance;
        // Only the host, on a moon other than the Company, and only once until the ship leaves.
        if (!Net.IsHost || s == null || s.currentLevel == null || Care.AtCompany || came == s) return;
        var c = Plugin.C;
        var l = s.currentLevel;
        var chance = Chance(l.PlanetName, l.riskLevel, c.MoonChances.Value, c.WildSafest.Value, c.WildRiskiest.Value);
        // A chance of 0 or less never brings one and 100 or more always does; only in between is
        // there a roll.
        if (chance <= 0f || (chance < 100f && Random.value * 100f >= chance)) return;
        came = s;
        var p = Appear();
        Plugin.Log.LogInfo($"A wild pegasus is on {l.PlanetName}, {Vector3.Distance(p.transform.position, Area.Ship):0} m from the ship");
    }

    // A new wild one, let out on safe ground and facing any way.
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
            // Near a random node, or anywhere within 60 m of the ship on a moon with none.
            var near = nodes.Length > 0 ? nodes[Random.Range(0, nodes.Length)].transform.position : ship + Random.insideUnitSphere * 60f;
            // A spot must be on the NavMesh, safe, and over ground; the first 40 tries must also
            // be more than 20 m from the ship.
            if (NavMesh.SamplePosition(near + Random.insideUnitSphere * 8f, out var nav, 10f, NavMesh.AllAreas) &&
                (i >= 40 || Vector3.Distance(nav.position, ship) > 20f) && Hazard.Safe(nav.position) &&
                Pegasus.Ground(nav.position, 1f, 3f, out var g))
                return g.point;
        }

        // With no such spot, the ground where players come out of the ship.
        return Pegasus.Ground(ship, 1f, 5f, out var h) ? h.point : ship;
    }

    // The chance from 0 to 1 that jumping on tames it: TameChance percent, and TameBonus more for
    // each throw so far.
    internal static float TameChance(int tries) =>
        Mathf.Min(1f, (Plugin.C.TameChance.Value + tries * Plugin.C.TameBonus.Value) / 100f);

    // On the host: a player jumps on a wild one. A roll under TameChance tames it at once;
    // otherwise it starts to break them in, with a climb to between ThrowMin and ThrowMax.
    internal static void JumpedOn(Pegasus p, PlayerControllerB player, float roll)
    {
        // Only the host, and only a wild one nobody is on.
        if (!Net.IsHost || p == null || p.Data == null || !p.Data.Wild || player == null || p.Rider >= 0) return;
        if (roll < TameChance(p.Data.Tries))
        {
            p.SetRider((int)player.playerClientId);
            Tame(p);
            return;
        }

        var c = Plugin.C;
        // Min and Max let the two settings be entered either way round.
        float low = Mathf.Min(c.ThrowMin.Value, c.ThrowMax.Value);
        float high = Mathf.Max(c.ThrowMin.Value, c.ThrowMax.Value);
        p.SetBreak(Breaking.Throws, Random.Range(low, high));
        Begin(p);
        p.SetRider((int)player.playerClientId);
        Net.SendInfo(p);
    }

    // The start of the breaking-in: its time, and the height the climb is measured from, which is
    // the ground under it when it is in the air.
    private static void Begin(Pegasus p)
    {
        p.BreakStarted = true;
        p.BreakSince = Time.time;
        var at = p.Where;
        p.BreakFrom = p.Air ? Under(at, at.y) : at.y;
    }

    // The height of the solid ground under a point, even with something deadly on the way down;
    // with no ground under it, the fallback.
    private static float Under(Vector3 at, float fallback)
    {
        // GroundBelow answers false also over something deadly, but it leaves the point itself
        // only when there is no ground at all.
        bool found = Hazard.GroundBelow(at, out var ground) || ground != at;
        return found ? ground.y : fallback;
    }

    // How high it is over the ground under it, or over where the breaking-in started if there is
    // no ground.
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
        // First it bucks on the spot.
        if (t < Buck)
        {
            p.Drive(Vector3.zero, 8f, 8f, dt);
            return;
        }

        // BuckAgain is 0 while it climbs; at the top it is set to when the bucking there ends.
        if (p.BuckAgain <= 0f)
        {
            // A roof or the area's ceiling can stop it short, so the climb also ends in time.
            if (up < p.BreakTop && t < Buck + p.BreakTop / Rise + 5f)
            {
                p.TakeOff(4f);
                // It turns as it climbs, rising 1.5 m/s for each metre still to go, between 1 m/s
                // and Rise.
                p.Yaw += 60f * dt;
                p.Drive(new Vector3(0f, Mathf.Clamp((p.BreakTop - up) * 1.5f, 1f, Rise), 0f), 6f, 6f, dt);
                return;
            }

            p.BuckAgain = Time.time + TopBuck;
        }

        p.Drive(Vector3.zero, 12f, 12f, dt);
        // Once the bucking at the top is over, the host is asked to throw, once.
        if (Time.time < p.BuckAgain || p.SaidThrown) return;
        p.SaidThrown = true;
        Net.Act("thrown", p.Id);
    }

    // On the host: the rider comes off where they are, and falls; a throw counts as a try.
    internal static void OffInTheAir(Pegasus p, bool thrown)
    {
        // Only the host, and only while someone is on it.
        if (!Net.IsHost || p == null || p.Rider < 0) return;
        if (thrown && p.Data != null) p.Data.Tries++;
        // Fall is set only while the rider is let go and that is sent, so they fall from where
        // they are instead of being set down beside it.
        p.Fall = true;
        p.SetRider(-1);
        Calm(p);
        p.Fall = false;
    }

    // The breaking-in ends, and it can't be jumped on again for Rest seconds.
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

    // Tamed for good: no longer wild, its tries forgotten, and named if it has no name yet.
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
