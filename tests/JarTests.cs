/*
 * Drives a hosted game through text commands to check the jar item end to end. Buying puts a jar
 * in the ship, and opening it on a landed moon lets its pegasus out 2.5 m ahead. Clicking that
 * pegasus with the empty jar catches it back, and the jar's save value survives a reload. NoWild
 * and Full switch off wild spawns so Pegasus.All holds only what a jar lets out. Peg above zero
 * means a stored pegasus, and -1 means an empty jar.
 */
using System.Globalization;
using System.Linq;
using PegasusMod;
using UnityEngine;
using Xunit;

// Jars: buying one, letting its pegasus out, catching one again, and what a jar keeps in the save.
public class JarTests
{
    const string NoWild = "[Wild pegasi]\nChanceOnSafestMoons = 0\nChanceOnRiskiestMoons = 0\n";
    const string Full = NoWild + "[Jar]\nNewJarsHaveAPegasus = true\n";

    /// <summary>
    /// Formats with the invariant culture so coordinates always use a dot, since a comma-decimal
    /// culture would write 20,5 and break the command's two numbers.
    /// </summary>
    static string Goto(Vector3 at) => string.Format(CultureInfo.InvariantCulture, "goto {0} {1}", at.x, at.z);

    // Walks from the ship's spawn up to the jar and picks it up.
    static Jar GrabTheJar(Host h)
    {
        var jar = Object.FindObjectOfType<Jar>();
        h.Run("goto ship", "face jar");
        var d = jar.transform.position - World.Player.transform.position;
        // Walk time is the flat distance less 1.8 m, divided by the walk speed: 3.8 m at 4 m/s
        // gives 0.5 s. A jar already within 1.8 m gives a negative time, which the next line
        // raises to 0.05 s.
        var secs = (new Vector2(d.x, d.z).magnitude - 1.8f) / World.Player.movementSpeed;
        h.Run("hold w " + Mathf.Max(0.05f, secs).ToString(CultureInfo.InvariantCulture), "face jar", "press e");
        Assert.True(jar.isHeld);
        return jar;
    }

    [Fact]
    public void ABoughtJarLetsItsPegasusOutAndCatchesItAgainAndKeepsItInTheSave()
    {
        using var h = new Host(Full);
        Assert.Contains("Ordered 1 Pegasus jar. Your new balance is $880.", h.Run("type buy jar", "wait 2"));
        var jar = Object.FindObjectOfType<Jar>();
        Assert.True(jar.Peg > 0);
        var name = Store.Get(jar.Peg).Name;
        Assert.False(Store.Get(jar.Peg).Wild);
        Assert.Contains($"[scan] {name} (In its jar)", h.Run("goto ship", "face jar", "press scan"));
        Assert.NotNull(jar.GetComponentInChildren<PegAnim>());

        GrabTheJar(h);
        Assert.Contains("You can only open it outdoors, on a moon", h.Run("press lmb"));
        h.Run("land", "goto 20 20", "look 0", "press lmb");
        var p = Pegasus.All.Single();
        Assert.Equal(name, p.Data.Name);
        // Standing at (20, 20) and looking at 0, the pegasus appears 2.5 m ahead along z, at (20,
        // 0, 22.5).
        Assert.InRange(Vector3.Distance(p.transform.position, new Vector3(20f, 0f, 22.5f)), 0f, 0.5f);
        // Opening empties the jar to -1, drops it from the hand and removes the pegasus model
        // inside it.
        Assert.Equal(-1, jar.Peg);
        Assert.False(jar.isHeld);
        Assert.Null(jar.GetComponentInChildren<PegAnim>());

        // The dropped jar is picked up again, and clicking the pegasus puts the same data back in
        // the jar and its scan label.
        h.Run("face jar", "press e", "face pegasus", "press lmb", "wait 0.5");
        Assert.Empty(Pegasus.All);
        Assert.Equal(name, Store.Get(jar.Peg).Name);
        Assert.Equal(name, jar.GetComponentInChildren<ScanNodeProperties>().headerText);

        // Leaving and reloading rebuilds the jar from its save, which must still point at the same
        // pegasus.
        h.Run("leave", "reload", "wait 1.5");
        jar = Object.FindObjectOfType<Jar>();
        Assert.True(jar.Peg > 0);
        Assert.Equal(name, Store.Get(jar.Peg).Name);
    }

    [Fact]
    public void AJarOpensOnlyOutdoorsOnALandedMoonAndNotFromThePegasusBack()
    {
        using var h = new Host(Full);
        h.Run("type buy jar", "wait 2", "land");
        var jar = GrabTheJar(h);
        var me = World.Player;
        Assert.Contains("You can only open it outdoors, on a moon", h.Run("press lmb"));
        h.Run("goto 20 20", "look 0");
        me.isInsideFactory = true;
        Assert.Contains("You can only open it outdoors, on a moon", h.Run("press lmb"));
        me.isInsideFactory = false;
        // A second pegasus appears 2.5 m east, and looking at 90 turns toward it; making the
        // player its rider must block opening.
        var other = Net.LetOut(Store.New(), World.GroundAt(22.5f, 20f), 0f, null);
        h.Run("wait 0.2", "look 90");
        other.SetRider((int)me.playerClientId);
        Assert.Contains("Get off first", h.Run("press lmb"));
        other.SetRider(-1);
        h.Run("look 0", "press lmb");
        Assert.Equal(-1, jar.Peg);
        var p = Pegasus.All.Single(x => x != other);
        // an empty jar keeps which pegasus it let out, while that one is still known
        Assert.Equal(-(p.Data.Id + 1), jar.GetItemDataToSave());
        // For id 4 the save value is -5, and loading -5 gives an empty jar with HomeOf 4.
        jar.LoadItemSaveData(-(p.Data.Id + 1));
        Assert.Equal((-1, p.Data.Id), (jar.Peg, jar.HomeOf));
        Store.All.Remove(p.Data.Id);
        Assert.Equal(-1, jar.GetItemDataToSave());
    }

    [Fact]
    public void AnEmptyJarRefusesOneTooFarAWildOneAndOneWithFullBags()
    {
        using var h = new Host("[Wild pegasi]\nChanceOnSafestMoons = 100\nChanceOnRiskiestMoons = 100\n");
        h.Run("type buy jar", "wait 2", "land");
        var jar = GrabTheJar(h);
        var w = Pegasus.All.Single();
        // Twelve metres east of the wild one is out of reach, while three metres is in reach, so
        // the refusal turns to taming.
        Assert.Contains("There's no pegasus close enough", h.Run(Goto(w.transform.position + new Vector3(12f, 0f, 0f)), "press lmb"));
        Assert.Contains("You need to tame it first", h.Run(Goto(w.transform.position + new Vector3(3f, 0f, 0f)), "press lmb"));
        Wild.Tame(w);
        // Putting any other grabbable's id in its bags makes the bags count as not empty.
        w.Bagged.Add(Object.FindObjectsOfType<GrabbableObject>().First(g => g is not Jar).NetworkObjectId);
        Assert.Contains("Empty its saddlebags first", h.Run("wait 0.1", "press lmb"));
        Assert.Equal(-1, jar.Peg);
        Assert.Single(Pegasus.All);
    }
}
