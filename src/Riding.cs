/*
 * Turns a rider's input into movement for the mount they ride and keeps their body seated on it.
 * Steer reads keys (or the Pretend override), builds a wanted velocity from look direction and
 * stick, and hands it to the mount's Drive. The Harmony patches on the player controller pin
 * riders to the seat each LateUpdate, pose legs and torso after animation, swallow jump and
 * crouch, and turn the interact key into ride, off or bail requests sent through Net. Off and Move
 * put the local player back on the ground beside the mount; the static placing flag tells the
 * teleport patch to ignore that relocation.
 */
using GameNetcodeStuff;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace PegasusMod;

internal static class Riding {
	/// <summary>
	/// When set, Read returns whatever this gives instead of checking Busy or reading the player's
	/// input actions.
	/// </summary>
	internal static Func<Keys> Pretend;
	/// <summary>
	/// True only while Move runs TeleportPlayer, so the Teleported prefix does not treat that call
	/// as leaving the mount.
	/// </summary>
	private static bool placing;
	/// <summary>
	/// Per-player leg bones as Legs found them; a stored null records that some were missing, so
	/// the search is not repeated each frame.
	/// </summary>
	private static readonly Dictionary<PlayerControllerB, Transform[]> legs = new Dictionary<PlayerControllerB, Transform[]>();
	/// <summary>
	/// Per-player torso state; a stored null means the hips can't be turned and the twist is
	/// skipped.
	/// </summary>
	private static readonly Dictionary<PlayerControllerB, Torso> torsos = new Dictionary<PlayerControllerB, Torso>();
	internal const float MostTwist = 75f;
	/// <summary>
	/// A tame mount whose food drops below this counts as Hungry and can't be mounted.
	/// </summary>
	internal const float LeastFood = 0.02f;
	internal const string Tip = "Ride : [E]";
	internal const string WildTip = "Jump on : [E]";
	/// <summary>
	/// The last tip text ShowTip wrote; LookedAt treats a cursor tip equal to it as its own rather
	/// than as something else claiming attention.
	/// </summary>
	private static string shown;

	internal struct Keys {
		public Vector2 Move;
		public bool Up;
		public bool Down;
		public float Look;
	}

	/// <summary>
	/// With no player the base is 4.6, so at Speed 1 the result is 4.6 × 2.25 = 10.35.
	/// </summary>
	internal static float RunSpeed(PlayerControllerB p)
		=> (p != null ? p.movementSpeed : 4.6f) * 2.25f * Plugin.C.Speed.Value;

	/// <summary>
	/// Carry weight above 1 plus cargo slow the top speed; e.g. run 10.35, carryWeight 1.2, bags
	/// 0.3, WeightEffect 1 gives 10.35 / 1.5 = 6.9. Unlike RunSpeed, p must not be null here.
	/// </summary>
	internal static float TopSpeed(PlayerControllerB p, float bags)
		=> RunSpeed(p) / (1f + Plugin.C.WeightEffect.Value * (Mathf.Max(0f, p.carryWeight - 1f) + bags));

	internal static bool Busy(PlayerControllerB p)
		=> p.isTypingChat || p.inTerminalMenu || (p.quickMenuManager != null && p.quickMenuManager.isMenuOpen);

	private static Keys Read(PlayerControllerB p) {
		if (Pretend != null) {
			return Pretend();
		}
		// Look is filled before the Busy check, so while chat, terminal or quick menu is open the
		// mount still gets a heading while move, up and down stay zero and false.
		var k = new Keys { Look = p.gameplayCamera.transform.eulerAngles.y };
		if (Busy(p)) {
			return k;
		}
		var a = IngamePlayerSettings.Instance.playerInput.actions;
		k.Move = a.FindAction("Move").ReadValue<Vector2>();
		k.Up = a.FindAction("Jump").IsPressed();
		k.Down = a.FindAction("Crouch").IsPressed();
		return k;
	}

