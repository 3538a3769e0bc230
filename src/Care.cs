using System.Linq;
using HarmonyLib;
using GameNetcodeStuff;
using UnityEngine;

namespace PegasusMod
{
    // Hunger and health of a tamed pegasus, warnings to its rider, and what
    // happens when it dies.
    //
    //   - Loose on the ground away from the Company it grazes, refilling its
    //     food over a day.
    //   - Ridden, its food drains, faster under a heavier load.
    //   - Otherwise it eats slowly out of its food.
    //   - Hurt to zero health it starts dying: on the ground at once, aloft
    //     once it touches down or after 45 seconds. Dead, its saddlebags are
    //     dropped beside it.
    internal static class Care
    {
        /// <summary>
        /// A load of this many pounds doubles the riding hunger; 100 pounds makes it one and a half
        /// times.
        /// </summary>
        internal const float HeavyPounds = 200f;
        /// <summary>
        /// True only while another client's damage RPC runs, so DamagePlayer called inside it knows
        /// the crew caused the hit.
        /// </summary>
        static bool fromCrew;

        internal static bool AtCompany
        {
            get => StartOfRound.Instance?.currentLevel != null
                && StartOfRound.Instance.currentLevel.sceneName == "CompanyBuilding";
        }

        // The length of a day in seconds of play, over which grazing refills
        // the food.
        internal static float TripSeconds
        {
            get
            {
                var day = TimeOfDay.Instance;
                if (day == null || day.totalTime <= 0f || day.globalTimeSpeedMultiplier <= 0f)
                {
                    // With no clock to go by, a day counts as 700 seconds.
                    return 700f;
                }

                // The day less a hundred seconds, over the speed of the clock,
                // clamped so an extreme day does not stop it eating or eat it all
                // at once.
                return Mathf.Clamp((day.totalTime - 100f) / day.globalTimeSpeedMultiplier, 60f, 7200f);
            }
        }

        // One second's change in food.
        internal static float FoodRate(Pegasus p)
        {
            if (p.Data == null || p.Data.Wild || p.Dead) return 0f;
            var cfg = Plugin.C;

            if (p.Rider >= 0)
            {
                var rider = p.RiderPlayer;
                // The rider's carried weight above 1 is scaled into the load; a carryWeight of 1.5
                // adds 52.5.
                float load = Cargo.Pounds(p) + (rider != null
                    ? Mathf.Max(0f, rider.carryWeight - 1f) * 105f
                    : 0f);
                // The setting is a percent per minute, turned into a fraction per second; at 10 it
                // drains 1/6000 a second unloaded.
                return -cfg.RidingHunger.Value / 100f / 60f * (1f + (load / HeavyPounds));
            }
            if (!p.Air && !AtCompany)
            {
                // Grazing is the percent of a full stomach regained over a whole day, so 100
                // refills it once per day.
                return cfg.Grazing.Value / 100f / TripSeconds;
            }
            return -cfg.IdleHunger.Value / 100f / 60f;
        }

        internal static void Tick(Pegasus p, float dt)
        {
            // Hunger and healing stand still while the ship is in orbit.
            if (p.Data == null || p.Dead || StartOfRound.Instance.inShipPhase) return;

            p.Data.Food = Mathf.Clamp01(p.Data.Food + FoodRate(p) * dt);

            // Health comes back while it is well fed, and not while it is dying.
            if (p.Dying == false && p.Data.Food > 0.5f)
            {
                p.Data.Health = Mathf.Clamp01(
                    p.Data.Health + Plugin.C.Healing.Value / 100f / 60f * dt);
            }

            // A ridden pegasus too hungry to carry lets go of its rider, but
            // only on the ground: it never lets go in the air.
            if (p.Data.Food <= 0f && p.Rider >= 0 && !p.Air && p.Break == Breaking.None)
            {
                // The rider is dropped first and then the change is sent so other clients see it.
                p.SetRider(-1);
                Net.SendInfo(p);
            }

            if (p.Dying)
            {
                // On the ground it dies at once; aloft it flies on until it
                // touches down or the timer runs out.
                if (p.Air == false || Time.time > p.DyingSince + 45f)
                {
                    Die(p);
                }
            }
        }

        // Only the local rider is warned.
        internal static void Warn(Pegasus p, float before, float now)
        {
            // Checked from the lowest mark up, so a drop past several marks shows only the most
            // urgent warning.
            if (p.Rider < 0 || p.RiderPlayer != Pegasus.Local) return;

            if (before > 0f && now <= 0f) Hud.Say("It's too hungry to be ridden");
            else if (before > 0.1f && now <= 0.1f) Hud.Say("It's very hungry (10% left)");
            else if (before > 0.25f && now <= 0.25f) Hud.Say("It's getting hungry (25% left)");
        }

        // Damage to a tamed pegasus; at zero health it starts dying.
        internal static void Hurt(Pegasus p, float amount)
        {
            // A dying pegasus takes no more damage, so its dying timer is never restarted.
            if (p == null || p.Data == null || p.Dead || p.Dying || p.Data.Wild || amount <= 0f)
                return;

            p.Data.Health = Mathf.Clamp01(p.Data.Health - amount);
            // A small margin counts near-zero health from float rounding as zero.
            if (p.Data.Health <= 0.0001f)
            {
                p.Dying = true;
                p.DyingSince = Time.time;
                // On the ground it dies at once; aloft it flies on until it
                // touches down or time runs out.
                if (!p.Air)
                {
                    Die(p);
                    // Die sends its own update, so no second one is needed.
                    return;
                }
            }
            Net.SendInfo(p);
        }

