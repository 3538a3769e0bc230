// Stand-in for the game's round: StartOfRound (levels, landing, leaving, being fired, the ship's saved items), RoundManager, TimeOfDay and GameNetworkManager (hosting, saving).
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.SceneManagement;

public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance { get; private set; }
    public SelectableLevel[] levels;
    public SelectableLevel currentLevel;
    public int currentLevelID, collidersAndRoomMaskAndDefault, currentShipItemCount, randomMapSeed;
    public PlayerControllerB localPlayerController;
    public PlayerControllerB[] allPlayerScripts;
    public bool inShipPhase = true, shipHasLanded, shipIsLeaving, firingPlayersCutsceneRunning, allowLocalPlayerDeath = true;
    public Transform elevatorTransform, propsContainer, outsideShipSpawnPosition;
    public Transform[] playerSpawnPositions;
    public Collider shipBounds, shipInnerRoomBounds;
    public AllItemsList allItemsList;
    internal Collider door;

    string File => GameNetworkManager.Instance.currentSaveFileName;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        Instance = this;
        collidersAndRoomMaskAndDefault = LayerMask.GetMask("Colliders", "Room", "Default");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        if (!IsServer) return;
        LoadShipGrabbableItems();
        SetTimeAndPlanetToSavedSettings();
    }

    public void LoadShipGrabbableItems()
    {
        if (!ES3.KeyExists(GameNetworkManager.ShipKeys[0], File)) return;
        int[] ids = ES3.Load<int[]>(GameNetworkManager.ShipKeys[0], File), values = ES3.Load(GameNetworkManager.ShipKeys[2], File, new int[0]), data = ES3.Load(GameNetworkManager.ShipKeys[3], File, new int[0]);
        Vector3[] at = ES3.Load<Vector3[]>(GameNetworkManager.ShipKeys[1], File);
        var all = allItemsList.itemsList;
        for (int i = 0, v = 0, d = 0; i < ids.Length && i < at.Length; i++)
        {
            var item = ids[i] >= 0 && ids[i] < all.Count ? all[ids[i]] : null;
            if (item == null || item.spawnPrefab == null) continue;
            int value = item.isScrap && v < values.Length ? values[v++] : 0;
            int saved = item.saveItemVariable && d < data.Length ? data[d++] : 0;
            World.Put(item, at[i], true, value, g =>
            {
                g.fallTime = 1f;
                g.hasHitGround = true;
                if (item.saveItemVariable) g.LoadItemSaveData(saved);
            });
        }
    }

    public void SetTimeAndPlanetToSavedSettings()
    {
        var day = TimeOfDay.Instance;
        var q = day.quotaVariables;
        FindObjectOfType<Terminal>().groupCredits = ES3.Load("GroupCredits", File, q.startingCredits);
        day.timeUntilDeadline = ES3.Load("DeadlineTime", File, (int)(day.totalTime * q.deadlineDaysAmount));
        day.profitQuota = ES3.Load("ProfitQuota", File, q.startingQuota);
        day.quotaFulfilled = ES3.Load("QuotaFulfilled", File, 0);
        day.UpdateProfitQuotaCurrentTime();
        ChangeLevel(Mathf.Clamp(ES3.Load("CurrentPlanetID", File, 0), 0, levels.Length - 1));
    }

    public void ChangeLevelServerRpc(int levelID, int newGroupCreditsAmount)
    {
        if (!inShipPhase || levelID < 0 || levelID >= levels.Length) return;
        FindObjectOfType<Terminal>().groupCredits = newGroupCreditsAmount;
        ChangeLevel(levelID);
    }

    public void ChangeLevel(int levelID)
    {
        currentLevelID = levelID;
        currentLevel = RoundManager.Instance.currentLevel = levels[levelID];
    }

    public void StartGameServerRpc()
    {
        if (inShipPhase && !firingPlayersCutsceneRunning) StartGame();
    }

    public void StartGame()
    {
        inShipPhase = false;
        randomMapSeed = Random.Range(1, 100000000);
        RoundManager.Instance.LoadNewLevel(randomMapSeed, currentLevel);
        TimeOfDay.Instance.StartDay(currentLevel);
        StartCoroutine(Landing());
    }

    IEnumerator Landing()
    {
        yield return new WaitForSeconds(3f); // the ship comes down
        shipHasLanded = true;
        if (door != null) door.enabled = false;
        OnShipLandedMiscEvents();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnShipLandedMiscEvents()
    {
        if (TimeOfDay.Instance.currentLevelWeather == LevelWeatherType.Stormy)
            HUDManager.Instance.DisplayTip("Weather alert!", "You have landed in a storm. Lightning strikes metal, so keep it out of the open.", true, true, "LC_StormyTip");
    }

    public void EndGameServerRpc(int playerWhoTriggered)
    {
        if (shipHasLanded && !shipIsLeaving) ShipLeave();
    }

    public void ShipLeaveAutomatically(bool leavingOnMidnight = false)
    {
        if (!shipHasLanded || shipIsLeaving) return;
        HUDManager.Instance.DisplayTip("Autopilot", leavingOnMidnight ? "The ship is leaving at midnight." : "The ship is leaving.", true);
        ShipLeave();
    }

    public void ShipLeave()
    {
        shipHasLanded = false;
        shipIsLeaving = true;
        if (door != null) door.enabled = true;
        StartCoroutine(Leaving());
    }

    IEnumerator Leaving()
    {
        yield return new WaitForSeconds(2f); // taking off
        ShipHasLeft();
        yield return new WaitForSeconds(1f);
        RoundManager.Instance.DespawnPropsAtEndOfRound();
        yield return null;
        RoundManager.Instance.UnloadLevel();
        TimeOfDay.Instance.EndDay();
        ReviveDeadPlayers();
        inShipPhase = true;
        shipIsLeaving = false;
        AutoSaveShipData();
    }

    // Whoever is not aboard is left behind.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShipHasLeft()
    {
        foreach (var p in allPlayerScripts)
            if (p.isPlayerControlled && !p.isPlayerDead && !p.isInElevator) p.KillPlayer(Vector3.zero, false, CauseOfDeath.Abandoned);
    }

    public void ReviveDeadPlayers()
    {
        for (int i = 0; i < allPlayerScripts.Length; i++)
        {
            var p = allPlayerScripts[i];
            if (!p.isPlayerDead) continue;
            p.isPlayerDead = p.criticallyInjured = false;
            p.isPlayerControlled = true;
            p.health = 100;
            p.TeleportPlayer(playerSpawnPositions[i].position);
            if (p == localPlayerController) HUDManager.Instance.UpdateHealthUI(100, false);
        }
    }

    public void AutoSaveShipData() => GameNetworkManager.Instance.SaveGame();

    public void ManuallyEjectPlayersServerRpc()
    {
        if (inShipPhase && !firingPlayersCutsceneRunning) StartCoroutine(playersFiredGameOver(true));
    }

    /// <summary>
    /// In this stub endGameStats is ignored. In the game those numbers fill in the stats shown on
    /// the fired screen.
    /// </summary>
    public void FirePlayersAfterDeadlineClientRpc(int[] endGameStats, bool abridgedVersion = false) => StartCoroutine(playersFiredGameOver(abridgedVersion));

    [MethodImpl(MethodImplOptions.NoInlining)]
    public IEnumerator playersFiredGameOver(bool abridgedVersion)
    {
        firingPlayersCutsceneRunning = true;
        HUDManager.Instance.DisplayTip("YOU ARE FIRED.", "You did not meet the profit quota before the deadline.", true);
        yield return new WaitForSeconds(abridgedVersion ? 2f : 6f);
        ResetShip();
        yield return null;
        GameNetworkManager.Instance.ResetSavedGameValues();
        foreach (var p in allPlayerScripts) if (p.isPlayerControlled) p.TeleportPlayer(playerSpawnPositions[(int)p.playerClientId].position);
        firingPlayersCutsceneRunning = false;
    }

    // Everything in the ship is lost, and the quota, deadline, credits and route start over.
    public void ResetShip()
    {
        var day = TimeOfDay.Instance;
        var q = day.quotaVariables;
        day.profitQuota = q.startingQuota;
        day.quotaFulfilled = 0;
        day.timeUntilDeadline = day.totalTime * q.deadlineDaysAmount;
        day.UpdateProfitQuotaCurrentTime();
        FindObjectOfType<Terminal>().groupCredits = q.startingCredits;
        ReviveDeadPlayers();
        RoundManager.Instance.DespawnPropsAtEndOfRound(true);
        currentShipItemCount = 0;
        ChangeLevel(0);
    }
}