	internal static void Steer(Pegasus p, float dt) {
		var player = p.RiderPlayer;
		var c = Plugin.C;
		var k = Read(player);
		float top = TopSpeed(player, Cargo.Extra(p));
		// Floored at 0.1 so the acceleration rates below never reach zero; speedUp reaches run
		// speed in StartTime seconds, slowDown sheds it in AirStop or GroundStop seconds.
		float run = Mathf.Max(0.1f, RunSpeed(player));
		float speedUp = run / c.StartTime.Value;
		float slowDown = run / (p.Air ? c.AirStop.Value : c.GroundStop.Value);
		var want = Vector3.zero;
		// 0.04 is a squared dead zone, i.e. a stick magnitude of 0.2.
		if (k.Move.sqrMagnitude > 0.04f) {
			// Atan2(x, y) is 0 for stick forward and 90 for stick right, added to camera yaw; e.g.
			// look 30 with stick (1, 0) gives heading 120.
			float heading = k.Look + Mathf.Atan2(k.Move.x, k.Move.y) * Mathf.Rad2Deg;
			bool turned = p.Turn(Mathf.MoveTowardsAngle(p.Yaw, heading, (p.Air ? c.AirTurn.Value : c.GroundTurn.Value) * dt));
			float off = Mathf.Abs(Mathf.DeltaAngle(p.Yaw, heading));
			// Full speed within 60 degrees of the heading, falling linearly to a quarter at 180;
			// e.g. off 120 gives Lerp(1, 0.25, 0.5) = 0.625.
			float share = off < 60f ? 1f : Mathf.Lerp(1f, 0.25f, (off - 60f) / 120f);
			// Velocity follows the current yaw, not the requested heading, scaled by stick
			// deflection clamped to 1.
			want = Quaternion.Euler(0f, p.Yaw, 0f) * Vector3.forward * (top * share * Mathf.Clamp01(k.Move.magnitude));
			if (!turned && off > 30f) {
				// can't turn that way: creep toward where they asked
				want = Quaternion.Euler(0f, heading, 0f) * Vector3.forward * Mathf.Min(1.5f, top);
			}
		}
		// Parsed as stamina gone, or dying, or (data present and food gone).
		bool spent = p.Stamina <= 0f || p.Dying || p.Data != null && p.Data.Food <= 0f;
		if (p.Air) {
			// A spent mount sinks at 4 per second whatever is held; pressing Up and Down together
			// cancels climbing.
			if (spent) {
				want.y = -4f;
			} else if (k.Up != k.Down) {
				want.y = (k.Up ? 1f : -1f) * top * c.Climb.Value;
			}
		} else if (k.Up && !spent && p.Stamina > 0.1f) {
			p.TakeOff(4f);
		}
		p.Drive(want, speedUp, slowDown, dt);
	}

	[HarmonyPatch(typeof(PlayerControllerB))]
	internal static class Patches {
		private static bool Me(PlayerControllerB p) => p != null && p == Pegasus.Local;

		[HarmonyPrefix]
		[HarmonyPatch("LateUpdate")]
		private static void KeepOn(PlayerControllerB __instance) {
			if (Pegasus.All.Count == 0) {
				return;
			}
			var p = Pegasus.RiddenBy(__instance);
			if (p == null || __instance.isPlayerDead || __instance.inAnimationWithEnemy != null) {
				return;
			}
			__instance.transform.position = p.SeatAt; // nothing can drag them off
			if (!Me(__instance)) {
				return;
			}
			__instance.fallValue = 0f;
			__instance.fallValueUncapped = 0f;
			__instance.externalForces = Vector3.zero;
			__instance.externalForceAutoFade = Vector3.zero;
			Physics.SyncTransforms(); // room + radar see the body here, not on the ground
		}

		[HarmonyPostfix]
		[HarmonyPatch("LateUpdate")]
		private static void SitDown(PlayerControllerB __instance) {
			if (Pegasus.All.Count == 0) {
				return;
			}
			var p = Pegasus.RiddenBy(__instance);
			if (p != null && !__instance.isPlayerDead && __instance.inAnimationWithEnemy == null) {
				Sit(__instance, p);
			}
		}

