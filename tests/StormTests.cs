using System.Linq;
using PegasusMod;
using UnityEngine;
using Xunit;

// Lightning on a stormy moon and what a pegasus carries in its bags.
public class StormTests
{
    const string Full = "[Jar]\nNewJarsHaveAPegasus = true\n";

    // A jar and a saddlebag bought, the ship landed in a storm, the pegasus let out and the bag
    // fitted, then the item reached from the ship's spawn by walking at this heading is packed.
    static Host Packed(string heading, string seconds, string args = null)
    {
        var h = args == null ? new Host(Full) : new Host(Full, "--with", args);
        var o = h.Run("type buy jar", "type buy saddlebag", "land experimentation stormy",
            "goto ship", "face jar", "hold w 1", "face jar", "press e", "goto 14 -5", "press lmb", "wait 2",
            "goto ship", "look 77", "hold w 1", "face item", "press e", "goto 14 -8", "face pegasus", "press lmb",
            "goto ship", "look " + heading, "hold w " + seconds, "face item", "press e",
            "goto 14 -8", "face pegasus", "press b", "wait 1", "state");
        Assert.Matches("bags 1/1.*health 1.00|health 1.00.*bags 1/1", o);
        Assert.Contains(", packed", o);
        return h;
    }

    static StormyWeather Storm => Object.FindObjectOfType<StormyWeather>();

    [Fact]
    public void MetalScrapInItsBagsDrawsTheStormWithItsWarningAndTheStrikeTakes80Percent()
    {
        using var h = Packed("140", "0.7");
        Assert.Contains("The storm is over Metal sheet", h.Run("strike"));
        Assert.Contains("[storm] Static electricity crackles round the Metal sheet", h.Run("wait 1"));
        h.Run("wait 2.1");
        var p = Pegasus.All.Single();
        // it struck on its back, where the bag hangs (the game puts the sound half a metre over it)
        Assert.InRange(Vector3.Distance(Storm.targetedStrikeAudio.transform.position, p.Pack.position), 0f, 1f);
        var o = h.Run("wait 2", "state");
        Assert.Contains("health 0.20, rider none, bags 1/1", o);
        Assert.Matches(@"Item Metal sheet at [^\n]*value 22[^\n]*, packed", o);
    }

    [Fact]
    public void AMetalToolInItsBagsIsNeverTheTarget()
    {
        using var h = Packed("180", "0.4");
        Assert.Contains("The storm is over Shovel", h.Run("strike"));
        var o = h.Run("wait 1", "wait 4", "state");
        Assert.DoesNotContain("crackles round the Shovel", o);
        Assert.Contains("health 1.00, rider none, bags 1/1", o);
        Assert.Matches(@"Item Shovel at [^\n]*, packed", o);
    }

    [Fact]
    public void UnderARoofTheRoofTakesTheStrikeAndItIsSafe()
    {
        using var h = Packed("140", "0.7");
        var p = Pegasus.All.Single();
        var roof = new GameObject("Roof").AddComponent<BoxCollider>();
        roof.size = new Vector3(60f, 0.5f, 60f);
        roof.transform.position = p.transform.position + Vector3.up * 12f;
        h.Run("strike", "wait 5");
        Assert.InRange(Storm.targetedStrikeAudio.transform.position.y, 11f, 13f);
        Assert.Equal(1f, p.Data.Health, 3);
    }

    // Two pieces of scrap aboard and its rider killed by the same strike: it is hurt once, and
    // Coroner puts the rider's death down to the lightning.
    [Fact]
    public void AStrikeHurtsItOnceHoweverMuchScrapItCarriesAndTheRiderDiesOfLightning()
    {
        using var h = Packed("140", "0.7", "coroner");
        var p = Pegasus.All.Single();
        p.Data.Bags = 2;
        var sheet = StartOfRound.Instance.allItemsList.itemsList.First(i => i.itemName == "Metal sheet");
        var more = Object.Instantiate(sheet.spawnPrefab, World.Player.transform.position + World.Player.transform.forward,
            Quaternion.identity, StartOfRound.Instance.propsContainer).GetComponent<GrabbableObject>();
        more.isInFactory = false;
        more.NetworkObject.Spawn();
        h.Run("face item", "press e", "face pegasus", "press b", "wait 1");
        Assert.Equal(2, p.Packed.Count);
        h.Run("face pegasus", "press e", "wait 1");
        Assert.Equal(World.Player, p.RiderPlayer);
        var o = h.Run("strike", "wait 5", "state");
        Assert.Contains("Player 0 died: DeathPegasusLightning", o);
        Assert.True(World.Player.isPlayerDead);
        Assert.Contains("health 0.20, rider none, bags 2/2", o);
        Assert.Equal(2, p.Packed.Count);
    }
}
