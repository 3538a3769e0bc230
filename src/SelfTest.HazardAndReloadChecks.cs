/*
 * Two self-test coroutines built around a test spot and a mount, the Pegasus. MadeUpHazards adds
 * temporary water volumes and a trigger box that kills the local player. It then watches the
 * Pegasus roam, leave water, hover over a submerged jar, return to the jar and stop when its rider
 * gets off. Hazard.Forget is called after each hazard is added or removed, before Hazard is asked
 * again. ReloadChecks compares saved details with the game state after loading: in orbit, landed
 * at the Company, and back in orbit.
 */
using System.Collections;
using System.IO;
using System.Linq;
using GameNetcodeStuff;
using UnityEngine;

namespace PegasusMod
{
    internal static partial class SelfTest
    {
        private static IEnumerator MadeUpHazards(Pegasus p, PlayerControllerB me, Jar jar, Vector3 spot)
        {
            yield return PutJar(p, jar, spot);
            Stand(p, spot);
            // This runs before any hazard exists, so a failure points at the spot itself.
            Check("made-up: the test spot is safe to start with", () => new WaterChecks { spot = spot }.SpotSafe());

            var pool = Pool(spot + Vector3.right * 22f, new Vector3(30f, 40f, 80f));
            // A BoxCollider's center defaults to its object's position, so this 30 m wide box
            // placed 24 m left has its near face 9 m from the spot.
            var pit = new GameObject("PegasusTestPit") { layer = LayerMask.NameToLayer("Triggers") };
            pit.transform.position = spot + Vector3.left * 24f;
            var pitBox = pit.AddComponent<BoxCollider>();
            pitBox.isTrigger = true;
            pitBox.size = new Vector3(30f, 40f, 80f);
            pit.AddComponent<KillLocalPlayer>();
            // Colliders made or moved this frame don't reach physics queries until the transforms
            // are synced.
            Physics.SyncTransforms();
            Hazard.Forget();

            Check("made-up: water and deadly places are both found",
                () => new WaterChecks { spot = spot, pool = pool, pit = pit }.HazardsFound());
            Check("made-up: past the edge of the map isn't safe", () =>
                new WaterChecks { spot = spot }.FarUnsafe());
            Picks(spot, "made-up", true);

            yield return Roam(p, 60f, "made-up");
            // DestroyImmediate removes the objects at once rather than at the end of the frame, so
            // the next hazard queries can't see them.
            Object.DestroyImmediate(pit);
            Object.DestroyImmediate(pool);
            Hazard.Forget();
            Stand(p, spot);

            // Water somewhere it already is: it should get itself out of it.
            pool = Pool(p.transform.position, new Vector3(16f, 3f, 16f));
            // Remember whether it started in the water, so the check can tell that it came out.
            var wet = Hazard.Body(p.transform.position, 0f);
            // wet is taken before the wait, because afterwards the Pegasus is expected to be dry
            // either way.
            float started = Time.time;
            yield return Until(() => !Hazard.Body(p.transform.position, 0f), 15f);
            Note($"made-up: it got out of the water in {Time.time - started:0.0} s");
            Check("made-up: if it's in water, it gets out", () =>
                new WaterChecks { p = p, wet = wet }.CameOut());

            // ... and then somewhere it can stand.
            yield return Until(() => !p.Air, 20f);
            Check("made-up: then it's somewhere safe",
                () => !Hazard.Body(p.transform.position, 0f) ? null : "it's still somewhere unsafe");

            // With its jar under water, it hovers right above it.
            p.Mind.ReturnAt = Time.time;
            // Returns is read only after ReturnAt is set, so only a return counted from this point
            // on ends the wait.
            int returns = p.Mind.Returns;
            yield return Until(() => p.Mind.Returns > returns, 60f);
            // The pool was made 3 m high, so half that height above its position is used as the
            // water's surface.
            float top = pool.transform.position.y + 1.5f;
            Note($"made-up: with its jar under water, it's {Flat(p.transform.position - jar.transform.position):0.000} m to the side, {p.transform.position.y - top:0.00} m above the water, in the air {p.Air}");
            Check("made-up: if its jar is under water, it hovers right above it instead",
                () => new WaterChecks { p = p, jar = jar, returns = returns, top = top }.Hovering());
            // The surface rises 1.5 m, and passing needs at least 1.2 m above the old top, so a
            // height of up to 0.3 m below the new surface still passes.
            pool.transform.position += Vector3.up * 1.5f;
            Physics.SyncTransforms();
            yield return Wait(2f);
            Check("made-up: if the water rises, it goes up too",
                () => p.transform.position.y - top >= 1.2f ? null : "it didn't go up");

            // The water's gone again: it goes back into its jar.
            Object.DestroyImmediate(pool);
            Hazard.Forget();
            p.Mind.ReturnAt = Time.time;
            returns = p.Mind.Returns;
            yield return Until(() => p.Mind.Returns > returns, 60f);
            // The short wait lets it settle before its position is held to 1E-4 m across and 0.5 m
            // in height.
            yield return Wait(0.3f);
            Check("made-up: once the water's gone, it goes back exactly to its jar",
                () => !Hazard.Body(p.transform.position, 0f) && Flat(p.transform.position - jar.transform.position) <= 1E-4f
                    && Mathf.Abs(p.transform.position.y - jar.transform.position.y) <= 0.5f
                        ? null : "it isn't back at its jar");

            // Going full tilt towards the water when you get off: it shouldn't slide in.
            Stand(p, spot);
            GoOutdoors(me, Beside(p, 2f));
            yield return Mount(p, me);
            // The pool is 20 m deep along z and centred 16 m ahead, so its near face starts 16 −
            // 10 = 6 m away.
            pool = Pool(p.transform.position + Vector3.forward * 16f, new Vector3(30f, 30f, 20f));
            Riding.Pretend = null;
            p.Yaw = 0f;
            p.Vel = Vector3.forward * 9f;
            p.SetRider(-1);
            Net.SendInfo(p, null, null);
            bool went = false;
            float closest = 99f;
            // Vel is set again after SetRider and SendInfo, so the watched slide starts at 9 m/s
            // whatever those calls left. Unchecked, 9 m/s for 1.8 s covers 16.2 m, well past the 6
            // m gap.
            p.Vel = Vector3.forward * 9f;
            float until = Time.time + 1.8f;
            while (Time.time < until)
            {
                yield return null;
                // The OR latches: one frame inside water marks the run as failed even if it leaves
                // again.
                went = went | Hazard.Body(p.transform.position, 0f);
                // closest starts at 99, larger than the 6 m gap, so the first frame always
                // replaces it.
                closest = Mathf.Min(closest, pool.transform.position.z - 10f - p.transform.position.z);
            }

            Note($"made-up: going 9 m/s towards water 6 m away when its rider got off, it came within {closest:0.0} m of it");
            Check("made-up: it doesn't slide into water when its rider gets off",
                () => went ? "it slid into the water" : null);
            Object.DestroyImmediate(pool);
            Hazard.Forget();
            yield return Wait(0.5f);
        }

