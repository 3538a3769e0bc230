// Stand-in for LethalLib: network prefabs kept as prefabs, and shop items put in the terminal's store when it wakes.
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using LethalLib.Modules;
using Unity.Netcode;
using UnityEngine;

namespace LethalLib
{
    [BepInPlugin("evaisa.lethallib", "LethalLib", "0.16.2")]
    public class Plugin : BaseUnityPlugin
    {
        static bool patched;

        private void Awake()
        {
            // A fresh load starts with nothing registered, as in a new game process.
            foreach (var p in NetworkPrefabs.Registered) NetworkManager.Prefabs.Remove(p);
            NetworkPrefabs.Registered.Clear();
            Items.Shop.Clear();
            if (patched) return;
            patched = true;
            var h = new Harmony("evaisa.lethallib");
            h.Patch(AccessTools.Method(typeof(Terminal), "Awake"), postfix: new HarmonyMethod(typeof(Plugin), nameof(TerminalAwake)));
            h.Patch(AccessTools.Method(typeof(StartOfRound), "Awake"), postfix: new HarmonyMethod(typeof(Plugin), nameof(RoundAwake)));
        }

        static void TerminalAwake(Terminal __instance)
        {
            var list = new List<Item>(__instance.buyableItemsList ?? new Item[0]);
            foreach (var (item, price) in Items.Shop)
            {
                item.creditsWorth = price;
                if (!list.Contains(item)) list.Add(item);
            }
            __instance.buyableItemsList = list.ToArray();
            if (StartOfRound.Instance != null) RoundAwake(StartOfRound.Instance);
        }

        static void RoundAwake(StartOfRound __instance)
        {
            var all = __instance.allItemsList?.itemsList;
            if (all == null) return;
            foreach (var (item, _) in Items.Shop)
                if (!all.Contains(item)) all.Add(item);
        }
    }
}

namespace LethalLib.Modules
{
    public class NetworkPrefabs
    {
        internal static readonly List<GameObject> Registered = new();
        static GameObject holder;

        public static GameObject CreateNetworkPrefab(string name)
        {
            // Children of an inactive holder never wake or update; copies made of them come out active.
            if (holder == null)
            {
                holder = new GameObject("LethalLibGeneratedPrefabs") { hideFlags = HideFlags.HideAndDontSave };
                holder.SetActive(false);
                Object.DontDestroyOnLoad(holder);
            }
            var prefab = new GameObject(name) { hideFlags = HideFlags.HideAndDontSave };
            prefab.transform.SetParent(holder.transform);
            prefab.AddComponent<NetworkObject>();
            RegisterNetworkPrefab(prefab);
            return prefab;
        }

        public static void RegisterNetworkPrefab(GameObject prefab)
        {
            if (Registered.Contains(prefab)) return;
            Registered.Add(prefab);
            NetworkManager.Prefabs.Add(prefab);
        }
    }

    public class Items
    {
        internal static readonly List<(Item Item, int Price)> Shop = new();

        /// <summary>
        /// The three terminal nodes are ignored in this stub. LethalLib uses them for the item's
        /// buy and info pages in the terminal.
        /// </summary>
        public static void RegisterShopItem(Item shopItem, TerminalNode buyNode1 = null, TerminalNode buyNode2 = null, TerminalNode itemInfo = null, int price = -1)
        {
            Shop.RemoveAll(x => x.Item == shopItem);
            Shop.Add((shopItem, price == -1 ? shopItem.creditsWorth : price));
        }
    }
}
