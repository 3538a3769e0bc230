/*
 * Runs an in-game self-test of the pegasus mod when a command-line switch is present, records each
 * check as a PASS, FAIL or NOTE line in a results file, then quits the game. Start hooks Unity's
 * log to collect the mod's errors, clears old pictures and launches the test under Guard,
 * alongside a Watchdog. Guard drives nested coroutines by hand, so any exception becomes a failed
 * check. Finish is guarded by the done flag: whichever of Guard or Watchdog reaches it first
 * writes the final report, and the other then stops. Helpers wait in real or scaled time, take
 * pictures, test dismounting beside a steep slope, drive another mod by reflection, and leave or
 * land on a level.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using UnityEngine;
using GameNetcodeStuff;

namespace PegasusMod
{
    /// <summary>
    /// Self-test. Run the game with the argument --pegasus-selftest on the command line. It
    /// writes the results to BepInEx/Pegasus-selftest.txt, then it quits.
    /// </summary>
    internal static partial class SelfTest
    {
        /// <summary>
        /// Name of the save file that Finish deletes through DeleteTestSave, unless keepSave is
        /// set.
        /// </summary>
        const string SaveName = "PegasusSelfTest";

        /// <summary>
        /// Only Check changes these counters, and WriteResults uses them for the headline.
        /// </summary>
        static int passed, failed;
        /// <summary>
        /// Set by WriteResults. It ends Guard's loop, and it stops Watchdog and a second Finish
        /// from writing again.
        /// </summary>
        static bool done;
        static Riding.Keys keys;
        static int bodyLayer;
        static bool keepSave;
        static string ResultsPath => Path.Combine(Paths.BepInExRootPath, "Pegasus-selftest.txt");
        static string Pictures => Path.Combine(Paths.BepInExRootPath, "Pegasus-pictures");

        internal static void Start(MonoBehaviour runner)
        {
            // Without the switch nothing is hooked or started, so normal play is untouched.
            if (!System.Environment.GetCommandLineArgs().Contains("--pegasus-selftest")) return;
            // What the game itself logs as an error about this mod, for the report.
            Application.logMessageReceived += (msg, stack, type) =>
            {
                // Keeps only errors and exceptions, at most 20 of them, and only those whose
                // message names Pegasus or whose stack passes through the mod's namespace.
                if (type != LogType.Exception && type != LogType.Error) return;
                if (errors.Count >= 20) return;
                if (!msg.Contains("Pegasus") && !(stack ?? "").Contains("PegasusMod.")) return;
                // Keeps the message's first line and the first trimmed stack line inside the mod.
                // If no frame matches, the text after the bar is empty, because concatenating null
                // gives an empty string.
                errors.Add((msg.Split('\n')[0]) + " | "
                    + ((stack ?? "").Split('\n').FirstOrDefault(l => l.Contains("PegasusMod."))?.Trim()));
            };
            // A RUNNING first line marks an unfinished report. Check keeps it on top until
            // WriteResults rewrites the file with the headline.
            File.WriteAllText(ResultsPath, "RUNNING\n");
            Directory.CreateDirectory(Pictures);
            // Old pictures are removed, so the folder holds only this run's pictures.
            foreach (string f in Directory.GetFiles(Pictures, "*.png")) File.Delete(f);
            runner.StartCoroutine(Guard(Run()));
            runner.StartCoroutine(Watchdog());
        }

        /// <summary>
        /// If the test has not finished in time, this records that as a failure and writes
        /// whatever has been checked so far.
        /// </summary>
        static IEnumerator Watchdog()
        {
            // Measured in real seconds: the game may slow down time during the test.
            yield return new WaitForSecondsRealtime(WithRnd ? 1500f : 900f);
            // 1500 s is 25 minutes and 900 s is 15, which matches the check's name. The check's
            // lambda always returns text, so reaching it is always a failure.
            if (!done)
            {
                Check($"finishes within {(WithRnd ? 25 : 15)} minutes", () => "still running");
                Finish();
            }
        }

        /// <summary>
        /// The guard around the test itself. It steps through the test and every routine the test
        /// yields, so an exception in any of them is recorded as a failure and the results are
        /// still written.
        /// </summary>
        static IEnumerator Guard(IEnumerator first)
        {
            // An explicit stack replaces Unity's own nesting. When a routine yields another
            // IEnumerator, that one is pushed and finished before the outer one resumes. Every
            // MoveNext call sits inside the try, because C# forbids yield return inside a try that
            // has a catch. Other yielded values, such as waits or null, are handed on to Unity.
            var stack = new Stack<IEnumerator>();
            stack.Push(first);
            while (stack.Count > 0 && !done)
            {
                object step = null;
                bool more;
                try
                {
                    more = stack.Peek().MoveNext();
                    if (more) step = stack.Peek().Current;
                }
                catch (System.Exception e)
                {
                    // Newlines are flattened so the failure stays on one report line. The break
                    // stops the whole test after the first exception.
                    Check("no errors in the test itself", () => e.ToString().Replace("\r", "").Replace("\n", " | "));
                    break;
                }
                if (!more) { stack.Pop(); continue; }
                if (step is IEnumerator inner) stack.Push(inner);
                else yield return step;
            }
            // Writes the report and quits once the test ends or breaks, unless the Watchdog has
            // already done so.
            if (!done) Finish();
        }

        /// <summary>
        /// test returns null for a pass or text explaining the failure. A thrown exception also
        /// counts as a failure, reported by the innermost exception's type and message. The file is
        /// rewritten after every check, so a crash still leaves the results so far under RUNNING.
        /// </summary>
        static void Check(string name, System.Func<string> test)
        {
            string bad;
            try { bad = test(); }
            catch (System.Exception e)
            {
                var b = e.GetBaseException();
                bad = b.GetType().Name + ": " + b.Message;
            }
            if (bad == null) passed++; else failed++;
            results.Add((bad == null ? "PASS  " : "FAIL  ") + name + (bad == null ? "" : "  (" + bad + ")"));
            Plugin.Log.LogInfo("[SELFTEST] " + results.Last());
            File.WriteAllLines(ResultsPath, new[] { "RUNNING" }.Concat(results));
        }

        /// <summary>
        /// Adds an informational line to the results, which WriteResults later writes to the file.
        /// </summary>
        static void Note(string s)     // What happened, for the report. Not a verdict.
        {
            results.Add("NOTE  " + s);
            Plugin.Log.LogInfo("[SELFTEST] NOTE " + s);
        }

        /// <summary>
        /// Returns null when within tolerance. For example, got 1.30, want 1.00, within 0.25 gives
        /// "x 1.30, expected 1.00 (within 0.25)", ready to return from a Check lambda.
        /// </summary>
        static string Near(float got, float want, float within, string what)
            => Mathf.Abs(got - want) <= within ? null : $"{what} {got:0.00}, expected {want:0.00} (within {within:0.00})";

        /// <summary>
        /// Ends when ok becomes true or the time runs out, without saying which. Callers check the
        /// condition again afterwards.
        /// </summary>
        static IEnumerator Until(System.Func<bool> ok, float seconds)
        {
            // Real time: the game may slow down or stop its timescale while this waits.
            float end = Time.realtimeSinceStartup + seconds;
            while (Time.realtimeSinceStartup < end && !ok()) yield return null;
        }

        /// <summary>
        /// Uses scaled game time, unlike Until and the Watchdog, so it stretches when the timescale
        /// is lowered.
        /// </summary>
        static IEnumerator Wait(float s) { yield return new WaitForSeconds(s); }

        /// <summary>
        /// Horizontal length with y ignored. For example, (3, 10, 4) gives 5.
        /// </summary>
        static float Flat(Vector3 v) => new Vector2(v.x, v.z).magnitude;

        /// <summary>
        /// Takes a picture of the target from the given angle, distance and height, optionally lit
        /// by a copy of the player's helmet light, and saves it in the pictures folder.
        /// </summary>
        static IEnumerator Picture(string file, System.Func<Vector3> target, float turn, float far, float up, bool light = false, float strength = 1f)
        {
            // The picture camera copies the player's gameplay camera settings, then renders into
            // its own 1000×750 texture instead of the screen.
            Camera eye = StartOfRound.Instance.localPlayerController.gameplayCamera;
            var rt = new RenderTexture(1000, 750, 24);
            var go = new GameObject("PegasusPicture");
            var cam = go.AddComponent<Camera>();
            cam.CopyFrom(eye);
            cam.targetTexture = rt;
            cam.fieldOfView = 55f;
            cam.nearClipPlane = 0.02f;
            if (light)
            {
                // The copied helmet light is parented to the picture camera, so it moves and
                // points with it.
                GameObject lamp = Object.Instantiate(StartOfRound.Instance.localPlayerController.allHelmetLights[0].gameObject, go.transform, false);
                lamp.transform.localPosition = Vector3.zero;
                lamp.transform.localRotation = Quaternion.identity;
                lamp.SetActive(true);
                Light beam = lamp.GetComponent<Light>();
                beam.enabled = true;
                beam.range = 20f;
                beam.spotAngle = 110f;
                // Closer than a helmet would be, the light is dimmed so the picture isn't washed out.
                float distance = Mathf.Sqrt(far * far + up * up);
                float scale = distance / 2.2f;
                beam.intensity *= Mathf.Min(1f, scale * scale) * strength;
                // Reflection turns affectsVolumetric off on every component of the lamp that has
                // that property, without naming any light component type.
                foreach (Component c in lamp.GetComponents<Component>())
                    c?.GetType().GetProperty("affectsVolumetric")?.SetValue(c, false);
            }
            // The offset is turned by turn degrees about the vertical from forward, far out and up
            // high. The camera always looks back along it at the target.
            Vector3 offset = Quaternion.Euler(0f, turn, 0f) * Vector3.forward * far + Vector3.up * up;
            // For 1.2 real seconds the camera follows target() every frame, so a moving target
            // stays framed and the image has settled before the read.
            float end = Time.realtimeSinceStartup + 1.2f;
            while (Time.realtimeSinceStartup < end)
            {
                go.transform.position = target() + offset;
                go.transform.rotation = Quaternion.LookRotation(-offset);
                yield return new WaitForEndOfFrame();
            }
            // ReadPixels reads from the active render texture, so it is swapped in and the
            // previous one is restored afterwards.
            RenderTexture before = RenderTexture.active;
            RenderTexture.active = rt;
            var shot = new Texture2D(rt.width, rt.height, TextureFormat.RGB24, false);
            shot.ReadPixels(new Rect(0f, 0f, rt.width, rt.height), 0, 0);
            shot.Apply();
            RenderTexture.active = before;
            File.WriteAllBytes(Path.Combine(Pictures, file + ".png"), ImageConversion.EncodeToPNG(shot));
            Object.Destroy(shot);
            // The texture is detached before the camera object and the texture are destroyed.
            cam.targetTexture = null;
            Object.Destroy(go);
            Object.Destroy(rt);
        }

        /// <summary>
        /// Looks for a slope steep enough that a player put on it slides, stands the pegasus
        /// beside it and checks that the rider gets off on gentle ground and stays put.
        /// </summary>
        static IEnumerator SteepPart(Pegasus p, PlayerControllerB me)
        {
            StartOfRound sor = StartOfRound.Instance;
            int mask = sor.collidersAndRoomMaskAndDefault;
            float limit = me.thisController.slopeLimit;
            Vector3 was = p.transform.position;
            float wasYaw = p.Yaw;
            bool found = false;
            Vector3 stand = was, steep = was;
            float yaw = 0f, angle = 0f;
            var triedAt = new List<Vector3>();
            int slopes = 0, tries = 0;
            Transform probe = new GameObject("PegasusProbe").transform;
            Vector3 ship = sor.elevatorTransform.position;

            // Searches outward in rings around the pegasus: radius 4 to 137 m in 3 m steps, and an
            // angle step of max(4, 200/r) degrees, so 50° at r=4 and 4° at r=50. It stops once a
            // slope works or 8 slopes have been tried.
            for (float r = 4f; r < 140f && !found && slopes < 8; r += 3f)
            {
                for (float a = 0f; a < 360f && !found && slopes < 8; a += Mathf.Max(4f, 200f / r))
                {
                    tries++;
                    // Casts down from 60 m above, up to 140 m, to find the ground.
                    Vector3 above = was + Quaternion.Euler(0f, a, 0f) * Vector3.forward * r + Vector3.up * 60f;
                    if (!Physics.Raycast(above, Vector3.down, out RaycastHit hit, 140f, mask, QueryTriggerInteraction.Ignore)) continue;
                    // The standing point must tilt at most 30° and lie at least 14 m from the
                    // ship.
                    if (Vector3.Angle(hit.normal, Vector3.up) > 30f || Vector3.Distance(hit.point, ship) < 14f) continue;
                    if (Area.Known && hit.point.y < Area.Min.y) continue;

                    // A flat spot to stand on, with a steep side next to it.
                    probe.position = hit.point;
                    bool good = false;
                    // Tries 8 facings 45° apart and takes the first side offset that Riding.Sides
                    // gives for each facing.
                    for (float f = 0f; f < 360f && !good; f += 45f)
                    {
                        probe.rotation = Quaternion.Euler(0f, f, 0f);
                        Vector3 side = hit.point + Riding.Sides(probe)[0];
                        // There must be a clear line at 1.4 m height from the standing point to
                        // the side point.
                        if (Physics.Linecast(hit.point + Vector3.up * 1.4f, side + Vector3.up * 1.4f, mask, QueryTriggerInteraction.Ignore)) continue;
                        if (!Pegasus.Ground(side, 1.2f, 4f, out RaycastHit ground)) continue;
                        side.y = ground.point.y;
                        // A player-sized capsule must fit at the side point.
                        if (Physics.CheckCapsule(side + Vector3.up * 0.7f, side + Vector3.up * 2f, 0.4f, mask, QueryTriggerInteraction.Ignore)) continue;
                        float slope = Vector3.Angle(ground.normal, Vector3.up);
                        // The side must be at least 3° steeper than the controller's slope limit,
                        // at most 72°, and at least 10 m from every slope already tried.
                        if (slope < limit + 3f || slope > 72f || triedAt.Any(t => Vector3.Distance(t, side) < 10f)) continue;

                        // The slope has to go on downhill, not end in a step.
                        Vector3 downhill = Vector3.ProjectOnPlane(Vector3.down, ground.normal);
                        downhill.y = 0f;
                        downhill.Normalize();
                        bool fallsAway = true;
                        // Samples 5 points, 0.5 to 2.5 m downhill. Each must be steeper than the
                        // limit and lower than the side point.
                        for (float m = 0.5f; fallsAway && m <= 2.5f; m += 0.5f)
                            fallsAway = Physics.Raycast(side + downhill * m + Vector3.up * 1f, Vector3.down, out RaycastHit below, 8f, mask, QueryTriggerInteraction.Ignore)
                                && Vector3.Angle(below.normal, Vector3.up) > limit && below.point.y < side.y;
                        if (!fallsAway) continue;
                        // Riding.Beside must find a spot whose steepest slope is at least 10°
                        // under the limit.
                        if (!Riding.Beside(probe, limit, out Vector3 beside) || Riding.Steepest(beside) > limit - 10f) continue;

                        good = true;
                        stand = hit.point;
                        steep = side;
                        yaw = f;
                        angle = slope;
                    }
                    if (!good) continue;

                    slopes++;
                    triedAt.Add(steep);
                    // The player is put straight onto the slope to confirm it really makes a
                    // player move. Every attempt counts toward the 8, whether or not it works.
                    me.TeleportPlayer(steep + Vector3.up * 0.1f, false, 0f, false, true);
                    yield return Wait(0.2f);
                    Vector3 from = me.transform.position;
                    bool slid = false;
                    float end = Time.time + 1.5f;
                    while (Time.time < end)
                    {
                        slid |= me.isPlayerSliding;
                        yield return null;
                    }
                    float drift = Vector3.Distance(me.transform.position, from);
                    Note($"steep: slope {slopes}, {angle:0} degrees at {steep:F1}: put straight on it, the player moved {drift:0.00} m in 1.5 s (sliding {slid})");
                    // Only movement over 0.5 m in 1.5 s counts. The sliding flag is only noted.
                    found = drift > 0.5f;
                }
                // Yields a frame when the whole radius is a multiple of 8 (16, 40, 64, 88, 112 and
                // 136 m), so the raycasts are spread over several frames.
                if (((int)r & 7) == 0) yield return null;
            }
            Object.Destroy(probe.gameObject);
            Check("there's a steep slope that makes a player slide, so this test means something",
                () => found ? null : $"none of {slopes} slopes did, in {tries} places");
            if (!found) yield break;

            Note($"steep: standing at {stand:F1}, the side it tries first slopes {angle:0} degrees (the limit is {limit:0})");
            p.Place(stand);
            p.Vel = Vector3.zero;
            p.Air = false;
            p.Yaw = yaw;
            p.transform.rotation = Quaternion.Euler(0f, yaw, 0f);
            // Pretend returns empty keys, so the mounted rider gives no input.
            Riding.Pretend = () => default(Riding.Keys);
            p.SetRider((int)me.playerClientId);
            yield return Wait(0.8f);
            // How far the idle pegasus drifted from the standing point while ridden.
            float moved = Vector3.Distance(p.transform.position, stand);
            Net.Act("off", p.Id, 0ul);
            // Waits up to 2 real seconds for the rider to be cleared and movement input to come
            // back.
            yield return Until(() => p.Rider == -1 && !me.disableMoveInput, 2f);
            yield return Wait(0.2f);
            Vector3 off = me.transform.position;
            float here = Riding.Steepest(off);
            float away = Vector3.Distance(off, p.transform.position);
            yield return Wait(1.5f);
            float then = Vector3.Distance(me.transform.position, off);
            Note($"steep: the pegasus moved {moved:0.00} m first. The rider got off on {here:0} degrees, {away:0.0} m from it, then moved {then:0.00} m");
            // Passes only if the landing slope is within the limit, the rider is within 3.5 m of
            // the pegasus, and the drift is under 0.3 m. The first condition that fails is
            // reported.
            Check("getting off beside a steep slope: gentle ground, and no sliding", () =>
                here > limit ? $"on {here:0} degrees"
                : away > 3.5f ? $"{away:0.0} m away"
                : then > 0.3f ? $"slid {then:0.00} m"
                : null);

            // Restores input, the pegasus's place and heading, and puts the player 2 m to its
            // right.
            Riding.Pretend = null;
            p.Place(was);
            p.Yaw = wasYaw;
            p.Vel = Vector3.zero;
            p.Mind.Reset(p);
            me.TeleportPlayer(was + p.transform.right * 2f + Vector3.up * 0.3f, false, 0f, false, true);
            yield return Wait(1f);
        }

        static void DeleteTestSave()
        {
            // The save is a file named SaveName in Unity's persistent data path. Nothing happens
            // if it is absent.
            string d = Path.Combine(Application.persistentDataPath, SaveName);
            if (File.Exists(d)) File.Delete(d);
        }

        static void Finish()
        {
            // A failed deletion is only noted and does not change the verdict.
            if (done) return;
            Riding.Pretend = null;
            if (!keepSave)
            {
                try { DeleteTestSave(); }
                catch (System.Exception e) { results.Add("NOTE  couldn't delete the test save: " + e.Message); }
            }
            WriteResults();
            Application.Quit();
        }

        static void WriteResults()
        {
            done = true;
            // "ALL PASSED" needs no failures and at least one pass, so a run with zero checks
            // reads "0 FAILED". Because the file is rewritten from the results, the RUNNING line
            // disappears.
            results.Insert(0, (failed == 0 && passed > 0 ? "ALL PASSED" : $"{failed} FAILED")
                + $": {passed} passed, {failed} failed  ({System.DateTime.Now:yyyy-MM-dd HH:mm:ss}, {Plugin.Name} {Plugin.Version})");
            if (errors.Count > 0) results.Add("ERRORS  " + string.Join(" || ", errors));
            File.WriteAllLines(ResultsPath, results);
        }

        static bool WithRnd => System.Environment.GetCommandLineArgs().Contains("--pegasus-rnd");

        /// <summary>
        /// Looks the type up in the loaded assembly with that name. Returns null if the assembly
        /// isn't loaded or the type is missing.
        /// </summary>
        static System.Type Rnd(string name)
            => System.AppDomain.CurrentDomain.GetAssemblies()
                .FirstOrDefault(a => a.GetName().Name == "CompanyRnD")?.GetType("CompanyRnD." + name);

        /// <summary>
        /// Sends a request through the other mod: fills in the named fields or properties and
        /// calls its Send with the defaults for everything else.
        /// </summary>
        static void Ask(params (string, object)[] values)
        {
            const BindingFlags Any = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static;
            System.Type type = Rnd("Request") ?? throw new System.Exception("no Request type");
            // Passing true allows a non-public constructor.
            object request = System.Activator.CreateInstance(type, true);
            foreach (var (name, value) in values)
            {
                // A field is preferred over a property of the same name. A name matching neither
                // throws.
                FieldInfo field = type.GetField(name, Any);
                if (field != null) field.SetValue(request, value);
                else (type.GetProperty(name, Any) ?? throw new System.Exception("Request has no " + name)).SetValue(request, value);
            }
            // Uses the first Send whose first parameter is the Request type and whose other
            // parameters are all optional. Those are filled with their declared defaults.
            MethodInfo send = Rnd("Net").GetMethods(Any).First(m => m.Name == "Send"
                && m.GetParameters().Length >= 1
                && m.GetParameters()[0].ParameterType == type
                && m.GetParameters().Skip(1).All(p => p.IsOptional));
            send.Invoke(null, new[] { request }.Concat(send.GetParameters().Skip(1).Select(p => p.DefaultValue)).ToArray());
        }

        static IEnumerator Leave()
        {
            StartOfRound sor = StartOfRound.Instance;
            PlayerControllerB me = sor.localPlayerController;
            // Moves the player to the first spawn position and marks them inside the ship before
            // the round is ended.
            me.TeleportPlayer(sor.playerSpawnPositions[0].position, false, 0f, false, true);
            me.isInElevator = true;
            me.isInHangarShipRoom = true;
            yield return Wait(1f);
            sor.EndGameServerRpc((int)me.playerClientId);
            // Waits up to 90 real seconds for the ship phase, then 6 more seconds.
            yield return Until(() => sor.inShipPhase, 90f);
            yield return new WaitForSecondsRealtime(6f);
        }

        static IEnumerator Land(int level)
        {
            StartOfRound sor = StartOfRound.Instance;
            // Passes the terminal's current credits along with the level.
            sor.ChangeLevelServerRpc(level, Object.FindObjectOfType<Terminal>().groupCredits);
            yield return new WaitForSecondsRealtime(12f);
            // Clears the weather on the level before the game starts.
            sor.currentLevel.currentWeather = LevelWeatherType.None;
            sor.StartGameServerRpc();
            // Waits up to 150 real seconds until the ship has landed on the requested level.
            yield return Until(() => sor.shipHasLanded && sor.currentLevelID == level, 150f);
            yield return Wait(6f);
        }
    }
}