public class RoundManager : NetworkBehaviour
{
    public static RoundManager Instance { get; private set; }
    public SelectableLevel currentLevel;
    public int scrapCollectedInLevel;
    public List<GrabbableObject> scrapDroppedInShip = new();
    public GameObject[] outsideAINodes = new GameObject[0];
    GameObject moon;

    private void Awake() => Instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadNewLevel(int randomSeed, SelectableLevel newLevel)
    {
        currentLevel = newLevel;
        scrapCollectedInLevel = 0;
        scrapDroppedInShip.Clear();
        SceneManager.LoadScene(newLevel.sceneName, LoadSceneMode.Additive);
        moon = World.Moon(newLevel);
        outsideAINodes = GameObject.FindGameObjectsWithTag("OutsideAINode");
        if (newLevel.spawnEnemiesAndScrap) SpawnScrapInLevel(randomSeed);
    }

    // Scrap lies about near the outdoor nodes.
    public void SpawnScrapInLevel(int seed)
    {
        // This stub spawns at most four pieces of scrap, all placed near outdoor AI nodes. The
        // game instead takes the count from the level's scrap range and places the pieces at spawn
        // points inside the facility.
        var r = new System.Random(seed);
        var kinds = StartOfRound.Instance.allItemsList.itemsList.Where(i => i != null && i.isScrap && i.spawnPrefab != null).ToList();
        for (int n = 0; n < 4 && kinds.Count > 0 && outsideAINodes.Length > 0; n++)
        {
            var item = kinds[r.Next(kinds.Count)];
            var at = outsideAINodes[r.Next(outsideAINodes.Length)].transform.position + new Vector3(r.Next(-40, 40) / 10f, 0.5f, r.Next(-40, 40) / 10f);
            World.Put(item, at, false, r.Next(item.minValue, item.maxValue + 1));
        }
    }

