// The example host: plays the game's and BepInEx's part around the plug-in. It loads the plug-in
// through the stand-in chainloader, builds the world with the ship in orbit, then runs the player's
// commands and tells what the screen shows and what the log says.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using HarmonyLib;
using PegasusMod;
using UnityEngine;
using UnityEngine.InputSystem;
using Object = UnityEngine.Object;

/// <summary>
/// Constructing a Session hooks the shared log, loads the plug-ins and builds the world. Dispose
/// undoes those process-wide settings. Dispose one Session before making the next, since
/// Chainloader.Load skips, with a warning, any plug-in already in PluginInfos.
/// </summary>
public sealed class Session : IDisposable
{
    /// <summary>
    /// Zero unless --seed is given; the constructor passes it to World.Build and the reload command
    /// passes it to World.Reload.
    /// </summary>
    public readonly int Seed;
    public readonly bool SelfTest;
    /// <summary>
    /// Log lines heard since the last call to Said.
    /// </summary>
    readonly StringBuilder said = new();
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    // The optional mods' stand-ins by the names --with takes.
    static readonly Dictionary<string, Type> Optional = new()
    {
        ["lethalconfig"] = typeof(LethalConfig.LethalConfigPlugin),
        ["coroner"] = typeof(Coroner.Plugin),
        ["companymod"] = typeof(CompanyMod.CompanyModPlugin),
    };

    // args as the host's command line takes them; dir is the game's folder, where BepInEx/ lives.
    public Session(string[] args, string dir)
    {
        // LethalLib and the Pegasus mod are always loaded. Chainloader orders the list by GUID and
        // dependencies, so the order here does not decide load order.
        var plugins = new List<Type> { typeof(LethalLib.Plugin), typeof(PegasusMod.Plugin) };
        for (int i = 0; i < args.Length; i++)
        {
            // A flag that takes a value consumes the next argument with ++i, so --seed 42 sets
            // Seed to 42 and skips the 42. Such a flag at the very end throws
            // IndexOutOfRangeException, which nothing here catches, and unrecognised arguments are
            // passed over. --with names are split on commas, trimmed and lower-cased, so "Coroner,
            // LethalConfig" adds both, and an unknown name throws ArgumentException.
            if (args[i] == "--seed") Seed = int.Parse(args[++i], Inv);
            else if (args[i] == "--with")
                foreach (var m in args[++i].Split(',', StringSplitOptions.RemoveEmptyEntries))
                    plugins.Add(Optional.TryGetValue(m.Trim().ToLowerInvariant(), out var t) ? t
                        : throw new ArgumentException("no such mod: " + m + " (lethalconfig, coroner, companymod)"));
            else if (args[i] == "--pegasus-selftest") SelfTest = true;
        }
        // This runs before anything logs or binds config: SetRoot starts a fresh LogOutput.log and
        // makes the config folder that each plug-in's ConfigFile path is built from when the
        // plug-in is constructed.
        Paths.SetRoot(Path.Combine(dir, "BepInEx"));
        // Lines stay off the console but still go to LogOutput.log and to Written.
        BepInEx.Logging.Logger.Quiet = true;
        // Hooked before loading, so the start-up lines from the chainloader and the plug-ins are
        // in the first text that Said or Run returns.
        BepInEx.Logging.Logger.Written += Heard;
        Chainloader.Load(plugins);
        // A coat is painted on another thread: the frames take real time until it is on.
        Frames.Pace = () => Model.Looks.Values.Any(l => !l.Ready && l.Users > 0);
        // Built after Load, so the plug-ins are already in place when the world comes up.
        World.Build(Seed);
    }

    void Heard(string line) => said.AppendLine(line);

    // What the log said since the last call.
    public string Said()
    {
        var s = said.ToString();
        said.Clear();
        return s;
    }

    static PlayerControllerB Me => World.Player;

    // Runs frames until the mod's self-test has quit the game (at most an hour of game time).
    public void RunSelfTest()
    {
        // 3600 × 60 = 216,000 steps, an hour at sixty steps a second; the loop stops as soon as
        // Application.QuitCalled is set.
        for (int n = 0; n < 3600 * 60 && !Application.QuitCalled; n++) Frames.Step();
    }

    // Runs one command line and returns what it prints.
    public string Run(string line)
    {
        // Words are split on spaces with empty ones dropped, so extra spaces are harmless, and a
        // blank line returns an empty string without running a frame.
        var w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (w.Length == 0) return "";
        var o = new StringBuilder();
        try { Do(w, o); }
        catch (Exception e) when (e is FormatException or IndexOutOfRangeException or ArgumentException)
        {
            o.AppendLine("? " + e.Message);
        }
        // The log text comes first, so lines logged while the command ran, and any left since the
        // last Said, appear above the command's own output.
        return Said() + o;
    }

