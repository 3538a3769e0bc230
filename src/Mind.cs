using System.Linq;
using UnityEngine;
using UnityEngine.AI;

namespace PegasusMod;

// One small life of its own, while nobody is riding it: it wanders out of its
// jar, idles, and goes back.
internal class Mind
{
  internal enum Doing
  {
    Wait,
    Go,
    Return,
    GoEat,
    Eat,
  }

  internal Doing Now;
  internal bool Grazing { get; private set; }
  internal bool HoverHome { get; private set; }
  internal float ReturnAt;
  internal bool AtJar;
  internal int Returns;

  /// <summary>
  /// Also counts as a ghost during the last close-in to the jar, even though the ghost flag itself
  /// is clear then.
  /// </summary>
  internal bool Ghost => ghost || (Now == Doing.Return && homing);

  private readonly NavMeshPath path = new();
  private Vector3 target,
    centre,
    stuckPos,
    homeAt;
  private float until,
    stuckAt,
    waitFrom,
    hungryAt,
    lookAt,
    stepAt;
  private bool fly,
    hoverThere,
    ghost,
    homing;
  private Vector3[] corners;
  private int corner;

  internal void Reset(Pegasus p)
  {
    Now = Doing.Wait;
    Grazing = false;
    corners = null;
    ghost = homing = AtJar = false;
    waitFrom = Time.time;
    until = Time.time + 2f;
    centre = p.transform.position;
    NextReturn();
  }

  internal void Start(Vector3 at)
  {
    centre = at;
    Now = Doing.Wait;
    waitFrom = Time.time;
    until = Time.time + 4f;
    NextReturn();
  }

  /// <summary>
  /// Min and Max let the two settings be entered either way round. With 60 and 180, the next return
  /// falls 60 to 180 seconds from now.
  /// </summary>
  internal void NextReturn() =>
    ReturnAt =
      Time.time
      + Random.Range(
        Mathf.Min(Plugin.C.ReturnMin.Value, Plugin.C.ReturnMax.Value),
        Mathf.Max(Plugin.C.ReturnMin.Value, Plugin.C.ReturnMax.Value)
      );