		[HarmonyPrefix]
		[HarmonyPatch("Jump_performed")]
		private static bool NoJump(PlayerControllerB __instance) => !Me(__instance) || Pegasus.RiddenBy(__instance) == null;

		[HarmonyPrefix]
		[HarmonyPatch("Crouch_performed")]
		private static bool NoCrouch(PlayerControllerB __instance) => !Me(__instance) || Pegasus.RiddenBy(__instance) == null;

		[HarmonyPrefix]
		[HarmonyPatch("Interact_performed")]
		private static bool Interact(PlayerControllerB __instance, UnityEngine.InputSystem.InputAction.CallbackContext context) {
			if (!Me(__instance) || !context.performed || __instance.isPlayerDead || Busy(__instance)) {
				return true;
			}
			var mounted = Pegasus.RiddenBy(__instance);
			if (mounted != null) {
				if (mounted.Break != Breaking.None) {
					if (Wild.CanBail(mounted)) {
						Net.Act("bail", mounted.Id);
					} else {
						Hud.Say("It's too high to jump off now");
					}
				} else if (LowEnough(mounted)) {
					Net.Act("off", mounted.Id);
				} else {
					Hud.Say("Land first");
				}
				return false;
			}
			var hit = LookedAt(__instance);
			if (hit == null) {
				return true;
			}
			if (!CanMount(__instance, hit)) {
				if (hit.Rider < 0 && Hungry(hit)) {
					Hud.Say("It's too hungry to be ridden");
				} else if (hit.Rider < 0 && Time.time < hit.RestUntil) {
					Hud.Say("Give it a moment to calm down");
				}
				return true; // vanilla grab/open etc.
			}
			Net.Act("ride", hit.Id);
			return false;
		}

		[HarmonyPostfix]
		[HarmonyPatch("SetHoverTipAndCurrentInteractTrigger")]
		private static void ShowTip(PlayerControllerB __instance) {
			// Only an empty cursor tip is filled, so any vanilla tip takes precedence.
			if (!Me(__instance) || Pegasus.All.Count == 0 || __instance.cursorTip == null || __instance.isGrabbingObjectAnimation) {
				return;
			}
			if (!string.IsNullOrEmpty(__instance.cursorTip.text)) {
				return;
			}
			var hit = LookedAt(__instance);
			var text = hit != null ? Prompt(__instance, hit) : "";
			if (text.Length > 0) {
				__instance.cursorTip.text = shown = text;
			}
		}

		[HarmonyPrefix]
		[HarmonyPatch("TeleportPlayer")]
		private static void Teleported(PlayerControllerB __instance) {
			if (placing || !Me(__instance)) {
				return;
			}
			var p = Pegasus.RiddenBy(__instance);
			if (p == null) {
				return;
			}
			Net.Act("off", p.Id); // elevators and rooms; the rider is relocated deliberately, not dragged
			p.Rider = -1;
			Off(p, false);
		}
	}

	/// <summary>
	/// Samples the point and four neighbours 0.35 away and returns the steepest angle; a sample
	/// with no ground counts as 90, so an edge reads as unwalkable.
	/// </summary>
	internal static float Steepest(Vector3 at) {
		float max = 0f;
		foreach (var o in new[] { Vector3.zero, Vector3.forward * 0.35f, Vector3.back * 0.35f, Vector3.left * 0.35f, Vector3.right * 0.35f }) {
			max = Mathf.Max(max, Pegasus.Ground(at + o, 1.2f, 1.5f, out var h) ? Vector3.Angle(h.normal, Vector3.up) : 90f);
		}
		return max;
	}

	/// <summary>
	/// Left and right at 1.7, front, back and the four diagonals at 2.4, in the transform's own
	/// frame; Beside tries them in this order.
	/// </summary>
	internal static Vector3[] Sides(Transform t) => new[] { -t.right * 1.7f, t.right * 1.7f, -t.forward * 2.4f, t.forward * 2.4f, (-t.right - t.forward).normalized * 2.4f, (t.right - t.forward).normalized * 2.4f, (-t.right + t.forward).normalized * 2.4f, (t.right + t.forward).normalized * 2.4f };

