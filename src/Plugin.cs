/*
 * Sets up the mod when BepInEx loads it and holds its settings. Awake fills the static logger and
 * settings object first, hands every setting but the three store prices to LethalConfig, then
 * registers the model, pegasus and items, patches the assembly with Harmony and starts the
 * self-test on a hidden runner object. Cfg binds each setting with a default and an allowed range.
 * Other code reads those entries' Value while it runs, as Mind does with the wandering distance,
 * return times and wait at the jar.
 */
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;

namespace PegasusMod;

/// <summary>
/// Soft dependencies only order the load when those plugins are present. LethalLib is hard, so
/// BepInEx won't load this plugin without it.
/// </summary>
[BepInPlugin(Guid, Name, Version)]
[BepInDependency("ainavt.lc.lethalconfig", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("com.elitemastereric.coroner", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("evaisa.lethallib", BepInDependency.DependencyFlags.HardDependency)]
[BepInDependency("solnebex.companyrnd", BepInDependency.DependencyFlags.SoftDependency)]
public class Plugin : BaseUnityPlugin
{
  /// <summary>
  /// Guid is also the Harmony id in Awake, so these patches can be told apart from other mods'
  /// patches.
  /// </summary>
  public const string Guid = "solnebex.pegasusinajar",
    Name = "Pegasus in a Jar",
    Version = "0.1.1";
  internal static ManualLogSource Log;
  /// <summary>
  /// Stays null until Awake runs. Code that reads Plugin.C.Wander.Value and the like can only run
  /// after that.
  /// </summary>
  internal static Cfg C;
  // For the self-test: the game's lit shader, and the rider's flag on the player's body animator.
  internal static Shader Shader => Shader.Find("HDRP/Lit");
  internal const string Riding = "Riding";

  private void Awake()
  {
    // Both statics are assigned before any registration call, so they're already set while the
    // rest of Awake runs.
    Log = Logger;
    C = new Cfg(Config);

    // The store prices are read once, when the items are registered; every other setting is read
    // while playing, so only the prices need a restart.
    var prices = new[] { C.JarPrice.Definition, C.BagPrice.Definition, C.CarrotPrice.Definition };
    // Config enumerates its entries keyed by definition. Except drops the three price definitions,
    // and the rest become "Section/Key" strings, such as "Wandering/Distance".
    LethalConfigSupport.TryRegister(
      Config,
      "A rideable pegasus kept in a jar. Prices need a restart.",
      Logger,
      Config.Select(kv => kv.Key).Except(prices).Select(d => d.Section + "/" + d.Key).ToArray()
    );
    CoronerSupport.Setup();
    Model.Load();
    Pegasus.Register();
    Jar.Register();
    Saddlebag.Register();
    Carrot.Register();
    // Patches every Harmony-attributed class in this assembly at once.
    new Harmony(Guid).PatchAll(typeof(Plugin).Assembly);
    // DontDestroyOnLoad keeps the runner across scene loads. HideAndDontSave keeps it out of the
    // hierarchy and out of saved scenes.
    var go = new GameObject("Pegasus.Runner");
    DontDestroyOnLoad(go);
    go.hideFlags = HideFlags.HideAndDontSave;

    // The Hud lives on the runner, so it outlasts scene changes along with it.
    SelfTest.Start(go.AddComponent<Hud>());
    Log.LogInfo(Name + " " + Version + " loaded");
  }
}

/// <summary>
/// A primary constructor: the field initializers below run in declaration order on construction,
/// each one binding its entry in the config file passed in.
/// </summary>
internal class Cfg(ConfigFile c)
{
  /// <summary>
  /// Int entries build their range description inline, because BindFloat only covers floats.
  /// </summary>
  public readonly ConfigEntry<int> JarPrice = c.Bind(
    "Jar",
    "Price",
    120,
    new ConfigDescription(
      "What a jar costs in the store. Restart the game after changing it.",
      new AcceptableValueRange<int>(0, 10000)
    )
  );
  public readonly ConfigEntry<bool> FullJars = c.Bind(
    "Jar",
    "NewJarsHaveAPegasus",
    false,
    "New jars come with a tame pegasus inside, instead of being empty. With this on, you don't need to find and tame a wild one."
  );
  public readonly ConfigEntry<bool> PutAway = c.Bind(
    "Jar",
    "PutAwayWhenLeaving",
    false,
    "When the ship leaves, pegasi that are still outdoors go into empty jars in the ship, one in each. Any without a jar are left behind. It doesn't do anything at the Company if Company R&D is installed, because they stay there."
  );
  public readonly ConfigEntry<float> Speed = BindFloat(
    c,
    "Riding",
    "Speed",
    1f,
    0.1f,
    5f,
    "How fast it goes, compared with a running player who isn't carrying anything. It's the same on the ground and in the air."
  );
  public readonly ConfigEntry<float> WeightEffect = BindFloat(
    c,
    "Riding",
    "WeightEffect",
    0.25f,
    0f,
    2f,
    "How much weight slows it, compared with how much it slows a player. 0.25 = a quarter as much, so 105 lb leaves it at 80% speed."
  );
  public readonly ConfigEntry<float> StartTime = BindFloat(
    c,
    "Riding",
    "SecondsToFullSpeed",
    1.5f,
    0.1f,
    10f,
    "How long it takes to reach full speed."
  );
  public readonly ConfigEntry<float> GroundStop = BindFloat(
    c,
    "Riding",
    "SecondsToStopOnGround",
    1.5f,
    0.1f,
    10f,
    "How long it takes to stop from full speed on the ground."
  );
  public readonly ConfigEntry<float> AirStop = BindFloat(
    c,
    "Riding",
    "SecondsToStopInAir",
    3.5f,
    0.1f,
    20f,
    "How long it takes to stop from full speed in the air, before it hovers."
  );
  public readonly ConfigEntry<float> GroundTurn = BindFloat(
    c,
    "Riding",
    "TurnOnGround",
    120f,
    10f,
    720f,
    "How fast it turns on the ground, in degrees a second."
  );
  public readonly ConfigEntry<float> AirTurn = BindFloat(
    c,
    "Riding",
    "TurnInAir",
    75f,
    10f,
    720f,
    "How fast it turns in the air, in degrees a second."
  );
  public readonly ConfigEntry<float> Climb = BindFloat(
    c,
    "Riding",
    "ClimbSpeed",
    0.6f,
    0.1f,
    2f,
    "How fast it rises and sinks, compared with how fast it goes forwards."
  );
  public readonly ConfigEntry<float> Stamina = BindFloat(
    c,
    "Riding",
    "FlyingSeconds",
    90f,
    1f,
    3600f,
    "How long it can stay in the air, including hovering. When it runs out, it glides down."
  );
  public readonly ConfigEntry<float> Rest = BindFloat(
    c,
    "Riding",
    "RestSeconds",
    30f,
    1f,
    3600f,
    "How long it takes to get all its stamina back on the ground."
  );
  public readonly ConfigEntry<float> MaxHeight = BindFloat(
    c,
    "Riding",
    "MaxHeight",
    60f,
    5f,
    300f,
    "How far above the highest outdoor monster point on the moon it can fly (m)."
  );
  public readonly ConfigEntry<int> BagPrice = c.Bind(
    "Saddlebags",
    "SaddlebagPrice",
    60,
    new ConfigDescription(
      "What a saddlebag costs in the store. Restart the game after changing it.",
      new AcceptableValueRange<int>(0, 10000)
    )
  );
  /// <summary>
  /// Key comes from Unity's Input System, so the config holds a physical key name rather than a
  /// binding path.
  /// </summary>
  public readonly ConfigEntry<Key> BagKey = c.Bind(
    "Saddlebags",
    "BagKey",
    Key.B,
    "The key that puts what you're holding in a saddlebag. With empty hands, it takes the last item out. Each player can choose their own."
  );
  public readonly ConfigEntry<Key> UnloadKey = c.Bind(
    "Saddlebags",
    "UnloadKey",
    Key.U,
    "The key that unloads every saddlebag into the ship, when the pegasus is close to it. Each player can choose their own."
  );
  public readonly ConfigEntry<float> RidingHunger = BindFloat(
    c,
    "Food and health",
    "RidingHunger",
    12f,
    0f,
    100f,
    "How much of its food it uses each minute while it's being ridden with no weight (%). It's twice as much at 200 lb, and keeps going up after that."
  );
  public readonly ConfigEntry<float> IdleHunger = BindFloat(
    c,
    "Food and health",
    "IdleHunger",
    2f,
    0f,
    100f,
    "How much of its food it uses each minute when nobody is riding it and it can't graze: in the air, or at the Company (%)."
  );
  public readonly ConfigEntry<float> Grazing = BindFloat(
    c,
    "Food and health",
    "GrazingPerTrip",
    50f,
    0f,
    1000f,
    "How much food it would get from grazing for a whole trip, after its normal hunger (%). It grazes when nobody is riding it and it's on the ground, but never at the Company."
  );
  public readonly ConfigEntry<int> HayPrice = c.Bind(
    "Food and health",
    "HayPrice",
    50,
    new ConfigDescription(
      "What it costs to fill the haynet. A full net can feed an empty pegasus completely, or be shared.",
      new AcceptableValueRange<int>(0, 10000)
    )
  );
  public readonly ConfigEntry<int> CarrotPrice = c.Bind(
    "Food and health",
    "CarrotPrice",
    30,
    new ConfigDescription(
      "What a carrot costs in the store. Restart the game after changing it.",
      new AcceptableValueRange<int>(0, 10000)
    )
  );
  public readonly ConfigEntry<float> CarrotFood = BindFloat(
    c,
    "Food and health",
    "CarrotFood",
    10f,
    0f,
    100f,
    "How much food a carrot gives a tame pegasus (%). It tames a wild one instead."
  );
  public readonly ConfigEntry<float> Healing = BindFloat(
    c,
    "Food and health",
    "HealingPerMinute",
    5f,
    0f,
    100f,
    "How much health it gets back each minute when it's more than half full (%)."
  );
  public readonly ConfigEntry<float> LightningDamage = BindFloat(
    c,
    "Food and health",
    "LightningDamage",
    80f,
    0f,
    100f,
    "How much health lightning takes when it strikes the pegasus (%). Anyone close by is hurt or killed by it as usual."
  );
  public readonly ConfigEntry<bool> CrewCanHurt = c.Bind(
    "Food and health",
    "CrewCanHurtIt",
    false,
    "Hits from other players on its rider hurt it too."
  );
  public readonly ConfigEntry<float> WildSafest = BindFloat(
    c,
    "Wild pegasi",
    "ChanceOnSafestMoons",
    3f,
    0f,
    100f,
    "The chance each day that there's a wild pegasus on a moon with the safest risk level, D (%). Moons in between get a chance in between. There's never more than one a day, and never any at the Company."
  );
  public readonly ConfigEntry<float> WildRiskiest = BindFloat(
    c,
    "Wild pegasi",
    "ChanceOnRiskiestMoons",
    15f,
    0f,
    100f,
    "The same, for a moon with the riskiest level, S+++ (%)."
  );
  public readonly ConfigEntry<string> MoonChances = c.Bind(
    "Wild pegasi",
    "MoonChances",
    "",
    "Your own chances for some moons, which replace the ones above. For example: Experimentation:10, March:0"
  );
  public readonly ConfigEntry<float> TameChance = BindFloat(
    c,
    "Wild pegasi",
    "TameChance",
    25f,
    0f,
    100f,
    "The chance that jumping on a wild one tames it the first time (%)."
  );
  public readonly ConfigEntry<float> TameBonus = BindFloat(
    c,
    "Wild pegasi",
    "TameChanceAfterEachThrow",
    15f,
    0f,
    100f,
    "How much that chance goes up each time it throws someone off (%). Jumping off early doesn't change it."
  );
  public readonly ConfigEntry<float> ThrowMin = BindFloat(
    c,
    "Wild pegasi",
    "ThrowHeightAtLeast",
    18f,
    0f,
    100f,
    "The lowest it climbs before it throws its rider off (m). The fall does normal damage: the game starts hurting you at about 19 m, and about 31 m kills you."
  );
  public readonly ConfigEntry<float> ThrowMax = BindFloat(
    c,
    "Wild pegasi",
    "ThrowHeightAtMost",
    34f,
    0f,
    100f,
    "The highest it climbs before it throws its rider off (m)."
  );
  public readonly ConfigEntry<float> Volume = BindFloat(
    c,
    "Sounds",
    "Volume",
    0.6f,
    0f,
    1f,
    "How loud its sounds are. 0 turns them off. Each player can choose their own, and monsters can't hear them."
  );
  /// <summary>
  /// Mind scales this radius for each check. At 40 m, Pick aims within 34 m (0.85) and accepts
  /// spots up to 36 m (0.9). A walk's path corners must stay under 38 m (0.95), and while flying
  /// its height is capped so it stays inside a 38 m sphere around its centre.
  /// </summary>
  public readonly ConfigEntry<float> Wander = BindFloat(
    c,
    "Wandering",
    "Distance",
    40f,
    2f,
    200f,
    "How far it goes from its jar when nobody is riding it, in any direction (m)."
  );
  /// <summary>
  /// Mind.NextReturn takes the smaller and larger of this and ReturnMax, so a reversed pair still
  /// works. For example, 200 and 100 give a random return time of 100 to 200 seconds after each
  /// start.
  /// </summary>
  public readonly ConfigEntry<float> ReturnMin = BindFloat(
    c,
    "Wandering",
    "ReturnAfterAtLeast",
    60f,
    5f,
    3600f,
    "The shortest time before it goes back to its jar (seconds)."
  );
  public readonly ConfigEntry<float> ReturnMax = BindFloat(
    c,
    "Wandering",
    "ReturnAfterAtMost",
    180f,
    5f,
    3600f,
    "The longest time before it goes back to its jar (seconds)."
  );
  /// <summary>
  /// At 0, the rest ends on the next Think after it reaches the jar, and it picks somewhere new
  /// straight away.
  /// </summary>
  public readonly ConfigEntry<float> WaitAtJar = BindFloat(
    c,
    "Wandering",
    "WaitAtJar",
    10f,
    0f,
    600f,
    "How long it stays by its jar each time it's back (seconds)."
  );

  /// <summary>
  /// Wraps the float range in a ConfigDescription. BepInEx then uses that range to clamp the
  /// entry's values.
  /// </summary>
  private static ConfigEntry<float> BindFloat(
    ConfigFile file,
    string section,
    string key,
    float value,
    float lo,
    float hi,
    string description
  ) => file.Bind(section, key, value, new ConfigDescription(description, new AcceptableValueRange<float>(lo, hi)));
}