  internal void Think(Pegasus p, float dt)
  {
    var pos = p.transform.position;
    // A zero Home counts as unset, so the first Think takes wherever it stands as home.
    if (p.Home == Vector3.zero)
      p.Home = pos;
    // The return timer overrides whatever it's doing, except a return already under way.
    if (Now != Doing.Return && Time.time >= ReturnAt)
      Begin(p, Doing.Return, p.Home, false, false, false);
    StayOut(p, pos);

    // It can be hungry while it's wandering off, too, as long as the haynet
    // is within its wandering distance of the jar.
    if (
      (Now == Doing.Wait || Now == Doing.Go)
      && Time.time >= hungryAt
    )
    {
      // The haynet is only checked once a second. If Begin refuses the GoEat, the next check is
      // put off by 5 seconds.
      hungryAt = Time.time + 1f;
      if (
        Haynet.Wants(p, out var net)
        && Vector3.Distance(net, p.Home) <= Plugin.C.Wander.Value
      )
      {
        // Close enough to feed: the haynet and the jar count as one place, so
        // it doesn't wander off again the moment it's reached the net.
        if (Vector3.Distance(pos, p.Home) <= Plugin.C.Wander.Value)
          centre = p.Home;
        if (!Begin(p, Doing.GoEat, net, false, false, false))
          hungryAt = Time.time + 5f;
      }
    }

    if (Now == Doing.Eat) // Eating
    {
      Grazing = true;
      p.Drive(Vector3.zero, 4f, 4f, dt);
      if (Haynet.Root != null)
      {
        var face = Flat(Haynet.Root.transform.position - pos);
        if (face.sqrMagnitude > 0.05f)
          p.Yaw = Mathf.MoveTowardsAngle(
            p.Yaw,
            Quaternion.LookRotation(face).eulerAngles.y,
            180f * dt
          );
      }
      // The feed happens once, when the EatSeconds set on reaching the net run out.
      if (Time.time >= until)
      {
        Haynet.Eat(p);
        Now = Doing.Wait;
        waitFrom = Time.time;
        until = Time.time + 4f; // stand in it a moment before moving on
      }
      return;
    }

    if (Now == Doing.Wait) // Waiting where it's chosen to be
    {
      // Grazing only counts after 3 seconds standing still, and never in the air.
      Grazing = !p.Air && Time.time > waitFrom + 3f;

      // Back at its jar: rest there a while, then set off again.
      if (AtJar)
      {
        p.Vel = Vector3.zero;
        // It eases toward HomeSpot at 3 m/s each frame, so it follows the ground under the jar if
        // that changes height.
        p.Place(Vector3.MoveTowards(pos, HomeSpot(), 3f * dt));
        p.Air = HoverHome;
        if (Time.time >= until)
        {
          AtJar = false;
          Choose(p);
        }
        return;
      }
      p.Drive(Vector3.zero, 4f, 4f, dt);
      if (Time.time >= until)
        Choose(p);
      return;
    }

    Grazing = false;

    // Going home: fixed at the jar.
    if (Now == Doing.Return)
      target = HomeSpot();
    var d = target - pos;
    var flat = new Vector3(d.x, 0f, d.z);
    // Within 2.5 m across and 3 m up or down of the jar, it closes in directly and skips the stuck
    // and hazard checks below.
    homing =
      Now == Doing.Return && flat.magnitude < 2.5f && Mathf.Abs(d.y) < 3f;

    // Close in: side by side, into the jar. No balking once it's here.
    if (homing)
    {
      p.Vel = Vector3.zero;
      p.Place(Vector3.MoveTowards(pos, target, 3f * dt));
      // It moves in at 3 m/s until it is under a millimetre away, then is placed exactly.
      if (Vector3.Distance(p.transform.position, target) < 0.001f)
      {
        p.Place(target); // exactly into the jar: no crossfade to snap on
        p.Air = HoverHome;
        ghost = false;
        corners = null;
        Now = Doing.Wait;
        waitFrom = Time.time;
        until = Time.time + Plugin.C.WaitAtJar.Value;
        AtJar = true;
        homing = false;
        // Wandering starts again around the jar's own spot.
        centre = homeAt;
        Returns++;
        NextReturn();
      }
      return;
    }

    // Arrived?
    if (
      (Now == Doing.Go || Now == Doing.GoEat)
      && (
        hoverThere ? d.magnitude < 2f
        : flat.magnitude < 1.5f && !p.Air
        || (ghost && d.magnitude < 0.01f)
      )
    )
    {
      // For arrival, a hover target needs 2 m in any direction. Otherwise it needs 1.5 m across
      // while landed, or a ghost within 1 cm, since a ghost stays airborne.
      if (ghost && !hoverThere)
      {
        p.Air = false;
        p.Vel = Vector3.zero;
      }
      bool eat = Now == Doing.GoEat;
      Now = eat ? Doing.Eat : Doing.Wait;
      waitFrom = Time.time;
      ghost = false;
      corners = null;
      // It waits 6 to 20 seconds, or EatSeconds before it eats.
      until = Time.time + (eat ? Haynet.EatSeconds : Random.Range(6f, 20f));
      return;
    }

    // Not getting anywhere: a flying one goes spirit, a walking one lifts
    // off if it safely can, and otherwise gives up.
    if (Time.time >= stuckAt)
    {
      // This is checked every 5 seconds, or after 6 seconds following Begin. Less than 1 m of
      // progress in that time counts as stuck.
      if ((pos - stuckPos).magnitude < 1f)
      {
        if (fly)
        {
          ghost = true;
        }
        // Not going anywhere in a step, yet there's a safe way through:
        // lift off and clear it.
        else if (
          Now == Doing.Return
          || Hazard.SafeFlight(pos, target, Mathf.Max(pos.y, target.y) + 3f)
        )
        {
          // Going home, it always lifts off, without the flight check.
          fly = true;
          corners = null;
        }
        else
        {
          Stop(p);
          return;
        }
      }
      stuckPos = pos;
      stuckAt = Time.time + 5f;
    }

    // Speeds in m/s: flying is 9 going home and 6 otherwise. Walking is 6 going home while more
    // than 8 m away across, else 1.5.
    bool hurry = Now == Doing.Return;
    float speed =
      fly ? (hurry ? 9f : 6f)
      : (hurry && flat.magnitude > 8f ? 6f : 1.5f);
    Vector3 want;
    if (fly)
    {
      if (!p.Air)
      {
        // On the ground with no way through: rise until there is.
        if (Pegasus.Ground(pos, 1f, 1f, out _))
          p.TakeOff(3f);
        else
          p.Air = true;
      }
      // Cruise near whichever is higher of here and the target, a little
      // higher still on a long way, but never far above the target.
      var across = flat.magnitude;
      // With pos.y 30, target.y 2 and 20 m to go, cruise is 33, which the next line cuts to 16.
      float cruise = Mathf.Max(pos.y, target.y) + (across > 12f ? 3f : 0f);
      cruise = Mathf.Min(cruise, target.y + 14f);

      // Only as high as stays within its wandering distance of the centre.
      if (Now != Doing.Return)
      {
        // Height is held inside a sphere of 0.95 × Wander around the centre. With Wander 40 (range
        // 38) and 30 m out, it can be at most about 23.3 m above the centre. At 38 m out or more,
        // it can be no higher than the centre.
        float range = Plugin.C.Wander.Value * 0.95f;
        float outward = Flat(pos - centre).magnitude;
        cruise = Mathf.Min(
          cruise,
          centre.y + Mathf.Sqrt(Mathf.Max(0f, range * range - outward * outward))
        );
      }
      // Right at the end: either up to the point it hovers at, or a little
      // below the target so it comes down onto it. Never below what's
      // under it.
      float y =
        across > 7f ? cruise
        : hoverThere ? target.y
        : target.y - 1f;
      y = Mathf.Max(y, Hazard.Over(new Vector3(pos.x, y, pos.z), 2f));
      // Across, speed drops to the distance left plus 0.5, and there is no drift inside 0.3 m.
      // Vertically, it moves 1.2 m/s per metre of gap, held to 5 m/s, so 2 m low gives 2.4 m/s up.
      var v = across > 0.3f ? flat / across * Mathf.Min(speed, across + 0.5f) : Vector3.zero;
      want =
        v + Vector3.up * Mathf.Clamp((y - pos.y) * 1.2f, -5f, 5f);
    }
    else
    {
      // Corners already within 0.8 m are skipped, but never past the last one.
      while (
        corners != null
        && corner < corners.Length - 1
        && Flat(corners[corner] - pos).magnitude < 0.8f
      )
        corner++;
      var keep = corners != null ? corners[corner] : target;
      var g = Flat(keep - pos);
      want = g.sqrMagnitude > 0.01f ? g.normalized * speed : Vector3.zero;

      // Check the step ahead: better to stop where it's safe than to walk
      // into whatever is there.
      if (Time.time >= stepAt && g.sqrMagnitude > 0.01f)
      {
        stepAt = Time.time + 0.25f;
        // Four times a second, it tests the ground 1.5 m ahead.
        if (!Hazard.SafeStep(pos + g.normalized * 1.5f))
        {
          // It only stops when Hazard.Body is clear where it stands; otherwise it keeps walking.
          if (!Hazard.Body(pos, 0f))
          {
            if (Now != Doing.Return)
            {
              Stop(p);
              return;
            }
            // Heading home: cross by air.
            fly = true;
            corners = null;
            p.Vel = Vector3.zero;
            return;
          }
        }
      }
    }

    // Always face where it's heading.
    var h = Flat(want);
    if (h.sqrMagnitude > 0.05f)
      p.Yaw = Mathf.MoveTowardsAngle(
        p.Yaw,
        Quaternion.LookRotation(h).eulerAngles.y,
        130f * dt
      );

    // A ghost goes straight through: nothing in the way to avoid.
    if (ghost)
    {
      // It moves straight at 6 m/s through Place, bypassing Drive. Vel is only set to match.
      p.Vel = d.normalized * 6f;
      p.Air = true;
      p.Place(Vector3.MoveTowards(pos, target, 6f * dt));
      return;
    }
    p.Drive(want, 6f, 6f, dt);
  }