	// A walkable spot beside it that is reachable and open overhead, the most level preferred,
	// so nobody is put where they slide or bump a room.
	internal static bool Beside(Transform t, float slopeLimit, out Vector3 spot) {
		// A side is skipped when the line at 1.4 height from the centre is blocked, no ground is
		// found, or a 0.4 capsule from 0.7 to 2 above the ground overlaps. The first side at most
		// slopeLimit − 10 wins at once (limit 45 → 35); otherwise the least steep candidate, and
		// false only when none passed.
		spot = Vector3.zero;
		int mask = StartOfRound.Instance.collidersAndRoomMaskAndDefault;
		float shallowest = float.MaxValue;
		foreach (var o in Sides(t)) {
			var at = t.position + o;
			if (Physics.Linecast(t.position + Vector3.up * 1.4f, at + Vector3.up * 1.4f, mask, QueryTriggerInteraction.Ignore) ||
				!Pegasus.Ground(at, 1.2f, 4f, out var step)) {
				continue;
			}
			at.y = step.point.y;
			if (Physics.CheckCapsule(at + Vector3.up * 0.7f, at + Vector3.up * 2f, 0.4f, mask, QueryTriggerInteraction.Ignore)) {
				continue;
			}
			float slope = Steepest(at);
			if (slope < shallowest) {
				shallowest = slope;
				spot = at;
			}
			if (slope <= slopeLimit - 10f) {
				return true; // level enough outright
			}
		}
		return shallowest < float.MaxValue; // the least tilted replacement a slope allows
	}

	// The leg bones, thigh to foot, left then right; null when some are missing
	internal static Transform[] Legs(PlayerControllerB p) {
		if (legs.TryGetValue(p, out var hit)) {
			// A cached array is reused unless its first bone was destroyed; a cached null is
			// returned as is.
			if (hit == null || hit[0] != null) {
				return hit;
			}
		}
		if (legs.Count > 64) {
			legs.Clear();
		}
		var all = p.playerBodyAnimator != null ? p.playerBodyAnimator.GetComponentsInChildren<Transform>(true) : new Transform[0];
		var found = new[] { "thigh.L", "shin.L", "foot.L", "thigh.R", "shin.R", "foot.R" }.Select(n => all.FirstOrDefault(t => t.name == n)).ToArray();
		if (found.Any(t => t == null)) {
			string missing = string.Join(", ", found.Where(t => t != null).Select(t => t.name));
			Plugin.Log.LogWarning("Riders won't look like they're sitting, because some of their leg bones weren't found. These were: " + missing);
			found = null;
		}
		return legs[p] = found;
	}

	/// <summary>
	/// Was holds each spine bone's untwisted local rotation and Set the one Sit last wrote; a
	/// mismatch means another writer changed the bone.
	/// </summary>
	private class Torso {
		internal Transform Hips;
		internal Transform[] Up;
		internal Quaternion[] Was;
		internal Quaternion[] Set;
		internal Pegasus On;
		internal float Twist;
	}

	private static Torso TorsoOf(PlayerControllerB p, Transform[] l) {
		if (torsos.TryGetValue(p, out var hit)) {
			if (hit == null || hit.Hips != null) {
				return hit;
			}
		}
		if (torsos.Count > 64) {
			torsos.Clear();
		}
		// The hips are the left thigh's parent, rejected if the right thigh is not under them or
		// the camera is, since turning them would then also turn the view.
		var t = new Torso { Hips = l[0].parent };
		if (t.Hips == null || !l[3].IsChildOf(t.Hips) || p.gameplayCamera != null && p.gameplayCamera.transform.IsChildOf(t.Hips)) {
			// A rider's body is still player-controlled, so anything turning its hips fights that too; without a usable hips bone, riders just face their own way
			Plugin.Log.LogWarning("Riders' bodies will face where they're looking, because this player's hips can't be turned by themselves");
			return torsos[p] = null;
		}
		var up = new List<Transform>();
		// Walks parents from spine.004 up to, not including, the hips, inserting at the front so
		// the array runs hips-side first; without spine.004 it stays empty and only the hips turn.
		for (var bone = t.Hips.GetComponentsInChildren<Transform>(true).FirstOrDefault(x => x.name == "spine.004"); bone != null && bone != t.Hips; bone = bone.parent) {
			up.Insert(0, bone);
		}
		t.Up = up.ToArray();
		t.Was = new Quaternion[up.Count];
		t.Set = new Quaternion[up.Count];
		return torsos[p] = t;
	}

