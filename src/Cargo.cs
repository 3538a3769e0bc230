using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.InputSystem;
using Object = UnityEngine.Object;

namespace PegasusMod;

// What a pegasus carries in its saddlebags: putting items in and taking them out, unloading them
// into the ship, and the weight. The host decides; every machine hides, hangs and drops the items.
internal static class Cargo
{
    // An item coming out, and where it lands (world space; Vector3 doesn't go through JSON).
    public struct Drop
    {
        // The item's network object id.
        public ulong Id;
        // Where it lands.
        public float X, Y, Z;
        // Whether it lands in the ship, and counts as in it.
        public bool Ship;
    }

    // Two bags to a place, the second mirrored: upper rear, upper front, lower rear, lower front.
    internal static readonly BagPlace[] BagPlaces =
    [
        new(0.27f, 1.42f, -0.72f, 4f, 12f),
        new(0.27f, 1.42f, 0.42f, -4f, 12f),
        new(0.31f, 1.14f, -0.72f, 4f, 5f),
        new(0.31f, 1.14f, 0.42f, -4f, 5f)
    ];

    // How near the ship's bounds it must be to unload into the ship.
    private const float ShipReach = 8f;

    // What its load weighs, in the game's weight units: each packed item counts what it weighs
    // over 1, up to 10.
    internal static float Extra(Pegasus p) =>
        p.Packed.Where(g => g != null).Sum(g => Mathf.Clamp(g.itemProperties.weight - 1f, 0f, 10f));

    // The same in pounds, as the game shows weight.
    internal static float Pounds(Pegasus p) => Extra(p) * 105f;

    // Only a tame one, alive and not dying, has its bags used.
    private static bool Tame(Pegasus p) => p != null && p.Data != null && !p.Data.Wild && !p.Dead && !p.Dying;

    // The bag or unload key as the tips show it, such as [B].
    private static string KeyName(bool unload) => $"[{(unload ? Plugin.C.UnloadKey : Plugin.C.BagKey).Value}]";

    // The saddlebag lines of the tip shown while the player looks at it or rides it, one a line.
    internal static string Tips(PlayerControllerB me, Pegasus p)
    {
        // None for a wild, dying or dead one, or one with no bags.
        if (me == null || !Tame(p) || p.Data.Bags == 0) return "";
        var s = "";
        if (me.currentlyHeldObjectServer != null)
        {
            if (p.Bagged.Count < p.Data.Bags) s += "\nPut in saddlebag : " + KeyName(false);
        }
        else if (p.Bagged.Count > 0) s += "\nTake out of saddlebag : " + KeyName(false);
        if (p.Bagged.Count > 0 && ByShip(p)) s += "\nUnload into ship : " + KeyName(true);
        return s;
    }

    // The local player's keys, each frame.
    internal static void Keys()
    {
        var me = Pegasus.Local;
        var kb = Keyboard.current;
        // Nothing while no pegasus is out, the player is dead, or they are typing or in a menu.
        if (me == null || kb == null || Pegasus.All.Count == 0 || me.isPlayerDead || Riding.Busy(me)) return;
        var unload = kb[Plugin.C.UnloadKey.Value].wasPressedThisFrame;
        if (!unload && !kb[Plugin.C.BagKey.Value].wasPressedThisFrame) return;
        var p = Goods.Nearest(me);
        if (p != null) Use(me, p, unload);
    }