  private static Vector3 Flat(Vector3 v) => new(v.x, 0f, v.z);

  // A point for the jar: lift it to whatever the ground is carrying, so it
  // comes down to the roof instead of standing where the jar was.
  private Vector3 HomeSpot()
  {
    var over = Hazard.Over(homeAt, 2f);
    // HoverHome is set when the ground at the jar is more than 1 cm above the jar's own height.
    // Begin and the rest at the jar both read it.
    HoverHome = over > homeAt.y + 0.01f;
    return new Vector3(homeAt.x, over, homeAt.z);
  }

  // While it's standing somewhere out on its own, make it move on now.
  internal void Hurry()
  {
    if (Now == Doing.Wait && !AtJar)
      until = Time.time;
  }

  // Nowhere to go: stand still rather than go on into something dangerous.
  private void Stop(Pegasus p)
  {
    p.Vel = Vector3.zero;
    Now = Doing.Wait;
    Grazing = false;
    ghost = false;
    corners = null;
    waitFrom = Time.time;
    until = Time.time + 1f;
  }

  // If the spot under it is no longer safe - an enemy has walked onto the
  // point it's standing on, or where it was stood - move somewhere that is.
  private void StayOut(Pegasus p, Vector3 pos)
  {
    // Neither the trip home nor the rest at the jar is interrupted for danger.
    if (Now == Doing.Return || AtJar)
      return;
    // Or about to: its momentum is about to carry it into danger.
    if (
      Now == Doing.Wait
      && p.Vel.sqrMagnitude > 0.5f
      && !Hazard.Body(pos, 0f)
    )
    {
      // It looks 0.2 seconds of travel ahead, at least 1.5 m; at 10 m/s that is 2 m.
      var ahead =
        pos + p.Vel.normalized * Mathf.Max(1.5f, p.Vel.magnitude * 0.2f);
      // In the air, trouble means a hazard ahead, or the ground ending ahead while there is ground
      // below now.
      if (
        p.Air
          ? Hazard.Body(ahead, 0.3f)
            || !Hazard.GroundBelow(ahead, out _)
            && Hazard.GroundBelow(pos, out _)
          : !Hazard.SafeStep(ahead)
      ) // a ledge ahead
        p.Vel = Vector3.zero;
    }
    if (Time.time < lookAt)
      return;
    // The rest of this runs once a second.
    lookAt = Time.time + 1f;
    if (Now == Doing.Go || Now == Doing.GoEat)
    {
      // While heading somewhere, only the destination is rechecked.
      if (Hazard.Body(target, 0.3f))
        Stop(p);
      return;
    }
    if (!Hazard.Body(pos, 0.3f))
      return;
    float range = Plugin.C.Wander.Value;
    float best = float.MaxValue;
    var to = Vector3.zero;
    // There are 30 tries, reaching from 5 m out to the full wandering distance. Cost is distance,
    // plus 1000 beyond 0.9 × Wander from the centre, so such spots are taken only when nothing
    // inside is safe.
    for (int i = 0; i < 30; i++)
    {
      if (
        !NavMesh.SamplePosition(
          pos + Random.insideUnitSphere * Mathf.Lerp(5f, range, i / 29f),
          out var spot,
          12f,
          NavMesh.AllAreas
        )
        || !Hazard.Safe(spot.position)
      )
        continue;
      float cost =
        Vector3.Distance(spot.position, pos)
        + (Vector3.Distance(spot.position, centre) > range * 0.9f ? 1000f : 0f);
      if (cost < best)
      {
        best = cost;
        to = spot.position;
      }
    }
    // With mustFly and mustGo, it flies, and Begin's flight check can't call off the escape.
    if (best < float.MaxValue)
      Begin(p, Doing.Go, to, true, true);
    else
    {
      // Nowhere safe on the ground: rise out of it rather than stand in it.
      Begin(
        p,
        Doing.Go,
        new Vector3(pos.x, Hazard.Over(pos, 4f), pos.z),
        true,
        true,
        true
      );
    }
  }

