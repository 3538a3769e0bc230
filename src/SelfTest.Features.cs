/*
 * An in-game self-test runs as coroutines. It lands the ship on a moon and clears its enemies,
 * releases a pegasus from a jar, then drives that pegasus through coat, riding, bag, care, wild,
 * storm, death and sound checks. FeaturesRun does the setup and yields to each part in a fixed
 * order. The parts share the pegasus, the local player, the jar and an open test spot, and each
 * part resets the pegasus's position, health or food it relies on. Every Check lambda returns null
 * when its condition holds and otherwise a message naming what went wrong.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace PegasusMod
{
    internal static partial class SelfTest
    {
        static bool Depart => HasFlag("--pegasus-depart");
        static bool Features => HasFlag("--pegasus-features");

        /// <summary>
        /// Main coroutine: it lands first, stops if any check has failed so far, and stops early if
        /// no pegasus appears or it is gone after the bags part.
        /// </summary>
        static System.Collections.IEnumerator FeaturesRun()
        {
            var sor = StartOfRound.Instance;
            var me = sor.localPlayerController;
            // Assurance is preferred, with Experimentation as the fallback when that scene isn't
            // in the level list.
            int level = Array.FindIndex(sor.levels, l => l.sceneName == "Level2Assurance");
            if (level < 0) level = Array.FindIndex(sor.levels, l => l.sceneName == "Level1Experimentation");
            // Weather is cleared so that the storm StormPart switches on by hand is the only one.
            sor.levels[level].currentWeather = LevelWeatherType.None;
            if (sor.currentLevelID != level)
            {
                // The terminal's current credits are passed along so the level change leaves them
                // as they are; the fixed 12 s real-time wait gives the change time to finish.
                sor.ChangeLevelServerRpc(level, Object.FindObjectOfType<Terminal>().groupCredits);
                yield return new WaitForSecondsRealtime(12f);
            }
            sor.StartGameServerRpc();
            // Waits up to 150 s for landing, then 5 s more, before the landing check.
            yield return Until(() => sor.shipHasLanded, 150f);
            yield return Wait(5f);
            Check("features: land", () => sor.shipHasLanded ? null : "didn't land");
            if (failed > 0) yield break;

            // Every spawned enemy is removed, and both outdoor and daytime power caps are set to
            // zero, so none come back during the test.
            foreach (var enemy in Object.FindObjectsOfType<EnemyAI>())
                if (enemy.IsSpawned) enemy.NetworkObject.Despawn(true);
            RoundManager.Instance.currentLevel.maxOutsideEnemyPowerCount = 0;
            RoundManager.Instance.currentLevel.maxDaytimeEnemyPowerCount = 0;

            // Two spots are used: one near the ship for pictures, and a level, open one farther
            // away where the parts place the pegasus.
            var light = OpenSpot();
            var spot = OpenSpotAway();
            Note(string.Format("testing at {0:F1}, {1:0} m from the ship, with pictures at {2:F1}", spot, Vector3.Distance(spot, sor.elevatorTransform.position), light));
            GoOutdoors(me, light);
            yield return Wait(1f);

            // The jar is placed 1.2 m in front of the player and 0.5 m up.
            var jar = MakeJar(me.transform.position + me.transform.forward * 1.2f + Vector3.up * 0.5f, sor.propsContainer, false);
            yield return Wait(3f);
            // The id held by the jar is kept so the released pegasus, its stored data and its coat
            // can be matched to it later.
            int id = jar.Peg;
            var tiny = jar.GetComponentInChildren<PegAnim>();
            yield return Until(() => tiny != null && tiny.Look != null && tiny.Look.Ready, 10f);
            Check("coat: the tiny pegasus in the jar has its own coat", () =>
            {
                if (tiny == null) return "no tiny pegasus";
                if (tiny.Look == null) return "no coat";
                if (tiny.Look.Number != Store.Get(id).Coat) return "a different coat";
                if (tiny.Look.Texture == null) return "not painted";
                return tiny.Skin.forceRenderingOff ? "hidden" : null;
            });

            // Opening the jar releases its pegasus; 0 is passed as the second id.
            Net.Act("open", jar.NetworkObjectId, 0ul);
            yield return Wait(2f);
            var p = Pegasus.All.FirstOrDefault();
            Check("features: a pegasus to test with", () => p != null && p.Data?.Id == id ? null : "none");
            if (p == null) yield break;
            // ReturnAt is moved 5000 s ahead of now, so whatever it schedules can't come due while
            // the parts run; this is repeated after the bags part.
            p.Mind.ReturnAt = Time.time + 5000f;

            yield return CoatPart(p, me);
            yield return SitPart(p, me);
            yield return WallPart(p, me, spot);
            yield return BagPart(p, me, jar, spot, light);

            // The pegasus is looked up again by id, not reused from before, and the run stops if
            // it is no longer there.
            p = Pegasus.All.FirstOrDefault(x => x.Data?.Id == id);
            Check("features: it's still here after the bags test", () => p != null ? null : "it isn't");
            if (p == null) yield break;
            p.Mind.ReturnAt = Time.time + 5000f;

            yield return CarePart(p, me, spot);
            yield return WildPart(me, jar, spot);
            yield return StormPart(p, me, spot);
            yield return DeathPart(p, me, jar, spot);
            SoundPart();

            // Only the configured default values are checked here, not the current settings.
            Check("the new settings are off or at their planned numbers by default", () =>
            {
                var c = Plugin.C;
                return !(bool)c.FullJars.DefaultValue && !(bool)c.CrewCanHurt.DefaultValue ? null : "something is on";
            });
            Check("no Pegasus errors in the log", () => errors.Count != 0 ? string.Join(" || ", errors) : null);
        }

        /// <summary>Level ground under open sky, well away from the ship.</summary>
        static Vector3 OpenSpotAway()
        {
            var ship = StartOfRound.Instance.elevatorTransform.position;
            int mask = StartOfRound.Instance.collidersAndRoomMaskAndDefault;
            var best = Vector3.zero;
            float steepest = 99f;
            for (float dist = 28f; dist < 95f; dist += 4f)
            {
                for (float angle = 0f; angle < 360f; angle += 12f)
                {
                    var from = ship + Quaternion.Euler(0f, angle, 0f) * Vector3.forward * dist + Vector3.up * 30f;
                    // Ground is looked for from 30 m above the candidate, up to 60 m down.
                    if (!Physics.Raycast(from, Vector3.down, out var ground, 60f, mask, QueryTriggerInteraction.Ignore)) continue;
                    // A normal y of at least 0.97 keeps only ground tilted by about 14 degrees or
                    // less.
                    if (ground.normal.y < 0.97f) continue;
                    // A 7.5 m sphere centred 8.6 m up must touch nothing, which keeps the space
                    // from about 1.1 m to 16.1 m above the ground empty.
                    if (Physics.CheckSphere(ground.point + Vector3.up * 8.6f, 7.5f, mask, QueryTriggerInteraction.Ignore)) continue;
                    // A 5 m-wide cast from 100 m up that stops more than 3 m above the ground
                    // means something overhead, so the spot isn't under open sky.
                    if (Physics.SphereCast(ground.point + Vector3.up * 100f, 5f, Vector3.down, out var sky, 100f, mask, QueryTriggerInteraction.Ignore)
                        && sky.point.y > ground.point.y + 3f) continue;

                    float slope = 0f;
                    bool all = true;
                    // The surroundings are sampled in 12 directions at 2.5, 5 and 7.5 m. The slope
                    // is rise over distance: a point 1 m higher at 2.5 m gives 0.4. A single
                    // missed ray clears all, ends the loop and rejects the candidate.
                    for (float around = 0f; all && around < 360f; around += 30f)
                    {
                        foreach (float r in new[] { 2.5f, 5f, 7.5f })
                        {
                            all &= Physics.Raycast(ground.point + Quaternion.Euler(0f, around, 0f) * Vector3.forward * r + Vector3.up * 4f, Vector3.down, out var near, 8f, mask, QueryTriggerInteraction.Ignore);
                            if (all) slope = Mathf.Max(slope, Mathf.Abs(near.point.y - ground.point.y) / r);
                        }
                    }
                    if (all && slope < steepest)
                    {
                        steepest = slope;
                        best = ground.point;
                    }
                }
            }
            Check("features: there's level ground under open sky to test on", () => steepest < 0.45f ? null : string.Format("the best slopes {0:0.00}", steepest));
            return steepest < 0.45f ? best : OpenSpot();
        }

        static System.Collections.IEnumerator Mount(Pegasus p, PlayerControllerB me)
        {
            // The shared keys start cleared, and Riding.Pretend hands them to the riding code, so
            // a part steers by setting keys fields, as DeathPart does with Up. Dismount clears
            // Pretend again.
            keys = default(Riding.Keys);
            Riding.Pretend = () => keys;
            p.SetRider((int)me.playerClientId);
            Net.SendInfo(p, null, null);
            yield return Wait(0.8f);
        }

        static System.Collections.IEnumerator Dismount(Pegasus p, PlayerControllerB me)
        {
            Net.Act("off", p.Id, 0ul);
            // Waits up to 3 s for the rider to be cleared and the player's movement input to be
            // given back.
            yield return Until(() => p.Rider == -1 && !me.disableMoveInput, 3f);
            Riding.Pretend = null;
            yield return Wait(0.3f);
        }

        static System.Collections.IEnumerator CoatPart(Pegasus p, PlayerControllerB me)
        {
            // The coat's texture must be the one set on the first shared material's _BaseColorMap,
            // and its width must match CoatMap.Size.
            Check("coat: it's wearing its own, and the texture is on", () =>
            {
                var look = p.Anim.Look;
                if (look == null) return "no coat";
                if (look.Number != p.Data.Coat) return "a different one";
                if (look.Texture == null || p.Anim.Skin.sharedMaterials[0].GetTexture("_BaseColorMap") != look.Texture) return "no texture";
                return look.Texture.width == CoatMap.Size ? null : "the wrong size";
            });

            int own = p.Data.Coat;
            yield return Mount(p, me);
            // The player is turned to the pegasus's yaw while riding it for the coat pictures.
            me.transform.rotation = Quaternion.Euler(0f, p.Yaw, 0f);
            var known = new List<int> { own };
            // Fourteen coat numbers are tried in turn, waiting up to 10 s for each to be ready.
            // The loop stops at the first one that isn't painted, and a picture is taken of each
            // one that is.
            foreach (int n in new[] { 33, 46, 59, 28, 15, 2, 32, 60, 25, 31, 64, 42, 17, 71 })
            {
                p.Data.Coat = n;
                known.Add(n);
                yield return Until(() => p.Anim.Look.Number == n && p.Anim.Look.Ready, 10f);
                if (p.Anim.Look.Number != n || p.Anim.Look.Texture == null)
                {
                    Check(string.Format("coat: number {0} is painted", n), () => "it isn't");
                    break;
                }
                yield return Picture(string.Format("20-coat-{0}", n), () => p.transform.position + Vector3.up * 1.4f, p.Yaw + 40f, 5f, 0.7f, false, 1f);
            }

            p.Data.Coat = own;
            yield return Until(() => p.Anim.Look.Number == own && p.Anim.Look.Ready, 10f);
            Check("coat: changing it works, and it can change back", () =>
                p.Anim.Look.Number == own && p.Anim.Look.Texture != null ? null : "it's wrong");
            // The cache check: no entry may have lost its materials, at most 6 entries may have no
            // users, and the restored coat must have exactly one user. The known list is only
            // counted for the message, made distinct because the pegasus's own coat can appear
            // twice.
            Check(string.Format("coat: only a few that nothing is wearing are kept ({0} of {1})", Model.Looks.Count, known.Distinct().Count()), () =>
            {
                if (Model.Looks.Values.Any(l => l.Materials == null)) return "a deleted one is still listed";
                if (Model.Looks.Values.Count(l => l.Users <= 0) > 6) return "too many";
                return Model.Looks[own].Users == 1 ? null : string.Format("its own has {0} users", Model.Looks[own].Users);
            });
            yield return Dismount(p, me);
        }

        static System.Collections.IEnumerator StormPart(Pegasus p, PlayerControllerB me, Vector3 spot)
        {
            // The metal scrap must be one-handed; the tool is any metal item that isn't scrap.
            var metalScrap = Any(i => i.isScrap && i.isConductiveMetal && !i.twoHanded);
            var tool = Any(i => !i.isScrap && i.isConductiveMetal);
            Check("lightning: there's metal scrap and a metal tool to test with", () =>
                metalScrap == null || tool == null ? metalScrap?.itemName + ", " + tool?.itemName : null);
            if (metalScrap == null || tool == null) yield break;
            Note("lightning: " + metalScrap.itemName + " is the metal scrap, and " + tool.itemName + " is the metal tool");

            Stand(p, spot);
            GoOutdoors(me, Beside(p, 2f));
            // Full health, so each later check can measure what a strike takes.
            p.Data.Health = 1f;
            p.Data.Food = 0.4f;
            var scrap = Spawn<GrabbableObject>(metalScrap, Beside(p, 2f), 20);
            var shovel = Spawn<GrabbableObject>(tool, Beside(p, 2.4f), 0);
            yield return Wait(1f);
            Net.Act("load", p.Id, scrap.NetworkObjectId);
            Net.Act("load", p.Id, shovel.NetworkObjectId);
            yield return Wait(1f);
            Check("lightning: both are in its bags", () => p.Packed.Contains(scrap) && p.Packed.Contains(shovel) ? null : Bags(p));

            // The stormy effect is switched on, and any inactive parents of the StormyWeather
            // object are activated. They are recorded in turnedOn so the cleanup at the end can
            // switch them off again.
            var effect = TimeOfDay.Instance.effects[(int)LevelWeatherType.Stormy];
            effect.effectEnabled = true;
            yield return Wait(1f);
            var storm = Object.FindObjectsOfType<StormyWeather>(true).FirstOrDefault();
            var turnedOn = new List<GameObject>();
            if (storm != null)
            {
                for (var t = storm.transform; t != null; t = t.parent)
                {
                    if (!t.gameObject.activeSelf)
                    {
                        t.gameObject.SetActive(true);
                        turnedOn.Add(t.gameObject);
                    }
                }
            }
            yield return Wait(0.5f);
            Check("lightning: the storm is running", () =>
                storm == null ? "there isn't one" : !storm.gameObject.activeInHierarchy ? "it's off" : null);
            if (storm == null || !storm.gameObject.activeInHierarchy) yield break;

            // The player is moved 30 m away. Random thunder is pushed 5000 s past the current
            // global time and the storm's metal list is emptied, so the strikes below only go to
            // the targets set here by hand.
            GoOutdoors(me, spot + Vector3.right * 30f);
            storm.randomThunderTime = TimeOfDay.Instance.globalTime + 5000f;
            storm.metalObjects.Clear();
            yield return Wait(1f);

            Stand(p, spot);
            // The tool is set as the target by hand; after two frames the target must already be
            // cleared, with no health lost.
            storm.targetingMetalObject = shovel;
            storm.strikeMetalObjectTimer = 3f;
            storm.hasShownStrikeWarning = false;
            yield return null;
            yield return null;
            Check("lightning: a metal tool in its bags is never a target", () => storm.targetingMetalObject == null ? null : "it is");
            yield return Wait(0.5f);
            Check("lightning: so nothing happens", () => Near(p.Data.Health, 1f, 0.001f, "health"));

            // The scrap is set as the target with the warning flag cleared; a second later it must
            // still be the target, and the warning flag must be set.
            storm.targetingMetalObject = scrap;
            storm.strikeMetalObjectTimer = 3f;
            storm.hasShownStrikeWarning = false;
            yield return Wait(1f);
            Check("lightning: metal scrap in its bags is a target, with the game's warning", () =>
                storm.targetingMetalObject != scrap ? "it isn't" : storm.hasShownStrikeWarning ? null : "no warning");
            yield return Until(() => storm.targetingMetalObject == null, 5f);
            yield return Wait(0.3f);

            Stand(p, spot);
            p.Data.Health = 1f;
            // A roof 60 by 60 m and 0.5 m thick is placed 12 m above the pegasus. SyncTransforms
            // makes physics see it at once, before the strike fires 0.2 s later with the warning
            // already marked as shown.
            var roof = Wall(p.transform.position + Vector3.up * 9f, 0f, 30f, 1f);
            roof.transform.localScale = new Vector3(60f, 0.5f, 60f);
            roof.transform.position = p.transform.position + Vector3.up * 12f;
            Physics.SyncTransforms();
            storm.targetingMetalObject = scrap;
            storm.strikeMetalObjectTimer = 0.2f;
            storm.hasShownStrikeWarning = true;
            yield return Until(() => storm.targetingMetalObject == null, 5f);
            yield return Wait(0.3f);
            float roofed = Vector3.Distance(storm.targetedStrikeAudio.transform.position, p.Pack.position);
            float kept = p.Data.Health;
            Object.DestroyImmediate(roof);
            Physics.SyncTransforms();
            Note(string.Format("lightning: with a roof, it struck {0:0.0} m away, and its health was {1:0.00}", roofed, kept));
            // A strike 8 to 14 m from the pack means it hit near the roof's height. Any other
            // distance makes the check report that the result says nothing, rather than judging
            // health.
            Check("lightning: under a roof, the strike hits the roof and the pegasus is safe", () =>
                roofed < 8f || roofed > 14f
                    ? string.Format("it struck {0:0.0} m away instead of on the roof, so this doesn't mean anything", roofed)
                    : Near(kept, 1f, 0.001f, "health"));

            Stand(p, spot);
            float before = p.Data.Health;
            storm.targetingMetalObject = scrap;
            storm.strikeMetalObjectTimer = 0.2f;
            storm.hasShownStrikeWarning = true;
            yield return Until(() => storm.targetingMetalObject == null, 5f);
            yield return Wait(0.3f);
            float off = Vector3.Distance(storm.targetedStrikeAudio.transform.position, p.transform.position + Vector3.up * 1.6f);
            Note(string.Format("lightning: it struck {0:0.0} m from the middle of its back, and its health went from {1:0.00} to {2:0.00}", off, before, p.Data.Health));
            // From 1.0 health, 0.8 taken leaves 0.2, within 0.005. The strike must also land
            // within 2.5 m of a point 1.6 m above the pegasus's origin.
            Check("lightning: it strikes the pegasus once, and takes 80% of its health", () =>
            {
                string e = Near(before - p.Data.Health, 0.8f, 0.005f, "taken");
                if (e != null) return e;
                return off < 2.5f ? null : string.Format("it struck {0:0.0} m away", off);
            });
            Check("lightning: the item and the bags are fine", () =>
                scrap != null && p.Packed.Contains(scrap) && p.Data.Bags == 8 ? null : Bags(p));

            yield return Wait(1f);
            // Cleanup: only objects this part activated are deactivated, then the stormy effect
            // and its object are switched off.
            foreach (var o in turnedOn) o.SetActive(false);
            effect.effectEnabled = false;
            if (effect.effectObject != null) effect.effectObject.SetActive(false);
            yield return Wait(1f);
        }

        static System.Collections.IEnumerator DeathPart(Pegasus p, PlayerControllerB me, Jar jar, Vector3 spot)
        {
            Stand(p, spot);
            GoOutdoors(me, Beside(p, 2f));
            p.Data.Food = 0.8f;
            p.Data.Health = 1f;
            yield return Wait(0.5f);
            int id = p.Data.Id;
            // Cargo and bag count are copied before the fall, and every saddlebag in the scene is
            // despawned. Any saddlebag found afterwards can therefore only come from the pegasus
            // dropping its own.
            var cargo = p.Packed.ToList();
            int bags = p.Data.Bags;
            foreach (var bag in Object.FindObjectsOfType<Saddlebag>())
                bag.NetworkObject.Despawn(true);

            yield return Mount(p, me);
            // Holding Up for 3 s makes it climb; the height, player health and airborne state are
            // recorded before it is hurt.
            keys.Up = true;
            yield return Wait(3f);
            keys.Up = false;
            float high = p.transform.position.y - spot.y;
            float health = me.health;
            bool flying = p.Air;
            // Right after the hurt call, the pegasus must be dying but not yet dead, with the
            // local player still riding it.
            Care.Hurt(p, 5f);
            bool dying = p.Dying && !p.Dead && p.RiderPlayer == me;
            float fastest = 0f;
            float end = Time.time + 30f;
            // Up to 30 s, frame by frame, the fastest downward speed is tracked until it is dead.
            while (Time.time < end && !p.Dead)
            {
                fastest = Mathf.Max(fastest, -p.Vel.y);
                yield return null;
            }
            yield return Wait(0.5f);
            Riding.Pretend = null;

            Note(string.Format("death: it was {0:0.0} m up with {1} items and {2} bags, and came down at up to {3:0.0} m/s", high, cargo.Count, bags, fastest));
            // A safe landing means it started at least 4 m up, came down at no more than 5 m/s,
            // the player lost no health, and the player is off with movement given back.
            Check("death: in the air, it lands its rider safely first", () =>
            {
                if (!flying || high < 4f) return "it wasn't flying";
                if (!dying) return "it died straight away";
                if (fastest > 5f) return string.Format("{0:0.0} m/s", fastest);
                if (me.health < health) return "they were hurt";
                return !me.disableMoveInput && p.Rider < 0 ? null : "they're still on it";
            });
            Check("death: then it dies, and it's gone for good", () =>
            {
                if (!p.Dead || p.Dying) return "it isn't dead";
                if (p.Air) return "it's in the air";
                if (Store.All.ContainsKey(id)) return "it's still in the list";
                if (jar.HomeOf == id) return "its jar is still its home";
                if (Riding.CanMount(me, p)) return "it can be ridden";
                return p.Anim.Current != "die" ? p.Anim.Current : null;
            });
            yield return Wait(2f);

            var dropped = Object.FindObjectsOfType<Saddlebag>();
            // Every cargo item must still exist, be grabbable and lie within 5 m. The dropped
            // saddlebag count must equal the bag count it had, and it must no longer wear any.
            Check("death: its cargo and its bags are left there, and can be used again", () =>
            {
                if (cargo.Count == 0) return "there wasn't any cargo";
                if (cargo.Any(g => g == null || !g.grabbable || Vector3.Distance(g.transform.position, p.transform.position) > 5f)) return "some cargo is missing";
                if (dropped.Length != bags || dropped.Any(b => !b.grabbable || Vector3.Distance(b.transform.position, p.transform.position) > 5f))
                    return string.Format("{0} of {1} bags", dropped.Length, bags);
                return p.Anim.Bags.Count > 0 ? "it's still wearing some" : null;
            });
            yield return Picture("28-dead", () => p.transform.position + Vector3.up * 0.6f, p.Yaw + 60f, 4f, 3.2f, true, 0.3f);

            // Closing the jar on the dead pegasus must leave the jar empty (-1). The cleanup then
            // despawns the cargo and bags that are still spawned.
            Net.Act("close", jar.NetworkObjectId, p.Id);
            yield return Wait(0.5f);
            Check("death: it can't go in a jar", () => jar.Peg != -1 ? string.Format("the jar holds {0}", jar.Peg) : null);

            foreach (var g in cargo)
                if (g != null && g.IsSpawned) g.NetworkObject.Despawn(true);
            foreach (var b in dropped)
                if (b != null && b.IsSpawned) b.NetworkObject.Despawn(true);
        }

        static void SoundPart()
        {
            // Each named sound is built and must have at least 2000 samples, no NaN, and no sample
            // above 0.9. Its peak must be at least 0.3 and its mean level at least 0.004. The
            // first and last samples must be within 0.01 of zero, and a second build must match it
            // sample for sample.
            Check("sounds: every one is made, isn't too loud, and doesn't start or end with a click", () =>
            {
                foreach (string name in Sounds.Names)
                {
                    float[] d = Sounds.Make(name);
                    if (d.Length < 2000 || d.Any(v => float.IsNaN(v) || Mathf.Abs(v) > 0.9f)) return name + " is too short or too loud";
                    if (d.Max(v => Mathf.Abs(v)) < 0.3f || d.Average(v => Mathf.Abs(v)) < 0.004f) return name + " is nearly silent";
                    if (Mathf.Abs(d[0]) > 0.01f || Mathf.Abs(d[d.Length - 1]) > 0.01f) return name + " clicks";
                    if (!d.SequenceEqual(Sounds.Make(name))) return name + " is different each time";
                }
                return null;
            });
            Note(string.Format("sounds: {0} played during the test", Sounds.Played));
            // More than 50 sounds must have played over the whole run.
            Check("sounds: they played", () => Sounds.Played <= 50 ? string.Format("only {0}", Sounds.Played) : null);
        }

        /// <summary>Shows the local player's own body to the camera, or hides it again.</summary>
        static void ShowBody(PlayerControllerB me, bool show)
        {
            // The body's layer is saved when showing and put back when hiding, so each hide should
            // follow a show. Otherwise the layer set is whatever bodyLayer held last.
            if (show) bodyLayer = me.thisPlayerModel.gameObject.layer;
            me.thisPlayerModel.gameObject.layer = show ? 0 : bodyLayer;
            me.thisPlayerModel.shadowCastingMode = show ? ShadowCastingMode.On : ShadowCastingMode.ShadowsOnly;
            me.thisPlayerModelArms.enabled = !show;
            if (me.localVisor != null)
                foreach (var r in me.localVisor.GetComponentsInChildren<Renderer>(true))
                    r.forceRenderingOff = show;
        }

        /// <summary>
        /// Builds a solid cube on the Room layer. Its centre sits at `at` plus half the height
        /// minus 1 m, so its base is 1 m below `at`. It is wide by high and 0.4 m thick, with a new
        /// material from Plugin.Shader made on each call.
        /// </summary>
        static GameObject Wall(Vector3 at, float yaw, float wide, float high)
        {
            var wall = GameObject.CreatePrimitive(PrimitiveType.Cube);
            wall.name = "PegasusTestWall";
            wall.layer = LayerMask.NameToLayer("Room");
            wall.transform.position = at + Vector3.up * (high / 2f - 1f);
            wall.transform.rotation = Quaternion.Euler(0f, yaw, 0f);
            wall.transform.localScale = new Vector3(wide, high, 0.4f);
            wall.GetComponent<MeshRenderer>().sharedMaterial = new Material(Plugin.Shader);
            return wall;
        }
    }
}