        private static IEnumerator ReloadChecks(int company)
        {
            var r = new RestoreChecks();
            Check("reload: the setup's details are there", () =>
                !File.Exists(ExpectedPath)
                    ? "nothing was saved before reloading" : r.Read());
            // When the read check leaves r.x null, the remaining checks are skipped.
            if (r.x == null)
                yield break;

            // The file is deleted once read, so a later reload test finds one only if a new save
            // writes it.
            File.Delete(ExpectedPath);

            Check("after loading: both have the same names and coats", () => r.Known());
            Check("after loading, in orbit: one is in its jar in the ship, and the other isn't here", () => r.OnlyShips());

            yield return Land(company);
            // The test waits up to 12 s for any Pegasus to appear, then 3 s more before checking
            // where they are.
            yield return Until(() => Pegasus.All.Count > 0, 12f);
            yield return Wait(3f);
            Check("after loading, at the Company: each is back where it was, with one of each", () => r.OtherOut());

            r.jars = Object.FindObjectsOfType<Jar>();
            // own is the first jar that HomeToOther accepts, or null if none does; Jars and Placed
            // read both fields.
            r.own = r.jars.FirstOrDefault(r.HomeToOther);
            Check("after loading: there are two jars, and the empty one is home to the one outdoors",
                () => r.Jars());
            Check("after loading: that jar is where it was left", () => r.Placed());

            yield return Leave();
            yield return Wait(4f);
            Check("after loading, back in orbit: both are still saved, unchanged", () => r.Reloaded());
        }
    }
}