  // Where it will go next, or nothing: a quarter of the time it picks
  // somewhere up in the air, instead of only standing on the ground.
  // Out on safe ground only.
  internal static Vector3? Pick(
    Vector3 centre,
    Vector3 from,
    float r,
    out bool hover
  )
  {
    var spot = centre + Random.insideUnitSphere * (r * 0.85f);
    hover = Random.value < 0.25f;
    if (hover)
    {
      // An air spot lower than 4 m above the centre is raised to 4 to 10 m above it. It must then
      // still be within 0.9 × r.
      if (spot.y < centre.y + 4f)
        spot.y = centre.y + Random.Range(4f, 10f);

      // Not too far out, not inside anything, and not somewhere dangerous.
      if (
        Vector3.Distance(spot, centre) > r * 0.9f
        || Physics.CheckSphere(
          spot + Vector3.up * 1.2f,
          2f,
          StartOfRound.Instance.collidersAndRoomMaskAndDefault,
          QueryTriggerInteraction.Ignore
        )
        || !Hazard.SafeAir(spot)
      )
        return null;
      return spot;
    }

    // A ground spot is snapped to the NavMesh within 12 m.
    if (
      !NavMesh.SamplePosition(spot, out var hit, 12f, NavMesh.AllAreas)
      || Vector3.Distance(hit.position, centre) > r * 0.9f
      // A short distance is no use: it's hardly going anywhere.
      || Vector3.Distance(hit.position, from) < 3f
      || !Hazard.Safe(hit.position)
    )
      return null;
    return hit.position;
  }

