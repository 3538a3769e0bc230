/*
 * Starts the host with or without the coroner and lethalconfig mods and checks each integration.
 * CoronerSupport must register its three causes once, and it must name a death only when the death
 * follows a throw, a fall off a tame one, or a nearby recent strike. LethalConfigPlugin must get
 * one item per Cfg setting with the right control, range and restart flag. Without either mod,
 * nothing is registered or added.
 */
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using LethalConfig;
using PegasusMod;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

// The optional mods: Coroner's causes of death and LethalConfig's menu, and neither without them.
public class ModsTests
{
    /// <summary>
    /// TameChance 0 means no jump-on tames, so the wild one always throws its rider.
    /// </summary>
    const string Wild = "[Wild pegasi]\nChanceOnSafestMoons = 100\nChanceOnRiskiestMoons = 100\nTameChance = 0\n";

    [Fact]
    public void CoronerRegistersItsCausesOnceAndNamesTheThrowThatKills()
    {
        using var h = new Host(Wild, "--seed", "1", "--with", "coroner");
        // Setup is called again here, yet each key must be logged exactly once. The \b keeps one
        // key from matching a longer one.
        CoronerSupport.Setup();
        var said = h.S.Said();
        foreach (var key in new[] { "DeathPegasusTaming", "DeathPegasusFellOff", "DeathPegasusLightning" })
            Assert.Single(Regex.Matches(said, "Registered cause of death " + key + "\\b"));
        h.Run("land");
        var p = Pegasus.All.Single().transform.position;
        // The player stands 2 m west of the wild one and jumps on. Ten seconds is long enough to
        // be thrown, and this fall kills.
        var o = h.Run($"goto {p.x - 2f} {p.z}", "face pegasus", "press e", "wait 10");
        Assert.Contains("Player 0 died: DeathPegasusTaming", o);
        Assert.Contains("health 0 (dead)", h.Run("state"));
    }

    [Fact]
    public void CoronerNamesAFallOffATameOneOrLightningOnlyCloseAndSoon()
    {
        using var h = new Host("", "--with", "coroner");
        h.Run("land");
        var me = World.Player;
        var here = me.transform.position;
        // Each death, with the player up again before it.
        string Dies(CauseOfDeath c)
        {
            me.isPlayerDead = false;
            me.isPlayerControlled = true;
            me.health = 100;
            // The output read here is discarded so the match below sees only this death.
            h.S.Said();
            me.KillPlayer(Vector3.zero, true, c);
            var m = Regex.Match(h.S.Said(), "Player 0 died: (\\w+)");
            return m.Success ? m.Groups[1].Value : "nothing";
        }
        Assert.Equal("nothing", Dies(CauseOfDeath.Gravity));
        CoronerSupport.LeftInTheAir(null); // off a tame one
        // A Mauling is not blamed on the fall, but the mark from LeftInTheAir still names the
        // Gravity death that follows.
        Assert.Equal("nothing", Dies(CauseOfDeath.Mauling));
        Assert.Equal("DeathPegasusFellOff", Dies(CauseOfDeath.Gravity));
        // After 15.1 s, a fall death is no longer blamed on the pegasus.
        Frames.Run(15.1f);
        Assert.Equal("nothing", Dies(CauseOfDeath.Gravity));

        // A strike 11 m away names electrocution, blast and burning deaths but not a fall. After
        // 3.1 s, or from 13 m, it names nothing.
        CoronerSupport.Struck(here + Vector3.right * 11f);
        Assert.Equal("DeathPegasusLightning", Dies(CauseOfDeath.Electrocution));
        Assert.Equal("DeathPegasusLightning", Dies(CauseOfDeath.Blast));
        Assert.Equal("DeathPegasusLightning", Dies(CauseOfDeath.Burning));
        Assert.Equal("nothing", Dies(CauseOfDeath.Gravity));
        Frames.Run(3.1f);
        Assert.Equal("nothing", Dies(CauseOfDeath.Blast));
        CoronerSupport.Struck(here + Vector3.right * 13f);
        Assert.Equal("nothing", Dies(CauseOfDeath.Blast));
    }

    [Fact]
    public void LethalConfigGetsOneItemForEverySettingAndOnlyThePricesNeedARestart()
    {
        using var h = new Host("", "--with", "lethalconfig");
        var said = h.S.Said();
        Assert.False(string.IsNullOrEmpty(LethalConfigPlugin.ModDescription));
        var entries = typeof(Cfg).GetFields().Select(f => (ConfigEntryBase)f.GetValue(Plugin.C)).ToList();
        Assert.Equal(entries.Count, LethalConfigPlugin.Items.Count);
        foreach (var e in entries)
        {
            var i = Assert.Single(LethalConfigPlugin.Items, i => i.Section == e.Definition.Section && i.Key == e.Definition.Key);
            // The expected control comes from the accepted range or the type. An int or float
            // range gives a slider with range text, a bool gives a checkbox, a Key gives a
            // drop-down, and anything else gives a text field.
            var (kind, range) = e.Description.AcceptableValues switch
            {
                AcceptableValueRange<int> r => ("IntSlider", $"{r.MinValue} to {r.MaxValue}"),
                AcceptableValueRange<float> r => ("FloatSlider", $"{r.MinValue} to {r.MaxValue}"),
                _ => (e.SettingType == typeof(bool) ? "BoolCheckBox" : e.SettingType == typeof(Key) ? "EnumDropDown" : "TextInputField", null),
            };
            var restart = e == Plugin.C.JarPrice || e == Plugin.C.BagPrice || e == Plugin.C.CarrotPrice;
            Assert.Equal((kind, range, restart), (i.Kind, i.Range, i.RequiresRestart));
            // For an int setting ranged 0 to 5 that needs a restart, the log line reads "IntSlider
            // Section/Key [0 to 5] (requires restart): ".
            Assert.Contains($"{kind} {e.Definition.Section}/{e.Definition.Key}{(range != null ? " [" + range + "]" : "")}{(restart ? " (requires restart)" : "")}: ", said);
            Assert.Single(LethalConfigPlugin.Skipped, s => s == e);
        }
        Assert.Equal("TextInputField", LethalConfigPlugin.Items.Single(i => i.Key == "MoonChances").Kind);
        // Exactly two settings are of type Key.
        Assert.Equal(2, LethalConfigPlugin.Items.Count(i => i.Kind == "EnumDropDown"));
    }

    [Fact]
    public void WithoutThemNothingOfTheirsRuns()
    {
        using var h = new Host();
        h.Run("land");
        // Marking a fall and dying by gravity with neither mod loaded must still leave Coroner's
        // lists empty.
        CoronerSupport.LeftInTheAir(null);
        World.Player.KillPlayer(Vector3.zero, true, CauseOfDeath.Gravity);
        Assert.Empty(Coroner.API.Registered);
        Assert.Empty(Coroner.API.Causes);
        Assert.Empty(LethalConfigPlugin.Items);
        Assert.Null(LethalConfigPlugin.ModDescription);
    }
}
