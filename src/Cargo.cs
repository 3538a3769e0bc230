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
        public ulong Id;
        public float X, Y, Z;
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

    private const float ShipReach = 8f;

    internal static float Extra(Pegasus p) =>
        p.Packed.Where(g => g != null).Sum(g => Mathf.Clamp(g.itemProperties.weight - 1f, 0f, 10f));

    internal static float Pounds(Pegasus p) => Extra(p) * 105f;

    private static bool Tame(Pegasus p) => p != null && p.Data != null && !p.Data.Wild && !p.Dead && !p.Dying;

    private static string KeyName(bool unload) => $"[{(unload ? Plugin.C.UnloadKey : Plugin.C.BagKey).Value}]";

    internal static string Tips(PlayerControllerB me, Pegasus p)
    {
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

    private static bool Near(Pegasus p, PlayerControllerB by) =>
        by != null && Vector3.Distance(by.transform.position, p.transform.position) <= 8f;

    // On the host: one item into a free bag, once nobody holds it.
    internal static void Load(Pegasus p, GrabbableObject g, PlayerControllerB by)
    {
        if (g == null || !Near(p, by)) return;
        p.StartCoroutine(Wait(g, false, () =>
        {
            if (!Tame(p) || p.Bagged.Count >= p.Data.Bags || g.isHeldByEnemy
                || Pegasus.All.Any(o => o.Bagged.Contains(g.NetworkObjectId))) return;
            p.Bagged.Add(g.NetworkObjectId);
            Apply(p, null, by);
            Net.SendInfo(p, null, by);
        }));
    }

    internal static void TakeOut(Pegasus p, PlayerControllerB by)
    {
        if (p.Dead || p.Bagged.Count == 0 || !Near(p, by)) return;
        var id = p.Bagged[p.Bagged.Count - 1];
        p.Bagged.RemoveAt(p.Bagged.Count - 1);
        Out(p, [At(id, GroundNear(p, p.Bagged.Count), false)], by);
    }

    internal static void Unload(Pegasus p, PlayerControllerB by)
    {
        if (p.Dead || p.Bagged.Count == 0 || !Near(p, by) || !ByShip(p)) return;
        var spots = ShipSpots().OrderBy(s => (s - p.transform.position).sqrMagnitude).ToList();
        if (spots.Count == 0) { Plugin.Log.LogWarning("There's no room on the ship's floor to unload"); return; }
        var drops = p.Bagged.Select((id, i) => At(id, spots[i % spots.Count], true)).ToList();
        p.Bagged.Clear();
        Out(p, drops, by);
    }

    // On the host: everything out on the ground around it.
    internal static void DropAll(Pegasus p)
    {
        if (!Net.IsHost || p == null || p.Bagged.Count == 0) return;
        var drops = p.Bagged.Select((id, i) => At(id, GroundNear(p, i + 8), false)).ToList();
        p.Bagged.Clear();
        Out(p, drops, null);
    }

    private static Drop At(ulong id, Vector3 v, bool ship) => new() { Id = id, X = v.x, Y = v.y, Z = v.z, Ship = ship };

    private static void Out(Pegasus p, List<Drop> drops, PlayerControllerB by)
    {
        Apply(p, drops, by);
        Net.SendInfo(p, drops, by);
    }

    // The pegasus is gone: whatever it still carried falls where it was, on this machine.
    internal static void LetGo(Pegasus p)
    {
        var i = 8;
        foreach (var g in p.Packed)
            if (g != null) Put(g, p.Pack ? p.Pack.position : p.transform.position, GroundNear(p, i++), false);
        p.Packed.Clear();
    }

    // Every machine: drops come out, and what's bagged is hidden and hung on the pack.
    internal static void Apply(Pegasus p, List<Drop> drops = null, PlayerControllerB by = null)
    {
        if (p == null || p.Pack == null) return;
        var n = 0;
        foreach (var d in drops ?? [])
        {
            var g = Net.Find<GrabbableObject>(d.Id);
            if (g == null || g.isHeld) continue;
            p.Packed.Remove(g);
            var to = new Vector3(d.X, d.Y, d.Z);
            Put(g, d.Ship ? to + Vector3.up * 0.3f : p.Pack.position, to, d.Ship, by);
            if (d.Ship) n++;
        }
        if (n > 0 && by != null && by == Pegasus.Local) Hud.Say($"Unloaded {n} into the ship");

        var again = false;
        var now = new List<GrabbableObject>();
        foreach (var id in p.Bagged)
        {
            var g = Net.Find<GrabbableObject>(id);
            // Not here yet, or its drop hasn't reached this machine: tried again in a second.
            if (g == null || g.isHeld) { again = true; continue; }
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

        var i = 16;
        foreach (var g in p.Packed)
            if (g != null && !now.Contains(g) && g.parentObject == p.Pack)
                Put(g, p.Pack.position, GroundNear(p, i++), false);
        p.Packed.Clear();
        p.Packed.AddRange(now);
        p.ToPack = again;
    }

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

    private static IEnumerator Wait(GrabbableObject g, bool floor, Action then)
    {
        for (var end = Time.time + 8f; g != null && Time.time < end
             && (g.isHeld || floor && (g.fallTime < 1f || !g.reachedFloorTarget));)
            yield return null;
        if (g != null && !g.isHeld) then();
    }

    // Spot i of a ring on the ground around it (a wider ring every 8), or under it if walled off.
    internal static Vector3 GroundNear(Pegasus p, int i)
    {
        var o = p.transform.position;
        var at = o + Quaternion.Euler(0f, p.transform.eulerAngles.y + 90f + i * 45f + i / 8 * 22.5f, 0f)
            * Vector3.forward * (1.4f + i / 8 % 3 * 0.5f);
        if (!Physics.Linecast(o + Vector3.up, at + Vector3.up, StartOfRound.Instance.collidersAndRoomMaskAndDefault,
                QueryTriggerInteraction.Ignore) && Pegasus.Ground(at, 1.5f, 4f, out var h)) return h.point;
        return Pegasus.Ground(o, 1f, 4f, out h) ? h.point : o;
    }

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
        var e = b;
        e.Expand(0.2f);
        var mask = sor.collidersAndRoomMaskAndDefault;
        var taken = Object.FindObjectsOfType<GrabbableObject>().Where(g => g.isInShipRoom && !g.isHeld)
            .Select(g => g.transform.position).ToList();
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