    /// <summary>
    /// Invariant culture, so "1.5" parses the same whatever the machine's locale.
    /// </summary>
    static float F(string s) => float.Parse(s, Inv);

    void Do(string[] w, StringBuilder o)
    {
        // The words after the command, joined again by single spaces; type and face read their
        // free text from it.
        var rest = string.Join(" ", w.Skip(1));
        switch (w[0])
        {
            case "land":
                // The form is land [moon] [weather]. The weather name is matched ignoring case, an
                // unknown one throws ArgumentException, and without one the weather is None.
                var weather = w.Length > 2 ? Enum.Parse<LevelWeatherType>(w[2], true) : LevelWeatherType.None;
                var landed = World.Land(w.Length > 1 ? w[1] : null, weather);
                // One frame runs before the report reads currentLevel.
                Frames.Step();
                o.AppendLine(landed ? $"Landed on {StartOfRound.Instance.currentLevel.PlanetName} ({weather})" : "The ship can't land now");
                break;
            case "leave":
                o.AppendLine(World.Leave() ? "The ship has left and is in orbit" : "The ship isn't landed");
                break;
            case "save":
                World.Save();
                o.AppendLine("Saved");
                break;
            case "reload":
                World.Reload(Seed);
                o.AppendLine("Hosting the save again");
                break;
            case "fired":
                World.Fired();
                o.AppendLine("The crew was fired");
                break;
            case "type":
                // Trim removes only the newlines at the start and end of the terminal's reply.
                o.AppendLine(Object.FindObjectOfType<Terminal>().Type(rest).Trim('\n'));
                break;
            case "goto":
                // "goto ship" puts you at the first spawn position. "goto x z" puts you on the
                // ground at those coordinates; for example, "goto 10 -4" uses World.GroundAt(10,
                // -4).
                Me.TeleportPlayer(w[1] == "ship" ? StartOfRound.Instance.playerSpawnPositions[0].position
                    : World.GroundAt(F(w[1]), F(w[2])));
                Frames.Step();
                o.AppendLine($"You are at {Me.transform.position}");
                break;
            case "face":
                // The name is rest with the first word and its space cut off: "face item gold bar"
                // gives "gold bar". With no name it is "", which every item name contains, so the
                // nearest item of any kind is faced.
                var at = Nearest(w[1], w.Length > 2 ? rest[(w[1].Length + 1)..] : "") ?? throw new ArgumentException("there is no " + rest);
                // Yaw is atan2(x, z), so +z is 0° and +x is 90°. Pitch is negated, so a target
                // above gives a negative angle: 1 m up and 1 m away horizontally gives -45°. The
                // direction is measured from the camera, not the feet.
                var d = at - Me.gameplayCamera.transform.position;
                Look(Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg,
                    -Mathf.Atan2(d.y, new Vector2(d.x, d.z).magnitude) * Mathf.Rad2Deg);
                Frames.Step();
                Screen(o);
                break;
            case "look":
                Look(F(w[1]), w.Length > 2 ? F(w[2]) : 0f);
                Frames.Step();
                Screen(o);
                break;
            case "hold":
                // The last word is the seconds and the words between are keys: "hold w d 2" holds
                // w and d for two seconds. With only one word after hold, no keys are held.
                Hold(w.Skip(1).Take(w.Length - 2).ToArray(), F(w[^1]));
                Screen(o);
                break;
            case "press":
                Press(w[1]);
                // A quarter second runs so that whatever the press starts shows on the screen.
                Frames.Run(0.25f);
                Screen(o);
                break;
            case "hurt":
                // The form is hurt n [crew], and n must be an integer.
                var hit = int.Parse(w[1], Inv);
                // "crew": another player hits them, through the game's call for a hit from another client.
                if (w.Length > 2 && w[2] == "crew") Me.DamagePlayerFromOtherClientClientRpc(hit, Vector3.zero, 1, Me.health - hit);
                else Me.DamagePlayer(hit);
                Frames.Step();
                // Health is read after a frame has run.
                o.AppendLine($"Health {Me.health}{(Me.isPlayerDead ? ", dead" : "")}");
                break;
            case "strike":
                var g = World.Strike();
                // World.Strike returns null when there is no storm or no metal to hit.
                o.AppendLine(g == null ? "There's no storm or no metal out here" : "The storm is over " + g.itemProperties.itemName);
                break;
            case "wait":
                Frames.Run(F(w[1]));
                Screen(o);
                break;
            case "state":
                State(o);
                break;
            case "screen":
                Screen(o);
                break;
            default:
                o.AppendLine("? land, leave, save, reload, fired, type, goto, face, look, hold, press, hurt, strike, wait, state, screen");
                break;
        }
    }

