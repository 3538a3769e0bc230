// Stand-in for the game's scenes and the player's big moves (stand-in only): the ship and its rooms, the moons, the game's items, and landing, leaving, saving, reloading, being fired and a lightning strike.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using GameNetcodeStuff;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

public static class World
{
    public const string Company = "CompanyBuilding";
    static GameObject prefabs;
    // the game's input actions, an asset shared by every scene
    static readonly InputActionAsset actions = ScriptableObject.CreateInstance<InputActionAsset>();
    static readonly List<Item> items = new();
    static readonly List<GameObject> roots = new();

    static int L(string name) => Mathf.Max(0, LayerMask.NameToLayer(name));

    public static PlayerControllerB Player => StartOfRound.Instance == null ? null : StartOfRound.Instance.localPlayerController;

    // A new game process: the network, the game's items, then hosting the save, in orbit.
    public static void Build(int seed)
    {
        Random.InitState(seed);
        // Unity's Application.persistentDataPath is read-only and set by the platform; here it is
        // assigned, so saves go to a saves folder in the directory that holds the BepInEx root.
        Application.persistentDataPath = Path.Combine(Path.GetDirectoryName(Paths.BepInExRootPath), "saves");
        new GameObject("NetworkManager").AddComponent<NetworkManager>();
        new GameObject("GameNetworkManager").AddComponent<GameNetworkManager>();
        Items();
        GameNetworkManager.Instance.StartHost();
        Frames.Step();
    }

    // Routes to a moon (the first that isn't the Company, or the one whose name has these words) and lands there.
    public static bool Land(string moon = null, LevelWeatherType weather = LevelWeatherType.None)
    {
        var s = StartOfRound.Instance;
        if (s == null || !s.inShipPhase || s.firingPlayersCutsceneRunning) return false;
        int i = Array.FindIndex(s.levels, l => moon == null ? l.sceneName != Company
            : (l.PlanetName + " " + l.sceneName).IndexOf(moon, StringComparison.OrdinalIgnoreCase) >= 0);
        if (i < 0) return false;
        if (i != s.currentLevelID) s.ChangeLevelServerRpc(i, Object.FindObjectOfType<Terminal>().groupCredits);
        s.currentLevel.currentWeather = weather;
        s.StartGameServerRpc();
        Until(() => s.shipHasLanded, 30f);
        return s.shipHasLanded;
    }

    // Pulls the lever (walking back aboard first): the ship leaves, the day ends, and in orbit the game saves.
    public static bool Leave()
    {
        var s = StartOfRound.Instance;
        if (s == null || !s.shipHasLanded || s.shipIsLeaving) return false;
        var p = Player;
        if (!p.isPlayerDead && !p.isInHangarShipRoom) p.TeleportPlayer(s.playerSpawnPositions[0].position);
        s.EndGameServerRpc((int)p.playerClientId);
        Until(() => s.inShipPhase && !s.shipIsLeaving, 30f);
        Frames.Step();
        return s.inShipPhase;
    }

    public static void Save() => GameNetworkManager.Instance.SaveGame();

    // Quits to the main menu and hosts the same save again; the plug-ins stay loaded, as in the game.
    public static void Reload(int seed)
    {
        GameNetworkManager.Instance.Disconnect();
        Frames.Step();
        Random.InitState(seed);
        GameNetworkManager.Instance.StartHost();
        Frames.Step();
    }

    // The crew is fired at the deadline (after leaving, if landed).
    public static void Fired()
    {
        var s = StartOfRound.Instance;
        if (!s.inShipPhase) Leave();
        TimeOfDay.Instance.timeUntilDeadline = 0f;
        s.FirePlayersAfterDeadlineClientRpc(new int[4]);
        Until(() => !s.firingPlayersCutsceneRunning, 30f);
    }

    // The storm picks the metal item nearest the player as its next target; null when there's no storm or no metal.
    public static GrabbableObject Strike()
    {
        var storm = Object.FindObjectOfType<StormyWeather>();
        var p = Player;
        if (storm == null || p == null) return null;
        var g = Object.FindObjectsOfType<GrabbableObject>()
            .Where(x => x.itemProperties.isConductiveMetal && !x.isInFactory && !x.isInShipRoom && !x.deactivated)
            .OrderBy(x => Vector3.Distance(x.transform.position, p.transform.position)).FirstOrDefault();
        if (g == null) return null;
        storm.targetingMetalObject = g;
        storm.strikeMetalObjectTimer = 3f;
        storm.hasShownStrikeWarning = false;
        return g;
    }