    internal void UnloadLevel()
    {
        if (moon != null) Destroy(moon);
        SceneManager.UnloadSceneAsync(currentLevel.sceneName);
        outsideAINodes = new GameObject[0];
    }

    // What isn't in the ship is lost; what is stays from now on.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DespawnPropsAtEndOfRound(bool despawnAllItems = false)
    {
        if (!IsServer) return;
        foreach (var g in FindObjectsOfType<GrabbableObject>())
        {
            if (despawnAllItems || !g.isHeld && !g.isInShipRoom || g.deactivated)
            {
                if (g.isHeld && g.playerHeldBy != null) g.playerHeldBy.DropAllHeldItems();
                if (g.IsSpawned) g.NetworkObject.Despawn();
                else Destroy(g.gameObject);
            }
            else g.scrapPersistedThroughRounds = true;
        }
        foreach (var e in FindObjectsOfType<EnemyAI>()) if (e.IsSpawned) e.NetworkObject.Despawn();
    }
}

public class TimeOfDay : NetworkBehaviour
{
    public static TimeOfDay Instance { get; private set; }
    public LevelWeatherType currentLevelWeather = LevelWeatherType.None;
    public float globalTime = 100f, currentDayTime, totalTime, lengthOfHours = 100f, globalTimeSpeedMultiplier = 1f, timeUntilDeadline;
    public int numberOfHours = 7, daysUntilDeadline, profitQuota = 130, quotaFulfilled;
    public bool currentDayTimeStarted;
    public QuotaSettings quotaVariables = new();
    public WeatherEffect[] effects = new WeatherEffect[0];

    private void Awake()
    {
        Instance = this;
        totalTime = lengthOfHours * numberOfHours;
    }

    // The day runs while landed; at midnight the ship leaves.
    private void Update()
    {
        foreach (var e in effects) if (e.effectObject != null && e.effectObject.activeSelf != e.effectEnabled) e.effectObject.SetActive(e.effectEnabled);
        var s = StartOfRound.Instance;
        if (!currentDayTimeStarted || s == null || s.inShipPhase) return;
        float d = Time.deltaTime * globalTimeSpeedMultiplier;
        globalTime += d;
        currentDayTime = Mathf.Min(currentDayTime + d, totalTime);
        if (currentDayTime >= totalTime && IsServer) s.ShipLeaveAutomatically(true);
    }

    public void UpdateProfitQuotaCurrentTime() => daysUntilDeadline = (int)Mathf.Floor(timeUntilDeadline / totalTime);

    internal void StartDay(SelectableLevel level)
    {
        globalTimeSpeedMultiplier = level.DaySpeedMultiplier;
        currentDayTime = 100f;
        currentDayTimeStarted = level.planetHasTime;
        currentLevelWeather = level.currentWeather;
        for (int i = 0; i < effects.Length; i++)
        {
            effects[i].effectEnabled = i == (int)currentLevelWeather;
            if (effects[i].effectPermanentObject != null) effects[i].effectPermanentObject.SetActive(effects[i].effectEnabled);
        }
    }