    /// <summary>
    /// Yaw turns the whole body. Pitch goes to cameraUp and is held within ±85°, so face never tips
    /// the view fully vertical.
    /// </summary>
    static void Look(float yaw, float pitch)
    {
        Me.transform.rotation = Quaternion.Euler(0f, yaw, 0f);
        Me.cameraUp = Mathf.Clamp(pitch, -85f, 85f);
    }

    // The middle of the nearest such thing.
    static Vector3? Nearest(string what, string name)
    {
        var me = Me.transform.position;
        // Items must be loose, grabbable and visible (or have no renderer), must not be jars, and
        // must contain the name, ignoring case. An unknown kind throws ArgumentException.
        IEnumerable<Component> all = what switch
        {
            "pegasus" => Pegasus.All.Where(p => p != null),
            "jar" => Object.FindObjectsOfType<Jar>().Where(j => !j.isHeld),
            "item" => Object.FindObjectsOfType<GrabbableObject>().Where(g => !g.isHeld && g.grabbable && g.GetComponent<Renderer>() is var r && (r == null || r.enabled) && g is not Jar
                && g.itemProperties.itemName.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0),
            "net" => Haynet.Root != null ? new[] { Haynet.Root.transform } : new Component[0],
            _ => throw new ArgumentException("face pegasus, jar, item or net"),
        };
        var c = all.OrderBy(x => Vector3.Distance(x.transform.position, me)).FirstOrDefault();
        if (c == null) return null;
        var box = c.GetComponent<Collider>();
        // The aim point is 1.4 m above the origin for a pegasus, the bounds centre for anything
        // with a collider, and the position otherwise.
        return c is Pegasus ? c.transform.position + Vector3.up * 1.4f : box != null ? box.bounds.center : c.transform.position;
    }

    static InputAction Action(string name) => IngamePlayerSettings.Instance.playerInput.actions.FindAction(name);

    static InputAction.CallbackContext Performed => new(true);

    /// <summary>
    /// Every key is checked before any input is set, so one bad key leaves the controls untouched.
    /// Directions add up without normalising, so w plus d gives (1, 1).
    /// </summary>
    static void Hold(string[] keys, float seconds)
    {
        var move = Vector2.zero;
        foreach (var k in keys)
            move += k switch
            {
                "w" => Vector2.up, "s" => Vector2.down, "a" => Vector2.left, "d" => Vector2.right,
                "jump" or "crouch" => Vector2.zero,
                _ => throw new ArgumentException("hold w a s d jump crouch, then the seconds"),
            };
        Action("Move").Set(move);
        // Jump and crouch set the action as pressed and also call the player's performed handler
        // directly.
        if (keys.Contains("jump")) { Action("Jump").SetPressed(true); Me.Jump_performed(Performed); }
        if (keys.Contains("crouch")) { Action("Crouch").SetPressed(true); Me.Crouch_performed(Performed); }
        Frames.Run(seconds);
        // Everything is released after the run, so nothing stays held into the next command.
        Action("Move").Set(Vector2.zero);
        Action("Jump").SetPressed(false);
        Action("Crouch").SetPressed(false);
    }

    /// <summary>
    /// e, lmb, q and scan call the game's handlers directly; b and u are pressed on the keyboard
    /// device instead.
    /// </summary>
    static void Press(string key)
    {
        switch (key)
        {
            case "e": Me.Interact_performed(Performed); break;
            case "lmb": Me.ActivateItem_performed(Performed); break;
            case "q": Me.Discard_performed(Performed); break;
            case "scan": HUDManager.Instance.PingScan_performed(Performed); break;
            case "b": Keyboard.current.Press(Key.B); break;
            case "u": Keyboard.current.Press(Key.U); break;
            default: throw new ArgumentException("press e, lmb, q, b, u or scan");
        }
    }

    // The screen: the tip under the cursor, the game's tips, and what the mod draws.
    public static void Screen(StringBuilder o)
    {
        var tip = Me.cursorTip?.text;
        if (!string.IsNullOrEmpty(tip)) o.AppendLine("[tip] " + tip.Replace("\n", " / "));
        foreach (var t in HUDManager.Instance.Tips) o.AppendLine("[game] " + t);
        HUDManager.Instance.Tips.Clear();
        foreach (var n in HUDManager.Instance.Scanned) o.AppendLine("[scan] " + n);
        HUDManager.Instance.Scanned.Clear();
        // setStaticToObject is set by the storm's warning and cleared when the bolt falls, so this
        // line shows only between the two.
        if (Object.FindObjectOfType<StormyWeather>()?.setStaticToObject?.GetComponent<GrabbableObject>() is { } charged)
            o.AppendLine("[storm] Static electricity crackles round the " + charged.itemProperties.itemName);
        string last = null;
        // The mod draws each text twice, a shadow and then the text.
        foreach (var d in GUI.Drawn)
            if (d != last) o.AppendLine("[screen] " + (last = d).Replace("\n", " / "));
    }