    // Another player joins, in the next free slot.
    public static PlayerControllerB Join(ulong clientId)
    {
        var s = StartOfRound.Instance;
        var p = s.allPlayerScripts.FirstOrDefault(x => !x.isPlayerControlled && !x.isPlayerDead && x != s.localPlayerController);
        if (p == null) return null;
        NetworkManager.Singleton.AddClient(clientId);
        p.actualClientId = clientId;
        p.isPlayerControlled = true;
        p.NetworkObject.ChangeOwnership(clientId);
        p.TeleportPlayer(s.playerSpawnPositions[(int)p.playerClientId].position);
        return p;
    }

    // The top of whatever is solid at this x and z.
    public static Vector3 GroundAt(float x, float z)
        => Physics.Raycast(new Vector3(x, 300f, z), Vector3.down, out var hit, 600f, StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore)
            ? hit.point : new Vector3(x, 0f, z);

    static void Until(Func<bool> done, float seconds)
    {
        for (int n = (int)(seconds / Frames.Dt); n > 0 && !done(); n--) Frames.Step();
    }

    // The local player, alive, with their feet in this trigger.
    internal static PlayerControllerB Standing(Component trigger)
    {
        var p = Player;
        var c = trigger.GetComponent<Collider>();
        return p != null && p.isPlayerControlled && !p.isPlayerDead && c != null && c.enabled
            && c.bounds.Contains(p.transform.position + Vector3.up * 0.1f) ? p : null;
    }

    // The game's own items, kept as prefabs under an inactive holder.
    static void Items()
    {
        if (prefabs != null) return;
        prefabs = new GameObject("GamePrefabs");
        prefabs.SetActive(false);
        items.Clear();
        Kind("Jar of pickles", 1.15f, 32, 60, false, false);
        Kind("Large axle", 1.16f, 36, 56, true, true);
        Kind("Metal sheet", 1.23f, 20, 40, true, false);
        Kind("Plastic fish", 1f, 28, 50, false, false);
        Kind("Dust pan", 1.03f, 12, 30, false, false);
        Kind("Shovel", 1.08f, 0, 0, true, false, 30);
    }

    static void Kind(string name, float weight, int min, int max, bool metal, bool twoHanded, int price = 0)
    {
        var go = new GameObject(name) { layer = L("Props"), tag = "PhysicsProp" };
        go.transform.SetParent(prefabs.transform, false);
        float size = twoHanded ? 0.8f : 0.4f;
        var box = go.AddComponent<BoxCollider>();
        box.size = new Vector3(size, 0.3f, size);
        box.center = new Vector3(0f, 0.15f, 0f);
        go.AddComponent<NetworkObject>();
        var node = new GameObject("ScanNode") { layer = L("ScanNode") };
        node.transform.SetParent(go.transform, false);
        node.transform.localPosition = box.center;
        node.AddComponent<BoxCollider>().isTrigger = true;
        var scan = node.AddComponent<ScanNodeProperties>();
        scan.headerText = name;
        scan.subText = price > 0 ? "" : "Value: $0";
        scan.nodeType = price > 0 ? 0 : 2;
        scan.minRange = 1;
        scan.maxRange = 13;
        var item = ScriptableObject.CreateInstance<Item>();
        item.name = item.itemName = name;
        item.spawnPrefab = go;
        item.weight = weight;
        item.isScrap = price == 0;
        item.minValue = min;
        item.maxValue = max;
        item.creditsWorth = price;
        item.isConductiveMetal = metal;
        item.twoHanded = twoHanded;
        item.canBeGrabbedBeforeGameStart = true;
        item.positionOffset = new Vector3(0f, 0.1f, 0f);
        var g = price > 0 ? go.AddComponent<Shovel>() : (GrabbableObject)go.AddComponent<PhysicsProp>();
        g.itemProperties = item;
        g.mainObjectRenderer = go.AddComponent<MeshRenderer>();
        items.Add(item);
    }

    // Makes an item: spawned in the ship (on its floor) or out on the moon, with its value; "before" runs just before it is spawned.
    internal static GrabbableObject Put(Item item, Vector3 at, bool ship, int value = 0, Action<GrabbableObject> before = null)
    {
        var s = StartOfRound.Instance;
        var g = Object.Instantiate(item.spawnPrefab, at, Quaternion.identity, ship ? s.elevatorTransform : s.propsContainer).GetComponent<GrabbableObject>();
        g.isInFactory = false;
        if (ship)
        {
            g.isInShipRoom = g.isInElevator = g.scrapPersistedThroughRounds = true;
            s.currentShipItemCount++;
        }
        if (value > 0) g.SetScrapValue(value);
        before?.Invoke(g);
        g.NetworkObject.Spawn();
        return g;
    }