  private void Choose(Pegasus p)
  {
    float r = Plugin.C.Wander.Value;
    // Within reach of its jar, it wanders around the jar again.
    if (Vector3.Distance(p.transform.position, p.Home) <= r)
      centre = p.Home;
    // It makes up to 20 picks; a refused one only costs a retry.
    for (int tries = 0; tries < 20; tries++)
    {
      var pick = Pick(centre, p.transform.position, r, out bool hover);
      if (pick != null && Begin(p, Doing.Go, pick.Value, hover, false, hover))
        return;
    }
    // Nowhere worth going: stand where it is for a moment and look again.
    Now = Doing.Wait;
    until = Time.time + 5f;
  }

  /// <summary>
  /// This returns false only when a flight would be unsafe and the trip isn't forced, and Return is
  /// never refused. A refusal leaves it waiting 1 second, with the new target already stored.
  /// </summary>
  private bool Begin(
    Pegasus p,
    Doing what,
    Vector3 to,
    bool mustFly = false,
    bool mustGo = false,
    bool hover = false
  )
  {
    if (what == Doing.Return)
    {
      // homeAt keeps the jar's own position, while the target becomes the point on whatever is
      // under it.
      homeAt = to;
      to = HomeSpot();
      // A jar on something above the ground: it has to come in by the air.
      mustFly |= HoverHome;
    }
    Now = what;
    target = to;
    AtJar = false;
    hoverThere = hover;
    ghost = false;
    corners = null;
    // Index 0 is the path's start point, so walking begins at the second corner.
    corner = 1;
    // It flies unless a walkable path passes every test below.
    fly = true;
    stuckPos = p.transform.position;
    stuckAt = Time.time + 6f;

    // Somewhere it can reach on the ground by a sensible way: it walks,
    // rather than flying.
    var pos = p.transform.position;
    if (
      !mustFly
      && !p.Air
      && NavMesh.SamplePosition(pos, out var a, 2f, NavMesh.AllAreas)
      && NavMesh.SamplePosition(to, out var b, 2f, NavMesh.AllAreas)
      && NavMesh.CalculatePath(a.position, b.position, NavMesh.AllAreas, path)
      && path.status == NavMeshPathStatus.PathComplete
      && path.corners.Length > 1
    )
    {
      // The walk may be at most 1.6 × the straight distance plus 3 m, so 10 m across allows under
      // 19 m of path.
      float len = 0f;
      for (int i = 1; i < path.corners.Length; i++)
        len += Vector3.Distance(path.corners[i - 1], path.corners[i]);
      // The walk has to stay within its wandering distance (except going
      // home), and not be a long way round.
      if (
        (
          what == Doing.Return
          || path.corners.All(c =>
            Vector3.Distance(c, centre) < Plugin.C.Wander.Value * 0.95f
          )
        )
        && len < Vector3.Distance(pos, to) * 1.6f + 3f
        && Hazard.SafeWalk(path.corners)
      )
      {
        fly = false;
        corners = path.corners;
      }
    }

    // Flying there: a straight line over somewhere dangerous isn't a way
    // there.
    if (
      fly
      && !mustGo
      && what != Doing.Return
      && !Hazard.SafeFlight(pos, to, Mathf.Max(pos.y, to.y) + 3f)
    )
    {
      Now = Doing.Wait;
      until = Time.time + 1f;
      return false;
    }
    return true;
  }
}
