/*
 * Runs two in-game self-tests as coroutines and records each outcome through Check and Note. The
 * hazard run goes to three moons by scene name and clears their enemies. On each it lets a pegasus
 * out of a freshly spawned jar. On Assurance it hands off to MadeUpHazards; on the others it finds
 * safe ground near real water or quicksand and measures the pegasus's picks and wandering against
 * Hazard. The reload run, on the Company moon, puts one pegasus in a jar in the ship and lets
 * another out outdoors, then writes their ids, coats, names and home position to a JSON file. It
 * then leaves, lands again, swaps the two over, and either kills the process or disconnects to the
 * menu, while ReloadChecks is run instead when the check flag is given.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using BepInEx;
using GameNetcodeStuff;
using Newtonsoft.Json;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace PegasusMod
{
    internal static partial class SelfTest
    {
        private static readonly List<string> results = new List<string>();
        /// <summary>
        /// Gathered elsewhere in the partial class; the hazard run's last check fails with every
        /// entry joined by " || " when this holds anything.
        /// </summary>
        private static readonly List<string> errors = new List<string>();

        /// <summary>
        /// True when any command-line argument equals the flag, ignoring case.
        /// </summary>
        private static bool Hazards { get { return HasFlag("--pegasus-hazards"); } }

        /// <summary>
        /// Each moon is tried in turn. A moon missing from the level list only fails its own check
        /// and is skipped, but a failed landing or a missing pegasus ends the whole run.
        /// </summary>
        private static IEnumerator HazardRun()
        {
            var sor = StartOfRound.Instance;
            var me = sor.localPlayerController;
            foreach (var scene in new[] { "Level2Assurance", "Level4March", "Level10Adamance" })
            {
                // FindIndex gives -1 when no level has the scene name, and the index otherwise
                // doubles as the level id compared with currentLevelID.
                var moon = Array.FindIndex(sor.levels, l => l.sceneName == scene);
                Check("hazards: find " + scene, () => moon < 0 ? "it isn't there" : null);
                if (moon < 0)
                {
                    continue;
                }

                yield return Land(moon);
                Check("hazards: land on " + scene, () => !sor.shipHasLanded || sor.currentLevelID != moon ? "didn't land" : null);
                if (!sor.shipHasLanded || sor.currentLevelID != moon)
                {
                    yield break;
                }

                // Only spawned enemies are despawned through their NetworkObject, and the true
                // argument destroys them as well.
                foreach (var s in Object.FindObjectsOfType<EnemyAI>())
                {
                    if (s.IsSpawned)
                    {
                        s.NetworkObject.Despawn(true);
                    }
                }
                // Both enemy power caps are set to zero for the current level before anything else
                // happens on it.
                RoundManager.Instance.currentLevel.maxOutsideEnemyPowerCount = 0;
                RoundManager.Instance.currentLevel.maxDaytimeEnemyPowerCount = 0;
                // Forget is called here before Hazard.Count is read, and Pool calls it again after
                // adding each new trigger.
                Hazard.Forget();

                // The numbers to compare with: real water, real quicksand, and the kinds that kill.
                var water = Object.FindObjectsOfType<QuicksandTrigger>().Count(q => q.isWater && !q.isInsideWater);
                var sand = Object.FindObjectsOfType<QuicksandTrigger>().Count(q => !q.isWater);
                Note($"{scene}: {Hazard.Count} hazard areas ({water} water, {sand} quicksand, {Object.FindObjectsOfType<KillLocalPlayer>().Length} that kill, {Object.FindObjectsOfType<OutOfBoundsTrigger>().Length} out of bounds, counting any that don't apply)");

                // Stand it somewhere outdoors; on Assurance, somewhere away from the ship.
                var spot = scene == "Level2Assurance" ? OpenSpotAway() : OpenSpot();
                GoOutdoors(me, spot);
                yield return Wait(1f);
                // The jar is spawned 1.2 m in front of the player and 0.5 m up, then given 3 s
                // before it is opened and 1.5 s more before the released pegasus is looked up by
                // its JarId.
                var jar = MakeJar(me.transform.position + me.transform.forward * 1.2f + Vector3.up * 0.5f, sor.propsContainer, false);
                yield return Wait(3f);
                Net.Act("open", jar.NetworkObjectId, 0);
                yield return Wait(1.5f);
                var p = Pegasus.All.FirstOrDefault(x => x.JarId == jar.NetworkObjectId);
                Check(scene + ": a pegasus to test with", () => p == null ? "none" : null);
                if (p == null)
                {
                    yield break;
                }

                if (scene == "Level2Assurance")
                {
                    yield return MadeUpHazards(p, me, jar, spot);
                }
                else
                {
                    yield return RealHazards(scene, p, me, jar);
                }

                // Each is despawned only if it still exists and is spawned; a destroyed Unity
                // object compares equal to null.
                if (p != null && p.NetworkObject != null && p.NetworkObject.IsSpawned)
                {
                    p.NetworkObject.Despawn();
                }
                if (jar != null && jar.IsSpawned)
                {
                    jar.NetworkObject.Despawn();
                }
                yield return Leave();
                Check("hazards: leave " + scene, () => !sor.inShipPhase ? "didn't leave" : null);
            }
            Check("no Pegasus errors in the log", () => errors.Count == 0 ? null : string.Join(" || ", errors));
        }

        /// <summary>
        /// Builds a trigger box on the Triggers layer with a water QuicksandTrigger, centred on
        /// middle and sized as given. For example, size (4, 2, 4) reaches 2 m each way horizontally
        /// and 1 m up and down.
        /// </summary>
        private static GameObject Pool(Vector3 middle, Vector3 size)
        {
            var w = new GameObject("PegasusTestWater") { layer = LayerMask.NameToLayer("Triggers"), transform = { position = middle } };
            var v = w.AddComponent<BoxCollider>();
            v.isTrigger = true;
            v.size = size;
            w.AddComponent<QuicksandTrigger>().isWater = true;
            // Pushes the new transform to physics at once, so queries made before the next physics
            // step already see the box.
            Physics.SyncTransforms();
            Hazard.Forget();
            return w;
        }

        // Sets the jar down on whatever floor is under the spot, rather than where a jar happens to land.
        private static IEnumerator PutJar(Pegasus p, Jar jar, Vector3 at)
        {
            // Casts down from 3 m above the spot for 8 m, ignoring triggers, so a floor from 3 m
            // above to 5 m below is found; on a miss the spot is used as given.
            if (Physics.Raycast(at + Vector3.up * 3, Vector3.down, out var h, 8f, 268437760, QueryTriggerInteraction.Ignore))
            {
                at = h.point;
            }
            MoveJar(jar, StartOfRound.Instance.propsContainer, at);
            // Clearing all three flags marks the jar as lying outdoors rather than in the
            // facility, ship room or elevator.
            jar.isInFactory = jar.isInShipRoom = jar.isInElevator = false;
            yield return Wait(0.6f);
        }

        // What to watch while it wanders: where it is, whether that's a hazard area, and whether there's ground
        // below it at all.
        private static IEnumerator Roam(Pegasus p, float seconds, string where)
        {
            // Counters filled once per frame: distance travelled, seconds in a hazard, seconds
            // with no ground below, the furthest distance from Home, and the number of trips
            // started.
            var moved = 0f;
            var inside = 0f;
            var nothing = 0f;
            var far = 0f;
            var trips = 0;
            var last = p.transform.position;
            var before = Mind.Doing.Wait;
            var bad = "";
            var waited = 0f;
            for (var end = Time.time + seconds; Time.time < end; )
            {
                yield return null;
                var at = p.transform.position;
                moved += Vector3.Distance(at, last);
                last = at;
                far = Mathf.Max(far, Vector3.Distance(at, p.Home));
                // A trip is counted only on the frame the mind switches into Go, so one long walk
                // counts once.
                if (p.Mind.Now == Mind.Doing.Go && before != Mind.Doing.Go)
                {
                    trips++;
                }
                // Once it has stood waiting for a while, hurry it along.
                waited = p.Mind.Now == Mind.Doing.Wait ? waited + Time.deltaTime : 0f;
                // The wait timer resets on any frame that isn't Wait. Hurry is called only after
                // more than 0.7 s of waiting while moving slower than 0.1 m/s, and the timer is
                // then cleared.
                if (waited > 0.7f && p.Vel.magnitude < 0.1f)
                {
                    p.Mind.Hurry();
                    waited = 0f;
                }
                before = p.Mind.Now;
                if (Hazard.Body(at, 0f))
                {
                    inside += Time.deltaTime;
                    // Positions stop being appended once the text reaches 200 characters, which
                    // keeps the failure message short.
                    if (bad.Length < 200)
                    {
                        bad += " " + at.ToString("F1");
                    }
                }
                if (!Hazard.GroundBelow(at, out _))
                {
                    nothing += Time.deltaTime;
                }
            }
            Note($"{where}: {seconds:0} s of wandering: {trips} trips, {moved:0} m, at most {far:0.0} m from its jar; {inside:0.0} s in a hazard, {nothing:0.0} s with no safe ground below");
            // Fewer than 3 trips or under 20 m makes this fail as inconclusive, whatever the
            // hazard times. Otherwise time in a hazard is reported before time over nothing.
            Check($"{where}: it wanders, but never into a hazard or over nothing",
                () => trips >= 3 && moved >= 20 ? (inside > 0 ? $"{inside:0.00} s in one:{bad}" : nothing > 0 ? $"{nothing:0.00} s over nothing" : null) : "it hardly went anywhere, so this doesn't mean anything");
            // The limit is the configured Wander value plus 0.05 m of slack.
            Check($"{where}: it stays within 40 m of its jar", () => far <= Plugin.C.Wander.Value + 0.05f ? null : $"{far:0.0} m");
        }

        // 500 tries at the checked pick, and 500 bare samples of the ground around it.
        private static void Picks(Vector3 centre, string where, bool needBad)
        {
            // good counts picks that came back non-null, wrong counts those picks that are unsafe,
            // considered counts bare samples that hit the navmesh, and bad counts those samples
            // that are unsafe.
            var good = 0;
            var wrong = 0;
            var considered = 0;
            var bad = 0;
            var reach = Plugin.C.Wander.Value;
            for (var i = 0; i < 500; i++)
            {
                // A null pick means nothing was found, so it is skipped rather than counted as
                // wrong.
                var pick = Mind.Pick(centre, centre, reach, out _);
                if (pick == null)
                {
                    continue;
                }
                good++;
                // A pick is wrong if it is within a 0.5 m margin of a hazard or has no ground
                // below a point 0.5 m above it.
                if (Hazard.Body(pick.Value, 0.5f) || !Hazard.GroundBelow(pick.Value + Vector3.up * 0.5f, out _))
                {
                    wrong++;
                }
            }
            // A bare sample of where it would go, with none of the picking's own safety checks: what there
            // would have been to pick from if the checks weren't there at all.
            for (var i = 0; i < 500; i++)
            {
                // Samples a random point within 0.85 times the reach of the centre and snaps it to
                // the navmesh within 12 m.
                if (!NavMesh.SamplePosition(centre + Random.insideUnitSphere * (reach * 0.85f), out var n, 12f, NavMesh.AllAreas))
                {
                    continue;
                }
                considered++;
                if (Hazard.Body(n.position, 0f) || !Hazard.GroundBelow(n.position + Vector3.up * 0.5f, out _))
                {
                    bad++;
                }
            }
            Note($"{where}: {good} of 500 tries found somewhere, and {wrong} of those were in a hazard. Without the checks, {bad} of {considered} places on the ground would have been");
            // Under 20 successful picks fails as inconclusive; past that, a single wrong pick
            // fails.
            Check($"{where}: it never picks somewhere in a hazard",
                () => good < 20 ? $"only {good} places, so this doesn't mean anything" : wrong > 0 ? $"{wrong} of {good}" : null);
            if (needBad)
            {
                // With needBad set, the test also fails if no bare sample was unsafe, since then
                // there was no hazard nearby for the checks to avoid.
                Check($"{where}: without the checks, it would have picked some, so this test means something",
                    () => bad > 0 ? null : "none");
            }
        }

        // Somewhere safe within 15 m of this moon's water or quicksand: of 25 such places picked at random, the one
        // with the most hazard around it.
        private static IEnumerator RealHazards(string scene, Pegasus p, PlayerControllerB me, Jar jar)
        {
            var near = new List<(Vector3 at, float d)>();
            // Water triggers flagged isInsideWater are skipped, and only the enabled trigger
            // colliders of the rest are sampled.
            foreach (var q in Object.FindObjectsOfType<QuicksandTrigger>().Where(q => !q.isInsideWater))
            {
                foreach (var c in q.GetComponents<Collider>().Where(c => c.isTrigger && c.enabled))
                {
                    var b = c.bounds;
                    for (var i = 0; i < 60; i++)
                    {
                        // Each try picks a random point in the collider's bounds widened by 12 m
                        // on x and z at the top of the bounds, snaps it to the navmesh within 8 m,
                        // and keeps it only if Hazard.Safe accepts it. For example, bounds
                        // spanning x 0 to 10 give tries from x -12 to 22.
                        if (!NavMesh.SamplePosition(new Vector3(Random.Range(b.min.x - 12, b.max.x + 12), b.max.y, Random.Range(b.min.z - 12, b.max.z + 12)),
                            out var n, 8f, NavMesh.AllAreas) || !Hazard.Safe(n.position))
                        {
                            continue;
                        }
                        // SqrDistance is zero inside the bounds, so d is the distance to the box's
                        // nearest face, and only points under 15 m away are kept.
                        var d = Mathf.Sqrt(b.SqrDistance(n.position));
                        if (d < 15f)
                        {
                            near.Add((n.position, d));
                        }
                    }
                }
            }
            Check(scene + ": there's somewhere safe close to water or quicksand to test", () => near.Count > 0 ? null : "there isn't");
            if (near.Count == 0)
            {
                yield break;
            }
            // The candidates are shuffled, the first 25 are taken, and the one with the most
            // hazard samples around it is tested.
            var best = near.OrderBy(_ => Random.value).Take(25).OrderByDescending(x => HazardsAround(x.at)).First();
            Note($"{scene}: testing at {best.at:F1}, {best.d:0.0} m from water or quicksand, {Vector3.Distance(best.at, Area.Ship):0} m from the ship");

            GoOutdoors(me, best.at);
            yield return PutJar(p, jar, best.at);
            Stand(p, best.at);
            yield return Wait(0.5f);

            Picks(best.at, scene, true);
            yield return Picture("31-" + scene, () => best.at + Vector3.up * 1.5f, 30f, 14f, 6f, false, 1f);
            yield return Roam(p, 75f, scene);

            // It still comes back to its jar.
            p.Mind.ReturnAt = Time.time;
            var returns = p.Mind.Returns;
            yield return Until(() => p.Mind.Returns > returns, 60);
            // The pegasus must end up within 0.01 m of the jar's position.
            Check(scene + ": it still goes back exactly to its jar",
                () => p.Mind.Returns == returns ? "it didn't get there" : Near(Vector3.Distance(p.transform.position, jar.transform.position), 0, 0.01f, "distance"));
        }

        // How far any part of the body has gone through any of the walls.
        private static float Through(Pegasus p, List<GameObject> walls)
        {
            // Starts at -99, so a result that stays negative means no part touched a wall. A
            // positive result is the depth in metres.
            var worst = -99f;
            foreach (var w in walls)
            {
                var box = w.GetComponent<BoxCollider>();
                foreach (var name in new[] { "b:Bone.002", "b:Bone.003", "b:Bone.013", "b:Bone.006" })
                {
                    // A bone counts only while it lies within the wall's local unit square on x
                    // and y. Its depth is how far it sits inside the half-thickness on z, scaled
                    // to metres: local z 0.3 with a z scale of 0.4 gives (0.5 - 0.3) * 0.4 = 0.08
                    // m.
                    var at = p.Anim.Bones[Array.IndexOf(Model.Bones, name)].position;
                    var local = w.transform.InverseTransformPoint(at);
                    if (Mathf.Abs(local.x) <= 0.5f && Mathf.Abs(local.y) <= 0.5f)
                    {
                        worst = Mathf.Max(worst, (0.5f - Mathf.Abs(local.z)) * w.transform.localScale.z);
                    }
                }
                foreach (var e in Pegasus.Ends)
                {
                    var a = Pegasus.EndAt(p.transform.position, p.Yaw, e);
                    // Each end is treated as a sphere of radius Size. ClosestPoint returns the
                    // point itself when it is inside the box, so an end inside the wall scores its
                    // full Size.
                    worst = Mathf.Max(worst, e.Size - Vector3.Distance(a, box.ClosestPoint(a)));
                }
            }
            return worst;
        }

        private static IEnumerator ReloadRun()
        {
            var sor = StartOfRound.Instance;
            var me = sor.localPlayerController;
            Check("Company R&D is installed too", () => Rnd("Plugin") != null ? null : "it isn't");
            var company = Array.FindIndex(sor.levels, l => l.sceneName == "CompanyBuilding");
            Check("find the Company", () => company < 0 ? "no CompanyBuilding" : null);
            // failed holds the number of failed checks so far, and the run stops at the first gate
            // after any failure.
            if (failed > 0)
            {
                yield break;
            }
            if (ReloadCheck)
            {
                yield return ReloadChecks(company);
                yield break;
            }
            // The save must start with no stored pegasi and no jars, or the ids compared later
            // could be old ones.
            Check("reload: it's a new save", () => Store.All.Count != 0 || Object.FindObjectsOfType<Jar>().Length != 0
                ? $"{Store.All.Count} pegasi, {Object.FindObjectsOfType<Jar>().Length} jars" : null);
            if (failed > 0)
            {
                yield break;
            }

            // One in a jar in the ship, and another let out outdoors. They have to be told apart afterwards.
            var shipSpot = sor.elevatorTransform.position + sor.elevatorTransform.rotation * new Vector3(-1, 0.5f, -5);
            var shipJar = MakeJar(shipSpot, sor.elevatorTransform, true);
            yield return Wait(3);
            // Peg is read after a 3 s wait and must come back above zero for the later check to
            // pass.
            var shipId = shipJar.Peg;

            yield return Land(company);
            var atmoon = OpenSpot();
            GoOutdoors(me, atmoon);
            yield return Wait(2);
            var outJar = MakeJar(me.transform.position + me.transform.forward * 1.2f + Vector3.up * 0.5f, sor.propsContainer, false);
            yield return Wait(3);
            var outId = outJar.Peg;
            Net.Act("open", outJar.NetworkObjectId, 0);
            yield return Wait(2);
            // Copies text is compared as exact strings, so any change to its wording must be made
            // in both places.
            Check("reload: one in the ship, and a different one outdoors", () =>
                shipId > 0 && outId > 0 && shipId != outId && Copies(shipId) == "1 in a jar in the ship, 0 in a jar outside, 0 outdoors"
                && Copies(outId) == "0 in a jar in the ship, 0 in a jar outside, 1 outdoors" ? null : $"{shipId}: {Copies(shipId)}; {outId}: {Copies(outId)}");
            if (failed > 0)
            {
                yield break;
            }
            var home = outJar.transform.position;
            var shipPeg = Store.Get(shipId);
            var outPeg = Store.Get(outId);
            // The expected ids, coats, names and outdoor jar position go to ExpectedPath for a
            // later check run to compare with.
            File.WriteAllText(ExpectedPath, JsonConvert.SerializeObject(new Expected
            {
                ShipId = shipId, ShipCoat = shipPeg.Coat, ShipName = shipPeg.Name,
                OutId = outId, OutCoat = outPeg.Coat, OutName = outPeg.Name,
                X = home.x, Y = home.y, Z = home.z
            }));

            yield return Leave();
            yield return Wait(4);
            // The trailing comma in the search text stops id 1 from matching "Id":12.
            Check("reload: both are in the save", () =>
                Store.OnDisk().Contains($"\"Id\":{shipId},") && Store.OnDisk().Contains($"\"Id\":{outId},") ? null : Store.OnDisk());

            // A snapshot of the save text taken after orbit, compared unchanged before the process
            // is ended.
            var expect = Store.OnDisk();
            yield return Land(company);
            yield return Until(() => Pegasus.All.Any(p => p.Data != null && p.Data.Id == outId), 12);

            var back = Pegasus.All.FirstOrDefault(p => p.Data != null && p.Data.Id == outId);
            // After the reload, the outdoor jar is found by HomeOf, since its pegasus is out of
            // it, while the ship's jar is found by Peg.
            outJar = Object.FindObjectsOfType<Jar>().FirstOrDefault(j => j.HomeOf == outId);
            shipJar = Object.FindObjectsOfType<Jar>().FirstOrDefault(j => j.Peg == shipId);
            Check("reload: it's back outdoors with its jar, and the other is in the ship", () =>
                back != null && outJar != null && shipJar != null && shipJar.isInShipRoom ? null
                : $"outdoors {back != null}, its jar {outJar != null}, the ship's jar {shipJar != null}");
            if (failed > 0)
            {
                yield break;
            }

            // Back into its jar, standing beside it for each of up to eight tries.
            var tried = "";
            // Each try teleports the player 1.5 m to the right of the pegasus, sends "close" with
            // its id, and waits up to 1 for the jar to hold it again. Failed tries add a 1 s
            // pause, and the loop ends early once the jar holds it.
            for (var i = 0; i < 8 && outJar.Peg != outId; i++)
            {
                var where = back.transform.position + back.transform.right * 1.5f;
                GoOutdoors(me, where);
                yield return Wait(0.1f);
                var far = Vector3.Distance(me.transform.position, back.transform.position);
                tried += $"{far:0.0} m ({(back.Air ? "in the air" : "on the ground")}); ";
                Net.Act("close", outJar.NetworkObjectId, back.Id);
                yield return Until(() => outJar.Peg == outId, 1);
                if (outJar.Peg != outId)
                {
                    yield return Wait(1);
                }
            }
            Note("reload: putting it back in its jar, how far away it was each time: " + tried);
            Check("reload: the one outdoors goes back in its jar", () => outJar.Peg != outId
                ? "it didn't: " + tried : null);
            if (failed > 0)
            {
                yield break;
            }

            // Swap over: the outdoors one's jar goes into the ship, and the ship's one is let out outdoors.
            yield return Wait(1);
            // The jar is moved into the ship 0.5 m to the right of the first ship spot and flagged
            // as in the ship room and elevator, so Copies counts it as in the ship.
            MoveJar(outJar, sor.elevatorTransform, shipSpot + Vector3.right * 0.5f);
            outJar.isInShipRoom = outJar.isInElevator = true;
            GoOutdoors(me, home + Vector3.back * 2);
            yield return Wait(1);
            // The ship's jar is set down 1.2 m ahead of the player, who stands 2 m back from the
            // old outdoor home, and is flagged as outdoors before it is opened.
            MoveJar(shipJar, sor.propsContainer, me.transform.position + me.transform.forward * 1.2f + Vector3.up * 0.1f);
            shipJar.isInShipRoom = shipJar.isInElevator = false;
            shipJar.isInFactory = false;
            yield return Wait(0.5f);
            Net.Act("open", shipJar.NetworkObjectId, 0);
            yield return Wait(2);
            Check("reload: swapped over, with one of each", () =>
                Copies(outId) == "1 in a jar in the ship, 0 in a jar outside, 0 outdoors" && Copies(shipId) == "0 in a jar in the ship, 0 in a jar outside, 1 outdoors" ? null
                : $"{outId}: {Copies(outId)}; {shipId}: {Copies(shipId)}; that jar is {Vector3.Distance(shipJar.transform.position, me.transform.position):0.0} m away");

            // Nothing has been saved since that orbit, so whatever is in that file now is what the next load would bring back.
            Check("reload: nothing has been saved since orbit", () => Store.OnDisk() == expect ? null : "it has");
            if (failed > 0)
            {
                yield break;
            }
            // Set only after every reload check so far has passed.
            keepSave = true;

            if (ReloadCrash)
            {
                // Results are written before the kill, since nothing after it runs.
                WriteResults();
                // Killed with nothing saved after this: the save file holds what the check run finds.
                Process.GetCurrentProcess().Kill();
                yield break;
            }

            GameNetworkManager.Instance.Disconnect();
            // Waits up to 30 for a MenuManager to exist after disconnecting.
            yield return Until(() => Object.FindObjectOfType<MenuManager>() != null, 30);
            Check("reload: back at the main menu", () => Object.FindObjectOfType<MenuManager>() == null ? "it never came up" : null);
        }

        // Stands the player on the ground at a spot, as neither in the ship nor in the facility.
        private static void GoOutdoors(PlayerControllerB me, Vector3 at)
        {
            // The flags are cleared before teleporting, so the player counts as outdoors at the
            // new spot.
            me.isInElevator = me.isInHangarShipRoom = me.isInsideFactory = false;
            // Snaps to ground found by Pegasus.Ground, or uses the spot unchanged if none is
            // found, then lifts the player 0.1 m.
            var to = Pegasus.Ground(at, 3f, 8f, out var h) ? h.point : at;
            me.TeleportPlayer(to + Vector3.up * 0.1f);
        }

        // A flat piece of ground for the player to stand on with nothing over it, 14 to 45 m from the ship.
        private static Vector3 OpenSpot()
        {
            var o = StartOfRound.Instance.elevatorTransform.position;
            var area = StartOfRound.Instance.collidersAndRoomMaskAndDefault;
            // Searches rings from 14 m to 44 m in 2 m steps, 24 directions 15 degrees apart on
            // each, and returns the first match, so nearer rings win.
            for (var r = 14f; r < 45; r += 2)
            {
                for (var a = 0f; a < 360; a += 15)
                {
                    var at = o + Quaternion.Euler(0, a, 0) * Vector3.forward * r + Vector3.up * 6;
                    // Casts down 14 m from 6 m above each point. A surface whose normal has y
                    // under 0.99, more than about 8 degrees from flat, is skipped.
                    if (!Physics.Raycast(at, Vector3.down, out var g, 14, area, QueryTriggerInteraction.Ignore)
                        || g.normal.y < 0.99f)
                    {
                        continue;
                    }
                    // A 3.5 m sphere centred 3.7 m up covers 0.2 m to 7.2 m above the ground, so
                    // any collider there rules the spot out.
                    if (Physics.CheckSphere(g.point + Vector3.up * 3.7f, 3.5f, area, QueryTriggerInteraction.Ignore))
                    {
                        continue;
                    }
                    return g.point;
                }
            }
            // If no spot passes, a point 20 m ahead of the ship is returned without any of these
            // checks.
            return o + Vector3.forward * 20;
        }

        internal static float YawOf(Vector3 v)
        {
            // Only the horizontal part of v counts, and the result is in degrees from 0 to 360:
            // (1, 5, 0) gives 90.
            return Quaternion.LookRotation(Vector3.ProjectOnPlane(v, Vector3.up)).eulerAngles.y;
        }

        internal static int HazardsAround(Vector3 c)
        {
            var n = 0;
            for (var i = 0; i < 60; i++)
            {
                // Sixty random points within 30 m are snapped to the navmesh within 12 m, so the
                // count runs from 0 to 60.
                if (NavMesh.SamplePosition(c + Random.insideUnitSphere * 30, out var p, 12, NavMesh.AllAreas) && Hazard.Body(p.position, 0f))
                {
                    n++;
                }
            }
            return n;
        }

        // Whether the save still holds this one, with the same coat and name.
        internal static bool Kept(int id, int coat, string name)
        {
            // Returns false when the id isn't stored, as well as when the coat or name differs.
            return Store.All.TryGetValue(id, out var p) && p.Coat == coat && p.Name == name;
        }

        private static bool HasFlag(string f)
        {
            // The flag must match a whole argument, ignoring case, not just be part of one.
            return Environment.GetCommandLineArgs().Any(a => a.Equals(f, StringComparison.OrdinalIgnoreCase));
        }

        private static bool ReloadCrash => HasFlag("--pegasus-reload-crash");
        private static bool ReloadQuit => HasFlag("--pegasus-reload-quit");
        private static bool ReloadCheck => HasFlag("--pegasus-reload-check");
        private static bool Reload => ReloadCrash || ReloadQuit || ReloadCheck;

        /// <summary>
        /// Written by the reload run and read by the run with the check flag, in the BepInEx root
        /// folder.
        /// </summary>
        private static string ExpectedPath => Path.Combine(Paths.BepInExRootPath, "Pegasus-reload.json");

        private static string Copies(int id)
        {
            // Jars holding the id are split by isInShipRoom, and live pegasi are counted by
            // Data.Id. For example, one held in a ship jar reads "1 in a jar in the ship, 0 in a
            // jar outside, 0 outdoors".
            var all = Object.FindObjectsOfType<Jar>().Where(j => j.Peg == id).ToArray();
            return $"{all.Count(j => j.isInShipRoom)} in a jar in the ship, {all.Count(j => !j.isInShipRoom)} in a jar outside, {Pegasus.All.Count(p => p != null && p.Data != null && p.Data.Id == id)} outdoors";
        }

        private static Jar MakeJar(Vector3 at, Transform parent, bool ship)
        {
            // Instantiated under the given parent at the spot with no rotation, and only spawned
            // on the network after its fields are set.
            var go = Object.Instantiate(Jar.Item.spawnPrefab, at, Quaternion.identity, parent);
            var j = go.GetComponent<Jar>();
            j.fallTime = 0f;
            if (ship)
            {
                // A jar made for the ship is flagged as in the ship room and elevator and marked
                // to persist through rounds.
                j.isInShipRoom = j.isInElevator = true;
                j.scrapPersistedThroughRounds = true;
            }
            go.GetComponent<NetworkObject>().Spawn();
            return j;
        }

        // Set down and settled on the spot, outside any fall or landing, the way a real one would have landed on the floor.
        private static void MoveJar(Jar jar, Transform parent, Vector3 at)
        {
            // Reparenting keeps the world position, and the fall start and target are then taken
            // from the new local position, so both agree with where the jar now sits.
            jar.transform.SetParent(parent, true);
            jar.transform.position = at;
            jar.startFallingPosition = jar.targetFloorPosition = jar.transform.localPosition;
            jar.fallTime = 1f;
            jar.hasHitGround = jar.reachedFloorTarget = true;
        }
    }
}