    // A bought item, put down somewhere on the ship's floor.
    internal static void Deliver(Item item)
    {
        var b = StartOfRound.Instance.shipInnerRoomBounds.bounds;
        Put(item, new Vector3(Random.Range(b.min.x + 1f, b.max.x - 1f), b.min.y + 0.5f, Random.Range(b.min.z + 1f, b.max.z - 1f)), true);
    }

    static Transform Root(string name)
    {
        var go = new GameObject(name);
        roots.Add(go);
        return go.transform;
    }

    static BoxCollider Box(string name, Transform parent, Vector3 at, Vector3 size, string layer, bool trigger = false)
    {
        var go = new GameObject(name) { layer = L(layer) };
        go.transform.SetParent(parent, false);
        go.transform.localPosition = at;
        var b = go.AddComponent<BoxCollider>();
        b.size = size;
        b.isTrigger = trigger;
        return b;
    }

    static Transform Spot(string name, Transform parent, Vector3 at)
    {
        var t = new GameObject(name).transform;
        t.SetParent(parent, false);
        t.localPosition = at;
        return t;
    }

    // Adds a component to an inactive object, sets its fields, then wakes it, as a loaded scene's objects are.
    static T Make<T>(string name, Transform parent, Action<T> set, bool net = false) where T : Component
    {
        var go = new GameObject(name);
        go.SetActive(false);
        go.transform.SetParent(parent, false);
        if (net) go.AddComponent<NetworkObject>();
        var c = go.AddComponent<T>();
        set?.Invoke(c);
        go.SetActive(true);
        if (net) go.GetComponent<NetworkObject>().Spawn();
        return c;
    }

