using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace PegasusMod
{
    // With the company building mod installed, pegasi can be left at the Company. Their places are
    // remembered, and a few seconds after the building's scene is loaded the host lets out every
    // remembered pegasus that isn't already there, in a jar or out of one.
    internal static class CompanyStay
    {
        /// <summary>
        /// Key of the other mod in the chainloader, used both to detect it and to read its config.
        /// </summary>
        private const string Guid = "solnebex.companyrnd";
        private const string Scene = "CompanyBuilding";

        private static bool back;
        private static float since = -1;

        private static bool Installed => Chainloader.PluginInfos.ContainsKey(Guid);

        // Whether the ship is at the Company, with the mod installed.
        internal static bool Here => Installed && StartOfRound.Instance?.currentLevel != null
            && StartOfRound.Instance.currentLevel.sceneName == Scene;

        // Read from the other mod's config each time; true when the option can't be found.
        private static bool KeptWhenFired
        {
            get
            {
                if (!Installed) return false;
                ConfigFile cfg = Chainloader.PluginInfos[Guid].Instance?.Config;
                // A missing config or entry counts as keeping, so pegasi aren't forgotten.
                return cfg == null || !cfg.TryGetEntry("Getting fired", "KeepScrap", out ConfigEntry<bool> e) || e.Value;
            }
        }

        internal static void Remember()
        {
            foreach (Pegasus p in Pegasus.All.Where(p => p != null && p.Data != null && !p.Dead && !p.Dying && p.NetworkObject != null && p.NetworkObject.IsSpawned))
            {
                // A pegasus is remembered at its Home when it has one, and at its current spot
                // only otherwise.
                Vector3 at = p.Home != Vector3.zero ? p.Home : p.transform.position;
                p.Data.Stays = true;
                p.Data.X = at.x; p.Data.Y = at.y; p.Data.Z = at.z; p.Data.Yaw = p.Yaw;
                p.Data.Stamina = p.Stamina;
            }
            // Jars left lying about are kept too.
            foreach (Jar j in Object.FindObjectsOfType<Jar>())
            {
                // Only loose jars with a Peg above 0 are kept. Held, pocketed or shipped ones and
                // those in the elevator are not.
                if (j.Peg > 0 && !j.isHeld && !j.isPocketed && !j.isInShipRoom && !j.isInElevator && !j.deactivated)
                {
                    Store.Get(j.Peg).Kept = true;
                }
            }
        }

        // When the crew is fired and the other mod doesn't keep scrap, the pegasi left behind are forgotten.
        [HarmonyPatch(typeof(StartOfRound), "playersFiredGameOver")]
        internal static class FiredPatch
        {
            private static void Prefix()
            {
                // Only the host edits the store.
                if (!Net.IsHost || KeptWhenFired) return;
                // The ids are copied first, since removing from the dictionary while enumerating
                // it would throw.
                foreach (int id in Store.All.Values.Where(d => d.Stays || d.Kept).Select(d => d.Id).ToList())
                {
                    Store.All.Remove(id);
                }
                Store.Save();
            }
        }

        internal static void Tick()
        {
            StartOfRound s = StartOfRound.Instance;
            // Leaving the Company, or any unmet condition, resets the latch so the next visit runs
            // again.
            if (!Net.IsHost || s == null || s.inShipPhase || !Here
                || !SceneManager.GetSceneByName(Scene).isLoaded)
            {
                back = false; since = -1;
                return;
            }
            if (back) return;
            if (since < 0) since = Time.time;
            // The 3.5 second wait lets the scene's jars and pegasi appear before the checks below.
            if (Time.time - since < 3.5f) return;
            back = true;
            Jar[] jars = Object.FindObjectsOfType<Jar>();
            foreach (PegData d in Store.All.Values.Where(d => d.Stays).ToList())
            {
                // The flag is cleared before the checks, so each pegasus gets one try per visit.
                // One skipped as already present is not retried.
                d.Stays = false;
                if (jars.Any(j => j.Peg == d.Id) || Pegasus.All.Any(p => p.Data?.Id == d.Id))
                {
                    continue;
                }
                Vector3 at = new(d.X, d.Y, d.Z);
                // Where ground lies within range, the spot is dropped onto it.
                if (Pegasus.Ground(at, 2, 4, out RaycastHit g))
                {
                    at.y = g.point.y;
                }
                Jar jar = jars.FirstOrDefault(j => j.HomeOf == d.Id);
                if (jar != null)
                {
                    // A pegasus's home jar, if one is found, goes with it and is marked as outside
                    // the factory.
                    jar.isInFactory = false;
                }
                Net.LetOut(d, at, d.Yaw, jar);
                Plugin.Log.LogInfo(d.Name + " is still at the Company" + (jar != null ? ", with its jar" : ""));
            }
        }

    }
}
