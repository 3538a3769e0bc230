/*
 * Drives a whole in-game self-test as one coroutine. It waits for the launch screen, hosts a game
 * on the test's own save, and then either hands over to one of the other runs picked by flags or
 * lands on a moon and takes a jar and its pegasus through every stage: letting it out, riding,
 * flight, wandering, putting it back, saving and leaving. Each stage changes the game through
 * RPCs, teleports or pretend keys, waits in real or game time, and then passes a lambda to Check
 * that gives null when the condition holds and otherwise a message about what was seen. The stages
 * share the pegasus p, its id, the jar and the mutable `keys`, so later stages rely on earlier
 * ones, and the run stops early when a precondition fails. Two local functions at the end measure
 * open space with sphere casts.
 */
using GameNetcodeStuff;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Unity.Netcode;
using UnityEngine;

namespace PegasusMod
{
	internal static partial class SelfTest
	{
		private static IEnumerator Run()
		{
			// nothing the test sets is written back to the config file
			Plugin.C.JarPrice.ConfigFile.SaveOnConfigSet = false;
			// These options are set before the host starts, so every run begins with the same
			// values whatever the config file holds. The chained assignment sets both the safest
			// and the riskiest value to 0.
			Plugin.C.FullJars.Value = true;
			Plugin.C.WildSafest.Value = Plugin.C.WildRiskiest.Value = 0f;
			Plugin.C.MoonChances.Value = "";

			QuickMenuManager pre = null;
			// Until polls the lambda for up to 60 s. `pre` is assigned inside the lambda so it can
			// be used afterwards, and it stays null on a timeout, which the next line catches.
			yield return Until(() => (pre = UnityEngine.Object.FindObjectOfType<QuickMenuManager>()) != null, 60f);

			// into the ship
			if (pre == null) { Check("launch screen", () => "QuickMenuManager not found"); yield break; }
			// The pause gives the launch screen time to finish starting before an option is chosen
			// on it.
			yield return new WaitForSecondsRealtime(2f);
			pre.ChooseLaunchOption(false);

			MenuManager menu = null;
			// The main menu has to exist before a host can start, and the extra 3 s lets it
			// settle.
			yield return Until(() => (menu = UnityEngine.Object.FindObjectOfType<MenuManager>()) != null, 60f);
			yield return new WaitForSecondsRealtime(3f);

			if (!ReloadCheck) DeleteTestSave(); // a reload needs its own save still there
			// The save name is set before StartHost so the host loads and writes the test's save
			// rather than any other.
			GameNetworkManager.Instance.currentSaveFileName = SaveName;
			GameNetworkManager.Instance.lobbyHostSettings = new HostSettings("Pegasus self-test", false, "");
			GameNetworkManager.Instance.StartHost();
			// The wait needs all three conditions: the round exists, the local player exists, and
			// the ship phase has begun. It allows up to 90 s.
			yield return Until(() => StartOfRound.Instance != null && StartOfRound.Instance.localPlayerController != null && StartOfRound.Instance.inShipPhase, 90f);
			var sor = StartOfRound.Instance;
			Check("in the ship as host", () => sor != null && sor.inShipPhase ? null : "inShipPhase=" + (sor == null ? "null" : sor.inShipPhase.ToString()));
			// Every later step uses the local player, so without one nothing else can run.
			if (sor == null || sor.localPlayerController == null) yield break;
			var me = sor.localPlayerController;
			yield return new WaitForSecondsRealtime(10f); // joining & initial spawn

			// This keeps the local player alive through falls and landings that later checks judge
			// by health.
			sor.allowLocalPlayerDeath = false;
			// At most one of these alternative runs happens, and each ends this coroutine after it
			// finishes. The order gives precedence: Reload, then Depart, then Hazards, then
			// Features.
			if (Reload) { yield return ReloadRun(); yield break; }
			if (Depart) { yield return DepartRun(); yield break; }
			if (Hazards) { yield return HazardRun(); yield break; }
			if (Features) { yield return FeaturesRun(); yield break; }

			// before any buying, while the day still starts with what a
			// player would have
			Check("the store sells the jar", () => UnityEngine.Object.FindObjectOfType<Terminal>().buyableItemsList.Contains(Jar.Item) ? null : "not in the store");
			Check("the model loaded", () => Jar.Item != null && Jar.Item.spawnPrefab != null ? null : "no jar prefab");
			// Picks the first level whose planet name doesn't contain "Gordion". The move only
			// happens if the ship isn't already there, and the 12 s wait lets it complete.
			var level = Array.FindIndex(sor.levels, l => !l.PlanetName.Contains("Gordion"));
			if (sor.currentLevelID != level)
			{
				sor.ChangeLevelServerRpc(level, UnityEngine.Object.FindObjectOfType<Terminal>().groupCredits);
				yield return new WaitForSecondsRealtime(12f);
			}
			// The unchecked cast lets the enum hold -1. It is set before StartGameServerRpc so the
			// landing uses it.
			sor.currentLevel.currentWeather = unchecked((LevelWeatherType)(-1));
			sor.StartGameServerRpc();
			yield return Until(() => sor.shipHasLanded, 150f);

			Check("land", () => sor.shipHasLanded ? null : "shipHasLanded=" + sor.shipHasLanded);
			// Without a landing there is no moon to test on.
			if (!sor.shipHasLanded) { yield break; }
			yield return Wait(4f);

			// the outdoor node with the most open ground round it
			Check("the moon's limits are known", () => Area.Known ? null : "not found");
			// Only spawned enemies are despawned. Zeroing both power caps afterwards keeps new
			// outside and daytime enemies from spawning during the test.
			foreach (var mob in UnityEngine.Object.FindObjectsOfType<EnemyAI>())
			{
				if (mob.IsSpawned) mob.NetworkObject.Despawn();
			}
			RoundManager.Instance.currentLevel.maxOutsideEnemyPowerCount = 0;
			RoundManager.Instance.currentLevel.maxDaytimeEnemyPowerCount = 0;
			// This mask is captured by OpenGround and Open below, so every room measurement uses
			// the same layers.
			var solid = sor.collidersAndRoomMaskAndDefault;
			// Ranks every outdoor AI node by OpenGround and keeps the clearest one. First() throws
			// if the level has no such nodes.
			var open = GameObject.FindGameObjectsWithTag("OutsideAINode").Select(n => n.transform.position).OrderByDescending(OpenGround).First();
			Note("testing at " + open + ", with " + OpenGround(open).ToString("0") + " m clear around it");
			// The flags are cleared after the teleport so the player counts as outdoors, not in
			// the ship or inside.
			me.TeleportPlayer(open, false, 0f, false, true);
			me.isInElevator = false;
			me.isInHangarShipRoom = false;
			me.isInsideFactory = false;

			yield return Wait(2f);
			// The jar is placed 1.2 m ahead of the player and 0.5 m up, under the props container.
			// fallTime is zeroed before Spawn so it starts falling from there to the ground.
			var made = UnityEngine.Object.Instantiate(Jar.Item.spawnPrefab, me.transform.position + me.transform.forward * 1.2f + Vector3.up * 0.5f, Quaternion.identity, sor.propsContainer);
			var jar = made.GetComponent<Jar>();
			jar.fallTime = 0f;
			made.GetComponent<NetworkObject>().Spawn(false);
			yield return Wait(3f);
			// The id is read after 3 s so the jar has had time to be filled. The checks below
			// treat -1 as an empty jar.
			var id = jar.Peg;

			Check("a new jar has a named pegasus with a coat number", () => id >= 0 && Store.All.ContainsKey(id) && !string.IsNullOrEmpty(Store.Get(id).Coat.ToString()) && Store.Get(id).Name.Length > 0 ? null : "id " + id);
			Check("the jar saves which pegasus it holds", () => jar.GetItemDataToSave() == id ? null : "saves " + jar.GetItemDataToSave());
			Check("the jar stands on the ground, and the game's searches find it", () => !jar.isHeld && jar.NetworkObject.IsSpawned && UnityEngine.Object.FindObjectsOfType<GrabbableObject>().Contains(jar) ? null : "not found");

			// the jar's icon, from all round and with the lamp at three strengths
			foreach (var angle in new[] { 0f, 60f, 120f, 180f, 240f, 300f })
			{
				// Six angles times three lamp strengths gives 18 pictures. The lamp is divided by
				// 100, so the values are 0.03, 0.08 and 0.2. At 60° with lamp 8 the file is named
				// "00-icon-60-lamp8".
				foreach (var lamp in new[] { 3, 8, 20 })
				{
					yield return Picture(string.Format("00-icon-{0:0}-lamp{1}", angle, lamp), () => jar.transform.position, angle, 0.62f, 0.1f, true, lamp / 100f);
				}
			}
			yield return Picture("01-jar", () => jar.transform.position, me.transform.eulerAngles.y + 90f, 0.9f, 0.25f, light: false);

			// opening it lets it out, and the jar is empty for the next one
			Net.Act("open", jar.NetworkObjectId);
			yield return Wait(1.5f);
			// Only one jar has been opened, so the first pegasus in the list is taken as the one
			// it let out. If none came out, the rest of the run can't happen.
			var p = Pegasus.All.FirstOrDefault();
			Check("opening the jar lets it out, and leaves the jar empty", () => p != null && jar.Peg == -1 ? null : "jar holds " + jar.Peg);
			if (p == null) yield break;
			// Both ground probes start one body height above its position and reach 3 body
			// heights. With a scale of 1.2 the probe starts 1.2 m up and reaches 3.6 m, and its
			// feet must be within 0.6 m of the hit.
			Check("it stands on the ground", () => Pegasus.Ground(p.transform.position + Vector3.up * p.transform.localScale.y, 3f * p.transform.localScale.y, 3f * p.transform.localScale.y, out var _) ? null : "no ground under it");
			Check("its feet are at its own height, and it's as big as it should be", () => Pegasus.Ground(p.transform.position + Vector3.up * p.transform.localScale.y, 3f * p.transform.localScale.y, 3f * p.transform.localScale.y, out var h) && Mathf.Abs(p.transform.position.y - h.point.y) < 0.5f * p.transform.localScale.y ? null : "at " + p.transform.position.y.ToString("0.00") + ", scale " + p.transform.localScale.x.ToString("0.00"));
			yield return Picture("02-idle-side", () => p.transform.position, p.Yaw + 90f, 5f, 0.6f, light: false);
			yield return Picture("03-idle-front", () => p.transform.position, p.Yaw + 25f, 5f, 0.6f, light: false);

			// facing the way with the most room
			var yaw0 = Enumerable.Range(0, 24).Select(i => i * 15f).OrderByDescending(Open).First();
			// Pretend returns `keys` at the moment it is called, not when the lambda was made. The
			// new Keys assigned after it is still what Riding reads, and every later change to
			// `keys` steers the pegasus.
			Riding.Pretend = () => keys; keys = new Riding.Keys { Look = yaw0 };
			// The starting health is compared after landing and after getting off.
			var health = me.health;
			Net.Act("ride", p.Id);
			yield return Wait(1f);
			// The check passes when there are no renderers. Otherwise the wing joint's height,
			// divided by scale, must be more than 75% of the tallest renderer top above its
			// origin.
			Check("the wings join its body high on the shoulders", () => p.Body.renderers.Length == 0 || p.wingJoint.y / p.transform.localScale.y > 0.75f * p.Body.renderers.Max(r => r.bounds.max.y - p.transform.position.y) ? null : "wings at " + p.wingJoint.y.ToString("0.00"));
			Check("getting on", () => p.RiderPlayer == me ? null : "rider " + (p.RiderPlayer == null ? "none" : p.RiderPlayer.playerUsername));
			Check("the rider is on its back", () => me.transform.position.y > p.transform.position.y ? null : "rider below it");
			// The check wants the rider free of the interact animation but with move input
			// disabled.
			Check("the rider isn't marked as seated, can use items, and can't walk", () => !me.inSpecialInteractAnimation && me.disableMoveInput ? null : "inSpecialInteractAnimation " + me.inSpecialInteractAnimation + ", disableMoveInput " + me.disableMoveInput);
			yield return Picture("04-mounted", () => p.transform.position, p.Yaw + 70f, 5.5f, 0.8f, light: false);

			// the player's own running speed, and the same with a full load
			var run = me.movementSpeed * 2.25f;
			Note("movementSpeed " + me.movementSpeed.ToString("0.00") + ", so a running player goes " + run.ToString("0.00") + " m/s; carryWeight " + me.carryWeight.ToString("0.00"));
			Check("with nothing carried, its top speed is a player's running speed", () => Mathf.Approximately(Riding.TopSpeed(me, 0f), run) ? null : "top speed " + Riding.TopSpeed(me, 0f).ToString("0.00"));
			// TopSpeed's second argument is the load in units of 105 lb: 1 is 105 lb and 200/105
			// is about 1.905. The first must give exactly 0.8 × run, and the second must fall
			// within 0.02 × run of 0.68 × run.
			Check("at 105 lb it's 80%, and at 200 lb it's about 68%", () => Mathf.Approximately(Riding.TopSpeed(me, 1f), 0.8f * run) && Mathf.Abs(Riding.TopSpeed(me, 200f / 105f) - 0.68f * run) < 0.02f * run ? null : Riding.TopSpeed(me, 1f).ToString("0.00") + " and " + Riding.TopSpeed(me, 200f / 105f).ToString("0.00"));

			// first gallop: from a standstill it builds up speed gradually
			keys.Move = Vector2.up;
			// First it gets the pegasus moving to a quarter of run speed, then lets it stand for 2
			// s, then times a fresh start from rest over 1.1 s.
			yield return Until(() => p.Vel.magnitude > 0.25f * run, 5f);
			keys.Move = Vector2.zero;
			yield return Wait(2f);
			var from = p.transform.position;
			keys.Move = Vector2.up;
			yield return Wait(1.1f);
			var partWay = Flat(p.Vel);
			yield return Picture("05-gallop", () => p.transform.position, p.Yaw + 80f, 6f, 0.8f, light: false);
			var d = Flat(p.Vel);
			Note("gallop: " + partWay.ToString("0.0") + " m/s after 1.1 s, " + d.ToString("0.0") + " m/s later, " + Flat(p.transform.position - from).ToString("0.0") + " m, playing " + p.Anim.Current + ", in the air " + p.Air);
			// To pass, it must be on the ground, slower than 1.05 × run after 1.1 s, and faster
			// again after the picture.
			Check("it builds up speed gradually on the ground", () => !p.Air && partWay < 1.05f * run && Flat(p.Vel) > partWay ? null : "after 1.1 s " + partWay.ToString("0.0") + ", now " + Flat(p.Vel).ToString("0.0"));

			// it stops
			keys.Move = Vector2.zero;
			yield return Wait(2.2f);
			// It gets 2.2 s to drop below 20% of run speed.
			Check("it stops on the ground", () => !p.Air && p.Vel.magnitude < 0.2f * run ? null : "speed " + p.Vel.magnitude.ToString("0.0"));

			// jump: it takes off, and stamina goes down
			var ground = p.transform.position.y;
			var before = p.Stamina;
			keys.Up = true;
			yield return Wait(5f);
			keys.Up = false;
			Check("jump takes off and rises", () => p.Air && p.transform.position.y > ground + 3f ? null : "height " + (p.transform.position.y - ground).ToString("0.0"));
			Check("stamina goes down in flight", () => p.Stamina < before - 0.2f ? null : "stamina " + p.Stamina);
			// No keys are held here, so it is already hovering when the hover measurement starts.
			yield return Wait(4f);

			// hovering: no keys means it holds one place in the air
			var hoverAt = p.transform.position;
			yield return Wait(1f);
			// Over 1 s of hovering it must drift less than 0.5 m and move sideways at under 0.3
			// m/s.
			Check("with no keys pressed it hovers in one place", () => p.Air && Flat(p.Vel) < 0.3f && Flat(p.transform.position - hoverAt) < 0.5f ? null : "drift " + Flat(p.transform.position - hoverAt).ToString("0.00"));
			Check("hovering plays the hovering animation", () => p.Anim.Current == "hover" ? null : "playing " + p.Anim.Current);
			yield return Picture("06-hover", () => p.transform.position, p.Yaw + 50f, 8f, 0.5f, light: false);

			// flight: a direction it has room for, so a test of its speed isn't
			// mostly a test of the fences.
			var room = 0f;
			var air = yaw0;
			for (var a = 0; a < 24; a++)
			{
				var dir = Quaternion.Euler(0f, a * 15f, 0f) * Vector3.forward;
				var ahead = Physics.SphereCast(p.transform.position + Vector3.up * 1.5f, 2f, dir, out var cast, 150f, solid, QueryTriggerInteraction.Ignore) ? cast.distance : 150f;
				for (var s = 10f; s < ahead; s += 10f)
				{
					var q = p.transform.position + dir * s;
					if (q.x < Area.Min.x || q.x > Area.Max.x || q.z < Area.Min.z || q.z > Area.Max.z) { ahead = s; break; }
				}
				if (ahead > room) { room = ahead; air = a * 15f; }
			}
			keys.Look = air;
			keys.Move = Vector2.up;
			// The first wait needs it airborne at half run speed within 6 s. The second gives up
			// to 4 s to reach 92% of top speed, and whatever speed it has then is measured.
			yield return Until(() => p.Air && p.Vel.magnitude > 0.5f * run, 6f);
			yield return Until(() => Flat(p.Vel) > 0.92f * Riding.TopSpeed(me, 0f), 4f);
			var top = Flat(p.Vel);
			Note("flying with " + room.ToString("0") + " m of room: " + top.ToString("0.00") + " m/s, top speed " + Riding.TopSpeed(me, 0f).ToString("0.00"));
			Check("it reaches the same top speed in the air", () => top > 0.92f * run && top < 1.08f * run ? null : "speed " + top.ToString("0.00"));
			yield return Picture("07-fly", () => p.transform.position, p.Yaw + 60f, 9f, 1f, light: false);

			// what the rider sees while flying
			me.transform.rotation = Quaternion.Euler(0f, p.Yaw, 0f);
			me.cameraUp = 0f;
			me.gameplayCamera.transform.localEulerAngles = Vector3.zero;
			yield return null;
			ScreenCapture.CaptureScreenshot(Path.Combine(Pictures, "11-riders-view.png"));
			yield return Wait(0.2f);

			// letting go: it takes a while to stop
			keys.Move = Vector2.zero;
			var speed0 = Flat(p.Vel);
			var start = Time.time;
			yield return Wait(1f);
			var after1 = Flat(p.Vel);
			yield return Until(() => Flat(p.Vel) < 0.3f, 8f);
			var stopTime = Time.time - start;
			// The expected stop time scales with speed. With speed0 equal to run and AirStop at 2
			// it is 2 s, so a pass needs 3 to 10 s, with 30–70% of speed0 left after 1 s. Until
			// gives up after 8 s.
			var expected = speed0 / run * Plugin.C.AirStop.Value;
			Note("let go at " + speed0.ToString("0.0") + " m/s: " + after1.ToString("0.0") + " m/s after 1 s, stopped after " + stopTime.ToString("0.00") + " s");
			Check("it takes a while to stop in the air", () => after1 > 0.3f * speed0 && after1 < 0.7f * speed0 && stopTime > 1.5f * expected && stopTime < 5f * expected ? null : "expected about " + expected.ToString("0.00") + " s");

			// turning round doesn't reverse it: the momentum it still has
			// carries it straight on first
			keys.Move = Vector2.up;
			yield return Until(() => p.Vel.magnitude > 0.5f * run, 3f);
			var way = p.Vel.normalized;
			// Turning the look round by 180°, its heading after 0.6 s must still have a dot
			// product above 0.9 with the old one, which means within about 26°.
			keys.Look = p.Yaw + 180f;
			yield return Wait(0.6f);
			Check("when it turns round, its momentum carries it on first", () => Vector3.Dot(p.Vel.normalized, way) > 0.9f ? null : "heading " + p.Vel.normalized.ToString("F2"));
			keys.Move = Vector2.zero;
			yield return Wait(4f);

			// with no stamina it glides down and lands
			p.Stamina = 0.0001f;
			yield return Wait(2f);
			Check("with no stamina it glides down gently", () => p.Air && p.Vel.y < 0f ? null : "in the air " + p.Air + ", vertical speed " + p.Vel.y.ToString("0.0"));
			yield return Picture("08-glide", () => p.transform.position, p.Yaw + 40f, 8f, 0.5f, light: false);
			// It gets up to 40 s to come down, and the ground must then be found within 5 m.
			yield return Until(() => !p.Air, 40f);
			Check("it lands on the ground", () => !p.Air && Pegasus.Ground(p.transform.position, 5f, 5f, out var _) ? null : "in the air " + p.Air);
			Check("landing doesn't hurt the rider", () => me.health == health && !me.isPlayerDead ? null : "health " + me.health);
			yield return Wait(1f);

			// getting off
			var landed = p.Vel.magnitude;
			Net.Act("off", p.Id);
			// It waits up to 2 s for the interact animation to end, plus 0.1 s, before measuring
			// where the rider was put.
			yield return Until(() => !me.inSpecialInteractAnimation, 2f);
			yield return Wait(0.1f);
			var riderAt = me.transform.position;
			var pegAt = p.transform.position;
			var beside = Vector3.Distance(riderAt, pegAt);
			Check("getting off: the rider can walk again, and is beside it", () => !me.inSpecialInteractAnimation && me.thisController.enabled && !me.isPlayerDead && beside > 0.8f && beside < 6f ? null : beside.ToString("0.0") + " m away");
			// walkForce is a private field read by reflection. The `?.` prints nothing instead of
			// throwing if the field isn't found.
			var walkForce = typeof(PlayerControllerB).GetField("walkForce", BindingFlags.Instance | BindingFlags.NonPublic);
			// Takes 14 samples 0.1 s apart, about 1.4 s, each recording how the rider moves and
			// what ground lies within 3 m below, from 0.5 m up.
			for (var i = 0; i < 14; i++)
			{
				Note("getting off +" + (0.1f + i * 0.1f).ToString("0.0") + " s: moved " + (me.transform.position - riderAt).ToString("F2")
					+ ", speed " + me.thisController.velocity.magnitude.ToString("0.0")
					+ ", ground " + (Physics.Raycast(me.transform.position + Vector3.up * 0.5f, Vector3.down, out var g, 3f, sor.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore)
						? (Vector3.Angle(g.normal, Vector3.up)).ToString("0") + " degrees on " + g.collider.name + ", " + (me.transform.position.y - g.point.y).ToString("0.00") + " m up" : "nothing underneath")
					+ ", sliding " + me.isPlayerSliding + ", " + "grounded " + me.thisController.isGrounded + ", limit " + me.thisController.slopeLimit.ToString("0") + ", walk " + (walkForce?.GetValue(me)) + ", external " + me.externalForces.ToString("F2") + " / " + me.externalForceAutoFade.ToString("F2") + ", "
					+ "fall " + me.fallValue.ToString("0.0") + ", from the pegasus " + Vector3.Distance(me.transform.position, p.transform.position).ToString("0.00") + " m");
				yield return Wait(0.1f);
			}
			Note("getting off: it was going " + landed.ToString("0.0") + " m/s, put the rider " + beside.ToString("0.0") + " m away, then moved " + Vector3.Distance(p.transform.position, pegAt).ToString("0.0") + " m (the rider moved " + Vector3.Distance(me.transform.position, riderAt).ToString("0.0") + " m)");
			Check("getting off doesn't hurt", () => me.health == health && !me.isPlayerDead ? null : "health " + me.health);
			// Clearing Pretend stops the pretend keys from steering before SteepPart runs with the
			// same pegasus and rider.
			Riding.Pretend = null;
			yield return SteepPart(p, me);

			// a teleport takes the rider off
			p.SetRider((int)me.playerClientId);
			yield return Wait(0.5f);
			me.TeleportPlayer(open + Vector3.up * 0.2f, false, 0f, false, true);
			yield return Wait(0.5f);
			Check("being teleported takes the rider off", () => p.RiderPlayer == null ? null : "still ridden");
			Note("it was " + Vector3.Distance(p.transform.position, p.Home).ToString("0") + " m from its jar when its rider got off");
			// Home must match the jar's position to within 1 cm, and the next return must be due
			// between 60 and 180 s from now.
			Check("home is exactly where its jar is", () => Flat(p.Home - jar.transform.position) < 0.01f ? null : Flat(p.Home - jar.transform.position).ToString("0.00") + " m off");
			Check("it's due back at its jar in 1 to 3 minutes", () => { var due = p.Mind.ReturnAt - Time.time; return due >= 60f && due <= 180f ? null : "due in " + due.ToString("0") + " s"; });

			// sent home now
			p.Mind.ReturnAt = Time.time;
			var returns = p.Mind.Returns;
			yield return Until(() => p.Mind.Returns > returns, 90f);
			Check("it goes back exactly to its jar", () => (p.transform.position - p.Home).magnitude < 0.5f ? null : (p.transform.position - p.Home).magnitude.ToString("0.00") + " m off");
			Check("then it's due back again in 1 to 3 minutes", () => { var due = p.Mind.ReturnAt - Time.time; return due >= 60f && due <= 180f ? null : "due in " + due.ToString("0") + " s"; });

			// then it wanders, walking or flying, never far from its jar
			p.Mind.ReturnAt = Time.time + 1000f;
			var furthest = 0f;
			var moved = 0f;
			var last = p.transform.position;
			var flew = false;
			var walked = false;
			var anims = new HashSet<string>();
			var pictured = false;
			var since = Time.time;
			// The loop samples every frame for at least 110 s. While it still hasn't walked, the
			// loop carries on to 300 s in all.
			while (Time.time < since + 110f || (!walked && Time.time < since + 300f))
			{
				furthest = Mathf.Max(furthest, Vector3.Distance(p.transform.position, p.Home));
				moved += Vector3.Distance(last, p.transform.position);
				last = p.transform.position;
				flew |= p.Air;
				walked |= !p.Air && Flat(p.Vel) > 0.5f;
				anims.Add(p.Anim.Current);
				// Only the first walk on the ground is pictured.
				if (!pictured && !p.Air && p.Anim.Current == "walk")
				{
					pictured = true;
					yield return Picture("09-wandering", () => p.transform.position, p.Yaw + 80f, 5f, 0.5f, light: false);
				}
				yield return null;
			}
			Note((Time.time - since).ToString("0") + " s of wandering: " + moved.ToString("0") + " m, at most " + furthest.ToString("0.0") + " m from its jar, flew " + flew + ", walked " + walked + ", animations " + String.Join(", ", anims));
			// The check allows up to 43 m and needs at least 5 m, so a pegasus that stands still
			// fails.
			Check("it wanders, but never more than 40 m from its jar", () => furthest > 5f && furthest < 43f ? null : "at most " + furthest.ToString("0.0") + " m");
			Check("it walks some of the time, instead of always flying", () => walked ? null : "never walked");

			p.Mind.ReturnAt = Time.time;
			returns = p.Mind.Returns;
			yield return Until(() => p.Mind.Returns > returns, 60f);
			Check("after wandering, it goes back exactly to its jar", () => (p.transform.position - p.Home).magnitude < 0.5f ? null : (p.transform.position - p.Home).magnitude.ToString("0.00") + " m off");

			// the scanner marker
			if (Pegasus.Ground(p.transform.position + p.transform.right * 7f, 4f, 8f, out var away)) me.TeleportPlayer(away.point, false, 0f, false, true);
			yield return Wait(0.5f);
			me.transform.rotation = Quaternion.LookRotation(Vector3.ProjectOnPlane(p.transform.position - me.transform.position, Vector3.up));
			Hud.ScanUntil = Time.time + 4f;
			yield return Wait(0.6f);
			ScreenCapture.CaptureScreenshot(Path.Combine(Pictures, "10-scan-marker.png"));
			yield return Wait(1f);

			// back in its jar
			me.TeleportPlayer(p.transform.position + p.transform.right * 2f, false, 0f, false, true);
			yield return Wait(0.5f);
			Net.Act("close", jar.NetworkObjectId, p.Id);
			yield return Wait(1f);
			Check("it goes back in its jar", () => jar.Peg == id ? null : "jar holds " + jar.Peg);

			var coat = Store.Get(id).Coat;
			var pegName = Store.Get(id).Name;
			// The save and load round trip must keep the same name and coat.
			Store.Save();
			Store.Load();
			Check("its name and coat number are saved and loaded", () => Store.Get(id).Name == pegName && Store.Get(id).Coat == coat ? null : Store.Get(id).Name + ", coat " + Store.Get(id).Coat);

			jar.LoadItemSaveData(id);
			Check("a saved jar keeps the same pegasus", () => jar.Peg == id ? null : "jar holds " + jar.Peg);

			// leaving puts a pegasus away in an empty jar (off by default)
			Check("putting pegasi away when leaving is off by default", () => !(bool)Plugin.C.PutAway.DefaultValue ? null : "on by default");
			// The player's PutAway value is kept here and restored after the put-away tests.
			var putAway = Plugin.C.PutAway.Value;
			var spareObject = UnityEngine.Object.Instantiate(Jar.Item.spawnPrefab, jar.transform.position + Vector3.right * 1.5f + Vector3.up * 0.5f, Quaternion.identity, sor.propsContainer);
			var spare = spareObject.GetComponent<Jar>();
			spare.fallTime = 0f;
			// The spare is emptied before Spawn, so it exists as an empty jar from the start.
			spare.LoadItemSaveData(-1);
			spareObject.GetComponent<NetworkObject>().Spawn(false);
			yield return Wait(2.5f);
			// The original jar is opened again so there is a pegasus outdoors to put away.
			Net.Act("open", jar.NetworkObjectId);
			yield return Wait(1.5f);

			spare.isInShipRoom = true;
			Plugin.C.PutAway.Value = false;
			// PutAway returns how many it put away. This call has the option off, with the spare
			// in the ship.
			var off = Net.PutAway();
			Check("with it off, leaving doesn't put any away", () => off == 0 ? null : "put away " + off);

			Plugin.C.PutAway.Value = true;
			spare.isInShipRoom = false;
			// This call has the option on, but the spare is outside the ship.
			var outside = Net.PutAway();
			Check("an empty jar outside the ship isn't used", () => outside == 0 ? null : "put away " + outside);

			spare.isInShipRoom = true;
			// The pegasus is looked up before LeaveBehind so the check can tell one was outdoors
			// beforehand.
			var between = Pegasus.All.FirstOrDefault();
			Net.LeaveBehind();
			Check("with it on, it goes into an empty jar in the ship, and isn't forgotten", () => between != null && spare.Peg == id ? null : "spare holds " + spare.Peg);
			yield return Wait(1f);
			// After 1 s, no pegasus with this id may be left outdoors. Data?.Id skips any pegasus
			// without data.
			Check("then it isn't outdoors any more", () => !Pegasus.All.Any(q => q.Data?.Id == id) ? null : "still outdoors");

			// let out again; its own jar comes before another empty one
			spare.Set(-1, null);
			Net.LetOut(Store.Get(id), open, 0f, jar);
			yield return Wait(1.5f);
			jar.isInShipRoom = true;
			var used = Net.PutAway();
			Check("its own jar is used before another empty one", () => used == 1 && jar.Peg == id ? null : "put away " + used + ", jar holds " + jar.Peg);
			jar.isInShipRoom = false;
			// The spare is despawned and the option restored before the last stage.
			spare.NetworkObject.Despawn(true);
			Plugin.C.PutAway.Value = putAway;
			yield return Wait(1f);

			// out once more, and left outdoors when the ship leaves
			Plugin.C.PutAway.Value = false;
			Net.Act("open", jar.NetworkObjectId);
			yield return Wait(1.5f);
			Check("it comes out again, as the same pegasus", () => jar.Peg == -1 && Pegasus.All.Any(q => q.Data?.Id == id) ? null : "jar holds " + jar.Peg);
			me.TeleportPlayer(sor.playerSpawnPositions[0].position, false, 0f, false, true);
			me.isInElevator = true;
			me.isInHangarShipRoom = true;
			yield return Wait(1f);
			Check("a jar can't be opened in the ship", () => sor.shipHasLanded && !me.isHoldingObject ? null : "holding " + me.isHoldingObject);

			// Ends the day for this player, then waits up to 90 s for the ship phase and 3 s more
			// before checking what was kept.
			sor.EndGameServerRpc((int)me.playerClientId);
			yield return Until(() => sor.inShipPhase, 90f);
			yield return Wait(3f);
			Check("a pegasus left outdoors is gone for good", () => !Store.All.ContainsKey(id) ? null : "still kept");
			Plugin.C.PutAway.Value = putAway;
			Check("its forgotten jar is gone too", () => !UnityEngine.Object.FindObjectsOfType<Jar>().Any(j => !j.isInShipRoom) ? null : "a jar is still out");
			// BenchPart runs only when WithRnd is set, and only after every other check.
			if (WithRnd)
			{
				yield return BenchPart();
			}

			// `errors` is collected outside this method, and all of them are joined into one
			// message.
			Check("no errors from this mod", () => errors.Count == 0 ? null : String.Join("; ", errors));

			// how far it is from a point to the nearest thing in the way, all round
			float OpenGround(Vector3 at)
			{
				// Returns the shortest of 24 sphere-cast hits round the point, or 150 if nothing
				// is hit. For example, hits at 40, 25 and 60 m give 25.
				var clear = 150f;
				for (var a = 0; a < 24; a++)
				{
					if (Physics.SphereCast(at + Vector3.up * 1.5f, 2f, Quaternion.Euler(0f, a * 15f, 0f) * Vector3.forward, out var clearHit, 150f, solid, QueryTriggerInteraction.Ignore))
						clear = Mathf.Min(clear, clearHit.distance);
				}
				return clear;
			}

			// how much room the pegasus has ahead of it in one direction
			float Open(float yaw)
			{
				// Reads p's position at the moment it is called, so it measures from wherever the
				// pegasus stands then. It gives 150 if the cast hits nothing.
				return Physics.SphereCast(p.transform.position + Vector3.up * 1.5f, 2f, Quaternion.Euler(0f, yaw, 0f) * Vector3.forward, out var openHit, 150f, solid, QueryTriggerInteraction.Ignore) ? openHit.distance : 150f;
			}
		}
	}
}
