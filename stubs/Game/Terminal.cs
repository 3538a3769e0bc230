// Stand-in for the game's Terminal (typed words, the store, buying into the ship), its TerminalNode, and the HUDManager (tips, the scan, health).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

public class TerminalNode : ScriptableObject
{
    public string displayText = "";
    public bool clearPreviousText = true, overrideOptions;
    public int maxCharactersToType = 25, displayPlanetInfo = -1, buyItemIndex = -1, itemCost;
}

public class Terminal : NetworkBehaviour
{
    public TMP_InputField screenText;
    public int textAdded, groupCredits, numberOfItemsInDropship;
    public TerminalNode currentNode;
    public bool modifyingText;
    public Item[] buyableItemsList = new Item[0];

    const string Store = "Welcome to the Company store.\nUse words BUY and INFO on any item.\n____________________________\n[buyableItemsList]\n\n";

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() => buyableItemsList ??= new Item[0];

    // Stand-in: types a line into the terminal and presses enter; returns what the screen then shows.
    public string Type(string words)
    {
        screenText.text += "\n\n" + words;
        textAdded = words.Length;
        var node = ParsePlayerSentence();
        if (node != null) LoadNewNode(node);
        return screenText.text;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public TerminalNode ParsePlayerSentence()
    {
        string typed = screenText.text.Substring(screenText.text.Length - textAdded);
        var words = new string(typed.Where(c => !char.IsPunctuation(c)).ToArray()).ToLowerInvariant().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return null;
        if (words[0] == "store") return Node(Store);
        bool buy = words[0] == "buy";
        string noun = string.Join(" ", buy ? words.Skip(1) : words);
        if (noun.Length >= 3)
        {
            int i = Array.FindIndex(buyableItemsList, it => it.itemName.ToLowerInvariant() is var n
                && (n.StartsWith(noun) || n.Split(' ').Any(w => w.StartsWith(noun))));
            // A match buys one item at once, with no CONFIRM or DENY step and no count, unlike the
            // game's terminal, which asks before it charges.
            if (i >= 0)
            {
                var n = Node("");
                n.buyItemIndex = i;
                n.itemCost = buyableItemsList[i].creditsWorth;
                return n;
            }
        }
        return Node(buy ? "\n\n\n[There was no item supplied with the word.]\n\n" : "\n\n\n[There was no action supplied with the word.]\n\n");
    }

    static TerminalNode Node(string text)
    {
        var n = ScriptableObject.CreateInstance<TerminalNode>();
        n.displayText = text;
        return n;
    }

    public void LoadNewNode(TerminalNode node)
    {
        modifyingText = true;
        if (node.buyItemIndex >= 0) node = Buy(buyableItemsList[node.buyItemIndex], node.itemCost);
        screenText.text = (node.clearPreviousText ? "" : screenText.text) + TextPostProcess(node.displayText, node);
        textAdded = 0;
        currentNode = node;
    }

    // The order is paid for and the item is delivered onto the ship's floor.
    TerminalNode Buy(Item item, int cost)
    {
        if (groupCredits < cost) return Node($"You could not afford these items!\nYour balance is ${groupCredits}. Total cost of these items is ${cost}.\n\n");
        groupCredits -= cost;
        SyncGroupCreditsClientRpc(groupCredits, numberOfItemsInDropship);
        World.Deliver(item);
        return Node($"Ordered 1 {item.itemName}. Your new balance is ${groupCredits}.\n\nIt has been delivered to the ship.\n\n");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string TextPostProcess(string modifiedDisplayText, TerminalNode node)
    {
        if (modifiedDisplayText.Contains("[buyableItemsList]"))
            modifiedDisplayText = modifiedDisplayText.Replace("[buyableItemsList]",
                string.Concat(buyableItemsList.Select(i => $"\n* {i.itemName}  //  Price: ${i.creditsWorth}")));
        return modifiedDisplayText.Replace("[playerCredits]", "$" + groupCredits);
    }

    /// <summary>
    /// Here this is a plain method that only sets both fields on the caller; nothing is sent to
    /// clients, unlike a Netcode ClientRpc.
    /// </summary>
    public void SyncGroupCreditsClientRpc(int newGroupCredits, int numItemsInShip)
    {
        groupCredits = newGroupCredits;
        numberOfItemsInDropship = numItemsInShip;
    }
}

public class HUDManager : NetworkBehaviour
{
    public static HUDManager Instance { get; private set; }
    public float playerPingingScan = -1f;
    // Stand-in: the tips shown, latest last, and what the last scan found.
    public readonly List<string> Tips = new(), Scanned = new();
    static readonly HashSet<string> seen = new();

    private void Awake() => Instance = this;

    private void Update()
    {
        if (playerPingingScan >= -1f) playerPingingScan -= Time.deltaTime;
    }

    public void DisplayTip(string headerText, string bodyText, bool isWarning = false, bool useSave = false, string prefsKey = "LC_Tip1")
    {
        // Seen tips are kept only in a static set for the life of the process, not in a save file
        // as the game does, so a new run shows them again.
        if (useSave && !seen.Add(prefsKey)) return;
        Tips.Add((isWarning ? "WARNING! " : "") + headerText + ": " + bodyText);
        if (Tips.Count > 8) Tips.RemoveAt(0);
    }

    /// <summary>
    /// Empty in this stub, so health changes never reach any display, unlike the game's version,
    /// which redraws the health UI.
    /// </summary>
    public void UpdateHealthUI(int health, bool hurtPlayer = true) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PingScan_performed(InputAction.CallbackContext context)
    {
        PlayerControllerB p = GameNetworkManager.Instance.localPlayerController;
        if (p == null || !context.performed || p.isPlayerDead || p.inSpecialInteractAnimation || playerPingingScan > -1f) return;
        playerPingingScan = 0.3f;
        Scanned.Clear();
        var eye = p.gameplayCamera;
        foreach (var n in FindObjectsOfType<ScanNodeProperties>())
        {
            var at = n.transform.position;
            var v = eye.WorldToViewportPoint(at);
            float d = Vector3.Distance(eye.transform.position, at);
            if (v.z <= 0f || v.x < 0f || v.x > 1f || v.y < 0f || v.y > 1f || d > n.maxRange || d < n.minRange) continue;
            if (n.requiresLineOfSight && Physics.Linecast(eye.transform.position, at, LayerMask.GetMask("Room"), QueryTriggerInteraction.Ignore)) continue;
            Scanned.Add(n.headerText + (string.IsNullOrEmpty(n.subText) ? "" : " (" + n.subText + ")"));
        }
    }
}