    internal void EndDay()
    {
        currentDayTimeStarted = false;
        currentLevelWeather = LevelWeatherType.None;
        foreach (var e in effects)
        {
            e.effectEnabled = false;
            if (e.effectPermanentObject != null) e.effectPermanentObject.SetActive(false);
        }
        timeUntilDeadline = Mathf.Max(0f, timeUntilDeadline - totalTime);
        UpdateProfitQuotaCurrentTime();
    }
}

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance { get; private set; }
    public string currentSaveFileName = "LCSaveFile1";
    public HostSettings lobbyHostSettings;
    public bool isHostingGame;
    public PlayerControllerB localPlayerController;
    internal static readonly string[] ShipKeys = { "shipGrabbableItemIDs", "shipGrabbableItemPos", "shipScrapValues", "shipItemSaveData" };

    private void Awake() => Instance = this;

    // Hosting loads the ship's scene.
    public void StartHost()
    {
        if (!NetworkManager.Singleton.StartHost()) return;
        isHostingGame = true;
        World.Ship();
    }

    // Back to the main menu: the game's scene and everything spawned in it go.
    public void Disconnect()
    {
        isHostingGame = false;
        var nm = NetworkManager.Singleton;
        if (nm != null)
        {
            foreach (var o in nm.SpawnManager.SpawnedObjects.Values.OrderBy(o => o.NetworkObjectId).ToList()) if (o != null) DestroyImmediate(o.gameObject);
            nm.Shutdown();
        }
        World.Unload();
        SceneManager.LoadScene("MainMenu");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SaveGame()
    {
        var s = StartOfRound.Instance;
        if (!isHostingGame || s == null || !s.inShipPhase || s.firingPlayersCutsceneRunning) return;
        SaveGameValues();
        SaveItemsInShip();
    }

    void SaveGameValues()
    {
        var day = TimeOfDay.Instance;
        ES3.Save("GroupCredits", FindObjectOfType<Terminal>().groupCredits, currentSaveFileName);
        ES3.Save("DeadlineTime", (int)day.timeUntilDeadline, currentSaveFileName);
        ES3.Save("ProfitQuota", day.profitQuota, currentSaveFileName);
        ES3.Save("QuotaFulfilled", day.quotaFulfilled, currentSaveFileName);
        ES3.Save("CurrentPlanetID", StartOfRound.Instance.currentLevelID, currentSaveFileName);
    }

    // Each item in the ship's room: its kind (index in allItemsList), place, scrap value and saved data.
    void SaveItemsInShip()
    {
        var all = StartOfRound.Instance.allItemsList.itemsList;
        var kept = FindObjectsOfType<GrabbableObject>().Where(g => g.isInShipRoom && !g.deactivated && all.Contains(g.itemProperties)).ToList();
        string f = currentSaveFileName;
        if (kept.Count == 0)
        {
            foreach (var k in ShipKeys) ES3.DeleteKey(k, f);
            return;
        }
        ES3.Save(ShipKeys[0], kept.Select(g => all.IndexOf(g.itemProperties)).ToArray(), f);
        ES3.Save(ShipKeys[1], kept.Select(g => g.transform.position).ToArray(), f);
        ES3.Save(ShipKeys[2], kept.Where(g => g.itemProperties.isScrap).Select(g => g.scrapValue).ToArray(), f);
        ES3.Save(ShipKeys[3], kept.Where(g => g.itemProperties.saveItemVariable).Select(g => g.GetItemDataToSave()).ToArray(), f);
    }

    // Being fired: the save goes back to a new game's values, with nothing in the ship.
    public void ResetSavedGameValues()
    {
        var day = TimeOfDay.Instance;
        var q = day.quotaVariables;
        string f = currentSaveFileName;
        ES3.Save("GroupCredits", q.startingCredits, f);
        ES3.Save("DeadlineTime", (int)(day.totalTime * q.deadlineDaysAmount), f);
        ES3.Save("ProfitQuota", q.startingQuota, f);
        ES3.Save("QuotaFulfilled", 0, f);
        ES3.Save("CurrentPlanetID", 0, f);
        foreach (var k in ShipKeys) ES3.DeleteKey(k, f);
    }
}
