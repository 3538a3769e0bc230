/*
 * Holds the state and the pass-or-fail checks for a series of in-game self tests of pegasi, jars,
 * riding, walls, water and saving, with one nested class per scenario. The fields of each class
 * are filled in by the steps that drive a test, and its methods then read them. Each string check
 * returns null on a pass and a short description of what it saw on a fail. The bool methods serve
 * as conditions to wait on or as jar filters, and the Vector3 methods give points to look from or
 * stand at.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using GameNetcodeStuff;
using Newtonsoft.Json;
using Object = UnityEngine.Object;

namespace PegasusMod;

internal static partial class SelfTest
{
    /// <summary>A spot set on a bench, the station beside it, and the pegasus to get on.</summary>
    private sealed partial class SeatChecks
    {
        public Transform spot, bench;
        public float floor;
        public Vector3 up;
        /// <summary>
        /// Layer mask for the bench raycasts.
        /// </summary>
        public int solid;
        public ResearchStation station;
        public Item item;
        public Pegasus p;
        public PlayerControllerB me;

        /// <summary>
        /// Passes when the spot sits 1 above the floor, within 0.02.
        /// </summary>
        internal string SpotHeight() => Near(spot.position.y - floor, 1f, 0.02f, "height");

        internal string BenchTop()
        {
            // Samples the centre of the bench, 0.35 along its forward axis each way, and 0.2 to
            // its right.
            foreach (var offset in new[] { Vector3.zero, bench.forward * 0.35f, -bench.forward * 0.35f, bench.right * 0.2f })
            {
                // Casts down from 0.6 above each point for 2 units, so surfaces down to 1.4 below
                // the spot count, and trigger colliders are ignored.
                if (!Physics.Raycast(spot.position + offset + up * 0.6f, -up, out var hit, 2f, solid, QueryTriggerInteraction.Ignore))
                    return $"nothing at {offset}";
                // The surface hit must belong to the bench or one of its children, not to
                // something lying on it.
                if (!hit.collider.transform.IsChildOf(bench))
                    return $"at {offset} it's {hit.collider.name}";
                // The top must be 1 above the floor within 0.03. A hit at 1.025 passes and one at
                // 1.04 fails. The first bad point is the one reported.
                if (Mathf.Abs(hit.point.y - floor - 1f) > 0.03f)
                    return $"at {offset} it's {hit.point.y - floor:0.000} m up";
            }
            return null;
        }

        internal Vector3 OnBench() => bench.position + Vector3.up * 0.75f;

        internal Vector3 AtStation() => station.transform.position + station.transform.forward * 0.4f + Vector3.up * 1.1f;

        internal string ItemThere() => item != null ? null : "there isn't one";

        /// <summary>
        /// Transform.Find matches a child named ScrapVisual under the spot, so this is true once an
        /// item is shown there.
        /// </summary>
        internal bool Shown() => spot.Find("ScrapVisual") != null;

        internal string ShownHeight()
        {
            var visual = spot.Find("ScrapVisual");
            if (visual == null) return "nothing is shown";
            var renderers = visual.GetComponentsInChildren<Renderer>();
            if (renderers.Length == 0) return "it's invisible";
            // Takes the lowest world-space bounds point over every renderer under the visual, so
            // the whole item must rest at 1 above the floor within 0.04.
            return Near(renderers.Min(r => r.bounds.min.y) - floor, 1f, 0.04f, "its lowest point");
        }

        internal string GetOn()
        {
            if (p == null) return "no pegasus";
            // The result is read straight after the call, so the ride has to take effect within
            // Net.Act for this check to pass.
            Net.Act("ride", p.Id, 0ul);
            return p.RiderPlayer == me ? null : "couldn't get on";
        }

        internal Vector3 AbovePegasus() => p.transform.position + Vector3.up * 1.3f;
    }

    private sealed class RestChecks
    {
        /// <summary>
        /// Measured rest height, passed to Near against 1 with a tolerance of 0.08.
        /// </summary>
        public float rests;

        internal string Height() => Near(rests, 1f, 0.08f, "height");
    }

    private sealed class FileChecks
    {
        public string saved;

        /// <summary>
        /// Compares the whole saved text with the earlier snapshot character for character, so any
        /// change to it fails.
        /// </summary>
        internal string Unchanged() => Store.OnDisk() == saved ? null : "it changed";
    }

    /// <summary>A whole round: landing, the jars, leaving, and what was saved.</summary>
    private sealed class RoundChecks
    {
        public StartOfRound sor;
        /// <summary>
        /// Three pegasus ids for the round. The first is homed in jars[0], and the third is the one
        /// that must be gone at the end.
        /// </summary>
        public int[] ids;
        public Jar[] jars;
        public Pegasus ridden;
        public PlayerControllerB me;
        public float nearest;
        public float furthest;
        public Jar own;
        public Jar other;
        public Jar spare;
        public string[] names;
        public int[] coats;
        public Jar fresh;

        internal bool Landed() => sor.shipHasLanded;

        internal string CheckLanded() => sor.shipHasLanded ? null : "didn't land";

        /// <summary>
        /// Null when no pegasus outdoors carries that id. Null pegasi and missing Data are skipped
        /// rather than thrown on.
        /// </summary>
        internal Pegasus Get(int n) => Pegasus.All.FirstOrDefault(p => p != null && p.Data?.Id == ids[n]);

        internal string CheckStart()
        {
            var empty = Object.FindObjectsOfType<Jar>().Count(j => j.isInShipRoom && j.Peg == -1);
            // A good start needs three distinct positive ids, exactly three pegasi outdoors,
            // jars[0] homed to the first id, and exactly two empty jars (Peg -1) in the ship.
            if (ids.Distinct().Count() != 3 || !ids.All(i => i > 0) || Pegasus.All.Count != 3 || jars[0].HomeOf != ids[0] || empty != 2)
            {
                return $"ids {string.Join(", ", ids)}; {Pegasus.All.Count} outdoors; {Object.FindObjectsOfType<Jar>().Count(j => j.isInShipRoom && j.Peg == -1)} empty in the ship";
            }
            return null;
        }

        internal string CheckRiding() => ridden.RiderPlayer == me ? null : "they aren't";

        internal string CheckLeft() => sor.inShipPhase ? null : "it didn't";

        /// <summary>
        /// The next checks only compare anything when the nearest distance is strictly below the
        /// furthest.
        /// </summary>
        internal string CheckDistances() => nearest < furthest
            ? null
            : $"{nearest:0} m and {furthest:0} m, so the next checks don't mean anything";

        /// <summary>
        /// Jar filters that match a jar holding the first or the second pegasus.
        /// </summary>
        internal bool HoldsFirst(Jar j) => j.Peg == ids[0];

        internal bool HoldsSecond(Jar j) => j.Peg == ids[1];

        internal string CheckOwn()
        {
            if (own == null) return "it isn't in a jar";
            // The first pegasus must end up in its own home jar.
            return own == jars[0] ? null : "it's in a different jar";
        }

        internal string CheckOther()
        {
            if (other == null) return "it isn't in a jar";
            // The second pegasus must end up in the spare jar, not in one of its own.
            return other == spare ? null : "it's in a different jar";
        }

        internal string CheckGone()
        {
            // The third pegasus must be missing both from the store and from every jar in the
            // scene.
            if (Store.All.ContainsKey(ids[2]) || Object.FindObjectsOfType<Jar>().Any(HoldsThird)) return "it's still here";
            return null;
        }

        internal bool HoldsThird(Jar j) => j.Peg == ids[2];

        internal string CheckKept() => Enumerable.Range(0, 2).All(Kept) ? null : "they have";

        /// <summary>
        /// A pegasus counts as kept only while the store still has it with the name and coat
        /// recorded for it earlier.
        /// </summary>
        internal bool Kept(int n) => Store.All.TryGetValue(ids[n], out var d) && d.Name == names[n] && d.Coat == coats[n];

        internal string CheckFree()
        {
            if (me.disableMoveInput) return "can't move";
            return Pegasus.RiddenBy(me) != null ? "still riding" : null;
        }

        internal string CheckSaved()
        {
            var disk = Store.OnDisk();
            // Searches the raw file text. The trailing comma keeps id 1 from matching id 12. On a
            // fail the whole file text is the message.
            if (!disk.Contains($"\"Id\":{ids[0]},") || !disk.Contains($"\"Id\":{ids[1]},") || disk.Contains($"\"Id\":{ids[2]},")) return disk;
            return null;
        }

        internal string CheckFiring() => sor.firingPlayersCutsceneRunning ? null : "it hasn't";

        /// <summary>
        /// Fails while the firing cutscene runs and also until the ship phase is back, so it only
        /// passes once both are over.
        /// </summary>
        internal string CheckFired() => sor.firingPlayersCutsceneRunning || !sor.inShipPhase ? "it's still going" : null;

        internal string CheckFresh()
        {
            // The fresh jar must hold a positive id, the store must know exactly one pegasus, and
            // that pegasus must have a name.
            if (fresh.Peg <= 0 || Store.All.Count != 1 || string.IsNullOrEmpty(Store.Get(fresh.Peg).Name))
                return $"it holds {fresh.Peg}, and {Store.All.Count} are known";
            return null;
        }
    }

    /// <summary>The rider's pose while sitting on a pegasus.</summary>
    private sealed class PoseChecks
    {
        public Transform[] legs;
        public float sitting;
        public float standing;
        public float feet;
        public float knees;
        public PlayerControllerB me;
        public Transform[] bones;
        public Transform head;
        public Transform[] arms;
        public Pegasus p;
        public float after;

        internal string LegsFound() => legs != null ? null : "they weren't";

        /// <summary>
        /// Distance between legs[1] and legs[4], the pair read as the knees.
        /// </summary>
        internal float KneesApart() => Vector3.Distance(legs[1].position, legs[4].position);

        /// <summary>
        /// While sitting, the knees must be at least 0.3 further apart than when standing, and the
        /// feet at least 0.5 apart. Standing at 0.2 and sitting at 0.45 fails.
        /// </summary>
        internal string Apart() => sitting < standing + 0.3f || feet < 0.5f ? "they aren't apart enough" : null;

        /// <summary>
        /// A knee distance above 0.75 fails this check.
        /// </summary>
        internal string NotStraight() => knees > 0.75f ? "they're straight down" : null;

        internal string NotAnimating() => me.inSpecialInteractAnimation || me.inVehicleAnimation ? "they are" : null;

        /// <summary>
        /// First bone with exactly this name, or null.
        /// </summary>
        internal Transform Bone(string name) => bones.FirstOrDefault(b => b.name == name);

        internal string ArmsFound() => head == null || arms.Any(a => a == null) ? "they weren't" : null;

        /// <summary>
        /// Absolute world y of a head-local direction. A value of 1 means that axis points straight
        /// up or down.
        /// </summary>
        internal float Upward(Vector3 a) => Mathf.Abs(head.TransformDirection(a).y);

        internal Vector3 AboveSaddle() => p.transform.position + Vector3.up * 1.9f;

        internal Vector3 AboveHead() => p.transform.position + Vector3.up * 2f;

        /// <summary>
        /// After getting off, the knee spacing must return to the standing value within 0.15.
        /// </summary>
        internal string KneesBack() => Near(after, standing, 0.15f, "knees apart");

        /// <summary>
        /// The player's yaw and the yaw of the hips' facing must agree within 40 degrees.
        /// DeltaAngle handles the 0/360 wrap.
        /// </summary>
        internal string HipsFacing() => Near(Mathf.DeltaAngle(me.transform.eulerAngles.y, YawOf(Riding.HipsFacing(legs))), 0f, 40f, "hips");
    }

    /// <summary>How body, camera, hips and head follow a turn.</summary>
    private sealed class TurnChecks
    {
        public float turn;
        public float body;
        public float camera;
        public float hipsOff;
        public float left;
        public float right;
        public float chest;
        public float headTurn;

        /// <summary>
        /// The ?? chain reports the body first and the camera only when the body is within 3
        /// degrees of the turn.
        /// </summary>
        internal string Facing() => Near(Mathf.DeltaAngle(turn, body), 0f, 3f, "player") ?? Near(Mathf.DeltaAngle(turn, camera), 0f, 3f, "camera");

        internal string Hips()
        {
            var fault = Near(hipsOff, 0f, 5f, "hips");
            // Feet are only checked once the hips are within 5 degrees. The left foot must be
            // below -0.2 and the right above 0.2.
            if (fault == null && (left > -0.2f || right < 0.2f)) fault = $"feet at {left:0.00} and {right:0.00}";
            return fault;
        }

        internal string HeadFollows()
        {
            if (Mathf.Abs(chest) > 85f) return $"their chest is {chest:0} degrees round";
            // The head should turn by the turn itself or by Riding.MostTwist, whichever is
            // smaller, within 8 degrees.
            var fault = Near(Mathf.Abs(headTurn), Mathf.Min(Mathf.Abs(turn), Riding.MostTwist), 8f, "head");
            if (fault != null) return fault;
            // Direction is skipped for turns of 5 degrees or less and from 150 up, because near
            // 180 the sign of an angle can flip.
            if (Mathf.Abs(turn) > 5f && Mathf.Abs(turn) < 150f && Mathf.Sign(headTurn) != Mathf.Sign(turn)) return "their head turned the wrong way";
            return null;
        }
    }

    /// <summary>A pegasus set against walls, and how far it gets into them.</summary>
    private sealed class WallChecks
    {
        public Pegasus p;
        public List<GameObject> walls;
        public float would;
        public float deepest;
        public Vector3 side;
        public float outBy;
        public float turnedInside;

        internal IEnumerator Put(Vector3 at, float yaw)
        {
            // Drops the spot onto the ground when Pegasus.Ground finds it, then clears velocity
            // and the airborne flag so no old motion carries over.
            if (Pegasus.Ground(at, 3f, 6f, out var hit)) at.y = hit.point.y;
            p.Place(at);
            p.Vel = Vector3.zero;
            p.Air = false;
            p.Yaw = yaw;
            p.transform.rotation = Quaternion.Euler(0f, yaw, 0f);
            // Resets the shared input keys so the look direction matches the new yaw.
            keys = new Riding.Keys { Look = yaw };
            // Half a second passes before the caller's next step. The caller must run this as a
            // coroutine.
            yield return Wait(0.5f);
        }

        internal void ClearWalls()
        {
            // DestroyImmediate together with SyncTransforms removes the walls from physics queries
            // at once, instead of at the end of the frame.
            foreach (var wall in walls) Object.DestroyImmediate(wall);
            walls.Clear();
            Physics.SyncTransforms();
        }

        internal Vector3 Eyes() => p.transform.position + Vector3.up * 1.6f;

        internal string Moved() => would > 0.5f ? null : $"only {would:0.00} m";

        internal string Stopped()
        {
            // Getting more than 0.08 into a wall fails, as does ending up more than 5 degrees off
            // yaw 0.
            if (deepest > 0.08f) return $"{deepest:0.00} m in";
            if (Mathf.Abs(Mathf.DeltaAngle(p.Yaw, 0f)) > 5f) return $"it's facing {p.Yaw:0}";
            // It must finish at least 0.3 lower in z than the recorded side point.
            if (side.z - p.transform.position.z < 0.3f) return "it didn't move back";
            return null;
        }

        internal string GotOut()
        {
            // Leaving the walls needs at least 5 m, with no more than 0.08 of wall overlap and no
            // more than 80 degrees of turning inside.
            if (outBy < 5f) return $"only {outBy:0.0} m";
            if (deepest > 0.08f) return $"{deepest:0.00} m into a wall";
            if (turnedInside > 80f) return $"it turned {turnedInside:0} degrees in there";
            return null;
        }
    }

    private sealed class GapChecks
    {
        public float gap;
        public float worst;

        internal string CloseEnough()
        {
            // A stop further than 2.2 m from the wall makes the overlap reading meaningless. This
            // check allows 0.06 of overlap, while NotIn allows 0.08.
            if (gap > 2.2f) return $"it stopped {gap:0.0} m away, so this doesn't mean anything";
            if (worst > 0.06f) return $"{worst:0.00} m in";
            return null;
        }

        internal string NotIn() => worst > 0.08f ? $"{worst:0.00} m in" : null;
    }

    /// <summary>A pool and a pit, and a pegasus that must keep out of them.</summary>
    private sealed class WaterChecks
    {
        public Vector3 spot;
        public GameObject pool;
        public GameObject pit;
        public Pegasus p;
        public bool wet;
        public int returns;
        public Jar jar;
        public float top;
        public bool went;

        internal string SpotSafe() => Hazard.Safe(spot) ? null : "it isn't";

        internal string HazardsFound()
        {
            // The centres of the pool and the pit must read as inside a hazard, and the test spot
            // must not be in one.
            if (!Hazard.Inside(pool.transform.position, 0f) || !Hazard.Inside(pit.transform.position, 0f) || Hazard.Body(spot, 0f)) return "they aren't";
            return null;
        }

        internal string FarUnsafe()
        {
            // Points 20 beyond the area's max x, both on the ground and 6 up, must count as
            // unsafe.
            if (Hazard.Safe(new Vector3(Area.Max.x + 20f, spot.y, spot.z)) || Hazard.SafeAir(new Vector3(Area.Max.x + 20f, spot.y + 6f, spot.z))) return "it is";
            return null;
        }

        internal bool Out() => !Hazard.Body(p.transform.position, 0f);

        internal string CameOut()
        {
            if (!wet) return "it wasn't in it";
            return Hazard.Body(p.transform.position, 0f) ? "it's still in it" : null;
        }

        /// <summary>
        /// Settled means no current mind state (its default value) and on the ground.
        /// </summary>
        internal bool Settled() => p.Mind.Now == default && !p.Air;

        /// <summary>
        /// Uses a 0.3 margin, so being close to the water still fails.
        /// </summary>
        internal string Clear() => Hazard.Body(p.transform.position, 0.3f) ? "it isn't" : null;

        /// <summary>
        /// Counts returns past the snapshot taken in the returns field.
        /// </summary>
        internal bool Returned() => p.Mind.Returns > returns;

        internal Vector3 ToJar() => p.transform.position - jar.transform.position;

        internal string Hovering()
        {
            if (p.Mind.Returns == returns) return "it didn't get there";
            if (!p.Mind.HoverHome || !p.Air) return "it isn't hovering";
            // The hover must sit over the jar, 2 above the water top within 0.1, and out of the
            // water. The first failing part is reported.
            return Near(Flat(ToJar()), 0f, 0.02f, "to the side")
                ?? Near(p.transform.position.y - top, 2f, 0.1f, "above the water")
                ?? (Hazard.Body(p.transform.position, 0f) ? "it's in the water" : null);
        }

        /// <summary>
        /// After the water top rises by 1.5, it should hover at 2 above that raised top, 3.5 above
        /// the old one.
        /// </summary>
        internal string AboveRaised() => Near(p.transform.position.y - (top + 1.5f), 2f, 0.1f, "above the water");

        internal bool ReturnedAgain() => p.Mind.Returns > returns;

        internal string Down()
        {
            if (p.Mind.Returns == returns) return "it didn't get there";
            if (p.Air || p.Mind.HoverHome) return "it's still hovering";
            // After landing it must stand within 0.01 of the jar.
            return Near(ToJar().magnitude, 0f, 0.01f, "distance");
        }

        internal string Stayed() => went ? "it did" : null;
    }

    /// <summary>What a save was expected to bring back, against what it did.</summary>
    private sealed class RestoreChecks
    {
        public Expected x;
        public Jar[] jars;
        public Jar own;

        internal string Read()
        {
            x = JsonConvert.DeserializeObject<Expected>(File.ReadAllText(ExpectedPath));
            // Fails when the file gives nothing or either id is not positive.
            return x == null || x.ShipId <= 0 || x.OutId <= 0 ? "they aren't" : null;
        }

        internal string Counts() => "the ship's: " + Copies(x.ShipId) + "; the other: " + Copies(x.OutId);

        internal string Known()
        {
            if (!Kept(x.ShipId, x.ShipCoat, x.ShipName) || !Kept(x.OutId, x.OutCoat, x.OutName))
                return string.Join(", ", Store.All.Values.Select(d => $"{d.Id} {d.Name} {d.Coat}"));
            return null;
        }

        internal string OnlyShips()
        {
            // Copies gives a text summary that is compared exactly. The ship's pegasus must be in
            // one ship jar, the other pegasus nowhere, and the scene must hold a single jar.
            if (Copies(x.ShipId) != "1 in a jar in the ship, 0 in a jar outside, 0 outdoors" ||
                Copies(x.OutId) != "0 in a jar in the ship, 0 in a jar outside, 0 outdoors" ||
                Object.FindObjectsOfType<Jar>().Length != 1)
            {
                return $"{Counts()}; {Object.FindObjectsOfType<Jar>().Length} jars";
            }
            return null;
        }

        internal string OtherOut()
        {
            // This time the other pegasus must be outdoors once while the ship's pegasus stays in
            // its jar.
            if (Copies(x.ShipId) != "1 in a jar in the ship, 0 in a jar outside, 0 outdoors" ||
                Copies(x.OutId) != "0 in a jar in the ship, 0 in a jar outside, 1 outdoors")
            {
                return Counts();
            }
            return null;
        }

        internal bool HomeToOther(Jar j) => j.HomeOf == x.OutId;

        internal string Jars()
        {
            // Exactly two jars, and the ship's own one present and empty (Peg -1).
            if (jars.Length != 2 || own == null || own.Peg != -1)
                return string.Join(", ", jars.Select(j => $"holds {j.Peg}, home to {j.HomeOf}"));
            return null;
        }

        internal string Placed() => own == null
            ? "no jar"
            : Near(Vector3.Distance(own.transform.position, new Vector3(x.X, x.Y, x.Z)), 0f, 0.3f, "distance");

        internal string Reloaded()
        {
            // Reloads from disk first, so this checks the file rather than the state in memory. It
            // then needs exactly two pegasi, with the outside one marked Stays.
            Store.Load();
            if (!Kept(x.ShipId, x.ShipCoat, x.ShipName) || !Kept(x.OutId, x.OutCoat, x.OutName) || Store.All.Count != 2 || !Store.All[x.OutId].Stays)
                return string.Join(", ", Store.All.Values.Select(d => $"{d.Id} {d.Name} stays {d.Stays}"));
            return null;
        }
    }
}