    // What a key press asks the host for; refusals are told at once.
    internal static void Use(PlayerControllerB me, Pegasus p, bool unload)
    {
        if (me == null || p == null || p.Data == null || p.Dead) return;
        var held = me.currentlyHeldObjectServer;
        string no;
        // A wild one or one with no bags refuses every key; otherwise the unload key unloads,
        // the bag key packs what is held, or with empty hands takes the last item out.
        if (p.Data.Wild) no = "You need to tame it first";
        else if (p.Data.Bags == 0) no = "It has no saddlebags";
        else if (unload)
        {
            if (p.Bagged.Count == 0) no = "Its saddlebags are empty";
            else if (!ByShip(p)) no = "Bring it next to the ship first";
            else { Net.Act("unload", p.Id); return; }
        }
        else if (held != null)
        {
            if (p.Bagged.Count >= p.Data.Bags) no = "Its saddlebags are full";
            else
            {
                // The id is taken before the drop; the host packs it once it is let go.
                var id = held.NetworkObjectId;
                me.DiscardHeldObject();
                Net.Act("load", p.Id, id);
                return;
            }
        }
        else if (p.Bagged.Count == 0) no = "Its saddlebags are empty";
        else { Net.Act("takeout", p.Id); return; }
        Hud.Say(no);
    }

    // The host takes a request for its bags only from a player within 8 m of it, a little more
    // than the 5 m (Goods.Reach) at which their keys find it.
    private static bool Near(Pegasus p, PlayerControllerB by) =>
        by != null && Vector3.Distance(by.transform.position, p.transform.position) <= 8f;

    // On the host: one item into a free bag, once nobody holds it.
    internal static void Load(Pegasus p, GrabbableObject g, PlayerControllerB by)
    {
        if (g == null || !Near(p, by)) return;
        p.StartCoroutine(Wait(g, false, () =>
        {
            // Things may have changed while it waited: it must still be tame with a bag free, and
            // the item neither taken by an enemy nor in any pegasus's bags already.
            if (!Tame(p) || p.Bagged.Count >= p.Data.Bags || g.isHeldByEnemy
                || Pegasus.All.Any(o => o.Bagged.Contains(g.NetworkObjectId))) return;
            p.Bagged.Add(g.NetworkObjectId);
            Apply(p, null, by);
            Net.SendInfo(p, null, by);
        }));
    }

    // On the host: the last item in comes out onto the ground beside it.
    internal static void TakeOut(Pegasus p, PlayerControllerB by)
    {
        // Only from a living one with something in its bags, for a player beside it.
        if (p.Dead || p.Bagged.Count == 0 || !Near(p, by)) return;
        var id = p.Bagged[p.Bagged.Count - 1];
        p.Bagged.RemoveAt(p.Bagged.Count - 1);
        // It lands on the spot numbered as its place in the bags.
        Out(p, [At(id, GroundNear(p, p.Bagged.Count), false)], by);
    }

    // On the host: everything in its bags into the ship, on the clear spots of the floor nearest
    // to it.
    internal static void Unload(Pegasus p, PlayerControllerB by)
    {
        // Only from a living one with something in its bags, by the ship, for a player beside it.
        if (p.Dead || p.Bagged.Count == 0 || !Near(p, by) || !ByShip(p)) return;
        var spots = ShipSpots().OrderBy(s => (s - p.transform.position).sqrMagnitude).ToList();
        if (spots.Count == 0) { Plugin.Log.LogWarning("There's no room on the ship's floor to unload"); return; }
        // With more items than spots, the spots are used again from the nearest.
        var drops = p.Bagged.Select((id, i) => At(id, spots[i % spots.Count], true)).ToList();
        p.Bagged.Clear();
        Out(p, drops, by);
    }

    // On the host: everything out on the ground around it.
    internal static void DropAll(Pegasus p)
    {
        if (!Net.IsHost || p == null || p.Bagged.Count == 0) return;
        // From spot 8 on, the second ring, so the first is left for the saddlebags themselves when
        // it dies.
        var drops = p.Bagged.Select((id, i) => At(id, GroundNear(p, i + 8), false)).ToList();
        p.Bagged.Clear();
        Out(p, drops, null);
    }

    // A drop of this item at this point.
    private static Drop At(ulong id, Vector3 v, bool ship) => new() { Id = id, X = v.x, Y = v.y, Z = v.z, Ship = ship };

    // On the host: the drops are done here, and sent with its bags to every other machine.
    private static void Out(Pegasus p, List<Drop> drops, PlayerControllerB by)
    {
        Apply(p, drops, by);
        Net.SendInfo(p, drops, by);
    }