    static void State(StringBuilder o)
    {
        var s = StartOfRound.Instance;
        var me = Me;
        // The ship is in orbit when inShipPhase is set, landed when shipHasLanded is set, and
        // moving otherwise.
        o.AppendLine($"Ship: {(s.inShipPhase ? "in orbit" : s.shipHasLanded ? "landed" : "moving")} at {s.currentLevel.PlanetName} ({s.currentLevel.currentWeather}), credits {Object.FindObjectOfType<Terminal>().groupCredits}, scrap collected {RoundManager.Instance.scrapCollectedInLevel}, items in ship {s.currentShipItemCount}");
        o.AppendLine($"You: at {me.transform.position} facing {me.transform.eulerAngles.y:0}, health {me.health}{(me.isPlayerDead ? " (dead)" : "")}, {(me.isInHangarShipRoom ? "in the ship" : "outdoors")}, weight {me.carryWeight:0.00}, holding {me.currentlyHeldObjectServer?.itemProperties.itemName ?? "nothing"}");
        // Destroyed pegasi compare equal to null and are skipped.
        foreach (var p in Pegasus.All.Where(p => p != null))
        {
            var d = p.Data;
            // With no Data, the name shows "?" and the numbers are blank. The rest time is what
            // remains and is never negative: RestUntil 130 at time 100 shows 30 s.
            o.AppendLine($"Pegasus {d?.Name ?? "?"}: {(d?.Wild == true ? "wild" : "tame")}, at {p.transform.position} {(p.Air ? "flying" : "on the ground")}, speed {p.Vel.magnitude:0.0}, stamina {p.Stamina:0.00}, food {d?.Food:0.00}, health {d?.Health:0.00}, rider {(p.RiderPlayer != null ? p.RiderPlayer.playerUsername : "none")}, bags {p.Bagged.Count}/{d?.Bags}, tries {d?.Tries}, breaking {p.Break}, rests {Mathf.Max(0f, p.RestUntil - Time.time):0} s, coat {d?.Coat} ({(d != null ? new Coat(d.Coat).Describe() : "")}{(p.Anim?.Look?.Texture != null ? ", painted" : "")}), sounds {p.GetComponent<AudioSource>()?.Played.Count ?? 0}{(p.Dead ? ", dead" : p.Dying ? ", dying" : "")}, {Vector3.Distance(p.transform.position, p.Home):0.0} m from home");
        }
        // A Peg above zero is a Store id, below zero means an empty jar, and zero means not yet
        // decided.
        foreach (var j in Object.FindObjectsOfType<Jar>())
            o.AppendLine($"Jar at {j.transform.position}: {(j.Peg > 0 ? "holds " + Store.Get(j.Peg).Name + $" (coat {new Coat(Store.Get(j.Peg).Coat).Describe()}{(j.GetComponentInChildren<PegAnim>()?.Look?.Texture != null ? ", painted" : "")})" : j.Peg < 0 ? "empty" : "not decided")}{(j.isHeld ? ", held" : "")}{(j.isInShipRoom ? ", in the ship" : "")}");
        // Jars are listed above, so they are left out here. "packed" means some pegasus has the
        // item in Packed.
        foreach (var g in Object.FindObjectsOfType<GrabbableObject>().Where(g => g is not Jar))
            o.AppendLine($"Item {g.itemProperties.itemName} at {g.transform.position}: value {g.scrapValue}, weight {g.itemProperties.weight:0.00}{(g.isHeld ? ", held" : "")}{(g.isInShipRoom ? ", in the ship" : "")}{(Pegasus.All.Any(p => p.Packed.Contains(g)) ? ", packed" : "")}");
        o.AppendLine($"Haynet: {Haynet.Hay:0.00}");
    }

    public void Dispose()
    {
        // Undoes the constructor: unhooks the log, removes every Harmony patch made under the
        // mod's Guid, resets the frame clock and its pace, then forgets the plug-ins and destroys
        // their manager object.
        BepInEx.Logging.Logger.Written -= Heard;
        new Harmony(PegasusMod.Plugin.Guid).UnpatchAll(PegasusMod.Plugin.Guid);
        Frames.Reset();
        Frames.Pace = null;
        Chainloader.Reset();
    }
}
