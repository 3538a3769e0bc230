/*
 * Starts the host with no settings and checks that every config entry is written at its default
 * and that the store lists all three items at their prices.
 */
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using Xunit;

public class LoadingTests
{
    [Fact]
    public void LoadsWithEverySettingAtItsDefaultAndSellsItsGoods()
    {
        using var h = new Host();
        Assert.Contains("Pegasus in a Jar 0.1.1 loaded", h.S.Said());
        var file = File.ReadAllText(Path.Combine(h.Dir, "BepInEx", "config", "solnebex.pegasusinajar.cfg"));
        // Each Cfg field's entry is read from Plugin.C by reflection, so adding a setting changes
        // the expected 38.
        var entries = typeof(PegasusMod.Cfg).GetFields().Select(f => (ConfigEntryBase)f.GetValue(PegasusMod.Plugin.C)).ToList();
        Assert.Equal(38, entries.Count);
        foreach (var e in entries)
        {
            Assert.Contains($"[{e.Definition.Section}]", file);
            Assert.Equal(e.DefaultValue, e.BoxedValue);
            // Carriage returns are removed so either line ending matches.
            Assert.Contains($"\n{e.Definition.Key} = {e.GetSerializedValue()}\n", file.Replace("\r", ""));
        }
        var store = h.Run("type store");
        Assert.Contains("* Pegasus jar  //  Price: $120", store);
        Assert.Contains("* Saddlebag  //  Price: $60", store);
        Assert.Contains("* Carrot  //  Price: $30", store);
    }
}
