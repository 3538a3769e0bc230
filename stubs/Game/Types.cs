// Stand-in for the game's small types: levels, weather, causes of death, items and item lists, scan nodes, menus, settings, and TextMeshPro's text fields.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

public enum LevelWeatherType { None = -1, DustClouds, Rainy, Stormy, Foggy, Flooded, Eclipsed }

public enum CauseOfDeath { Unknown, Bludgeoning, Gravity, Blast, Suffocation, Mauling, Abandoned, Electrocution, Burning }

public class SelectableLevel : ScriptableObject
{
    public string PlanetName, sceneName, riskLevel;
    public int maxOutsideEnemyPowerCount = 8, maxDaytimeEnemyPowerCount = 20;
    public LevelWeatherType currentWeather = LevelWeatherType.None;
    public bool planetHasTime = true, spawnEnemiesAndScrap = true;
    public float DaySpeedMultiplier = 1f;
}

public class Item : ScriptableObject
{
    public string itemName;
    public int creditsWorth, minValue, maxValue;
    public GameObject spawnPrefab;
    public float weight = 1f, verticalOffset;
    public bool isScrap, twoHanded, isConductiveMetal, canBeGrabbedBeforeGameStart, itemSpawnsOnGround = true, saveItemVariable, syncUseFunction, requiresBattery;
    public Vector3 positionOffset, rotationOffset, restingRotation;
    public string[] toolTips;
    public Mesh[] meshVariants;
    public Material[] materialVariants;
    public AudioClip[] clinkAudios;
    public AudioClip pocketSFX, throwSFX, grabSFX, dropSFX;
    public List<ItemGroup> spawnPositionTypes;
    public Sprite itemIcon;
}

public class ItemGroup : ScriptableObject { }

public class AllItemsList : ScriptableObject { public List<Item> itemsList = new(); }

[Serializable]
// A new save starts with more credits than the game's 60, so the store can be tried at once.
public class QuotaSettings { public int startingQuota = 130, startingCredits = 1000, deadlineDaysAmount = 3; }

[Serializable]
public class WeatherEffect
{
    public GameObject effectObject, effectPermanentObject;
    public bool effectEnabled;
}

public class ScanNodeProperties : MonoBehaviour
{
    public int maxRange, minRange, nodeType;
    public bool requiresLineOfSight = true;
    public string headerText, subText;
}

public class InteractTrigger : MonoBehaviour
{
    public string hoverTip = "Use : [E]";
    public bool interactable = true, holdInteraction, oneHandedItemAllowed = true;
    public event Action<Transform> onInteract;
    public void Interact(Transform playerTransform) { if (interactable) onInteract?.Invoke(playerTransform); }
}

public class IngamePlayerSettings : MonoBehaviour
{
    public static IngamePlayerSettings Instance { get; private set; }
    public PlayerInput playerInput;
    private void Awake() => Instance = this;
}

public class QuickMenuManager : MonoBehaviour
{
    public bool isMenuOpen;
    public void ChooseLaunchOption(bool online) { }
}

public class MenuManager : MonoBehaviour { }

public class HostSettings
{
    public string lobbyName, lobbyTag;
    public bool isLobbyPublic;
    public HostSettings(string name, bool isPublic, string setTag = "") { lobbyName = name; isLobbyPublic = isPublic; lobbyTag = setTag; }
}

namespace TMPro
{
    /// <summary>
    /// These keep only a text string with no rendering, unlike TextMeshPro, where TextMeshProUGUI
    /// is a UI graphic and TMP_InputField derives from Selectable.
    /// </summary>
    public class TextMeshProUGUI : MonoBehaviour { public string text { get; set; } = ""; }
    public class TMP_InputField : MonoBehaviour { public string text { get; set; } = ""; }
}
