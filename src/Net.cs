/*
 * Keeps the pegasus mod's state in step between the host and clients using Netcode named messages.
 * A client calls Act, which sends a JSON Msg on MAct. The host runs Do, checks the request against
 * the sending player, changes state, and pushes results out with SendInfo, SendJar, SendCare and
 * SendHay. Live movement travels as compact binary MState packets over unreliable delivery, and
 * the host relays them to the other clients. RoundPatches ties Init, putting pegasi away, leaving
 * them behind and pruning saved data to the round's life cycle.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using HarmonyLib;
using Newtonsoft.Json;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace PegasusMod;

// Who-does-what over the network. Everything goes as named messages: requests go to the host,
// which acts on them and sends the results back.
internal static class Net
{
    /// <summary>
    /// Each name has exactly one handler registered in Init, so host and clients must use the same
    /// strings.
    /// </summary>
    private const string MAct = "Pegasus.Act";
    private const string MInfo = "Pegasus.Info";
    private const string MJar = "Pegasus.Jar";
    private const string MState = "Pegasus.State";
    private const string MAway = "Pegasus.Away";
    private const string MCare = "Pegasus.Care";
    private const string MHay = "Pegasus.Hay";

    /// <summary>
    /// Msg is the JSON body for MAct, MInfo and MJar; a given message fills only the fields it
    /// needs and leaves the rest at their defaults.
    /// </summary>
    private class Msg
    {
        public string What;
        public ulong Id;       // the thing it's about (NetworkObjectId)
        public ulong Other;    // a second object Id, if there is one (e.g. the saddlebag)
        public int Peg;          // jar status
        public PegData Data;     // pegasus details
        public ulong[] Bagged;
        public List<Cargo.Drop> Drops;
        public bool Dead;
        public bool Dying;
        public bool Fall;
        public Breaking Break;
        public float BreakTop;
        public float RestFor; // seconds it will still rest
        public int Rider = -1; // client id of the rider, -1 for none
        public int By = -1;    // client id of the player who caused the drops, -1 for none
    }

    private static NetworkManager NM => NetworkManager.Singleton;
    internal static bool IsHost => NM != null && NM.IsServer;

    /// <summary>
    /// Returns null when there is no spawn manager, when the id isn't spawned, or when the object
    /// is destroyed; otherwise it returns GetComponent, which is null if the object lacks that
    /// type.
    /// </summary>
    internal static T Find<T>(ulong id) where T : Component
    {
        if (NM?.SpawnManager == null || !NM.SpawnManager.SpawnedObjects.TryGetValue(id, out NetworkObject o) || o == null)
            return null;
        return o.GetComponent<T>();
    }

    internal static void Init()
    {
        // Every handler is unregistered before registering, so calling Init again on a later round
        // replaces the handlers instead of failing on duplicates.
        var c = NM?.CustomMessagingManager;
        if (c == null) return;
        foreach (var m in new[] { MAct, MInfo, MJar, MState, MAway, MCare, MHay })
            c.UnregisterNamedMessageHandler(m);

        c.RegisterNamedMessageHandler(MAct, (who, r) =>
        {
            // who is the sender's client id, and Do uses it to find the player behind the request.
            if (!IsHost) return; // host-only: from a client
            var m = Read(r); if (m != null) Do(m, who);
        });
        c.RegisterNamedMessageHandler(MInfo, (who, r) =>
        {
            // Fall is set only around SetRider, so that call sees the host's value; it is then
            // reset to false.
            if (IsHost || who != NetworkManager.ServerClientId) return; // from the host only
            var m = Read(r);
            var p = m == null ? null : Find<Pegasus>(m.Id); if (p == null) return;
            p.Known = true;
            p.Data = m.Data;
            p.Dying = m.Dying;
            // RestFor is a relative number of seconds because Time.time differs between machines:
            // RestFor 4 arriving at local time 100 gives RestUntil 104.
            p.RestUntil = Time.time + m.RestFor;
            p.SetBreak(m.Break, m.BreakTop);
            p.Fall = m.Fall;
            p.SetRider(m.Rider);
            p.Fall = false;
            p.Dead = m.Dead;
            p.Bagged.Clear(); if (m.Bagged != null) p.Bagged.AddRange(m.Bagged);
            var players = StartOfRound.Instance.allPlayerScripts;
            // By is validated against the player array, so -1 or an out-of-range index applies the
            // drops with a null player.
            Cargo.Apply(p, m.Drops, m.By >= 0 && m.By < players.Length ? players[m.By] : null);
        });
        c.RegisterNamedMessageHandler(MJar, (who, r) =>
        {
            if (IsHost || who != NetworkManager.ServerClientId) return;
            var m = Read(r); if (m == null) return;
            var j = Find<Jar>(m.Id); j?.Set(m.Peg, m.Data);
        });
        c.RegisterNamedMessageHandler(MCare, (who, r) =>
        {
            if (IsHost || who != NetworkManager.ServerClientId) return;
            // The binary layout is ulong id, float food, float health, in the same order SendCare
            // writes them.
            r.ReadValueSafe<ulong>(out var id);
            r.ReadValueSafe<float>(out var food);
            r.ReadValueSafe<float>(out var health);
            var p = Find<Pegasus>(id);
            if (p?.Data != null)
            {
                p.Data.Food = food;
                p.Data.Health = health;
            }
        });
        c.RegisterNamedMessageHandler(MHay, (who, r) =>
        {
            if (IsHost || who != NetworkManager.ServerClientId) return;
            r.ReadValueSafe<float>(out var hay);
            Haynet.Set(hay);
        });
        c.RegisterNamedMessageHandler(MAway, (who, r) =>
        {
            if (!IsHost && who == NetworkManager.ServerClientId) SayPutAway();
        });
        c.RegisterNamedMessageHandler(MState, (who, r) =>
        {
            // Runs on both sides. The host receives it from a riding client; a client receives it
            // from the host. The read order must match State().
            r.ReadValueSafe<ulong>(out var id);
            r.ReadValueSafe(out Vector3 where);
            r.ReadValueSafe(out Vector3 vel);
            r.ReadValueSafe<float>(out var yaw);
            r.ReadValueSafe<bool>(out var air);
            r.ReadValueSafe<float>(out var stamina);
            var p = Find<Pegasus>(id); if (p == null) return;
            if (IsHost)
            {
                // only whoever's riding it may move it — not a way to steal a pegasus
                if (p.Rider < 0 || p.RiderPlayer == null || p.RiderPlayer.actualClientId != who) return;
            }
            else if (who != NetworkManager.ServerClientId || (p.Rider >= 0 && p.RiderPlayer == Pegasus.Local))
                return;                                        // from the host only, and not when it's mine to drive
            // NaN or infinite values are dropped outright, and stamina is clamped, so 1.3 arrives
            // as 1.
            if (Bad(where) || Bad(vel) || float.IsNaN(yaw) || float.IsNaN(stamina)) return;
            p.Heard(where, vel, yaw, air, Mathf.Clamp01(stamina));
            // The host passes the update to every other client except the sender, who already has
            // it.
            if (IsHost) ToOthers(p, who);                      // everyone sees it, riding or not
        });
    }

    /// <summary>
    /// Sums the components: a NaN or infinity in any of them makes the sum NaN or infinite. Finite
    /// components large enough to overflow the sum are also rejected.
    /// </summary>
    private static bool Bad(Vector3 v) => float.IsNaN(v.x + v.y + v.z) || float.IsInfinity(v.x + v.y + v.z);

    private static Msg Read(FastBufferReader r)
    {
        // Any read or parse failure is logged and returns null, and every caller skips a null
        // message.
        try { r.ReadValueSafe(out string json); return JsonConvert.DeserializeObject<Msg>(json); }
        catch (Exception e) { Plugin.Log.LogWarning("Couldn't read a message: " + e.Message); return null; }
    }

    private static void Send(string name, Msg m, ulong to)
    {
        if (NM?.CustomMessagingManager == null) return;
        var json = JsonConvert.SerializeObject(m);
        // The initial size allows two bytes per character plus a header: a 100-character JSON
        // string gives 216 bytes.
        using var w = new FastBufferWriter(json.Length * 2 + 16, Allocator.Temp);
        w.WriteValueSafe(json);
        NM.CustomMessagingManager.SendNamedMessage(name, to, w, NetworkDelivery.ReliableSequenced);
    }

    private static IEnumerable<ulong> Others => NM.ConnectedClientsIds.Where(c => c != NM.LocalClientId);

    // --- asking the host to do something -------------------------------------------------

    internal static void Act(string what, ulong id, ulong other = 0)
    {
        // The host runs Do directly with its own client id, so its requests go through the same
        // checks as a client's.
        var m = new Msg { What = what, Id = id, Other = other };
        if (IsHost) Do(m, NM.LocalClientId);
        else Send(MAct, m, NetworkManager.ServerClientId);
    }

    // --- the host pushing things out -----------------------------------------------------

    internal static void SendInfo(Pegasus p, List<Cargo.Drop> drops = null, PlayerControllerB by = null)
    {
        // Nothing is sent for a pegasus that isn't spawned, since clients would have no object to
        // match the id.
        if (p.NetworkObject == null || !p.NetworkObject.IsSpawned) return;
        foreach (var c in Others.ToList()) SendInfoTo(p, c, drops, by);
    }

    private static void SendInfoTo(Pegasus p, ulong to, List<Cargo.Drop> drops = null, PlayerControllerB by = null)
    {
        // RestFor is sent as the seconds left, never negative: RestUntil 50 at time 53 sends 0.
        var m = new Msg { Id = p.Id, Rider = p.Rider, Data = p.Data, Dead = p.Dead, Dying = p.Dying,
            Fall = p.Fall, Break = p.Break, BreakTop = p.BreakTop,
            RestFor = Mathf.Max(0, p.RestUntil - Time.time), Bagged = p.Bagged.ToArray(),
            Drops = drops, By = by != null ? (int)by.playerClientId : -1 };
        Send(MInfo, m, to);
    }

    // food and health only
    internal static void SendCare(Pegasus p)
    {
        if (p.Data == null) return;
        foreach (var c in Others.ToList())
        {
            // Id (8 bytes), food and health (4 each) total 16 bytes, which fits the 32-byte
            // buffer.
            using var w = new FastBufferWriter(32, Allocator.Temp);
            w.WriteValueSafe(p.Id);
            w.WriteValueSafe(p.Data.Food);
            w.WriteValueSafe(p.Data.Health);
            NM.CustomMessagingManager.SendNamedMessage(MCare, c, w, NetworkDelivery.ReliableSequenced);
        }
    }

    internal static void SendHay()
    {
        foreach (var c in Others.ToList()) SendHay(c);
    }

    private static void SendHay(ulong to)
    {
        using var w = new FastBufferWriter(8, Allocator.Temp);
        w.WriteValueSafe(Haynet.Hay);
        NM.CustomMessagingManager.SendNamedMessage(MHay, to, w, NetworkDelivery.ReliableSequenced);
    }

    internal static void SendJar(Jar j)
    {
        foreach (var c in Others.ToList()) SendJar(j, c);
    }

    private static void SendJar(Jar j, ulong to)
    {
        // Pegasus details are looked up only when Peg is positive; any other Peg value is sent
        // with null Data.
        var m = new Msg { Id = j.NetworkObjectId, Peg = j.Peg, Data = j.Peg > 0 ? Store.Get(j.Peg) : null };
        Send(MJar, m, to);
    }

    // --- where it is and how it moves, as it's happening ---------------------------------

    internal static void SendState(Pegasus p)
    {
        if (NM?.CustomMessagingManager == null) return;
        // On the host, its own movement goes straight out to every other client. A client sends
        // only to the host, which checks the sender is the rider and relays the update.
        if (IsHost) { ToOthers(p, NM.LocalClientId); return; } // the host's own, straight to everyone else

        using var w = State(p);
        NM.CustomMessagingManager.SendNamedMessage(MState, NetworkManager.ServerClientId, w, NetworkDelivery.UnreliableSequenced);
    }

    private static void ToOthers(Pegasus p, ulong except)
    {
        // A fresh writer is built per recipient because each using block disposes it after
        // sending.
        foreach (var c in Others.ToList()) if (c != except)
        {
            using var w = State(p);
            NM.CustomMessagingManager.SendNamedMessage(MState, c, w, NetworkDelivery.UnreliableSequenced);
        }
    }

    private static FastBufferWriter State(Pegasus p)
    {
        // Id 8, two Vector3s of 12 bytes each, yaw 4, air 1 and stamina 4 make 41 bytes, inside
        // the 64 allocated.
        var w = new FastBufferWriter(64, Allocator.Temp);
        w.WriteValueSafe(p.Id);
        w.WriteValueSafe(p.Where); w.WriteValueSafe(p.Vel);
        w.WriteValueSafe(p.Yaw); w.WriteValueSafe(p.Air);
        w.WriteValueSafe(p.Stamina);
        return w;
    }

    // --- the host acting on a request, from someone else ----------------------------------

    private static void Do(Msg m, ulong who)
    {
        // Matches a controlled or dead player with the sender's client id; it is null if there is
        // none, and most cases below then do nothing.
        var player = StartOfRound.Instance.allPlayerScripts
            .FirstOrDefault(x => (x.isPlayerControlled || x.isPlayerDead) && x.actualClientId == who);
        // Both lookups use the same id, so whichever component that object carries decides which
        // cases can act.
        var p = Find<Pegasus>(m.Id);
        var jar = Find<Jar>(m.Id);

        switch (m.What)
        {
            case "ask":   // a new joiner asking about what's on the ship
                if (p == null || !p.Known) return;
                SendInfoTo(p, who, null, null);
                SendHay(who);
                return;
            case "askjar":
                if (jar == null || jar.Peg == 0) return;
                SendJar(jar, who);
                SendHay(who);
                return;
            case "ride":
                if (p == null || player == null || !Riding.CanMount(player, p)) return;
                // The rider must be within 8 units of the pegasus, measured on the host.
                if (Vector3.Distance(player.transform.position, p.transform.position) > 8f) return;
                // A wild pegasus isn't mounted. JumpedOn gets a random roll instead, and the
                // return skips the SendInfo below.
                if (p.Data.Wild) { Wild.JumpedOn(p, player, UnityEngine.Random.value); return; }
                p.SetRider((int)player.playerClientId);
                SendInfo(p);
                break;
            case "bail": // pressed jump at the top of a stand
                if (p != null && player != null && p.RiderPlayer == player && Wild.CanBail(p))
                    Wild.OffInTheAir(p, false);
                return;
            case "thrown": // stopped reining and fell out of the sky
                if (p != null && player != null && p.RiderPlayer == player && p.Break == Breaking.Throws)
                    Wild.OffInTheAir(p, true);
                return;
            case "hurt": // only from its rider, or whoever was riding it just before; Other is the amount in hundredths
                if (p == null || player == null) return;
                int rider = (int)player.playerClientId;
                // Accepted from the current rider, or from the last rider within 3 seconds: with
                // LastRiderAt 10, a request at 12.5 counts and one at 13 does not.
                if (p.Rider != rider && (p.LastRider != rider || Time.time >= p.LastRiderAt + 3f)) return;
                // Capped at 100 hundredths, so Other 35 hurts 0.35 and Other 250 only 1.0.
                Care.Hurt(p, Math.Min(m.Other, 100UL) / 100f);
                return;
            case "load":
                if (p != null) Cargo.Load(p, Find<GrabbableObject>(m.Other), player);
                break;
            case "takeout":
                if (p != null) Cargo.TakeOut(p, player);
                break;
            case "unload":
                if (p != null) Cargo.Unload(p, player);
                break;
            case "fit":
                // The lambda's return value tells Goods.Spend whether the item was used. Fitting
                // is refused for a wild or dying pegasus, or once it has 8 bags.
                Goods.Spend(Find<Saddlebag>(m.Other), p, player, () =>
                {
                    if (p.Data.Wild || p.Dying || p.Data.Bags >= 8) return false;
                    p.Data.Bags++;
                    return true;
                });
                return;
            case "feed":
                Goods.Spend(Find<Carrot>(m.Other), p, player, () =>
                {
                    // Feeding a wild pegasus tames it. A tame one near full refuses the carrot;
                    // otherwise it gains CarrotFood percent, clamped: CarrotFood 25 at food 0.9
                    // gives 1.0.
                    if (p.Data.Wild) { Wild.Tame(p); return true; }
                    if (p.Data.Food >= 0.995f) return false;
                    p.Data.Food = Mathf.Clamp01(p.Data.Food + Plugin.C.CarrotFood.Value / 100f);
                    return true;
                });
                return;
            case "hay":
                if (player != null) Haynet.Buy();
                return;
            case "off":
                // Only the current rider can dismount it, but the info is re-sent either way so
                // the asker ends up with the host's view.
                if (p != null && p.Rider >= 0 && player != null && p.RiderPlayer == player) p.SetRider(-1);
                if (p != null) SendInfo(p);
                return;
            case "open":
                if (jar != null && player != null) Open(jar, player);
                break;
            case "close":
                if (jar != null && player != null) Close(jar, Find<Pegasus>(m.Other), player);
                break;
        }
    }

    private static void Open(Jar jar, PlayerControllerB player)
    {
        if (jar.Peg <= 0 || !Jar.CanOpen(player)) return;
        if (Vector3.Distance(jar.transform.position, player.transform.position) > 8f) return;
        // Aims 2.5 units ahead along the player's flat heading. If a linecast at 1.4 units up hits
        // something, or Ground finds nothing there, it falls back to the player's own position.
        var fwd = Quaternion.Euler(0, player.transform.eulerAngles.y, 0) * Vector3.forward;
        var at = player.transform.position + fwd * 2.5f;
        if (Physics.Linecast(player.transform.position + Vector3.up * 1.4f, at + Vector3.up * 1.4f,
                StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore)
            || !Pegasus.Ground(at, 1.5f, 3f, out var rh))
        {
            at = player.transform.position;
            Pegasus.Ground(at, 1f, 3f, out rh);
        }
        // The height is snapped to the ground hit only when Ground found a collider.
        if (rh.collider) at.y = rh.point.y;

        LetOut(Store.Get(jar.Peg), at, player.transform.eulerAngles.y, jar);
        // Marks the jar as holding nothing (-1) and outside the factory, then tells the clients.
        jar.isInFactory = false; jar.Set(-1, null); SendJar(jar);
    }

    /// <summary>
    /// Every field is set before Spawn so the spawned object starts with them. HomeOf lets PutAway
    /// return the pegasus to the same jar later.
    /// </summary>
    internal static Pegasus LetOut(PegData data, Vector3 at, float yaw, Jar jar)
    {
        var go = UnityEngine.Object.Instantiate(Pegasus.Prefab, at, Quaternion.Euler(0, yaw, 0));
        var p = go.GetComponent<Pegasus>();
        p.Data = data; p.Stamina = data.Stamina; p.Yaw = yaw; p.Home = at;
        data.Stays = data.Kept = false;
        if (jar != null) { p.JarId = jar.NetworkObjectId; jar.HomeOf = data.Id; }
        p.Mind.Start(at);
        go.GetComponent<NetworkObject>().Spawn(true);
        return p;
    }

    private static void Close(Jar jar, Pegasus p, PlayerControllerB player)
    {
        // Refuses if the jar is already full, or the pegasus is ridden, wild, dead, dying,
        // carrying bagged items, or more than 9 units from a living player.
        if (jar.Peg > 0 || p == null || p.Rider >= 0 || p.Data == null || p.Data.Wild || p.Dead || p.Dying) return;
        if (p.Bagged.Count > 0 || player.isPlayerDead) return;
        if (Vector3.Distance(p.transform.position, player.transform.position) > 9f) return;
        PutIn(jar, p);
    }

    private static void PutIn(Jar jar, Pegasus p)
    {
        // Cargo is dropped and the current stamina saved before the pegasus despawns.
        Cargo.DropAll(p);
        p.Data.Stamina = p.Stamina;
        p.Data.Stays = p.Data.Kept = false;
        // Clears HomeOf on this jar and on any jar that pointed to this pegasus, so no stale link
        // remains.
        foreach (var o in UnityEngine.Object.FindObjectsOfType<Jar>())
            if (o == jar || o.HomeOf == p.Data.Id) o.HomeOf = 0;
        jar.Set(p.Data.Id, p.Data);
        SendJar(jar);
        p.NetworkObject.Despawn();
    }

    private static void SayPutAway() => Hud.Say("Put away in an empty jar on the ship");

    // Puts every tame pegasus still out into an empty jar on the ship; returns how many went in.
    internal static int PutAway()
    {
        var c = Plugin.C;
        // Runs only on the host, only when the PutAway option is on, and not at the Company.
        if (!IsHost || !c.PutAway.Value || CompanyStay.Here) return 0;

        var on = StartOfRound.Instance.elevatorTransform.position;
        // Candidate jars are spawned, empty (Peg -1), in the ship room and not deactivated.
        var jars = UnityEngine.Object.FindObjectsOfType<Jar>().Where(j => j.Peg == -1 && j.IsSpawned && j.isInShipRoom && !j.deactivated).ToList();
        int n = 0;
        // Pegasi whose own jar is still a candidate go first, then the rest by distance from the
        // ship's elevator.
        foreach (var p in Pegasus.All.Where(p => p && p.Data != null && !p.Data.Wild && !p.Dead && !p.Dying && p.NetworkObject && p.NetworkObject.IsSpawned)
            .OrderByDescending(p => jars.Any(j => j.HomeOf == p.Data.Id)) // those whose own jar is empty go first
                .ThenBy(p => Vector3.Distance(p.transform.position, on)).ToList())
        {
            // The one it came from, empty again, then any empty one. Then there's no room.
            var jar = jars.FirstOrDefault(j => j.HomeOf == p.Data.Id) ?? jars.OrderBy(j => j.HomeOf != 0 ? 1 : 0).FirstOrDefault();
            // A jar with HomeOf 0 is preferred over another pegasus's home jar. With two empty
            // jars and three pegasi, the third finds none, the loop stops and n is 2.
            if (!jar) break;
            // Removing it keeps two pegasi from sharing one jar.
            jars.Remove(jar);

            // Dismounts and informs clients first, since PutIn despawns the object.
            if (p.Rider >= 0) { p.SetRider(-1); SendInfo(p); }
            PutIn(jar, p);
            Plugin.Log.LogInfo(p.Data.Name + " was put away as the ship left");
            n++;
        }

        if (n > 0)
        {
            SayPutAway();
            foreach (var client in Others.ToList())
            {
                // The count is written, but the client's MAway handler ignores the payload and
                // only shows the message.
                using var w = new FastBufferWriter(4, Allocator.Temp);
                w.WriteValueSafe(n);
                NM.CustomMessagingManager.SendNamedMessage(MAway, client, w, NetworkDelivery.ReliableSequenced);
            }
        }
        return n;
    }

    // The ship's gone — put away what will fit, and let go of the rest.
    internal static void LeaveBehind()
    {
        if (!IsHost) return;
        // PutAway returns 0 at the Company, so there every pegasus stays out for the loop below.
        PutAway();

        // At the Company whatever is still out is remembered and stays there; anywhere else it is left behind for good.
        bool stay = CompanyStay.Here;
        if (stay) CompanyStay.Remember();

        // Iterates a copy of the list, and skips entries that are destroyed or already despawned.
        foreach (var p in Pegasus.All.ToList())
        {
            if (p == null || p.NetworkObject == null || !p.NetworkObject.IsSpawned) continue;
            Plugin.Log.LogInfo(p.Data?.Name + " " + (stay ? "is staying at the Company" : "was left behind"));
            if (p.Rider >= 0) { p.SetRider(-1); SendInfo(p); }
            Cargo.DropAll(p);
            // Away from the Company the data is also removed from Store, so the pegasus is gone
            // for good; at the Company, Remember has recorded it first.
            if (p.Data != null && !stay) Store.All.Remove(p.Data.Id);
            p.NetworkObject.Despawn();
        }
    }
}

// Hooks into the round's life cycle.
[HarmonyPatch]
internal static class RoundPatches
{
    [HarmonyPatch(typeof(StartOfRound), "Awake")]
    [HarmonyPrefix]
    private static void Early()
    {
        // Runs before StartOfRound's own Awake. It clears the registry, and only the host loads
        // stored data.
        Pegasus.All.Clear();
        if (Net.IsHost) Store.Load();
    }

    [HarmonyPatch(typeof(StartOfRound), "Start")]
    [HarmonyPostfix]
    private static void Begin()
    {
        // Init runs here, so the message handlers exist before any request is sent.
        Net.Init();
        Jar.Borrow();
        Haynet.Make();
    }

    [HarmonyPatch(typeof(StartOfRound), "OnShipLandedMiscEvents")]
    [HarmonyPostfix]
    private static void Landed()
    {
        Area.Work();
        Hazard.Forget();
        Wild.Landed();
    }

    [HarmonyPatch(typeof(StartOfRound), "ShipHasLeft")]
    [HarmonyPostfix]
    private static void Left()
    {
        // Hay is reset on every machine, and the host also pushes the new value to clients.
        Haynet.Set(0f);
        if (Net.IsHost) Net.SendHay();
        Net.LeaveBehind();
    }

    /// <summary>
    /// LeaveBehind runs again here; anything already despawned in Left fails the IsSpawned check
    /// and is skipped.
    /// </summary>
    [HarmonyPatch(typeof(RoundManager), "DespawnPropsAtEndOfRound")]
    [HarmonyPrefix]
    private static void Cleared()
    {
        // The playable area is about to be cleared — deal with any still out there first.
        Net.LeaveBehind();
    }

    [HarmonyPatch(typeof(GameNetworkManager), "SaveGame")]
    [HarmonyPrefix]
    private static void Saving()
    {
        // Pruning happens only on the host and only in orbit, so a save during a landing leaves
        // Store untouched.
        if (!Net.IsHost || StartOfRound.Instance == null) return;

        // Only while in orbit: what's in a jar is kept, and whatever is neither in a jar
        // nor marked to stay or be kept is forgotten.
        if (!StartOfRound.Instance.inShipPhase) return;
        // Pegasi held in jars are kept with their flags cleared. Any other entry without Stays or
        // Kept is removed before Store.Save writes the rest.
        var haveIt = UnityEngine.Object.FindObjectsOfType<Jar>().Where(j => j.Peg > 0).Select(j => j.Peg).ToList();
        foreach (var d in Store.All.Values.ToList())
        {
            if (haveIt.Contains(d.Id)) { d.Stays = d.Kept = false; continue; }
            if (!d.Stays && !d.Kept) Store.All.Remove(d.Id);
        }
        Store.Save();
    }
}

/// <summary>
/// Resets the object's hideFlags to None when the component wakes, undoing any flags set on it
/// before.
/// </summary>
internal class Findable : MonoBehaviour
{
    private void Awake() => gameObject.hideFlags = HideFlags.None;
}
