/*
 * Drives each networked pegasus: its movement, rider or AI control, animation and sounds. Whoever
 * is Mine simulates it: the host while it has no rider, or the rider's own client. That side sets
 * Vel through Drive or a steering routine, nudges it back inside Area, moves it with WalkStep or
 * FlyStep, and sends its state 15 times a second. Every other side extrapolates from the last
 * state passed to Heard. Collision uses a body capsule plus two spheres, one for the head and one
 * for the rump (Ends), in Sweep, Turn and Into. Only the host runs HostChecks, Wild.Tick and
 * Care.Tick.
 */
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using LethalLib.Modules;
using Unity.Netcode;
using UnityEngine;

namespace PegasusMod;

internal class Pegasus : MonoBehaviour
{
    /// <summary>
    /// Radius and the two heights size the body capsule, and Height switches to the taller one when
    /// ridden. SeatAt uses Seat and SeatBack. StepUp raises the capsule's bottom while walking, so
    /// low ledges do not block it.
    /// </summary>
    internal const float
        Radius = 0.6f,
        Tall = 2.5f,
        TallRidden = 3.5f,
        Seat = 0.85f,
        SeatBack = 0.45f,
        StepUp = 0.6f;

    internal static GameObject Prefab;

    internal NetworkObject NetworkObject;
    internal PegData Data;
    /// <summary>
    /// While false, Update sends "ask" for this object's id every 2 s. The host sets it in Start.
    /// </summary>
    internal bool Known;
    internal ulong Id => NetworkObject.NetworkObjectId;

    internal Vector3 Vel;
    internal float Yaw;
    internal bool Air;
    /// <summary>
    /// Index into allPlayerScripts, or -1 when no one rides.
    /// </summary>
    internal int Rider = -1;

    /// <summary>
    /// Set by HostChecks to the jar's resting spot. KeepInBounds respawns the pegasus here after a
    /// fall, or at the ship when it is still zero.
    /// </summary>
    internal Vector3 Home;
    internal ulong JarId;
    /// <summary>
    /// While set, Cargo.Apply runs once a second.
    /// </summary>
    internal bool ToPack;

    internal Transform Back => look;
    internal Transform Pack;
    internal readonly List<ulong> Bagged = [];
    internal readonly List<GrabbableObject> Packed = [];

    internal bool Dying;
    internal bool Dead;
    internal float DyingSince;

    internal Breaking Break;
    internal float BreakTop, BreakSince, BreakFrom, BuckAgain, RestUntil;
    internal bool BreakStarted, SaidThrown, Fall;

    /// <summary>
    /// On the non-owning side, after any state has been heard, this is the last networked position
    /// and not the smoothed transform.
    /// </summary>
    internal Vector3 Where => !Mine && heard ? netPos : transform.position;

    /// <summary>
    /// Kept between 0 and 1. It drains only while airborne, ridden and not being broken, at
    /// 1/Stamina.Value per second, so a value of 30 empties a full bar in 30 s. On the ground it
    /// refills at 1/Rest.Value per second.
    /// </summary>
    internal float Stamina = 1f;
    internal readonly Mind Mind = new();
    internal float LastRiderAt;
    internal int LastRider = -1;

    /// <summary>
    /// Builds one network prefab carrying Pegasus and Findable and registers it with LethalLib, so
    /// spawned copies share it.
    /// </summary>
    internal static void Register()
    {
        Prefab = NetworkPrefabs.CreateNetworkPrefab("Pegasus_Pegasus");
        Prefab.AddComponent<Pegasus>();
        Prefab.AddComponent<Findable>();
        NetworkPrefabs.RegisterNetworkPrefab(Prefab);
    }

    /// <summary>
    /// Layer mask used by every ground, sweep and end cast below.
    /// </summary>
    private static int Solid => StartOfRound.Instance.collidersAndRoomMaskAndDefault;

    internal static PlayerControllerB Local =>
        StartOfRound.Instance == null ? null : StartOfRound.Instance.localPlayerController;