	// Where the hips are pointing on the ground
	internal static Vector3 HipsFacing(Transform[] l)
		=> Vector3.ProjectOnPlane(Vector3.Cross(l[3].position - l[0].position, Vector3.up), Vector3.up).normalized;

	private static void Sit(PlayerControllerB player, Pegasus p) {
		var l = Legs(player);
		if (l == null) {
			return;
		}
		var forward = Vector3.ProjectOnPlane(p.Back.forward, Vector3.up).normalized;
		var t = TorsoOf(player, l);
		if (t != null) {
			// Turns the hips about vertical by the signed angle from their facing to the mount's
			// flat forward.
			t.Hips.rotation = Quaternion.AngleAxis(Vector3.SignedAngle(HipsFacing(l), forward, Vector3.up), Vector3.up) * t.Hips.rotation;
			// How far they look away from where the mount faces
			float twist = Mathf.DeltaAngle(Quaternion.LookRotation(forward).eulerAngles.y, player.transform.eulerAngles.y);
			if (t.On != p) {
				t.On = p; // a new ride starts forward always; the twist of the last doesn't carry
				t.Twist = 0f;
			}
			// Beyond 150 degrees the sign of twist flips as the player looks behind, so an
			// established twist stays at the limit on its own side; e.g. Twist 70 with twist −170
			// keeps the goal at +75.
			float goal = Mathf.Abs(twist) > 150f && Mathf.Abs(t.Twist) > 1f ? MostTwist * Mathf.Sign(t.Twist) : Mathf.Clamp(twist, -MostTwist, MostTwist);
			// Exponential smoothing at rate 8 per second, independent of frame rate.
			t.Twist = Mathf.Lerp(t.Twist, goal, 1f - Mathf.Exp(-8f * Time.deltaTime));
			for (int i = 0; i < t.Up.Length; i++) {
				var u = t.Up[i];
				if (!u.localRotation.Equals(t.Set[i])) {
					t.Was[i] = u.localRotation; // somebody else turned it since
				}
				// Restoring the untwisted rotation first keeps the twist from accumulating frame
				// over frame; each bone then adds an equal share, e.g. 60 over four bones is 15
				// each.
				u.localRotation = t.Was[i];
				u.rotation = Quaternion.AngleAxis(t.Twist / t.Up.Length, Vector3.up) * u.rotation;
				t.Set[i] = u.localRotation;
			}
		}
		// i = 0 is the left leg and 1 the right; thighs point out, forward and down, shins down
		// and slightly back, in the mount's back frame.
		for (int i = 0; i < 2; i++) {
			var side = p.Back.right * (i == 0 ? -1f : 1f);
			Point(l[i * 3], l[i * 3 + 1], side * 0.62f + p.Back.forward * 0.62f - p.Back.up * 0.48f);
			Point(l[i * 3 + 1], l[i * 3 + 2], side * 0.06f - p.Back.forward * 0.28f - p.Back.up * 1f);
		}
	}

	private static void Point(Transform bone, Transform next, Vector3 way) {
		// Applies the smallest rotation that lays the bone-to-child direction along way.
		bone.rotation = Quaternion.FromToRotation(next.position - bone.position, way) * bone.rotation;
	}

