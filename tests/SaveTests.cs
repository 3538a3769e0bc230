using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using PegasusMod;
using UnityEngine;
using Xunit;
using static System.FormattableString;

// Job 9 (saving and leaving) and the company-building mod's part of job 10 (pegasi staying at the Company).
public class SaveTests
{
    const string Full = "[Jar]\nNewJarsHaveAPegasus = true\n";

    static Jar[] Jars => Object.FindObjectsOfType<Jar>();
    static Pegasus[] Out => Pegasus.All.Where(p => p != null).ToArray();

    static int Count(string text, string part) => (text.Length - text.Replace(part, "").Length) / part.Length;

    // Walks up to this jar, looks at it and picks it up, as the host's "face jar" does for the nearest.
    static void Grab(Host h, Jar j)
    {
        World.Player.TeleportPlayer(j.transform.position + new Vector3(0f, 0.08f, -1.2f));
        var d = j.GetComponent<Collider>().bounds.center - World.Player.gameplayCamera.transform.position;
        h.Run(Invariant($"look {Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg} {-Mathf.Atan2(d.y, new Vector2(d.x, d.z).magnitude) * Mathf.Rad2Deg}"), "press e");
        Assert.True(j.isHeld, "the jar wasn't picked up");
    }

    // Carries the jar out to x, z and opens it there, facing +x: it is dropped, and its pegasus comes out.
    static Pegasus Open(Host h, Jar j, int x, int z)
    {
        Grab(h, j);
        h.Run($"goto {x} {z}", "look 90", "press lmb", "wait 1");
        return Out.Single(p => p.JarId == j.NetworkObjectId);
    }

    [Fact]
    public void AJarInTheShipKeepsItsPegasusThroughLeavingAndReloadingAndOneOutdoorsIsLeftBehindWithItsJar()
    {
        using var h = new Host(Full);
        h.Run("type buy jar", "type buy jar", "land");
        Jar kept = Jars[0], lost = Jars[1];
        var d = Store.Get(kept.Peg);
        // as if it had been ridden, hurt and fitted with bags before it was caught again
        d.Food = 0.37f; d.Health = 0.55f; d.Bags = 3;
        var (id, name, coat) = (d.Id, d.Name, d.Coat);
        var outdoors = Open(h, lost, 15, -5).Data.Name;

        var o = h.Run("leave");
        Assert.Equal(1, Count(o, outdoors + " was left behind"));
        Assert.Empty(Out);
        Assert.Same(kept, Jars.Single());   // its jar stayed on the moon

        Assert.Matches("Jar at [^\n]*: holds " + name + "[^\n]*, in the ship", h.Run("reload", "wait 2", "state"));
        Assert.Equal(id, Jars.Single().Peg);
        var again = Store.All.Values.Single();
        Assert.Equal((id, name, coat, 0.37f, 0.55f, 3), (again.Id, again.Name, again.Coat, again.Food, again.Health, again.Bags));
    }

    [Fact]
    public void OneLeftAtTheCompanyIsThereAgainWithItsJarAfterLandingElsewhereAndReloadingUntilTheCrewIsFired()
    {
        using var h = new Host(Full, "--with", "companymod");
        h.Run("type buy jar", "type buy jar", "land company");
        Jar jar = Jars[0], full = Jars[1];
        var (inIt, coat) = (full.Peg, Store.Get(full.Peg).Coat);
        var p = Open(h, jar, 15, -5);
        var (id, name) = (p.Data.Id, p.Data.Name);
        Grab(h, full);
        h.Run("goto 12 -12", "press q");   // and a full jar left lying there
        Assert.Contains(name + " is staying at the Company", h.Run("leave"));

        h.Run("land", "wait 4");
        Assert.Empty(Out);   // it doesn't follow
        Assert.Empty(Jars);

        foreach (var first in new[] { "leave", "reload" })
        {
            Assert.Contains(name + " is still at the Company, with its jar", h.Run(first, "land company", "wait 4"));
            var back = Out.Single();
            jar = Jars.Single(j => j.Peg == -1);
            Assert.Equal((id, jar.NetworkObjectId, id), (back.Data.Id, back.JarId, jar.HomeOf));
            Assert.Equal(inIt, Jars.Single(j => j != jar).Peg);
            Assert.Equal(coat, Store.Get(inIt).Coat);
            h.Run("leave");
        }

        h.Run("fired", "land company", "wait 4");
        Assert.Empty(Out);
        Assert.Empty(Jars);
        Assert.Empty(Store.All);
    }