        // Drops its rider and cargo, forgets it, and leaves its saddlebags on
        // the ground beside it.
        static void Die(Pegasus p)
        {
            if (p.Dead) return;
            Plugin.Log.LogInfo(p.Data.Name + " has died");
            if (p.Rider >= 0) p.SetRider(-1);
            Cargo.DropAll(p);
            // The count is kept before it is zeroed so the bags can be spawned after the state is
            // sent.
            int bags = p.Data.Bags;
            p.Data.Bags = 0;
            p.Data.Health = 0f;
            p.Dead = true;
            p.Dying = false;
            p.Vel = Vector3.zero;
            p.Air = false;
            // Forgotten from the store, and any jar naming it as home is released.
            Store.All.Remove(p.Data.Id);
            foreach (var jar in Object.FindObjectsOfType<Jar>())
            {
                if (jar.HomeOf == p.Data.Id) jar.HomeOf = 0;
            }
            Net.SendInfo(p);
            for (int i = 0; i < bags; i++)
            {
                // Each bag gets its own spot, lifted 0.3 so it does not start inside the ground.
                Vector3 at = Cargo.GroundNear(p, i) + Vector3.up * 0.3f;
                var bag = Object.Instantiate(Saddlebag.Item.spawnPrefab, at, Quaternion.identity,
                    StartOfRound.Instance.propsContainer).GetComponent<Saddlebag>();
                bag.fallTime = 0f;
                bag.isInFactory = false;
                // Spawned with destroyWithScene false.
                bag.NetworkObject.Spawn(false);
            }
        }

        // Damage the local rider takes is shared with the pegasus they ride,
        // unless it came from the crew and the crew may not hurt it.
        [HarmonyPatch(typeof(PlayerControllerB))]
        internal static class HurtPatches
        {
            [HarmonyPrefix]
            [HarmonyPatch("DamagePlayerFromOtherClientClientRpc")]
            static void Before()
            {
                fromCrew = true;
            }

            [HarmonyFinalizer]
            [HarmonyPatch("DamagePlayerFromOtherClientClientRpc")]
            static System.Exception After(System.Exception __exception)
            {
                // Cleared in a finalizer so it is reset even when the RPC throws.
                fromCrew = false;
                return __exception;
            }

            [HarmonyPrefix]
            [HarmonyPatch("DamagePlayer")]
            static void Damage(PlayerControllerB __instance, int damageNumber, out (Pegasus, int) __state)
            {
                // Only the local, living rider taking positive damage is considered; health is
                // kept to compare afterwards.
                Pegasus mount = __instance == Pegasus.Local && !__instance.isPlayerDead && damageNumber > 0
                    ? Pegasus.RiddenBy(__instance)
                    : null;
                __state = (mount, __instance.health);
            }

            [HarmonyPostfix]
            [HarmonyPatch("DamagePlayer")]
            static void Damaged(PlayerControllerB __instance, int damageNumber, (Pegasus, int) __state)
            {
                if (__state.Item1 == null || fromCrew && !Plugin.C.CrewCanHurt.Value) return;
                // Shared only when health really fell or the player died, so blocked damage does
                // not hurt the pegasus.
                if (__instance.health < __state.Item2 || __instance.isPlayerDead)
                {
                    Net.Act("hurt", __state.Item1.Id, (ulong)damageNumber);
                }
            }
        }

        // The storm and what its bags hold: a metal tool in them is never the target, metal scrap
        // is, and a strike that lands on its back takes LightningDamage of its health.
        [HarmonyPatch(typeof(StormyWeather))]
        internal static class StormPatches
        {
            // Each frame, before the storm looks at its target.
            [HarmonyPrefix]
            [HarmonyPatch("Update")]
            static void Aim(StormyWeather __instance)
            {
                var g = __instance.targetingMetalObject;
                // A metal tool in a pegasus's bags is never the target; scrap there can be.
                if (g != null && !g.itemProperties.isScrap && Pegasus.All.Any(p => p != null && p.Packed.Contains(g)))
                {
                    __instance.targetingMetalObject = null;
                }
            }

            // Before a strike: which living pegasus, if any, carries the scrap it is aimed at.
            [HarmonyPrefix]
            [HarmonyPatch("LightningStrike")]
            static void Strike(Vector3 strikePosition, bool useTargetedObject, out (Pegasus, Vector3) __state)
            {
                // Every machine strikes at the same point, so the scrap aimed at is found by where it is.
                System.Func<GrabbableObject, bool> aimedAt = g => g != null
                    && g.itemProperties.isScrap && Vector3.Distance(g.transform.position, strikePosition) < 1f;
                // A random strike is aimed at nothing.
                Pegasus p = useTargetedObject
                    ? Pegasus.All.FirstOrDefault(x => x != null && !x.Dead && x.Packed.Any(aimedAt))
                    : null;
                // Recorded before the game's blast, which may kill someone beside it.
                if (p != null) CoronerSupport.Struck(strikePosition);
                __state = (p, strikePosition);
            }

            // After a strike: the pegasus found before is hurt if the strike landed on it.
            [HarmonyPostfix]
            [HarmonyPatch("LightningStrike")]
            static void Struck(StormyWeather __instance, (Pegasus, Vector3) __state)
            {
                // The game puts the strike's sound half a metre over where it landed; anything over
                // its back takes the strike instead, and then it is safe.
                var at = __instance.targetedStrikeAudio.transform.position - Vector3.up * 0.5f;
                // Health changes only on the host, which sends it on.
                if (__state.Item1 != null && Net.IsHost && Vector3.Distance(at, __state.Item2) < 1f)
                {
                    Hurt(__state.Item1, Plugin.C.LightningDamage.Value / 100f);
                }
            }
        }
    }
}
