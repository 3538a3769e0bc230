/*
 * Two self-test coroutines for a rider on the mount, sharing the mount, the player and the keys
 * field with the rest of the partial class. SitPart measures leg bones standing and riding. It
 * then turns the rider through a fixed set of look angles, checking hips, chest, head and feet and
 * taking pictures, and finally dismounts to check the pose recovers. WallPart spawns temporary
 * walls and drives the mount into and beside them through keys, keeping the deepest value Through
 * reports each frame, on the ground, flying, beside a wall and in a dead end. Each Check gets a
 * lambda that returns null on success or a failure message.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;

namespace PegasusMod {
    internal static partial class SelfTest {

        /// <summary>
        /// Every yield hands control back so animation and physics advance between readings. The
        /// player must not be mounted yet, because the standing baseline is read before Mount.
        /// </summary>
        private static IEnumerator SitPart(Pegasus p, PlayerControllerB me)
        {
            Transform[] legs = Riding.Legs(me);
            Check("sit: the player's legs were found", () => legs != null ? null : "no legs");
            // Nothing below can be measured without the leg bones, so the coroutine stops once the
            // failure is recorded.
            if (legs == null) yield break;

            // Spacing of leg bones 1 and 4, compared before, during and after riding.
            float Span() => Vector3.Distance(legs[1].position, legs[4].position);

            // Waiting for the end of the frame lets the animator pose the bones before they are
            // read.
            yield return new WaitForEndOfFrame();
            float standing = Span();

            yield return Mount(p, me);
            yield return new WaitForEndOfFrame();
            float sitting = Span();
            float feet = Vector3.Distance(legs[2].position, legs[5].position);
            // Vertical drop of bone 0 to bone 1 over their distance, the sine of the angle below
            // horizontal: a drop of 0.2 m over 0.4 m gives 0.5.
            float knees = (legs[0].position.y - legs[1].position.y) / Vector3.Distance(legs[0].position, legs[1].position);
            // Average height of bones 0 and 3 above the mount's origin.
            float hips = (legs[0].position.y + legs[3].position.y) / 2 - p.transform.position.y;
            Note($"sit: knees {standing:0.00} m apart standing, {sitting:0.00} m riding (feet {feet:0.00} m), hips {hips:0.00} m above the ground, thighs drop {knees:0.00} of their length");
            // Where a bone is as the mount sees it, so that its facing doesn't matter.
            Vector3 On(Transform bone) => p.transform.InverseTransformPoint(bone.position);
            Check("sit: its rider's legs are either side of it", () => On(legs[2]).x < 0 && On(legs[5]).x > 0 ? null : "both on one side");
            Check("sit: their thighs are bent forwards", () => On(legs[0]).z > On(legs[1]).z && On(legs[3]).z > On(legs[4]).z ? null : "they aren't");
            Check("sit: they still aren't marked as seated", () => !p.RiderPlayer.isPlayerSitting ? null : "they are");

            Transform[] bones = me.playerBodyAnimator.GetComponentsInChildren<Transform>(true);
            Transform head = bones.FirstOrDefault(b => b.name == "spine.004");
            Transform[] arms = new[] { "shoulder.L", "shoulder.R" }.Select(n => bones.FirstOrDefault(b => b.name == n)).ToArray();
            Check("sit: their head and shoulders were found", () => head != null && !arms.Any(a => a == null) ? null : "not all of them");
            // Same early exit as for the legs, since the loop below reads both the head and the
            // shoulders.
            if (head == null || arms.Any(a => a == null)) yield break;
            float chest0 = 0;
            Vector3 tip = Vector3.zero;
            float head0 = 0;

            // The body is shown for the loop and pictures, then hidden again before dismounting.
            ShowBody(me, true);
            // Turns are relative to the mount's yaw. The last 0 brings the player back to
            // forwards, and -90 is the only turn the head check tests.
            foreach (float turn in new[] { 0f, 60f, 120f, 180f, -90f, -135f, 0f }) {
                me.transform.rotation = Quaternion.Euler(0, p.Yaw + turn, 0);
                yield return Wait(1.5f);
                yield return new WaitForEndOfFrame();
                // Angles are taken against the mount's yaw with DeltaAngle, giving -180 to 180: a
                // mount yaw of 350 and a body yaw of 50 gives 60.
                float body = Mathf.DeltaAngle(p.Yaw, me.transform.eulerAngles.y);
                float camera = Mathf.DeltaAngle(p.Yaw, me.gameplayCamera.transform.eulerAngles.y);
                float hipsOff = Mathf.DeltaAngle(p.Yaw, YawOf(Riding.HipsFacing(legs)));
                // The chest direction is the horizontal perpendicular of the line between the two
                // shoulders.
                float chest = Mathf.DeltaAngle(p.Yaw, YawOf(Vector3.Cross(arms[1].position - arms[0].position, Vector3.up)));
                // tip is zero only on the first pass, at turn 0. So the head axis and the head and
                // chest baselines come from the forward pose, and later readings are relative to
                // it.
                if (tip == Vector3.zero) {
                    // Picks the head bone's local axis that lies nearest to horizontal, so that
                    // its yaw is well defined whichever way the bone is oriented.
                    tip = new[] { Vector3.right, Vector3.up, Vector3.forward }.OrderBy(a => Mathf.Abs(head.TransformDirection(a).y)).First();
                    head0 = YawOf(head.TransformDirection(tip));
                    chest0 = chest;
                }
                float headTurn = Mathf.DeltaAngle(head0, YawOf(head.TransformDirection(tip)));
                float left = On(legs[2]).x;
                float right = On(legs[5]).x;
                Note($"sit: looking {turn:0} degrees round (player {body:0}, camera {camera:0}): hips {hipsOff:0}, chest {chest - chest0:0}, head {headTurn:0}; feet at {left:0.00} and {right:0.00} m");
                Check($"sit: looking {turn:0} degrees round, the player and their camera really face that way",
                    () => Mathf.Abs(Mathf.DeltaAngle(body, turn)) < 4 && Mathf.Abs(Mathf.DeltaAngle(camera, turn)) < 4 ? null : $"player {body:0}, camera {camera:0}");
                Check($"sit: looking {turn:0} degrees round, their hips still face forwards, and their feet are on their own sides",
                    () => Mathf.Abs(hipsOff) < 15 && left < 0 && right > 0 ? null : $"hips {hipsOff:0}, feet at {left:0.00} and {right:0.00} m");
                // The chest is checked absolutely against the mount. The head is checked only at
                // -90, where it must have turned 95 to 125 degrees from its baseline.
                Check($"sit: looking {turn:0} degrees round, their chest isn't backwards, and their head turns as far as it can",
                    () => Mathf.Abs(chest) < 90 && (turn != -90 || Mathf.Abs(headTurn - 110) < 15) ? null : $"chest {chest:0}, head {headTurn:0}");
                yield return Picture($"21-sitting-looking-{turn:0}", () => head.position, p.Yaw + 90, 4, 0.5f, true, 0.25f);
            }

            // Face forwards again and let the pose settle before the three pictures taken around
            // the hips.
            me.transform.rotation = Quaternion.Euler(0, p.Yaw, 0);
            yield return Wait(1f);
            foreach (float angle in new[] { 0f, 90f, 150f }) {
                yield return Picture($"21-sitting-{angle:0}", () => (legs[0].position + legs[3].position) / 2, p.Yaw + angle, 3.6f, 0.4f, false, 1f);
            }
            ShowBody(me, false);

            yield return Dismount(p, me);
            yield return Wait(0.5f);
            yield return new WaitForEndOfFrame();
            // After dismounting, the knee spacing has to be back within 0.1 m of the standing
            // baseline taken before mounting.
            float after = Span();
            Check("sit: getting off makes them stand normally again", () => Mathf.Abs(after - standing) < 0.1f ? null : $"knees {after:0.00} m apart, {standing:0.00} m before");
            // Turning the dismounted player half round checks that the hips follow the body
            // instead of staying fixed to the mount.
            me.transform.rotation = Quaternion.Euler(0, p.Yaw + 180, 0);
            yield return Wait(1f);
            yield return new WaitForEndOfFrame();
            Check("sit: after getting off, their hips turn with them again", () => {
                float off = Mathf.DeltaAngle(me.transform.eulerAngles.y, YawOf(Riding.HipsFacing(legs)));
                return Mathf.Abs(off) < 15 ? null : $"hips {off:0} degrees off";
            });
        }

        /// <summary>
        /// Every test puts the mount at spot, and walls are made relative to it along world axes,
        /// so the facings used are world yaws.
        /// </summary>
        private static IEnumerator WallPart(Pegasus p, PlayerControllerB me, Vector3 spot)
        {
            // This coroutine owns the walls made here, and Clear destroys them after each test.
            List<GameObject> walls = new List<GameObject>();

            // Stops input and teleports the mount. SyncTransforms makes physics see the new pose
            // at once, and the one-second wait lets it settle.
            IEnumerator Place(Vector3 at, float facing)
            {
                keys.Move = Vector2.zero;
                keys.Look = facing;
                p.transform.SetPositionAndRotation(at, Quaternion.Euler(0, facing, 0));
                Physics.SyncTransforms();
                yield return Wait(1f);
            }

            void Clear()
            {
                foreach (GameObject wall in walls) UnityEngine.Object.Destroy(wall);
                walls.Clear();
            }

            yield return Mount(p, me);

            // The same tests run first on the ground, then after climbing with Up held for 1.5 s
            // and hovering for 2 s.
            foreach (bool flying in new[] { false, true }) {
                string state = flying ? "flying" : "on the ground";
                yield return Place(spot, 0f);
                if (flying) {
                    keys.Up = true;
                    yield return Wait(1.5f);
                    keys.Up = false;
                    yield return Wait(2f);
                }

                Vector3 was = p.transform.position;
                walls.Add(Wall(was + Vector3.forward * 5, 0, 14, 12));
                Physics.SyncTransforms();
                keys.Move = Vector2.up;
                // Starting at -99 lets the first Through reading replace it. The maximum over all
                // frames is kept, so a single frame in the wall fails the check.
                float worst = -99;
                float time = Time.time + 2.5f;
                while (Time.time < time) { yield return new WaitForEndOfFrame(); worst = Mathf.Max(worst, Through(p, walls)); }
                // 4.8 minus the distance driven along +z: driving 4.0 m gives 0.8, which is under
                // the 1.5 m limit.
                float gap = 4.8f - (p.transform.position.z - was.z);
                Note($"walls, {state}: its middle stopped {gap:0.00} m from the wall, and its head was at most {worst:0.00} m into it");
                Check("walls, " + state + ": it reaches the wall, but its head doesn't go in", () => gap < 1.5f && worst < 0.3f ? null : $"{gap:0.00} m short, {worst:0.00} m in");

                // A picture of it standing beside a wall, so the thing being checked is visible.
                if (!flying) yield return Picture("22-at-a-wall", () => p.transform.position, p.Yaw + 110, 5, 0.6f, false, 1f);

                keys.Move = Vector2.zero;
                // With the wall still ahead, the mount turns to each facing at quarter speed for
                // 1.6 s, and the final 0 points it back at the wall.
                foreach (float facing in new[] { 90f, 180f, 270f, 0f }) {
                    keys.Look = facing;
                    keys.Move = Vector2.up * 0.25f;
                    worst = -99;
                    time = Time.time + 1.6f;
                    while (Time.time < time) { yield return new WaitForEndOfFrame(); worst = Mathf.Max(worst, Through(p, walls)); }
                    Check($"walls, {state}: turning towards {facing:0} degrees beside it keeps all of it out", () => worst < 0.3f ? null : $"{worst:0.00} m in");
                }
                // Movement stops before the walls are destroyed, so the next pass starts from
                // rest.
                keys.Move = Vector2.zero;
                Clear();
            }

            // Facing 90 with a wall 1 m away along +z puts the wall beside the mount, not ahead of
            // it.
            yield return Place(spot, 90f);
            Vector3 side = p.transform.position;
            walls.Add(Wall(side + Vector3.forward * 1, 0, 14, 8));
            Physics.SyncTransforms();
            Pegasus.End end = Pegasus.Ends[0];
            // The check's wording requires a positive Into value for facing 0 from here, so the
            // turn below really has to push it away.
            float would = Pegasus.Into(side, 0f, end);
            Check("walls: facing the wall from here would put its head in it, so this test means something", () => would > 0 ? null : $"{would:0.00} m");
            keys.Look = 0f;
            keys.Move = Vector2.up * 0.25f;
            float deepest = -99;
            float until = Time.time + 2.5f;
            while (Time.time < until) { yield return new WaitForEndOfFrame(); deepest = Mathf.Max(deepest, Through(p, walls)); }
            Note($"walls: turning to face it moved it back {side.z - p.transform.position.z:0.00} m. Its head was at most {deepest:0.00} m in, and it's facing {p.Yaw:0}");
            // To pass, it must move more than 0.1 m towards -z, away from the wall, while staying
            // under 0.3 m in.
            Check("walls: turning to face a wall beside it makes it step back", () => side.z - p.transform.position.z > 0.1f && deepest < 0.3f ? null : $"back {side.z - p.transform.position.z:0.00} m, {deepest:0.00} m in");
            keys.Move = Vector2.zero;
            Clear();
            yield return Place(spot, 0f);

            Vector3 start = p.transform.position;
            // Side walls 1.1 m to either side plus a short end wall 2.2 m ahead form a dead end,
            // and then it is asked to face 180 and move.
            walls.Add(Wall(start + Vector3.right * 1.1f, 90, 8, 8));
            walls.Add(Wall(start + Vector3.left * 1.1f, 90, 8, 8));
            walls.Add(Wall(start + Vector3.forward * 2.2f, 0, 3, 8));
            Physics.SyncTransforms();
            keys.Look = 180f;
            keys.Move = Vector2.up;
            deepest = -99;
            float turnedInside = 0;
            until = Time.time + 8;
            // Stops after 8 s or once it is 7 m out along -z, whichever comes first.
            while (Time.time < until && start.z - p.transform.position.z < 7) {
                yield return new WaitForEndOfFrame();
                deepest = Mathf.Max(deepest, Through(p, walls));
                // Yaw change counts only within the first 2 m, inside the dead end, so turning
                // once it is out doesn't fail the test.
                if (start.z - p.transform.position.z < 2) turnedInside = Mathf.Max(turnedInside, Mathf.Abs(Mathf.DeltaAngle(p.Yaw, 0)));
            }
            float outBy = start.z - p.transform.position.z;
            Note($"walls: in a narrow dead end it turned at most {turnedInside:0} degrees, got {outBy:0.0} m out, and was at most {deepest:0.00} m into a wall");
            // Needs over 6 m out, under 0.3 m into a wall and under 45 degrees of turning inside,
            // so it must back out instead of turning round.
            Check("walls: it can get out of a dead end that's too narrow to turn in", () => outBy > 6 && deepest < 0.3f && turnedInside < 45 ? null : $"turned {turnedInside:0}, out {outBy:0.0} m, {deepest:0.00} m in");
            keys.Move = Vector2.zero;
            Clear();
            // A pause after clearing, then a reset to the spot facing 0 before dismounting.
            yield return Wait(1.5f);
            yield return Place(spot, 0f);
            yield return Dismount(p, me);
        }
    }

}