    /// <summary>
    /// Null when Rider is -1 or past the end of the player array.
    /// </summary>
    internal PlayerControllerB RiderPlayer =>
        Rider < 0 || Rider >= StartOfRound.Instance.allPlayerScripts.Length
            ? null
            : StartOfRound.Instance.allPlayerScripts[Rider];

    /// <summary>
    /// Linear search of All. Returns null for a null player or one riding nothing.
    /// </summary>
    internal static Pegasus RiddenBy(PlayerControllerB p)
    {
        if (p != null)
            foreach (var q in All)
                if (q.Rider >= 0 && q.RiderPlayer == p) return q;

        return null;
    }

    /// <summary>
    /// Decides which machine simulates this pegasus and sends its state.
    /// </summary>
    private bool Mine => Rider < 0 ? Net.IsHost : RiderPlayer == Local;

    internal static readonly List<Pegasus> All = [];

    private AudioSource speaker;
    private float packAt;

    internal Vector3 SeatAt =>
        transform.position + Vector3.up * Seat - transform.forward * SeatBack;

    private float careAt;
    private float lastFood = 1f, lastHealth = 1f, lastPhase;
    private bool lastWild;
    private Breaking lastBreak;
    private string lastClip;
    private Transform look;

    /// <summary>
    /// A sphere fixed to the body. Forward is its offset along the facing (positive is the head,
    /// negative the rump), Up is its height and Size is its radius.
    /// </summary>
    internal struct End
    {
        public float Forward, Up, Size;
    }

    internal static readonly End[] Ends =
    [
        new() { Forward = 1.08f, Up = 2.15f, Size = 0.40f },
        new() { Forward = -0.95f, Up = 1.5f, Size = 0.42f }
    ];
    internal PegAnim Anim;
    // The self-test's view of it: the renderers its body is drawn with, and where its wings join it.
    internal struct Parts { internal Renderer[] renderers; }
    internal Parts Body => new() { renderers = GetComponentsInChildren<Renderer>() };
    internal Vector3 wingJoint;
    private float bank, pitch, sendAt, sinceTakeOff, askAt, checkAt;
    /// <summary>
    /// Clip phases, from 0 to 1, at which a hoof sound plays. There are four per cycle in both
    /// gaits.
    /// </summary>
    private static readonly float[] gallop = [0.05f, 0.2f, 0.35f, 0.5f];
    private static readonly float[] walk = [0f, 0.25f, 0.5f, 0.75f];

    /// <summary>
    /// Repeating the current state does nothing, so its timers are not restarted. A new state
    /// resets the start time and every per-break flag.
    /// </summary>
    internal void SetBreak(Breaking what, float top)
    {
        if (what == Break) return;
        Break = what;
        BreakTop = top;
        BreakSince = Time.time;
        BreakStarted = SaidThrown = false;
        BuckAgain = 0f;
    }

    /// <summary>
    /// Remembers the rider being left and when. Riding.On or Riding.Off is called only when the
    /// local player's own riding status flips. Afterwards heard is cleared and netPos is set to the
    /// current spot, so no stale remote position is extrapolated.
    /// </summary>
    internal void SetRider(int who)
    {
        if (who == Rider) return;
        var was = Rider >= 0 && RiderPlayer == Local;
        if (Rider >= 0)
        {
            LastRider = Rider;
            LastRiderAt = Time.time;
        }

        Rider = who;
        var now = Rider >= 0 && RiderPlayer == Local;
        if (was && !now) Riding.Off(this, !Fall);
        if (now && !was) Riding.On(this);
        heard = false;
        netPos = transform.position;
        Mind.Reset(this);
    }

    /// <summary>
    /// Pack is created here, 1.6 m up and 0.6 m back, so it exists before Start or any Cargo call.
    /// </summary>
    private void Awake()
    {
        NetworkObject = GetComponent<NetworkObject>();
        Pack = new GameObject("Pack").transform;
        Pack.SetParent(transform, false);
        Pack.localPosition = new Vector3(0f, 1.6f, -0.6f);
    }

