/*
 * Runs a scripted self-test of the saddlebag and cargo features on one tame pegasus as a
 * coroutine, reporting each outcome through Check lambdas that return null on success or a
 * description of what went wrong. It yields waits between actions so that spawns, network actions
 * and animation have settled before the next step reads them. The stages build on each other in a
 * fixed order: store prices, fitting bags up to the cap, loading scrap up to the cap and its
 * weight, flying with cargo, taking one out, unloading into the ship and scrap totals, then
 * jarring, saving and releasing the pegasus. The pegasus, player, jar, the unloaded cargo list and
 * the scrap baselines carry over from stage to stage.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace PegasusMod;

internal static partial class SelfTest
{
    static IEnumerator BagPart(Pegasus p, PlayerControllerB me, Jar jar, Vector3 spot, Vector3 light)
    {
        var sor = StartOfRound.Instance;
        var rm = RoundManager.Instance;

        // They're in the store.
        Check("bags: the store sells saddlebags and carrots, at their prices", () => {
            var shop = UnityEngine.Object.FindObjectOfType<Terminal>().buyableItemsList;
            if (!shop.Contains(Saddlebag.Item) || Saddlebag.Item.creditsWorth != 60) return "no saddlebag for 60";
            if (!shop.Contains(Carrot.Item) || Carrot.Item.creditsWorth != 30) return "no carrot for 30";
            return null;
        });

        // --- Saddlebags: off a tame pegasus, onto it, up to eight.
        GoOutdoors(me, spot);
        yield return Wait(0.5f);
        // Casts down from 1.5 m to the side of the spot and 2 m above it, reaching 6 m, to find
        // ground where the jar can be placed beside the pegasus.
        Physics.Raycast(spot + Vector3.right * 1.5f + Vector3.up * 2f, Vector3.down, out var hit, 6f,
            268437760, QueryTriggerInteraction.Ignore);
        MoveJar(jar, sor.propsContainer, hit.point);
        Stand(p, spot);
        Check("bags: a tame pegasus starts with none", () =>
            p.Data.Bags == 0 && p.Anim.Bags.Count == 0 ? null : Bags(p));

        // The bag is spawned at the pegasus's side and photographed before it is grabbed.
        var bag = Spawn<Saddlebag>(Saddlebag.Item, Beside(p, 2.5f));
        yield return Wait(1.5f);
        yield return Picture("23-saddlebag", () => bag.transform.position + Vector3.up * 0.15f, 30f,
            1.1f, 0.5f, true, 0.25f);
        yield return Grab(bag);
        Check("bags: a saddlebag can be picked up", () => me.currentlyHeldObjectServer == bag ? null : "it can't");

        Stand(p, spot);
        // Activating the held bag is what fits it, so it only runs if the grab succeeded.
        if (me.currentlyHeldObjectServer == bag) bag.ItemActivate(true, true);
        yield return Wait(1.2f);
        Check("bags: using it puts it on, and uses it up", () => {
            if (p.Data.Bags != 1) return Bags(p);
            // A fitted bag is consumed, so the spawned object should be gone.
            if (bag != null) return "it's still here";
            if (me.currentlyHeldObjectServer != null) return "still holding something";
            return p.Anim.Bags.Count == 1 ? null : $"{p.Anim.Bags.Count} showing";
        });

        // The rest, up to the cap.
        for (var i = 0; i < 8; i++)
        {
            Stand(p, spot);
            me.TeleportPlayer(Beside(p, 2f) + Vector3.up * 0.1f);
            var more = Spawn<Saddlebag>(Saddlebag.Item, Beside(p, 2f));
            yield return Wait(0.5f);
            Net.Act("fit", p.Id, more.NetworkObjectId);
            yield return Wait(0.5f);
            if (more != null)
            {
                Check("bags: only 8 fit", () => p.Data.Bags == 8 && i == 7 ? null : Bags(p));
                // The refused bag is despawned so it doesn't linger, and the loop ends.
                more.NetworkObject.Despawn();
                break;
            }
        }
        Check("bags: all 8 are showing, at the right size, and either side of it", () => {
            if (p.Anim.Bags.Count != 8) return $"{p.Anim.Bags.Count} showing";
            // Bag positions are taken in the pegasus's local space, so x separates its left and
            // right sides whichever way it faces.
            var spots = p.Anim.Bags.Select(b => p.transform.InverseTransformPoint(b.transform.position)).ToList();
            // Four on each side, with a 0.1 m dead zone around the middle.
            if (spots.Count(l => l.x > 0.1f) != 4 || spots.Count(l => l.x < -0.1f) != 4) return string.Join(" ", spots);
            if (spots.Any(l => l.y < 0.8f || l.y > 2.2f || Mathf.Abs(l.z) > 1.6f)) return string.Join(" ", spots);
            // The first one is about the right size.
            var rs = p.Anim.Bags[0].GetComponentsInChildren<MeshRenderer>();
            // Joins the bounds of all the bag's mesh renderers. The diagonal must fall between 0.3
            // and 0.75.
            var box = rs[0].bounds;
            foreach (var r in rs) box.Encapsulate(r.bounds);
            return box.size.magnitude is >= 0.3f and <= 0.75f ? null : $"the first one is {box.size}";
        });
        // Mounts in the lit spot and shows the rider, turned the pegasus's way, for five pictures
        // taken at angles offset from its yaw.
        Stand(p, light);
        yield return Mount(p, me);
        ShowBody(me, true);
        me.transform.rotation = Quaternion.Euler(0, p.Yaw, 0);
        yield return Wait(0.5f);
        foreach (var deg in new[] { 35f, 90, 145, 215, 270 })
            yield return Picture($"24-saddlebags-{deg:0}", () => p.transform.position + Vector3.up * 1.6f,
                p.Yaw + deg, 4.2f, 0.7f, true, 0.25f);
        ShowBody(me, false);
        yield return Dismount(p, me);

        // --- Cargo: onto it, off it, with its weight counted once.
        Stand(p, spot);
        GoOutdoors(me, Beside(p, 2f));
        yield return Wait(0.5f);
        // Weight above 1 is what an item adds. The note converts that to pounds as (weight - 1) *
        // 105; for example, 1.2 gives 21 lb. If no two-handed scrap is heavy enough, the
        // one-handed choice stands in for both.
        var one = Any(i => i.isScrap && i.weight > 1.02f && !i.twoHanded);
        var big = Any(i => i.isScrap && i.twoHanded && i.weight > 1.05f) ?? one;
        Note($"bags: testing with {one?.itemName} ({(one!.weight - 1f) * 105:0} lb) and {big?.itemName} ({(big!.weight - 1f) * 105:0} lb, two-handed {big.twoHanded})");

        Stand(p, spot);
        var first = Spawn<GrabbableObject>(one, Beside(p, 2.5f), 30);
        yield return Wait(1.5f);
        yield return Grab(first);
        Stand(p, spot);
        // The tip says what the key does now.
        var tip = Cargo.Tips(me, p);
        // The prompt is read while the item is held, since that decides what the key will do.
        Check("bags: the prompt says what the key does", () =>
            tip.Contains("Put in saddlebag : ") && tip.Contains("[B]") ? null : tip);

        // Carry weight and top speed are recorded while the item is still in hand, as the baseline
        // for the weight check.
        var held = me.carryWeight;
        var wasSpeed = Riding.TopSpeed(me, 0f);
        Cargo.Use(me, p, false);
        yield return Wait(1f);
        Check("bags: an item goes from your hands into a bag", () =>
            p.Packed.Contains(first) && p.Bagged.Count == 1 && me.currentlyHeldObjectServer == null ? null : Bags(p));
        Check("bags: it's hidden, and nobody can pick it up", () => {
            if (first.grabbable) return "it can be picked up";
            if (first.mainObjectRenderer != null && first.mainObjectRenderer.enabled) return "it's showing";
            return first.GetComponentsInChildren<Collider>().Any(c => c.enabled && c.gameObject == first.gameObject)
                ? "its collider is on" : null;
        });
        // Moving the item from hands to bag must take weight - 1 off the player and put exactly
        // that on the pegasus. When the player then carries nothing else, the top speed with that
        // extra should equal the speed measured while holding it.
        Check("bags: its weight counts once", () =>
            Near(held - me.carryWeight, one.weight - 1f, 0.002f, "taken off the player")
            ?? Near(Cargo.Extra(p), one.weight - 1f, 0.001f, "added to the pegasus")
            ?? (me.carryWeight > 1.001f ? null : Near(Riding.TopSpeed(me, Cargo.Extra(p)), wasSpeed, 0.01f, "the speed")));

        // The rest, up to the cap, and one more.
        var rest = new List<GrabbableObject>();
        for (var v = 0; v < 8; v++)
        {
            Stand(p, spot);
            // Pass 0 spawns the two-handed item, so rest[0] is it. Passes 0 to 6 fill bags two to
            // eight, and pass 7 is a ninth that must be refused and stay grabbable.
            var g = Spawn<GrabbableObject>(v == 0 ? big : one, Beside(p, 2f), 10 + v);
            yield return Wait(0.6f);
            Net.Act("load", p.Id, g.NetworkObjectId);
            yield return Wait(0.4f);
            if (v < 7) rest.Add(g);
            else
            {
                Check("bags: a 9th item doesn't fit", () =>
                    p.Bagged.Count == 8 && !p.Packed.Contains(g) && g.grabbable ? null : Bags(p));
                g.NetworkObject.Despawn();
            }
        }
        Check("bags: 8 items fit, and one of them is two-handed", () =>
            p.Packed.Count == 8 && rest.All(p.Packed.Contains) && (!big.twoHanded || rest[0].itemProperties.twoHanded)
                ? null : Bags(p));
        // Expected pounds are summed from the packed items with the same formula as the note
        // above.
        var pounds = p.Packed.Sum(g => (g.itemProperties.weight - 1f) * 105f);
        Check("bags: all their weight counts", () =>
            Near(Cargo.Pounds(p), pounds, 0.1f, "pounds")
            ?? (Riding.TopSpeed(me, Cargo.Extra(p)) < Riding.TopSpeed(me, 0f) ? null : "it isn't slower"));

        // They fly along with it.
        yield return Mount(p, me);
        // Holds up for 1.5 s to take off, then flies forward along the pegasus's yaw. On each
        // frame for 1.5 s it keeps the largest distance any packed item strays from the pack
        // point.
        keys.Up = true;
        yield return Wait(1.5f);
        keys.Up = false;
        keys.Move = Vector2.up;
        keys.Look = p.Yaw;
        var apart = 0f;
        var end = Time.time + 1.5f;
        while (Time.time < end)
        {
            yield return new WaitForEndOfFrame();
            apart = Mathf.Max(apart, p.Packed.Max(g => Vector3.Distance(g.transform.position, p.Pack.position)));
        }
        keys.Move = Vector2.zero;
        Check("bags: the items go along with it while it flies", () =>
            apart < 1.5f ? null : $"one was {apart:0.0} m away");
        // Zero stamina forces a landing, waited for up to 20 s; stamina is restored before
        // dismounting.
        p.Stamina = 0f;
        yield return Until(() => !p.Air, 20f);
        yield return Wait(1f);
        p.Stamina = 1f;
        yield return Dismount(p, me);

        // With empty hands, the last one comes out.
        Stand(p, spot);
        me.TeleportPlayer(Beside(p, 2f) + Vector3.up * 0.1f);
        yield return Wait(0.5f);
        // The last bagged item is resolved before unloading, since the entry leaves the list once
        // it comes out.
        var last = Net.Find<GrabbableObject>(p.Bagged[7]);
        Cargo.Use(me, p, false);
        yield return Wait(1.5f);
        Check("bags: with empty hands, the last item comes out, on the ground nearby", () => {
            if (p.Bagged.Count != 7 || p.Packed.Contains(last)) return Bags(p);
            // It must be grabbable, visible, within 3 m of the pegasus and resting on the floor.
            if (!last.grabbable || last.mainObjectRenderer != null && !last.mainObjectRenderer.enabled)
                return "it can't be picked up or seen";
            var far = Vector3.Distance(last.transform.position, p.transform.position);
            if (far > 3f) return $"{far:0.0} m away";
            return last.reachedFloorTarget ? null : "it's still falling";
        });
        // Eight items are loaded again, so the jar must refuse the pegasus and leave it spawned
        // with its cargo.
        Net.Act("load", p.Id, last.NetworkObjectId);
        yield return Wait(0.6f);
        Net.Act("close", jar.NetworkObjectId, p.Id);
        yield return Wait(0.6f);
        Check("bags: it can't go in its jar until they're empty", () =>
            jar.Peg == -1 && p != null && p.NetworkObject.IsSpawned && p.Bagged.Count == 8 ? null : $"the jar holds {jar.Peg}");
        Check("bags: they can't be unloaded far from the ship", () => {
            // The test passes without acting if the pegasus already counts as by the ship;
            // otherwise an unload request must change nothing.
            if (Cargo.ByShip(p)) return null;
            Net.Act("unload", p.Id, 0ul);
            return p.Bagged.Count != 8 ? "they were" : null;
        });

        // --- Unloading: somewhere flat beside the ship.
        var center = sor.shipBounds.bounds.center;
        var door = Vector3.zero;
        var near = false;
        // Searches rings around the ship's centre in 15° steps at radii from 8 to 22 m. It takes
        // the first ground point that faces up with normal y above 0.9, is not inside the ship's
        // bounds 1 m up, and has a clear 0.9 m capsule from 1 to 3 m above it. near stops both
        // loops; if nothing is found, door stays at zero and the check reports it.
        for (var angle = 0f; angle < 360f && !near; angle += 15f)
            for (var dist = 8f; dist < 24f && !near; dist += 2f)
                if (Pegasus.Ground(center + Quaternion.Euler(0, angle, 0) * Vector3.forward * dist, 6f, 10f, out var ground)
                    && ground.normal.y > 0.9f
                    && !sor.shipBounds.bounds.Contains(ground.point + Vector3.up)
                    && !Physics.CheckCapsule(ground.point + Vector3.up, ground.point + Vector3.up * 3f, 0.9f,
                        sor.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore))
                {
                    door = ground.point;
                    near = true;
                }
        Stand(p, door);
        GoOutdoors(me, Beside(p, 2f));
        yield return Wait(1f);
        // Clears the player's in-ship flags after moving, so the player is treated as outside the
        // ship.
        me.isInElevator = me.isInHangarShipRoom = false;
        Check("bags: there's somewhere to stand by the ship", () => near && Cargo.ByShip(p) ? null : $"{door}");

        // Baselines are taken before unloading. cargo is copied because Packed empties. worth
        // leaves out scrap persisted through rounds, matching what the collected total is expected
        // to gain.
        var clear = Cargo.ShipSpots().Count;
        var cargo = p.Packed.ToList();
        var worth = cargo.Where(g => !g.scrapPersistedThroughRounds).Sum(g => g.scrapValue);
        var collected = rm.scrapCollectedInLevel;
        var count = sor.currentShipItemCount;
        Note($"bags: {clear} clear places on the ship's floor; unloading {cargo.Count} items worth {worth}");
        Cargo.Use(me, p, true);
        yield return Wait(2.5f);
        // Bounds.Expand grows the size by 0.3, so 0.15 m on each side, allowing for items resting
        // against the walls.
        var room = sor.shipInnerRoomBounds.bounds;
        room.Expand(0.3f);
        Check("bags: one key unloads everything into the ship", () => {
            if (p.Bagged.Count != 0 || p.Packed.Count != 0) return Bags(p);
            if (cargo.Any(g => !g.isInShipRoom || !g.isInElevator || g.transform.parent != sor.elevatorTransform))
                return "some don't count as in the ship";
            if (cargo.Any(g => !room.Contains(g.transform.position)))
                return "some are outside it: " + string.Join(" ", cargo.Select(g => g.transform.position));
            return cargo.Any(g => !g.grabbable || !g.reachedFloorTarget)
                ? "some can't be picked up, or are still falling" : null;
        });
        // Compares the change in each total with the baselines, and requires each unloaded item to
        // appear exactly once in the dropped-in-ship list.
        Check("bags: scrap is counted once", () => {
            if (rm.scrapCollectedInLevel - collected != worth)
                return $"{rm.scrapCollectedInLevel - collected}, expected {worth}";
            if (sor.currentShipItemCount - count != cargo.Count)
                return $"{sor.currentShipItemCount - count} more items in the ship";
            return cargo.Any(g => rm.scrapDroppedInShip.Count(x => x == g) != 1)
                ? "the list of collected scrap is wrong" : null;
        });

        // One goes back in a bag, and out again.
        Stand(p, door);
        GoOutdoors(me, Beside(p, 2f));
        yield return Wait(0.4f);
        me.isInElevator = me.isInHangarShipRoom = false;
        // Loading from inside the ship should take the item's value off the collected total, and
        // unloading it again should restore the same totals without a second list entry.
        Net.Act("load", p.Id, cargo[0].NetworkObjectId);
        yield return Wait(1f);
        var afterLoad = rm.scrapCollectedInLevel - collected;
        var packedAgain = p.Packed.Contains(cargo[0]);
        Note($"bags: one put back from the ship: packed {packedAgain}, {Vector3.Distance(cargo[0].transform.position, p.transform.position):0.0} m away");
        Check("bags: an item in the ship can be put back in a bag", () => packedAgain ? null : "it can't");
        if (packedAgain)
        {
            Check("bags: putting one back in a bag takes it off the total", () =>
                afterLoad == worth - cargo[0].scrapValue ? null : $"{afterLoad} of {worth}");
            Cargo.Use(me, p, true);
            yield return Wait(2f);
            Check("bags: unloading it again doesn't count it twice", () =>
                rm.scrapCollectedInLevel - collected == worth && sor.currentShipItemCount - count == cargo.Count
                && rm.scrapDroppedInShip.Count(x => x == cargo[0]) == 1
                    ? null : $"{rm.scrapCollectedInLevel - collected} of {worth}");
        }
        // Items already destroyed or despawned are skipped.
        foreach (var u in cargo)
            if (u != null && u.IsSpawned) u.NetworkObject.Despawn();

        // --- Into the jar with its bags on.
        Stand(p, spot);
        GoOutdoors(me, Beside(p, 2f));
        yield return Wait(0.8f);
        var id = p.Data.Id;
        // Food and health get distinct values so the jar and save checks can spot any change.
        p.Data.Food = 0.6f;
        p.Data.Health = 0.7f;
        Net.Act("close", jar.NetworkObjectId, p.Id);
        yield return Wait(1.5f);
        // The jar's child animator is the small model that should wear the saved bags.
        var tiny = jar.GetComponentInChildren<PegAnim>();
        Check("bags: empty ones stay on in the jar", () => {
            if (jar.Peg != id) return $"the jar holds {jar.Peg}";
            if (Store.Get(id).Bags != 8) return $"{Store.Get(id).Bags} saved";
            return tiny != null && tiny.Bags.Count == 8 ? null : "the tiny one isn't wearing them";
        });
        yield return Wait(4f);
        Check("food: nothing changes in the jar", () =>
            Near(Store.Get(id).Food, 0.6f, 0.003f, "food") ?? Near(Store.Get(id).Health, 0.7f, 0.003f, "health"));
        // A save and load round trip checks that food, health, bags and tameness survive in the
        // stored record.
        Store.Save();
        Store.Load();
        Check("food: food, health and bags are saved", () => {
            if (!Store.All.TryGetValue(id, out var ch)) return "it's gone";
            return Near(ch.Food, 0.6f, 0.003f, "food") ?? Near(ch.Health, 0.7f, 0.003f, "health")
                ?? (ch.Bags == 8 && !ch.Wild ? null : $"{ch.Bags} bags, wild {ch.Wild}");
        });
        // The player stands beside the jar before it is opened, so exactly one pegasus, with the
        // same id and eight bags, should come out.
        me.TeleportPlayer(jar.transform.position + Vector3.right * 1.5f + Vector3.up * 0.1f);
        yield return Wait(0.5f);
        Net.Act("open", jar.NetworkObjectId, 0ul);
        yield return Wait(1.5f);
        Check("bags: they're still on when it comes out", () =>
            Pegasus.All.Count == 1 && Pegasus.All[0].Data.Id == id && Pegasus.All[0].Data.Bags == 8
            && Pegasus.All[0].Anim.Bags.Count == 8 ? null : $"{Pegasus.All.Count} outdoors");
    }
}