    // The pegasus is gone: whatever it still carried falls where it was, on this machine.
    internal static void LetGo(Pegasus p)
    {
        // From spot 8 on, falling from the pack, or from where it stood if the pack is gone too.
        var i = 8;
        foreach (var g in p.Packed)
            if (g != null) Put(g, p.Pack ? p.Pack.position : p.transform.position, GroundNear(p, i++), false);
        p.Packed.Clear();
    }

    // Every machine: drops come out, and what's bagged is hidden and hung on the pack.
    internal static void Apply(Pegasus p, List<Drop> drops = null, PlayerControllerB by = null)
    {
        if (p == null || p.Pack == null) return;
        // How many went into the ship.
        var n = 0;
        foreach (var d in drops ?? [])
        {
            var g = Net.Find<GrabbableObject>(d.Id);
            // An item not on this machine, or already in someone's hands, is left as it is.
            if (g == null || g.isHeld) continue;
            p.Packed.Remove(g);
            var to = new Vector3(d.X, d.Y, d.Z);
            // Into the ship it drops from 0.3 m over its spot; onto the ground it falls from the
            // pack.
            Put(g, d.Ship ? to + Vector3.up * 0.3f : p.Pack.position, to, d.Ship, by);
            if (d.Ship) n++;
        }
        // Only the player who unloaded is told.
        if (n > 0 && by != null && by == Pegasus.Local) Hud.Say($"Unloaded {n} into the ship");

        var again = false;
        var now = new List<GrabbableObject>();
        foreach (var id in p.Bagged)
        {
            var g = Net.Find<GrabbableObject>(id);
            // Not here yet, or its drop hasn't reached this machine: tried again in a second.
            if (g == null || g.isHeld) { again = true; continue; }
            // Not hung on the pack yet: out of the ship's count, hung there and hidden.
            if (g.parentObject != p.Pack || g.grabbable)
            {
                Ship(g, false, by);
                g.transform.SetParent(StartOfRound.Instance.propsContainer, true);
                g.parentObject = p.Pack;
                Show(g, false);
                again = true; // checked once more, in case the game's own drop lands after this
            }
            now.Add(g);
        }

        // What still hangs on the pack but is no longer in the bags falls to the ground, from
        // spot 16 on.
        var i = 16;
        foreach (var g in p.Packed)
            if (g != null && !now.Contains(g) && g.parentObject == p.Pack)
                Put(g, p.Pack.position, GroundNear(p, i++), false);
        p.Packed.Clear();
        p.Packed.AddRange(now);
        // The pegasus runs this again each second while ToPack is set.
        p.ToPack = again;
    }

    // Shown and grabbable, or hidden in a bag.
    private static void Show(GrabbableObject g, bool on)
    {
        g.grabbable = on;
        g.EnableItemMeshes(on);
        g.EnablePhysics(on);
    }

    // Out of the bag: visible, grabbable, falling from `from` onto `to`, in the ship or on the ground.
    private static void Put(GrabbableObject g, Vector3 from, Vector3 to, bool ship, PlayerControllerB by = null)
    {
        var sor = StartOfRound.Instance;
        var at = ship ? sor.elevatorTransform : sor.propsContainer;
        g.parentObject = null;
        g.transform.SetParent(at, true);
        g.transform.position = from;
        g.startFallingPosition = g.transform.localPosition;
        // Raised by the item's own offset, and kept in its parent's space, as the game keeps a
        // falling item's target.
        to += Vector3.up * g.itemProperties.verticalOffset;
        g.targetFloorPosition = at != null ? at.InverseTransformPoint(to) : to;
        g.fallTime = 0f;
        g.hasHitGround = g.reachedFloorTarget = false;
        g.isInFactory = false;
        Show(g, true);
        Ship(g, ship, by);
    }

    // In or out of the ship, counted by the game's own rule (scrap total, collected list, item count).
    private static void Ship(GrabbableObject g, bool inside, PlayerControllerB by) =>
        (by ?? Pegasus.Local)?.SetItemInElevator(inside, inside, g);