    // PutAwayWhenLeaving: its own empty jar first, however far it is; then the nearest go into jars that are nobody's
    // home before one that is another's; a wild one isn't put away; without a jar left, it stays behind. Once each.
    [Fact]
    public void PuttingAwayUsesItsOwnJarFirstThenOnesThatAreNobodysHomeAndLeavesTheRest()
    {
        using var h = new Host("[Jar]\nPutAwayWhenLeaving = true\n");
        h.Run("type buy jar", "type buy jar", "type buy jar", "land");
        var js = Jars;
        Jar own = js[0], others = js[1], free = js[2];
        Assert.All(js, j => Assert.Equal(-1, j.Peg));
        Pegasus At(float x, Jar j = null) => Net.LetOut(Store.New(), new Vector3(x, 0f, 5f), 0f, j);
        var far = At(-90f, own);
        others.HomeOf = Store.New().Id;   // home of one that isn't out here
        var wild = At(8f);
        wild.Data.Wild = true;
        Pegasus near = At(20f), mid = At(50f), last = At(85f);

        var o = h.Run("leave");
        Assert.Equal((far.Data.Id, near.Data.Id, mid.Data.Id), (own.Peg, free.Peg, others.Peg));
        Assert.Equal(3, Count(o, " was put away as the ship left"));
        Assert.Equal(1, Count(o, last.Data.Name + " was left behind"));
        Assert.Equal(1, Count(o, wild.Data.Name + " was left behind"));
        Assert.False(Store.All.ContainsKey(last.Data.Id) || Store.All.ContainsKey(wild.Data.Id));
        Assert.Empty(Out);
    }

    // Saving happens only in orbit: what is in a jar is kept (its flags cleared), as is what stays at the Company or
    // lies there in a jar; the rest is forgotten. An empty jar keeps its home only while that pegasus is kept.
    [Fact]
    public void SavingInOrbitKeepsWhatIsInAJarOrMarkedAndAnEmptyJarKeepsOnlyAKeptHome()
    {
        using var h = new Host(Full);
        h.Run("type buy jar", "type buy jar", "type buy jar", "land");
        var js = Jars;
        Jar full = js[0], home = js[1], forgot = js[2];
        var inJar = Store.Get(full.Peg);
        inJar.Stays = inJar.Kept = true;
        var stays = Store.Get(home.Peg);
        var gone = Store.Get(forgot.Peg);
        stays.Stays = true;
        home.Set(-1, null); home.HomeOf = stays.Id;
        forgot.Set(-1, null); forgot.HomeOf = gone.Id;
        var kept = Store.New();
        kept.Kept = true;

        h.Run("save");
        Assert.Equal("", Store.OnDisk());   // not while landed
        Assert.Equal(4, Store.All.Count);

        h.Run("leave", "reload", "wait 2");
        Assert.Equal(new[] { inJar.Id, kept.Id, stays.Id }.OrderBy(k => k), Store.All.Keys.OrderBy(k => k));
        Assert.False(Store.All[inJar.Id].Stays || Store.All[inJar.Id].Kept);
        Assert.True(Store.All[stays.Id].Stays && Store.All[kept.Id].Kept);
        Assert.Equal(new[] { (-1, 0), (-1, stays.Id), (inJar.Id, 0) }, Jars.Select(j => (j.Peg, j.HomeOf)).OrderBy(x => x));
    }

    // At the Company each staying pegasus is let out once a visit, and not at all if it is already there (here in a
    // jar); leaving, it isn't put away. Being fired keeps them when the other mod keeps scrap (read from its config
    // each time), and not otherwise.
    [Fact]
    public void AtTheCompanyEachComesBackOnceUnlessAlreadyThereAndFiringKeepsThemOnlyWithKeepScrap()
    {
        using var h = new Host(Full + "PutAwayWhenLeaving = true\n", "--with", "companymod");
        h.Run("type buy jar", "type buy jar", "wait 2");
        var (full, empty) = (Jars[0], Jars[1]);
        empty.Set(-1, null);
        var inJar = Store.Get(full.Peg);
        inJar.Stays = true;
        var left = Store.New();
        left.Stays = true; left.X = 20f; left.Z = 10f;

        var o = h.Run("land company", "wait 4");
        Assert.Equal(1, Count(o, " is still at the Company"));
        Assert.Equal(left.Id, Out.Single().Data.Id);
        Assert.False(inJar.Stays);
        Assert.InRange(Vector3.Distance(new Vector3(20f, 0f, 10f), Out.Single().Home), 0f, 0.01f);
        h.Run("wait 5");
        Assert.Single(Out);

        h.Run("leave");
        Assert.Equal(-1, empty.Peg);
        Assert.True(Chainloader.PluginInfos["solnebex.companyrnd"].Instance.Config.TryGetEntry("Getting fired", "KeepScrap", out ConfigEntry<bool> keep));
        keep.Value = true;
        h.Run("fired");
        Assert.True(Store.All[left.Id].Stays);
        keep.Value = false;
        h.Run("fired");
        Assert.False(Store.All.ContainsKey(left.Id));
        Assert.True(Store.All.ContainsKey(inJar.Id));
    }
}
