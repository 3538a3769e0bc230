using System.Runtime.CompilerServices;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace PegasusMod
{
    /// <summary>
    /// Coroner's death lines, for players killed by a fall off a pegasus or by lightning near them.
    /// Every Coroner call is kept behind a NoInlining method, so nothing here touches Coroner
    /// unless it is installed.
    /// </summary>
    internal static class CoronerSupport
    {
        internal const string Guid = "com.elitemastereric.coroner";

        // One key per cause, and one message each.
        internal const string Taming = "DeathPegasusTaming";
        internal const string FellOff = "DeathPegasusFellOff";
        internal const string Lightning = "DeathPegasusLightning";

        // When a player was last dropped from a pegasus and where lightning last struck, so that a
        // kill shortly afterwards can be put down to them.
        private const float FallWindow = 15;
        private const float StrikeWindow = 3;
        private const float StrikeRange = 12;

        private static bool? present;
        private static bool registered;
        // What Coroner gave back for each key, boxed so that no field names a Coroner type.
        private static readonly System.Collections.Generic.Dictionary<string, object> causes = new();
        /// <summary>
        /// Starting times of -100 keep deaths early in a session from matching.
        /// </summary>
        private static float leftAt = -100;
        private static bool leftWild;
        private static float struckAt = -100;
        private static Vector3 struckWhere;

        /// <summary>
        /// The lookup runs once and is then cached.
        /// </summary>
        internal static bool Present => present ??= Chainloader.PluginInfos.ContainsKey(Guid);

        internal static void Setup()
        {
            if (!Present)
            {
                return;
            }
            // If setting up fails, registered stays false and the patch never calls Coroner.
            try
            {
                Register();
                registered = true;
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning("Couldn't set up Coroner's death lines: " + e.Message);
            }
        }

        internal static void LeftInTheAir(Pegasus p)
        {
            leftAt = Time.time;
            leftWild = p != null && p.Data != null && p.Data.Wild;
        }

        internal static void Struck(Vector3 at)
        {
            struckAt = Time.time;
            struckWhere = at;
        }

        // Which line belongs to this death, or null when nothing here is responsible for it.
        private static string CauseFor(PlayerControllerB player, CauseOfDeath cause)
        {
            // Falls are checked first, so a fall wins over a strike that also matches.
            if (cause == CauseOfDeath.Gravity && Time.time - leftAt < FallWindow)
            {
                // a wild pegasus being tamed, or a tame one
                return leftWild ? Taming : FellOff;
            }
            if ((cause == CauseOfDeath.Blast || cause == CauseOfDeath.Electrocution
                    || cause == CauseOfDeath.Burning) && Time.time - struckAt < StrikeWindow
                && Vector3.Distance(player.transform.position, struckWhere) < StrikeRange)
            {
                return Lightning;
            }
            return null;
        }

        /// <summary>
        /// NoInlining keeps the references to Coroner's types out of any caller, so the caller can
        /// run when Coroner isn't installed.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void Register()
        {
            foreach (string key in new[] { Taming, FellOff, Lightning })
            {
                // Each key is registered only once, however often Setup runs.
                if (!Coroner.API.IsRegistered(key)) causes[key] = Coroner.API.Register(key);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void Tell(PlayerControllerB player, string key)
        {
            // Passes on the cause that Register gave for this key.
            Coroner.API.SetCauseOfDeath(player, (Coroner.AdvancedCauseOfDeath)causes[key]);
        }

        [HarmonyPatch(typeof(PlayerControllerB))]
        internal static class Patches
        {
            [HarmonyPatch("KillPlayer"), HarmonyPrefix]
            private static void Before(PlayerControllerB __instance, CauseOfDeath causeOfDeath)
            {
                // Only the local player's own death, and only if the player isn't already dead.
                if (!registered || __instance != Pegasus.Local || __instance.isPlayerDead)
                {
                    return;
                }
                string tell = CauseFor(__instance, causeOfDeath);
                if (tell == null) return;
                try
                {
                    Tell(__instance, tell);
                }
                catch (System.Exception e)
                {
                    Plugin.Log.LogWarning("Couldn't tell Coroner how a player died: " + e.Message);
                }
            }

        }
    }
}