    // Runs `then` once the item is out of everyone's hands and lies on the floor.
    internal static IEnumerator OnceLetGo(GrabbableObject g, Action then) => Wait(g, true, then);

    // Runs `then` once nobody holds the item (and, with floor, once it lies on the floor),
    // looking each frame for up to 8 seconds; never for an item gone or still held by then.
    private static IEnumerator Wait(GrabbableObject g, bool floor, Action then)
    {
        var end = Time.time + 8f;
        while (g != null && Time.time < end)
        {
            // Still falling: not a whole second into its fall, or not yet on its floor spot.
            bool falling = floor && (g.fallTime < 1f || !g.reachedFloorTarget);
            if (!g.isHeld && !falling) break;
            yield return null;
        }
        if (g != null && !g.isHeld) then();
    }

    // Spot i of a ring on the ground around it (a wider ring every 8), or under it if walled off.
    internal static Vector3 GroundNear(Pegasus p, int i)
    {
        var o = p.transform.position;
        // Eight spots a ring, a step of 45 degrees apart, going round from its right side. Each
        // ring is turned half a step from the one before and lies 0.5 m further out, back to
        // 1.4 m every third ring.
        const float step = 45f;
        int ring = i / 8;
        float heading = p.transform.eulerAngles.y + 90f + i * step + ring * (step / 2f);
        float radius = 1.4f + (ring % 3) * 0.5f;
        var at = o + Quaternion.Euler(0f, heading, 0f) * Vector3.forward * radius;
        // The spot counts only with a clear way to it a metre up, and ground under it; otherwise
        // the ground under the pegasus, or where it stands.
        if (!Physics.Linecast(o + Vector3.up, at + Vector3.up, StartOfRound.Instance.collidersAndRoomMaskAndDefault,
                QueryTriggerInteraction.Ignore) && Pegasus.Ground(at, 1.5f, 4f, out var h)) return h.point;
        return Pegasus.Ground(o, 1f, 4f, out h) ? h.point : o;
    }

    // Whether it is within ShipReach of the ship, near enough to unload.
    internal static bool ByShip(Pegasus p)
    {
        var s = StartOfRound.Instance?.shipBounds;
        return p != null && s != null && s.bounds.SqrDistance(p.transform.position) < ShipReach * ShipReach;
    }

    // Clear places on the ship's floor, with nothing on them or over them.
    internal static List<Vector3> ShipSpots()
    {
        var sor = StartOfRound.Instance;
        var list = new List<Vector3>();
        if (sor == null || sor.shipInnerRoomBounds == null) return list;
        var b = sor.shipInnerRoomBounds.bounds;
        // The room a little larger, so floor on its very edge still counts as in it.
        var e = b;
        e.Expand(0.2f);
        var mask = sor.collidersAndRoomMaskAndDefault;
        var taken = Object.FindObjectsOfType<GrabbableObject>().Where(g => g.isInShipRoom && !g.isHeld)
            .Select(g => g.transform.position).ToList();
        // Every 0.6 m across the room: a spot is level floor (found straight down from the room's
        // middle height) inside the room, with room for an item over it and none lying within
        // 0.5 m.
        for (var x = b.min.x + 0.4f; x < b.max.x - 0.3f; x += 0.6f)
            for (var z = b.min.z + 0.4f; z < b.max.z - 0.3f; z += 0.6f)
                if (Physics.Raycast(new Vector3(x, b.center.y, z), Vector3.down, out var h, b.size.y, mask,
                        QueryTriggerInteraction.Ignore) && h.normal.y > 0.9f && e.Contains(h.point)
                    && !Physics.CheckSphere(h.point + Vector3.up * 0.45f, 0.3f, mask, QueryTriggerInteraction.Ignore)
                    && !taken.Any(t => (t - h.point).sqrMagnitude < 0.25f))
                    list.Add(h.point);
        return list;
    }
}