    /// <summary>
    /// The model hangs under the look child, so Animate can bank and pitch it without touching the
    /// root's rotation. Only the host holds Data at spawn, so only the host marks itself Known and
    /// broadcasts.
    /// </summary>
    private void Start()
    {
        All.Add(this);
        lastYaw = Yaw = transform.eulerAngles.y;
        netPos = transform.position;
        look = new GameObject("Look").transform;
        look.SetParent(transform, false);
        Anim = Model.Build(look, Model.Scale, 0, Data?.Coat ?? 0);
        speaker = Sounds.Speaker(gameObject);
        if (Data != null)
        {
            lastFood = Data.Food;
            lastHealth = Data.Health;
            lastWild = Data.Wild;
        }

        if (Net.IsHost)
        {
            Known = true;
            Net.SendInfo(this);
        }
    }

    /// <summary>
    /// A local rider is put off with false, the value SetRider passes when Fall is set.
    /// </summary>
    private void OnDestroy()
    {
        if (Rider >= 0 && RiderPlayer == Local) Riding.Off(this, false);
        All.Remove(this);
        if (StartOfRound.Instance != null && Local != null) Cargo.LetGo(this);
    }

    /// <summary>
    /// dt is capped at 0.1 s, so a frame hitch cannot move the pegasus through many metres in one
    /// step.
    /// </summary>
    private void Update()
    {
        if (StartOfRound.Instance == null || !NetworkObject.IsSpawned) return;
        var dt = Mathf.Min(Time.deltaTime, 0.1f);
        if (!Known && Time.time >= askAt)
        {
            askAt = Time.time + 2f;
            Net.Act("ask", Id);
        }

        if (ToPack && Time.time >= packAt)
        {
            packAt = Time.time + 1f;
            Cargo.Apply(this);
        }

        if (Net.IsHost)
        {
            HostChecks();
            Wild.Tick(this);
            Care.Tick(this, dt);
            if (Time.time >= careAt)
            {
                careAt = Time.time + 1f;
                Net.SendCare(this);
            }
        }

        if (Data != null)
        {
            Anim.SetCoat(Data.Coat);
            Anim.SetBags(Data.Bags);
            Notice();
        }

        // A dead pegasus does not move. The host resends its state once a second, and clients snap
        // to netPos.
        if (Dead)
        {
            Vel = Vector3.zero;
            Air = false;
            Anim.Play("die", 1f, 0.25f);
            if (Net.IsHost && Time.time >= sendAt)
            {
                sendAt = Time.time + 1f;
                Net.SendState(this);
            }
            else if (!Net.IsHost && heard)
                transform.position = netPos;

            return;
        }

        // Control order: a rider steers through Wild.Steer while a break is under way and through
        // Riding.Steer otherwise. A riderless dying pegasus sinks at 4 m/s. Any other pegasus is
        // left to Mind.
        if (Mine)
        {
            if (Rider >= 0)
            {
                if (Break != Breaking.None)
                    Wild.Steer(this, dt);
                else
                    Riding.Steer(this, dt);
            }
            else if (Dying)
                Drive(Vector3.down * 4f, 6f, 6f, dt);
            else
                Mind.Think(this, dt);

            if (Air)
            {
                sinceTakeOff += dt;
                Stamina -= Rider >= 0 && Break == Breaking.None ? dt / Plugin.C.Stamina.Value : 0f;
            }
            else
                Stamina += dt / Plugin.C.Rest.Value;

            Stamina = Mathf.Clamp01(Stamina);
            // Otherwise the yaw is applied straight to the rotation, with no check for wall
            // overlap.
            if (Rider >= 0 || (!Mind.Ghost && !Mind.AtJar)) Turn(Yaw);
            transform.rotation = Quaternion.Euler(0f, Yaw, 0f);
            if (Time.time >= sendAt)
            {
                sendAt = Time.time + 1f / 15f;
                Net.SendState(this);
            }
        }
        else if (heard)
        {
            // Extrapolation is capped at 0.25 s; for example, 0.1 s old at 10 m/s gives 1 m ahead.
            // A gap over 12 m snaps. A smaller one eases in, about 18% per frame at 60 fps.
            var e = netPos + Vel * Mathf.Min(Time.time - netAt, 0.25f);
            var gap = Vector3.Distance(transform.position, e);
            transform.position = gap > 12f ? e : Vector3.Lerp(transform.position, e, 1f - Mathf.Exp(-12f * dt));
            transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.Euler(0f, Yaw, 0f),
                1f - Mathf.Exp(-10f * dt));
        }

