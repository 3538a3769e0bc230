/*
 * Two coroutines of an in-game self test drive a live pegasus and the local player through care
 * and taming rules, checking each rule as they go. Each step sets state directly, such as food,
 * health, credits or config values, then yields through Wait or Until so the game can act. Check
 * takes a lambda that returns null to pass or a message to fail, and Note only logs a measurement.
 * CarePart covers food, health and the haynet; WildPart covers wild spawns, bucking, throwing and
 * taming. Steps run in order and each relies on the pegasus, rider and input state the one before
 * leaves behind, so reordering them changes what is tested.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using Random = UnityEngine.Random;
using Object = UnityEngine.Object;

namespace PegasusMod;

internal static partial class SelfTest
{
    // ----- food -----
    private static IEnumerator CarePart(Pegasus p, PlayerControllerB me, Vector3 spot)
    {
        var sor = StartOfRound.Instance;
        Stand(p, spot);
        GoOutdoors(me, Beside(p, 2));
        // Food is set to 0.5 and health to 1 so that later readings start from known values.
        p.Data.Food = 0.5f;
        p.Data.Health = 1f;
        yield return Wait(0.5f);

        // The real carry weight is saved here so the finally block below can put it back even if a
        // Near call throws.
        float carry = me.carryWeight;
        // The expected gain is FoodRate times TripSeconds: a rate of 0.5 / TripSeconds per second
        // gives exactly 0.5 over one trip, within 0.001.
        Check("food: grazing for a whole trip gives 50%",
            () => Near(Care.FoodRate(p) * Care.TripSeconds, 0.5f, 0.001f, "gain"));
        Note($"food: a whole trip is {Care.TripSeconds:0} s");

        // Just flying by itself, with no rider, is not free either.
        p.Air = true;
        float idle = Care.FoodRate(p);
        p.Air = false;
        Check("food: it gets hungry when it's flying by itself", () =>
            Near(idle * 60, -0.02f, 0.0001f, "each minute"));

        yield return Mount(p, me);

        Check("food: riding uses 12% a minute with nothing, and 24% at 200 lb", () =>
        {
            try
            {
                me.carryWeight = 1f;
                float empty = Care.FoodRate(p) * 60;
                // 200 lb
                me.carryWeight = 2.9047618f;
                float loaded = Care.FoodRate(p) * 60;
                // Near results are chained with ??, so the first one out of tolerance is the
                // message the check reports.
                return Near(empty, -0.12f, 0.0005f, "nothing") ?? Near(loaded, -0.24f, 0.0005f, "200 lb");
            }
            finally
            {
                me.carryWeight = carry;
            }
        });

        // And it really does go down while riding.
        float food = p.Data.Food;
        float t0 = Time.time;
        // The rate is read before the wait, and the change over the time that actually passed is
        // compared with rate × elapsed, within 0.002.
        float rate = Care.FoodRate(p);
        yield return Wait(5);
        Check("food: it really goes down while riding", () =>
            Near(p.Data.Food - food, rate * (Time.time - t0), 0.002f, "change"));

        // Get it off the ground first.
        keys.Up = true;
        yield return Wait(3.5f);
        keys.Up = false;
        float high = p.transform.position.y;
        float health = me.health;
        bool wasUp = p.Air;

        // At 0% it glides down, even if its rider tries to make it go up.
        // Measured after it has settled into the glide.
        p.Data.Food = 0;
        keys.Up = true;
        // The 2.5 s wait lets the glide settle before the speed is read; then 0.5 s more gives the
        // height change.
        yield return Wait(2.5f);
        float y1 = p.transform.position.y;
        float vy = p.Vel.y;
        yield return Wait(0.5f);
        Check("food: at 0% it glides down, even if you try to go up", () =>
        {
            if (!wasUp) return "it wasn't flying";
            // To pass, it must have dropped more than 1 m in that half second and been sinking at
            // between 3 and 5 m/s.
            if (p.transform.position.y >= y1 - 1f || vy <= -5f || vy >= -3f)
                return $"{p.transform.position.y - high:0.0} m, going {p.Vel.y:0.0} m/s";
            return null;
        });

        // And then makes its rider get off, without hurting them.
        yield return Until(() => p.Rider < 0, 30);
        keys.Up = false;
        yield return Wait(0.5f);
        Check("food: then it won't let you ride, and you aren't hurt", () =>
        {
            if (p.Rider >= 0) return "still riding";
            if (p.Air) return "it's still flying";
            if (me.disableMoveInput) return "can't walk";
            // Health saved before the starving flight is compared with health now, so any fall
            // damage from the dismount shows up here.
            return me.health < health ? $"lost {health - me.health} health" : null;
        });

        // And you can't get on again until it has eaten.
        Riding.Pretend = null;
        p.Data.Food = 0;
        Check("food: you can't get on until it's eaten", () => Riding.CanMount(me, p) ? "you can" : null);

        // Carrots: one gives 10%.
        Stand(p, spot);
        GoOutdoors(me, Beside(p, 2.5f));
        var carrot = Spawn<Carrot>(Carrot.Item, Beside(p, 2.5f) + Vector3.forward);
        yield return Wait(1.5f);
        yield return Picture("25-carrot", () => carrot.transform.position + Vector3.up * 0.18f, 30, 0.9f, 0.35f);

        yield return Grab(carrot);
        Stand(p, spot);
        p.Data.Food = 0;
        // The carrot is only used if the grab actually put it in the player's hand; otherwise it
        // stays and the check reports it wasn't eaten.
        if (me.currentlyHeldObjectServer == carrot) carrot.ItemActivate(true);
        yield return Wait(1.2f);
        Check("food: a carrot gives 10%, and then you can ride again", () =>
            carrot != null ? "it wasn't eaten"
                : Near(p.Data.Food, 0.1f, 0.005f, "food") ?? (Riding.CanMount(me, p) ? null : "you can't"));

        // ----- health -----
        p.Data.Health = 1f;
        p.Data.Food = 0.4f;
        // Player death is allowed only for these hits and is switched off again once they are
        // done, along with the health UI.
        sor.allowLocalPlayerDeath = true;

        me.health = 100;
        me.DamagePlayer(10, hasDamageSFX: false, callRPC: true, causeOfDeath: CauseOfDeath.Mauling);
        yield return Wait(0.3f);
        float notRiding = p.Data.Health;
        int hp1 = me.health;

        yield return Mount(p, me);
        me.health = 100;
        me.DamagePlayer(15, hasDamageSFX: false, callRPC: true, causeOfDeath: CauseOfDeath.Mauling);
        yield return Wait(0.3f);
        float riding = p.Data.Health;
        int hp2 = me.health;
        me.health = 100;

        // The player must have lost exactly 10 and 15; otherwise the hits didn't land and the
        // pegasus readings prove nothing. Not riding leaves it at 1, and riding takes a 15 hit off
        // as 0.15, giving 0.85.
        Check("health: a hit only hurts it if someone is riding it", () =>
            hp1 != 90 || hp2 != 85
                ? $"the player had {hp1} and {hp2}, so this doesn't mean anything"
                : Near(notRiding, 1f, 0.001f, "not riding") ?? Near(riding, 0.85f, 0.001f, "riding"));

        // From another player.
        me.DamagePlayerFromOtherClientClientRpc(10, Vector3.up, (int)me.playerClientId, me.health - 10);
        yield return Wait(0.3f);
        Note($"health: after a hit from another player, the rider has {me.health} and it has {p.Data.Health:0.00}");
        Check("health: hits from other players don't hurt it by default", () =>
            Near(p.Data.Health, 0.85f, 0.001f, "health"));

        me.health = 100;
        sor.allowLocalPlayerDeath = false;
        HUDManager.Instance.UpdateHealthUI(100, false);

        yield return Dismount(p, me);

        // And it heals on its own, slowly, while it's over half full.
        p.Data.Food = 0.9f;
        p.Data.Health = 0.5f;
        t0 = Time.time;
        yield return Wait(5);
        Check("health: it heals slowly when it's more than half full", () =>
            Near(p.Data.Health - 0.5f, (Time.time - t0) * 0.05f / 60, 0.001f, "healed"));
        p.Data.Health = 1f;

        // ----- hay -----
        var term = Object.FindObjectOfType<Terminal>();

        // Haynet.Hay counts in fills, where 1 is a full net and 0 is empty.
        Check("hay: the haynet is there, and empty", () =>
            Haynet.Root == null ? "it isn't" : Haynet.Hay > 0 ? $"{Haynet.Hay} in it" : null);

        Check("hay: the store lists it", () =>
        {
            // A throwaway node with displayPlanetInfo -1 is passed so the terminal expands the
            // store list tag on its own.
            var node = ScriptableObject.CreateInstance<TerminalNode>();
            node.displayPlanetInfo = -1;
            string list = term.TextPostProcess("[buyableItemsList]", node);
            return !list.Contains("* Hay (fills the haynet)  //  Price: $50") ||
                   !list.Contains("* Saddlebag") || !list.Contains("* Carrot") ? list : null;
        });

        // The right words are plain "hay" and "buy hay" in any case with punctuation; "hayfork",
        // bare "buy" and "sell hay now" must all be refused.
        Check("hay: only the right words buy it", () =>
            !Haynet.IsHay("hay") || !Haynet.IsHay("Buy HAY!") || Haynet.IsHay("hayfork") ||
            Haynet.IsHay("buy") || Haynet.IsHay("sell hay now") ? "they don't" : null);

        int credits = term.groupCredits;
        // 49 credits is one short of the $50 price, so nothing may change and the reply must
        // mention credits.
        term.groupCredits = 49;
        string poor = Typed("hay");
        Check("hay: you can't buy it without enough credits", () =>
            Haynet.Hay != 0 || term.groupCredits != 49 || !poor.Contains("enough credits")
                ? poor : null);

        // 120 − 50 leaves 70, and Hay goes from 0 to 1.
        term.groupCredits = 120;
        string bought = Typed("buy hay");
        Check("hay: buying it costs 50 and fills the net", () =>
            Haynet.Hay != 1 || term.groupCredits != 70 || !bought.Contains("now full")
                ? $"{Haynet.Hay}, {term.groupCredits} credits: {bought}" : null);

        // With the net full, credits must stay at 70.
        string again = Typed("hay");
        Check("hay: you can't buy more when it's full", () =>
            term.groupCredits != 70 || !again.Contains("already full")
                ? $"{term.groupCredits} credits: {again}" : null);

        Check("hay: the hay is showing", () =>
            Haynet.Root.transform.Find("Hay").gameObject.activeSelf ? null : "it isn't");
        // The player's own credits are put back after the purchase checks.
        term.groupCredits = credits;

        // Nothing overlaps the net, and a pegasus fits where it stands by it.
        Check("hay: nothing is in the way of the net, or of where a pegasus stands", () =>
        {
            var t = Haynet.Root.transform;
            int mask = sor.collidersAndRoomMaskAndDefault;
            // Two spheres of radius 0.42 m, centred 0.35 m and 0.7 m up, sample the net's volume;
            // triggers are ignored.
            foreach (float up in new[] { 0.35f, 0.7f })
                if (Physics.CheckSphere(t.position + Vector3.up * up, 0.42f, mask, QueryTriggerInteraction.Ignore))
                    return "something touches the net: " + string.Join(", ",
                        Physics.OverlapSphere(t.position + Vector3.up * up, 0.42f, mask).Select(c => c.name));
            if (!Haynet.Stand(out var ahead)) return "there's no ground";
            // A capsule from 1.25 m to 1.9 m up with radius 0.6 m stands in for the body at the
            // standing point.
            var clear = Physics.OverlapCapsule(ahead + Vector3.up * 1.25f, ahead + Vector3.up * 1.9f,
                0.6f, mask, QueryTriggerInteraction.Ignore);
            if (clear.Length != 0) return "its body touches " + string.Join(", ", clear.Select(c => c.name));
            // The pegasus faces back toward the net, so its yaw comes from the net's reversed
            // forward.
            float yaw = Quaternion.LookRotation(-t.forward).eulerAngles.y;
            // Each end may sink at most 0.05 m into geometry.
            if (Pegasus.Ends.All(e => Pegasus.Into(ahead, yaw, e) <= 0.05f)) return null;
            return "its head or rump touches something (" +
                string.Join(", ", Pegasus.Ends.Select(e => Pegasus.Into(ahead, yaw, e).ToString("0.00"))) + " m)";
        });

        // The height of the net over the ground by it.
        if (Haynet.Stand(out var under))
            Note($"hay: the bottom of the net is {Haynet.Root.transform.position.y - under.y:0.0} m above the ground");
        Check("hay: there's ground to stand on by it", () =>
            Haynet.Stand(out var ahead) ? null : "there isn't");

        if (Haynet.Stand(out var stand))
        {
            var t = Haynet.Root.transform;
            // The pegasus starts 9 m out along the net's forward from the standing point, so it
            // has to walk to the net.
            Vector3 from = stand + t.forward * 9;
            Stand(p, from);
            var home = p.Home;
            // Home and JarId are overridden so it treats this spot as home; Home is put back after
            // the pictures.
            p.Home = p.transform.position;
            p.JarId = 0;
            p.Data.Food = 0.5f;
            float began = Time.time;
            // Waits up to 60 s for food to pass 0.9.
            yield return Until(() => p.Data.Food > 0.9f, 60);
            float ate = Time.time - began;
            Note($"hay: it started {Vector3.Distance(from, stand):0.0} m away and had eaten after {ate:0.0} s," +
                $" {Vector3.Distance(p.transform.position, stand):0.0} m from its place, {p.Mind.Now}");
            Check("hay: a hungry pegasus goes to it and eats as much as it needs", () =>
            {
                if (Near(p.Data.Food, 1f, 0.01f, "food") != null) return Near(p.Data.Food, 1f, 0.01f, "food");
                // Food went from 0.5 to 1, so half a fill is used and 0.5 is left.
                if (Near(Haynet.Hay, 0.5f, 0.01f, "hay left") != null) return Near(Haynet.Hay, 0.5f, 0.01f, "hay left");
                return Vector3.Distance(p.transform.position, stand) < 4 ? null : "it wasn't by the net";
            });
            yield return Picture("26-haynet", () => t.position, t.eulerAngles.y - 55, 5, 0.6f, true, 0.3f);
            yield return Picture("26-haynet-close", () => t.position + Vector3.up * 0.6f, t.eulerAngles.y - 40,
                2.2f, 0.2f, true, 0.15f);
            p.Home = home;
        }
        Stand(p, spot);
    }

    // ----- wild -----
    private static IEnumerator WildPart(PlayerControllerB me, Jar jar, Vector3 spot)
    {
        // D must give the low bound of 3 and S+++ the high bound of 15. B is expected at 3 + 12 ×
        // 2/7 ≈ 6.43, and an unknown name at the midpoint of 9.
        Check("wild: the chances are 3% on D, 15% on S+++, and in between for the rest", () =>
            Near(Wild.Chance("1 Test", "D", "", 3, 15), 3f, 0.001f, "D") ??
            Near(Wild.Chance("1 Test", "S+++", "", 3, 15), 15f, 0.001f, "S+++") ??
            Near(Wild.Chance("1 Test", "B", "", 3, 15), 6.42857f, 0.001f, "B") ??
            Near(Wild.Chance("1 Test", "Unknown", "", 3, 15), 9f, 0.001f, "an unknown one"));
        // A moon name matching a MoonChances entry without regard to case takes its value, with or
        // without %. Malformed entries are skipped, so Titan falls back to the D value of 3.
        Check("wild: MoonChances replaces them", () =>
            Near(Wild.Chance("41 Experimentation", "B", "March: 0, experimentation:10", 3, 15), 10f, 0.001f,
                    "Experimentation") ??
            Near(Wild.Chance("61 March", "B", "March: 0%, experimentation:10", 3, 15), 0f, 0.001f, "March") ??
            Near(Wild.Chance("8 Titan", "D", "March: 0, nonsense, :5", 3, 15), 3f, 0.001f, "one that isn't listed"));

        // This step relies on the configured chances being 0 here; they are set back to 0 after
        // the 100% run.
        var before = Pegasus.All.Count;
        Wild.Landed();
        yield return Wait(0.5f);
        Check("wild: none turns up if the chance is 0%", () =>
            Pegasus.All.Count != before ? "one did" : null);

        // Landed is called twice at 100% to show that a second landing adds no second wild
        // pegasus.
        Plugin.C.WildSafest.Value = Plugin.C.WildRiskiest.Value = 100;
        Wild.Landed();
        yield return Wait(1.5f);
        Wild.Landed();
        yield return Wait(0.5f);
        Plugin.C.WildSafest.Value = Plugin.C.WildRiskiest.Value = 0;
        var w = Pegasus.All.FirstOrDefault(x => x.Data.Wild);
        Check("wild: one turns up if the chance is 100%, and only one", () =>
            w == null ? "none did" : Pegasus.All.Count == before + 1 ? null : $"{Pegasus.All.Count - before} did");
        // Every later step needs the wild pegasus, so the coroutine ends here if none appeared.
        if (w == null) yield break;
        Note($"wild: it's {Vector3.Distance(w.transform.position, Area.Ship):0} m from the ship");
        Check("wild: it's standing on the ground, with a coat, and at its own home", () =>
            w.Air ? "it's in the air" : w.Data.Coat <= 0 ? "no coat" :
            Vector3.Distance(w.Home, w.transform.position) > 5 ? "its home is somewhere else" : null);

        Stand(w, spot);
        GoOutdoors(me, Beside(w, 2));
        yield return Wait(0.5f);
        // The jar's held pegasus is saved so an unchanged value after "close" shows the wild one
        // was refused.
        int held = jar.Peg;
        Net.Act("close", jar.NetworkObjectId, w.Id);
        // Saddlebags can't be fitted to a wild one either.
        var bag = Spawn<Saddlebag>(Saddlebag.Item, Beside(w, 2));
        yield return Wait(0.6f);
        Net.Act("fit", w.Id, bag.NetworkObjectId);
        yield return Wait(0.6f);
        Check("wild: it can't go in a jar or wear saddlebags", () =>
            jar.Peg != held || w == null ? "it went in the jar" :
            w.Data.Bags <= 0 && bag != null ? null : "it took the bag");
        if (bag != null) bag.NetworkObject.Despawn();

        // Input is reset and Riding.Pretend now feeds these keys as the rider's controls for the
        // rest of WildPart.
        keys = default;
        Riding.Pretend = () => keys;
        Stand(w, spot);
        // Each failed try raises the chance, and by the tenth try it is certain.
        Check("wild: the first try has a 25% chance, then 40%", () =>
            Near(Wild.TameChance(0), 0.25f, 0.0001f, "first") ??
            Near(Wild.TameChance(1), 0.4f, 0.0001f, "second") ??
            Near(Wild.TameChance(9), 1f, 0.0001f, "tenth"));
        // The values line up with the third argument acting as a roll against TameChance for the
        // tries so far: 0.9 fails against 0.25 on a first try.
        Wild.JumpedOn(w, me, 0.9f);
        yield return Wait(1);
        Check("wild: it bucks first", () =>
            w.Break == Breaking.Throws && w.RiderPlayer == me && w.Anim.Current == "buck" && !w.Air
                ? null : $"{w.Break}, {w.Anim.Current}, in the air {w.Air}");
        yield return Picture("27-bucking", () => w.transform.position + Vector3.up * 1.5f,
            w.Yaw + 140, 5, 0.9f, true, 0.4f);

        // Once it has left the ground, you can hop off, and that's not a try.
        yield return Until(() => w.Air && w.transform.position.y - w.BreakFrom > 2.5f, 6);
        float bailAt = w.transform.position.y - w.BreakFrom;
        bool could = Wild.CanBail(w);
        Net.Act("bail", w.Id);
        // Two frames pass so the bail action can take effect before it is checked.
        yield return null;
        yield return null;
        Check("wild: you can jump off while it's low, and it doesn't count as a try", () =>
            !could ? $"you can't, at {bailAt:0.0} m" :
            w.Rider >= 0 || me.disableMoveInput ? "still on it" :
            w.Data.Tries != 0 ? $"{w.Data.Tries} tries" : w.Break != 0 ? "it's still bucking" : null);

        // And it's worn it out.
        Check("wild: it needs to rest before anyone can get on again", () =>
            Riding.CanMount(me, w) ? "they can" :
            w.RestUntil <= Time.time + 10 ? "it isn't resting" : null);

        // A throw from as high as it climbs by default (18 to 34 m).
        yield return Wait(3);
        Stand(w, spot);
        GoOutdoors(me, Beside(w, 2));
        w.RestUntil = 0;
        yield return Wait(0.5f);

        Check("wild: it climbs 18 to 34 m by default", () =>
            (float)Plugin.C.ThrowMin.DefaultValue == 18 && (float)Plugin.C.ThrowMax.DefaultValue == 34
                ? null : "it doesn't");
        float throwMin = Plugin.C.ThrowMin.Value, throwMax = Plugin.C.ThrowMax.Value;
        Plugin.C.ThrowMin.Value = Plugin.C.ThrowMax.Value = 34;
        Wild.JumpedOn(w, me, 0.9f);
        // The climb is picked on jumping on, so the limits go back at once.
        Plugin.C.ThrowMin.Value = throwMin;
        Plugin.C.ThrowMax.Value = throwMax;
        // want is the climb picked on jumping on; top and above are filled in by the loop while
        // the rider stays on, up to 20 s.
        float want = w.BreakTop, top = 0, above = 0;
        bool late = true;
        float end = Time.time + 20;
        while (Time.time < end && w.Rider >= 0)
        {
            top = Mathf.Max(top, w.transform.position.y - w.BreakFrom);
            // While it is bucking again, late stays true only if bailing is never allowed, and
            // above keeps the last height over the ground below.
            if (w.BuckAgain > 0) { late &= !Wild.CanBail(w); above = Wild.Above(w); }
            yield return null;
        }
        float offAt = me.transform.position.y, fastest = 0, falling = 0;
        end = Time.time + 5;
        // The rider's fall is followed for up to 5 s, until they have dropped more than 3 m and
        // are grounded; fastest keeps the most negative fall value.
        while (Time.time < end && (falling <= 3 || !me.thisController.isGrounded))
        {
            fastest = Mathf.Min(fastest, me.fallValueUncapped);
            falling = offAt - me.transform.position.y;
            yield return null;
        }
        Note($"wild: it was going to climb {want:0.0} m, climbed {top:0.0} m ({above:0.0} m above what was below" +
            $" it), and its rider fell {falling:0.0} m (fall value {fastest:0.0})");
        Check("wild: it climbs as high as it should, and it's too high to jump off", () =>
            want != 34 ? $"it wanted {want:0.0} m" :
            Near(above, want, 4, "above the ground") ??
            (late ? null : "you could still jump off at the top"));
        Check("wild: it throws its rider, who really falls", () =>
            w.Rider >= 0 ? "still on it" :
            me.disableMoveInput ? "can't move" :
            falling < want - 4 ? $"only fell {falling:0.0} m" : null);
        Check("wild: from the top, the game's own fall damage kills (below -48.5)", () =>
            fastest >= -48.5f ? $"the fall was only {fastest:0.0}" : null);
        Check("wild: being thrown counts as a try", () =>
            w.Data.Tries != 1 || !w.Data.Wild ? $"{w.Data.Tries} tries" : null);

        // And when a try works, it's tame.
        Stand(w, spot);
        GoOutdoors(me, Beside(w, 2));
        w.RestUntil = 0;
        yield return Wait(0.5f);
        // After the throw, one try is counted, so 0.39 falls just under TameChance(1) = 0.4 and
        // this try succeeds.
        Wild.JumpedOn(w, me, 0.39f);
        yield return Until(() => !w.Data.Wild, 8);
        Check("wild: if the try works, it's tame, and they're riding it", () =>
            w.Data.Wild ? "still wild" :
            w.RiderPlayer != me || w.Break != 0 ? "they aren't riding it" :
            string.IsNullOrEmpty(w.Data.Name) ? "no name" :
            w.Data.Tries != 0 ? "its tries weren't cleared" : null);

        keys.Up = true;
        yield return Wait(1.5f);
        keys.Up = false;
        Check("wild: then it can be ridden normally", () =>
            !w.Air || w.transform.position.y - spot.y <= 1 ? "it won't take off" : null);
        // Stamina 0 forces it back to the ground, and up to 20 s is allowed for that; then stamina
        // is restored.
        w.Stamina = 0;
        yield return Until(() => !w.Air, 20);
        w.Stamina = 1;
        yield return Dismount(w, me);

        // And now it can go in a jar.
        Check("wild: now it can go in a jar", () =>
            w.Data.Wild || w.Dead || w.Bagged.Count != 0 ? "it can't" : null);
        w.NetworkObject.Despawn();
        yield return Wait(0.5f);

        // One tamed with a carrot, and the carrot goes with it.
        var second = Wild.Appear();
        yield return Wait(1);
        Stand(second, spot);
        GoOutdoors(me, Beside(second, 2.5f));
        var carrot = Spawn<Carrot>(Carrot.Item, Beside(second, 2.5f));
        yield return Wait(1);
        yield return Grab(carrot);
        Stand(second, spot);
        if (me.currentlyHeldObjectServer == carrot) carrot.ItemActivate(true);
        yield return Wait(1.2f);
        Check("wild: a carrot tames one straight away, and is used up", () =>
            second.Data.Wild ? "still wild" : carrot == null ? null : "the carrot is still here");
        second.NetworkObject.Despawn();
        // Fake input is removed so the real controls apply after the test.
        Riding.Pretend = null;
        yield return Wait(0.5f);
    }
}