	// A set relocation that doesn't count as stepping off (our patches ignore it)
	private static void Move(PlayerControllerB player, Vector3 to) {
		placing = true;
		// finally resets placing even if the teleport throws, so later teleports are still seen.
		try {
			player.TeleportPlayer(to);
		} finally {
			placing = false;
		}
	}

	internal static bool LowEnough(Pegasus p)
		=> !p.Air || Pegasus.Ground(p.transform.position, 0.5f, 3f, out _);

	internal static bool Hungry(Pegasus x)
		=> x.Data != null && !x.Data.Wild && x.Data.Food < LeastFood;

	internal static bool CanMount(PlayerControllerB p, Pegasus x)
		=> x.Known && x.Data != null && !x.Dead && !x.Dying && !Hungry(x) && Time.time >= x.RestUntil && x.Rider < 0
			&& !p.isPlayerDead && !p.isInsideFactory && !p.isInHangarShipRoom && p.inAnimationWithEnemy == null
			&& !p.inSpecialInteractAnimation && !p.isClimbingLadder && Pegasus.RiddenBy(p) == null
			&& StartOfRound.Instance.shipHasLanded && !StartOfRound.Instance.shipIsLeaving;

	// The nearest living one in front of their eyes and in reach, unless something else has their attention
	internal static Pegasus LookedAt(PlayerControllerB p) {
		// Gives up when the player hovers a trigger or shows a tip this class did not write.
		if (p.hoveringOverTrigger != null || p.cursorTip != null && !string.IsNullOrEmpty(p.cursorTip.text) && p.cursorTip.text != shown) {
			return null;
		}
		var eye = p.gameplayCamera.transform;
		Pegasus best = null;
		float nearest = 4.5f;
		foreach (var x in Pegasus.All) {
			if (x.Dead) {
				continue;
			}
			var body = x.transform.position + Vector3.up * 1.4f;
			var toBody = body - eye.position;
			// The aim point is 1.4 above the mount's feet; a candidate needs that point within 1.5
			// of the eye ray (projection clamped to 0–4.5), to be nearer than the best so far and
			// below 4.5, and an unblocked line of sight.
			float along = Mathf.Clamp(Vector3.Dot(toBody, eye.forward), 0f, 4.5f);
			if ((eye.position + eye.forward * along - body).magnitude > 1.5f || toBody.magnitude >= nearest ||
				Physics.Linecast(eye.position, body, StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore)) {
				continue;
			}
			best = x;
			nearest = toBody.magnitude;
		}
		return best;
	}

	private static string Prompt(PlayerControllerB p, Pegasus x)
		=> ((CanMount(p, x) ? x.Data.Wild ? WildTip : Tip : "") + Cargo.Tips(p, x)).TrimStart('\n');

	internal static void On(Pegasus p) {
		var player = p.RiderPlayer;
		if (player.isCrouching) {
			player.Crouch(false);
		}
		// Vanilla move input is switched off while riding; Off switches it back on.
		player.disableMoveInput = true;
		Hud.RideHint = Time.time + 12f;
	}

	internal static void Off(Pegasus p, bool down) {
		// Acts on the local player whichever player rode p.
		var player = Pegasus.Local;
		if (player == null) {
			return;
		}
		player.disableMoveInput = false;
		player.fallValue = 0f;
		player.fallValueUncapped = 0f;
		if (!down) {
			CoronerSupport.LeftInTheAir(p);
		}
		if (!down || player.isPlayerDead || player.inAnimationWithEnemy != null || player.isInsideFactory) {
			return;
		}
		// Placement happens only for a living player outside the factory, stepping down within 6
		// units of the mount.
		if (p == null || Vector3.Distance(player.transform.position, p.transform.position) > 6f) {
			return; // bailed in flight: gravity gets them, not a teleport
		}
		// Step off somewhere we can stand, and stand up where we land
		Vector3 spot;
		// The found spot is raised 0.1; failing that, the player lands 0.2 above the mount's own
		// position.
		Move(player, Beside(p.transform, player.thisController.slopeLimit, out spot)
			? spot + Vector3.up * 0.1f
			: p.transform.position + Vector3.up * 0.2f);
	}
}