        Animate(dt);
    }

    private Vector3 netPos;
    private float netAt;
    private bool heard;

    private float lastYaw;

    /// <summary>
    /// Takes a remote owner's state. While someone rides, the host clears Mind so its AI plan is
    /// not kept.
    /// </summary>
    internal void Heard(Vector3 pos, Vector3 vel, float yaw, bool air, float stamina)
    {
        netPos = pos;
        Vel = vel;
        Yaw = yaw;
        Air = air;
        Stamina = stamina;
        netAt = Time.time;
        heard = true;
        if (Net.IsHost && Rider >= 0) Mind.Reset(this);
    }

    /// <summary>
    /// Compares Data with the previous frame's copy. Only rises in food above 0.02 or drops in
    /// health beyond 0.01 play a sound, and so does entering any break state.
    /// </summary>
    private void Notice()
    {
        Care.Warn(this, lastFood, Data.Food);
        if (Data.Food > lastFood + 0.02f) Sounds.Play(speaker, "munch", 0.8f, 0.08f);
        if (Data.Health < lastHealth - 0.01f || (Break != lastBreak && Break != Breaking.None))
            Sounds.Play(speaker, "neigh", 1f, 0.08f);
        if (lastWild && !Data.Wild)
        {
            Sounds.Play(speaker, "snort", 1f, 0.08f);
            if (Local != null && Vector3.Distance(Local.transform.position, transform.position) < 10f)
                Hud.Say("It's tame now!");
        }

        lastFood = Data.Food;
        lastHealth = Data.Health;
        lastWild = Data.Wild;
        lastBreak = Break;
    }

    /// <summary>
    /// Runs every 0.25 s. It drops bagged items that no longer exist and resyncs if any were
    /// dropped. It dismounts a rider who died, went indoors, is held by an enemy or left control.
    /// It moves Home to the jar once the jar lies outdoors.
    /// </summary>
    private void HostChecks()
    {
        if (Time.time < checkAt || Dead) return;
        checkAt = Time.time + 0.25f;
        if (Bagged.RemoveAll(id => Net.Find<GrabbableObject>(id) == null) > 0)
        {
            Cargo.Apply(this);
            Net.SendInfo(this);
        }

        if (Rider >= 0)
        {
            var p = RiderPlayer;
            if (p == null || !p.isPlayerControlled || p.isPlayerDead || p.isInsideFactory ||
                p.inAnimationWithEnemy != null || Fox.Has(p))
            {
                SetRider(-1);
                Net.SendInfo(this);
            }
        }

        var j = Net.Find<Jar>(JarId);
        if (j != null && !j.isHeld && !j.isHeldByEnemy && !j.isInFactory && !j.isInShipRoom && j.reachedFloorTarget)
            Home = j.transform.position;
    }

    /// <summary>
    /// Picks the clip from flat speed s against cruise, the local run speed with a floor of 1. For
    /// example, flying at s equal to cruise plays "fly" at 1.5×. Bucking shows only while a break
    /// is on and nearly still.
    /// </summary>
    private void Animate(float dt)
    {
        var flat = new Vector3(Vel.x, 0f, Vel.z);
        var s = flat.magnitude;
        var cruise = Mathf.Max(1f, Riding.RunSpeed(Local));
        if (Break != Breaking.None && s < 1.5f && Mathf.Abs(Vel.y) < 1.5f)
        {
            Anim.Play("buck", 1f, 0.2f);
            Anim.Again();
        }
        else if (Air)
        {
            if (Vel.y < -2.2f && s > 1f || Vel.y < -4f)
                Anim.Play("glide", 1f, 0.3f);
            else if (s < 2.5f)
                Anim.Play("hover", 1.1f + Mathf.Clamp(Vel.y, 0f, 5f) * 0.08f, 0.3f);
            else
                Anim.Play("fly", Mathf.Lerp(1f, 1.5f, s / cruise), 0.3f);
        }
        else if (s < 0.25f)
            Anim.Play(Rider < 0 && Mind.Grazing ? "graze" : "idle", 1f, 0.5f);
        else if (s < 3.5f)
            Anim.Play("walk", s / (Model.WalkSpeed * Model.Scale), 0.25f);
        else
            Anim.Play("gallop", Mathf.Lerp(1.2f, 2.3f, s / cruise), 0.25f);

        Beats();

        // Bank follows the yaw rate. At 90°/s in the air at cruise speed, the target is -25.2°,
        // inside the ±28° limit. On the ground the limit is ±8°.
        var yaw = transform.eulerAngles.y;
        var turn = dt > 0f ? Mathf.DeltaAngle(lastYaw, yaw) / dt : 0f;
        lastYaw = yaw;
        var wantB = Air ? Mathf.Clamp(-turn * s / cruise * 0.28f, -28f, 28f) : Mathf.Clamp(-turn * s / cruise * 0.08f, -8f, 8f);
        var wantP = Air ? Mathf.Clamp(-Vel.y * 2.2f, -18f, 18f) : 0f;
        bank = Mathf.Lerp(bank, wantB, 1f - Mathf.Exp(-4f * dt));
        pitch = Mathf.Lerp(pitch, wantP, 1f - Mathf.Exp(-4f * dt));
        look.localRotation = Quaternion.Euler(pitch, 0f, bank);
    }

    /// <summary>
    /// A clip change only records the phase, so the switch itself plays no sound. At tests a beat
    /// crossed since the last frame, and handles the wrap: going from 0.9 to 0.1 crosses 0.95 and
    /// 0.05.
    /// </summary>
    private void Beats()
    {
        var now = Anim.Phase;
        var cur = Anim.Current;
        if (cur != lastClip) { lastClip = cur; lastPhase = now; return; }
        static bool At(float beat, float from, float to)
        {
            return from <= to ? beat > from && beat <= to : beat > from || beat <= to;
        }

        if (cur == "fly" || cur == "hover")
        {
            if (At(0.15f, lastPhase, now)) Sounds.Play(speaker, "flap", 0.7f, 0.08f);
        }
        else if (cur == "gallop")
        {
            foreach (var b in gallop)
                if (At(b, lastPhase, now)) Sounds.Play(speaker, "hoof", 0.55f, 0.12f);
        }
        else if (cur == "walk")
        {
            foreach (var b in walk)
                if (At(b, lastPhase, now)) Sounds.Play(speaker, "hoof", 0.25f, 0.12f);
        }

        lastPhase = now;
    }

    /// <summary>
    /// The flat velocity eases toward want by faster, or by slower when stopping. Vertical speed
    /// changes only in the air and is zeroed on the ground. The bounds nudge comes before the move,
    /// so it applies this frame.
    /// </summary>
    internal void Drive(Vector3 want, float faster, float slower, float dt)
    {
        var flat = new Vector3(Vel.x, 0f, Vel.z);
        var zero = new Vector3(want.x, 0f, want.z).sqrMagnitude < 0.01f;
        flat = Vector3.MoveTowards(flat, new Vector3(want.x, 0f, want.z), (zero ? slower : faster) * dt);
        var y = Vel.y;
        if (Air)
            y = Mathf.MoveTowards(y, want.y, (Mathf.Abs(want.y) < 0.01f ? slower : faster) * dt);
        else
            y = 0f;

        Vel = new Vector3(flat.x, y, flat.z);
        KeepInBounds(dt);
        if (Air) FlyStep(dt);
        else WalkStep(dt);
    }

    /// <summary>
    /// Does nothing when already airborne, so an ongoing climb is not reset.
    /// </summary>
    internal void TakeOff(float up)
    {
        if (Air) return;
        Air = true;
        sinceTakeOff = 0f;
        Vel.y = up;
    }

    private float Height => Rider < 0 ? Tall : TallRidden;

    /// <summary>
    /// A 0.3 m sphere is cast down from 0.3 m above the start height, reaching from `above` over
    /// the point to `below` under it.
    /// </summary>
    internal static bool Ground(Vector3 at, float above, float below, out RaycastHit hit)
    {
        return Physics.SphereCast(at + Vector3.up * (above + 0.3f), 0.3f, Vector3.down, out hit, above + below, Solid,
            QueryTriggerInteraction.Ignore);
    }

    internal static Vector3 EndAt(Vector3 pos, float yaw, End e)
    {
        return pos + Quaternion.Euler(0f, yaw, 0f) * new Vector3(0f, e.Up, e.Forward);
    }

    /// <summary>
    /// How deep the end sphere sinks into geometry when cast out from the centre along the facing.
    /// For example, a Forward of 1.08 with a hit at 0.8 gives 0.28.
    /// </summary>
    internal static float Into(Vector3 pos, float yaw, End e)
    {
        var dir = Quaternion.Euler(0f, yaw, 0f) * Vector3.forward * Mathf.Sign(e.Forward);
        var dist = Mathf.Abs(e.Forward);
        if (!Physics.SphereCast(pos + Vector3.up * e.Up, e.Size, dir, out var hit, dist, Solid,
            QueryTriggerInteraction.Ignore)) return 0f;
        return dist - hit.distance;
    }

    /// <summary>
    /// Up to three passes push the body away from its deepest end. The turn is refused, keeping the
    /// old yaw, if an overlap over 0.05 m remains and is worse than before the turn. That way
    /// turning while already stuck is never blocked.
    /// </summary>
    internal bool Turn(float yaw)
    {
        var was = transform.position;
        var wasYaw = transform.eulerAngles.y;
        var pos = was;
        for (var pass = 0; pass < 3; pass++)
        {
            var worst = 0f;
            var fix = Vector3.zero;
            foreach (var e in Ends)
            {
                var t = Into(pos, yaw, e);
                if (t <= worst) continue;
                worst = t;
                fix = Quaternion.Euler(0f, yaw, 0f) * Vector3.back * (Mathf.Sign(e.Forward) * (t + 0.02f));
            }

            if (worst < 0.01f) break;
            pos = Sweep(pos, fix, Air ? 0f : StepUp, yaw, false);
        }

        var now = Ends.Max(e => Into(pos, yaw, e));
        var before = Ends.Max(e => Into(was, wasYaw, e));
        if (now > 0.05f && now > before + 1e-3f)
        {
            Yaw = wasYaw;
            return false;
        }

        Yaw = yaw;
        if (pos != was) transform.position = pos;
        transform.rotation = Quaternion.Euler(0f, yaw, 0f);
        return true;
    }

    /// <summary>
    /// Up to four bounces. The nearest hit of the capsule and both end spheres stops the move 0.03
    /// m short. On the ground the hit normal is flattened, so sliding never lifts the body.
    /// Velocity into the surface is removed. With slide false the move just stops at contact.
    /// </summary>
    private Vector3 Sweep(Vector3 pos, Vector3 move, float raise, float yaw, bool slide = true)
    {
        for (var bounce = 0; bounce < 4 && move.sqrMagnitude > 1e-7f; bounce++)
        {
            var dist = move.magnitude;
            var dir = move / dist;
            var bottom = pos + Vector3.up * (Radius + raise);
            var top = pos + Vector3.up * Mathf.Max(Radius + raise + 0.01f, Height - Radius);
            var blocked = Physics.CapsuleCast(bottom, top, Radius, dir, out var hit, dist + 0.03f, Solid,
                QueryTriggerInteraction.Ignore);
            foreach (var e in Ends)
                if (Physics.SphereCast(EndAt(pos, yaw, e), e.Size, dir, out var h2, dist + 0.03f, Solid,
                    QueryTriggerInteraction.Ignore) && (!blocked || h2.distance < hit.distance))
                {
                    hit = h2;
                    blocked = true;
                }

            if (!blocked)
            {
                pos += move;
                break;
            }

            var allow = Mathf.Clamp(hit.distance - 0.03f, 0f, dist);
            pos += dir * allow;
            if (!slide) break;
            var n = hit.normal;
            if (!Air)
            {
                n.y = 0f;
                if (n.sqrMagnitude < 1e-3f) break;
                n.Normalize();
            }

            move = Vector3.ProjectOnPlane(dir * (dist - allow), n);
            if (Vector3.Dot(Vel, n) < 0f) Vel = Vector3.ProjectOnPlane(Vel, n);
        }

        return pos;
    }

    /// <summary>
    /// A step onto ground that is both higher and steeper (normal.y &lt; 0.55) halts all motion.
    /// Otherwise the height eases toward the ground at rate 18. With no ground within 1 m, the
    /// pegasus goes airborne if it is moving or nothing lies within 3 m. sinceTakeOff is set to 1
    /// so FlyStep may land it at once.
    /// </summary>
    private void WalkStep(float dt)
    {
        var was = transform.position;
        var pos = Sweep(was, new Vector3(Vel.x, 0f, Vel.z) * dt, StepUp, transform.eulerAngles.y);
        if (Ground(pos, 1f, 1f, out var down))
        {
            if (down.normal.y < 0.55f && down.point.y > was.y + 0.02f)
            {
                Vel = Vector3.zero;
                return;
            }

            pos.y = Mathf.Lerp(pos.y, down.point.y, 1f - Mathf.Exp(-18f * dt));
            if (Mathf.Abs(pos.y - down.point.y) < 0.01f) pos.y = down.point.y;
        }
        else if (Vel.sqrMagnitude > 0.01f || !Ground(pos, 1f, 3f, out _))
        {
            Air = true;
            sinceTakeOff = 1f;
        }

        transform.position = pos;
    }

    /// <summary>
    /// Landing needs 0.4 s since take-off, no climbing, and floor-like ground within 0.2 m below.
    /// It also needs either a descent faster than 0.3 m/s or the ground already at the feet.
    /// </summary>
    private void FlyStep(float dt)
    {
        var pos = Sweep(transform.position, Vel * dt, 0f, transform.eulerAngles.y);
        if (sinceTakeOff > 0.4f && Vel.y <= 0.05f && Ground(pos, 0.5f, 0.2f, out var hit) &&
            hit.normal.y > 0.55f && (Vel.y < -0.3f || hit.point.y > pos.y - 0.05f))
        {
            Air = false;
            Vel.y = 0f;
            pos.y = hit.point.y;
        }

        transform.position = pos;
    }

    /// <summary>
    /// Pushes velocity back toward the box at 20 m/s², up to 4 m/s inward, or 3 m/s downward above
    /// the top. Falling 40 m below the box respawns it still at Home or at the ship.
    /// </summary>
    private void KeepInBounds(float dt)
    {
        if (!Area.Known) return;
        var p = transform.position;
        const float nudge = 20f;
        var edge = nudge * dt;
        if (p.x < Area.Min.x && Vel.x < 4f) Vel.x += edge;
        else if (p.x > Area.Max.x && Vel.x > -4f) Vel.x -= edge;
        if (p.z < Area.Min.z && Vel.z < 4f) Vel.z += edge;
        else if (p.z > Area.Max.z && Vel.z > -4f) Vel.z -= edge;
        if (Air && p.y > Area.Max.y && Vel.y > -3f) Vel.y -= edge;
        if (p.y < Area.Min.y - 40f)
        {
            transform.position = Home != Vector3.zero ? Home : Area.Ship;
            Vel = Vector3.zero;
            Air = false;
        }
    }

    internal void Place(Vector3 pos)
    {
        transform.position = pos;
    }
}
