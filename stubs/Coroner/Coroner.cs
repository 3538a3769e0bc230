// Stand-in for Coroner: its API for mods' own causes of death, and a plugin that logs each cause registered and each one set.
using System.Collections.Generic;
using BepInEx;
using BepInEx.Logging;
using GameNetcodeStuff;

namespace Coroner
{
    public struct AdvancedCauseOfDeath
    {
        public string Key { get; internal set; }
        public override string ToString() => Key;
    }

    public static class API
    {
        // Stand-in: the registered keys, and the cause last set for each player.
        public static readonly Dictionary<string, AdvancedCauseOfDeath> Registered = new();
        public static readonly Dictionary<PlayerControllerB, AdvancedCauseOfDeath?> Causes = new();

        public static bool IsRegistered(string key) => Registered.ContainsKey(key);

        // A key can be registered only once.
        public static AdvancedCauseOfDeath Register(string key)
        {
            if (Registered.ContainsKey(key)) throw new System.ArgumentException("Cause of death already registered: " + key);
            var c = Registered[key] = new AdvancedCauseOfDeath { Key = key };
            Plugin.Log?.LogInfo("Registered cause of death " + key);
            return c;
        }

        public static void SetCauseOfDeath(PlayerControllerB player, AdvancedCauseOfDeath? causeOfDeath)
        {
            Causes[player] = causeOfDeath;
            Plugin.Log?.LogInfo($"Player {player.playerClientId} died: {causeOfDeath?.Key ?? "(none)"}");
        }
    }

    [BepInPlugin("com.elitemastereric.coroner", "Coroner", "2.1.0")]
    public class Plugin : BaseUnityPlugin
    {
        internal static ManualLogSource Log;

        private void Awake()
        {
            Log = Logger;
            API.Registered.Clear();
            API.Causes.Clear();
        }
    }
}