    // The ship's scene: systems, the ship (floor at 0.25, hull at z -9.6, door on the +x side), the players, the terminal.
    internal static void Ship()
    {
        SceneManager.LoadScene("SampleSceneRelay");
        var systems = Root("Systems");
        var ship = Root("HangarShip");
        var props = Root("PropsContainer");
        Box("Floor", ship, new Vector3(0f, 0.125f, -5.5f), new Vector3(14.4f, 0.25f, 8.4f), "Room");
        Box("Roof", ship, new Vector3(0f, 4.85f, -5.5f), new Vector3(14.4f, 0.2f, 8.4f), "Room");
        Box("Hull", ship, new Vector3(0f, 2.5f, -9.6f), new Vector3(14.4f, 4.5f, 0.2f), "Room");
        Box("Front", ship, new Vector3(0f, 2.5f, -1.4f), new Vector3(14.4f, 4.5f, 0.2f), "Room");
        Box("Side", ship, new Vector3(-7.1f, 2.5f, -5.5f), new Vector3(0.2f, 4.5f, 8.4f), "Room");
        Box("DoorSide", ship, new Vector3(7.1f, 2.5f, -8.1f), new Vector3(0.2f, 4.5f, 3.2f), "Room");
        Box("DoorSide", ship, new Vector3(7.1f, 2.5f, -2.9f), new Vector3(0.2f, 4.5f, 3.2f), "Room");
        var door = Box("Door", ship, new Vector3(7.1f, 2.5f, -5.5f), new Vector3(0.2f, 4.5f, 2f), "Room");
        var bounds = Box("ShipBounds", ship, new Vector3(0f, 2.5f, -5.5f), new Vector3(15f, 5.5f, 9f), "Ignore Raycast", true);
        var room = Box("ShipInnerRoomBounds", ship, new Vector3(0f, 2.5f, -5.5f), new Vector3(14f, 4.5f, 7.8f), "Ignore Raycast", true);
        var outside = Spot("OutsideShipSpawn", ship, new Vector3(9.5f, 0f, -5.5f));
        var spawns = Enumerable.Range(0, 4).Select(i => Spot("PlayerSpawn", ship, new Vector3(-4.5f + 3f * i, 0.3f, -5.5f))).ToArray();

        Make<TimeOfDay>("TimeOfDay", systems, t =>
        {
            t.effects = Enum.GetNames(typeof(LevelWeatherType)).Skip(1).Select(_ => new WeatherEffect()).ToArray();
            var storm = t.effects[(int)LevelWeatherType.Stormy];
            storm.effectObject = new GameObject("StormEffect");
            storm.effectObject.SetActive(false);
            storm.effectObject.transform.SetParent(t.transform, false);
            storm.effectPermanentObject = Make<StormyWeather>("Storm", t.transform, w =>
            {
                w.targetedStrikeAudio = Spot("TargetedStrike", w.transform, Vector3.zero).gameObject.AddComponent<AudioSource>();
                w.randomStrikeAudio = Spot("RandomStrike", w.transform, Vector3.zero).gameObject.AddComponent<AudioSource>();
            }).gameObject;
            storm.effectPermanentObject.SetActive(false);
        }, true);
        Make<RoundManager>("RoundManager", systems, null, true);
        var hud = Make<HUDManager>("HUDManager", systems, null, true);
        var tip = Spot("CursorTip", hud.transform, Vector3.zero).gameObject.AddComponent<TextMeshProUGUI>();
        Make<IngamePlayerSettings>("IngamePlayerSettings", systems, p => (p.playerInput = p.gameObject.AddComponent<PlayerInput>()).actions = actions);
        var menu = Make<QuickMenuManager>("QuickMenu", systems, null);
        var players = Root("PlayersContainer");
        var all = Enumerable.Range(0, 4).Select(i => MakePlayer(i, players, i == 0 ? spawns[0].position : new Vector3(0f, -100f, 0f), tip, menu)).ToArray();

        var s = Make<StartOfRound>("StartOfRound", systems, r =>
        {
            r.levels = Levels();
            r.currentLevel = r.levels[0];
            r.allPlayerScripts = all;
            r.localPlayerController = all[0];
            r.elevatorTransform = ship;
            r.propsContainer = props;
            r.outsideShipSpawnPosition = outside;
            r.playerSpawnPositions = spawns;
            r.shipBounds = bounds;
            r.shipInnerRoomBounds = room;
            r.door = door;
            r.allItemsList = ScriptableObject.CreateInstance<AllItemsList>();
            r.allItemsList.itemsList.AddRange(items);
        }, true);
        GameNetworkManager.Instance.localPlayerController = all[0];
        RoundManager.Instance.currentLevel = s.currentLevel;
        Make<Terminal>("Terminal", ship, t =>
        {
            t.transform.localPosition = new Vector3(-6.5f, 0.25f, -3f);
            t.screenText = Spot("ScreenText", t.transform, Vector3.zero).gameObject.AddComponent<TMP_InputField>();
            t.buyableItemsList = items.Where(i => !i.isScrap).ToArray();
        }, true);

        // A new save starts with a tool and some scrap aboard.
        if (ES3.KeyExists("CurrentPlanetID", GameNetworkManager.Instance.currentSaveFileName)) return;
        Put(items.First(i => i.itemName == "Shovel"), new Vector3(-5f, 0.8f, -8.5f), true);
        Put(items.First(i => i.itemName == "Jar of pickles"), new Vector3(-3.5f, 0.8f, -8.5f), true, 36);
        Put(items.First(i => i.itemName == "Metal sheet"), new Vector3(-2f, 0.8f, -8.5f), true, 22);
    }

    static SelectableLevel[] Levels()
    {
        var list = new[] { ("41 Experimentation", "Level1Experimentation", "B"), ("220 Assurance", "Level2Assurance", "D"), ("56 Vow", "Level3Vow", "C"),
            ("71 Gordion", Company, "Safe"), ("61 March", "Level4March", "B"), ("85 Rend", "Level5Rend", "A"), ("7 Dine", "Level6Dine", "S"),
            ("21 Offense", "Level7Offense", "B"), ("8 Titan", "Level8Titan", "S+") };
        return list.Select((x, i) =>
        {
            var l = ScriptableObject.CreateInstance<SelectableLevel>();
            (l.PlanetName, l.sceneName, l.riskLevel) = (x.Item1, x.Item2, x.Item3);
            l.name = x.Item2;
            l.planetHasTime = l.spawnEnemiesAndScrap = x.Item2 != Company;
            return l;
        }).ToArray();
    }

