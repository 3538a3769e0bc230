// Stand-in for the company-building mod: its plugin id, its "Getting fired"/"KeepScrap" setting, and the work the
// setting is about: what is left lying at the Company when the ship leaves stays there (in the save, each item with
// its saved data) and is there again the next time the ship lands at the Company, until the crew is fired without KeepScrap.
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace CompanyMod
{
    [BepInPlugin(Guid, "Company building mod", "1.0.0")]
    public class CompanyModPlugin : BaseUnityPlugin
    {
        const string Guid = "solnebex.companyrnd", Key = "CompanyMod_LeftAtCompany";
        static ConfigEntry<bool> keepScrap;
        static bool patched;

        private void Awake()
        {
            keepScrap = Config.Bind("Getting fired", "KeepScrap", false, "Whether what was left at the Company is kept when the crew is fired.");
            // Patched once per process; each patch acts only while this plug-in is loaded.
            if (patched) return;
            patched = true;
            var h = new Harmony(Guid);
            h.Patch(AccessTools.Method(typeof(RoundManager), nameof(RoundManager.DespawnPropsAtEndOfRound)), prefix: new HarmonyMethod(typeof(CompanyModPlugin), nameof(Leaving)));
            h.Patch(AccessTools.Method(typeof(RoundManager), nameof(RoundManager.LoadNewLevel)), postfix: new HarmonyMethod(typeof(CompanyModPlugin), nameof(Arrived)));
            h.Patch(AccessTools.Method(typeof(StartOfRound), nameof(StartOfRound.playersFiredGameOver)), prefix: new HarmonyMethod(typeof(CompanyModPlugin), nameof(Fired)));
        }

        sealed class Left { public int Kind, Value, Data; public Vector3 At; }

        static bool On => Chainloader.PluginInfos.ContainsKey(Guid) && RoundManager.Instance != null && RoundManager.Instance.IsServer;
        static string File => GameNetworkManager.Instance.currentSaveFileName;
        static List<Item> Kinds => StartOfRound.Instance.allItemsList.itemsList;

        static void Leaving(bool despawnAllItems)
        {
            if (!On || despawnAllItems || RoundManager.Instance.currentLevel?.sceneName != World.Company) return;
            var left = Object.FindObjectsOfType<GrabbableObject>().Where(g => g.IsSpawned && !g.isHeld && !g.isInShipRoom && !g.deactivated && Kinds.Contains(g.itemProperties))
                .Select(g => new Left { Kind = Kinds.IndexOf(g.itemProperties), At = g.transform.position, Value = g.scrapValue,
                    Data = g.itemProperties.saveItemVariable ? g.GetItemDataToSave() : 0 }).ToList();
            ES3.Save(Key, left, File);
        }

        static void Arrived(SelectableLevel newLevel)
        {
            if (!On || newLevel.sceneName != World.Company || !ES3.KeyExists(Key, File)) return;
            foreach (var l in ES3.Load<List<Left>>(Key, File).Where(l => l.Kind >= 0 && l.Kind < Kinds.Count))
                World.Put(Kinds[l.Kind], l.At, false, l.Value, g =>
                {
                    g.fallTime = 1f;
                    g.hasHitGround = true;
                    if (g.itemProperties.saveItemVariable) g.LoadItemSaveData(l.Data);
                });
        }

        static void Fired()
        {
            if (On && !keepScrap.Value) ES3.DeleteKey(Key, File);
        }
    }
}