    static PlayerControllerB MakePlayer(int i, Transform parent, Vector3 at, TextMeshProUGUI tip, QuickMenuManager menu) => Make<PlayerControllerB>("Player" + (i > 0 ? $" ({i})" : ""), parent, p =>
    {
        var go = p.gameObject;
        go.layer = L("Player");
        go.tag = "Player";
        p.transform.position = at;
        p.thisController = go.AddComponent<CharacterController>();
        p.thisController.center = new Vector3(0f, 1.1f, 0f);
        p.thisController.height = 2.2f;
        p.thisController.radius = 0.4f;
        p.thisController.stepOffset = 0.4f;
        var eye = Spot("MainCamera", p.transform, new Vector3(0f, 1.85f, 0f));
        p.gameplayCamera = eye.gameObject.AddComponent<Camera>();
        p.localItemHolder = Spot("LocalItemHolder", eye, new Vector3(0.3f, -0.4f, 0.5f));
        p.localVisor = Spot("ScavengerHelmet", eye, Vector3.zero);
        var lamp = Spot("HelmetLight", eye, Vector3.zero).gameObject.AddComponent<Light>();
        lamp.type = LightType.Spot;
        lamp.enabled = false;
        p.allHelmetLights = new[] { lamp };
        p.thisPlayerModelArms = Spot("Arms", eye, Vector3.zero).gameObject.AddComponent<SkinnedMeshRenderer>();
        var body = Spot("ScavengerModel", p.transform, Vector3.zero);
        p.playerBodyAnimator = body.gameObject.AddComponent<Animator>();
        p.thisPlayerModel = Spot("LOD1", body, Vector3.zero).gameObject.AddComponent<SkinnedMeshRenderer>();
        // the rig: hips, legs and spine, named as the game's
        var hips = Spot("spine", Spot("metarig", body, Vector3.zero), new Vector3(0f, 1f, 0f));
        foreach (var side in new[] { "L", "R" })
            Spot("foot." + side, Spot("shin." + side, Spot("thigh." + side, hips, new Vector3(side == "L" ? -0.12f : 0.12f, 0f, 0f)), new Vector3(0f, -0.45f, 0f)), new Vector3(0f, -0.42f, 0f));
        for (int k = 1; k <= 4; k++) hips = Spot("spine.00" + k, hips, new Vector3(0f, 0.2f, 0f));
        p.cursorTip = tip;
        p.quickMenuManager = menu;
        p.playerClientId = p.actualClientId = (ulong)i;
        p.playerUsername = "Player #" + i;
        p.isPlayerControlled = i == 0;
    }, true);

    // A moon's scene: flat ground at y 0, outdoor nodes round the ship, and on moons other than the Company a pit and a quicksand pool.
    internal static GameObject Moon(SelectableLevel level)
    {
        var r = Root("Moon " + level.sceneName);
        if (level.sceneName == Company) Box("Ground", r, new Vector3(0f, -1f, 0f), new Vector3(300f, 2f, 300f), "Room");
        else
        {
            // the ground round a pit at x 36..44, z 26..34, 40 m deep
            Box("Ground", r, new Vector3(-57f, -1f, 0f), new Vector3(186f, 2f, 300f), "Room");
            Box("Ground", r, new Vector3(97f, -1f, 0f), new Vector3(106f, 2f, 300f), "Room");
            Box("Ground", r, new Vector3(40f, -1f, -62f), new Vector3(8f, 2f, 176f), "Room");
            Box("Ground", r, new Vector3(40f, -1f, 92f), new Vector3(8f, 2f, 116f), "Room");
            Box("PitBottom", r, new Vector3(40f, -41f, 30f), new Vector3(8f, 2f, 8f), "Room");
            Box("Pit", r, new Vector3(40f, -21f, 30f), new Vector3(8f, 36f, 8f), "Triggers", true).gameObject.AddComponent<KillLocalPlayer>();
            Box("Quicksand", r, new Vector3(-26f, -0.25f, 24f), new Vector3(8f, 1.5f, 8f), "Triggers", true).gameObject.AddComponent<QuicksandTrigger>();
        }
        Box("OutOfBounds", r, new Vector3(0f, -60f, 0f), new Vector3(1000f, 20f, 1000f), "Triggers", true).gameObject.AddComponent<OutOfBoundsTrigger>();
        for (int i = 0; i < 8; i++)
            Spot("OutsideAINode", r, Quaternion.Euler(0f, i * 45f + 20f, 0f) * Vector3.forward * (i % 2 == 0 ? 45f : 80f) + new Vector3(0f, 0f, -5.5f)).tag = "OutsideAINode";
        return r.gameObject;
    }

    // The game's scene and the moon go at once (the network objects went with the network).
    internal static void Unload()
    {
        foreach (var r in roots) if (r != null) Object.DestroyImmediate(r);
        roots.Clear();
    }
}
