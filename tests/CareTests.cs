/*
 * Tests of a tame pegasus's wandering, food, hay and health. Each test runs in a fresh Host built
 * from config text and a seed, and drives it with scripted commands through Run, whose screen and
 * state text the asserts then read. Most tests first buy and let out a jar so that Tame finds
 * exactly one non-wild pegasus. They then read its Data, Mind and rider fields, or static state in
 * Care, Haynet, Hazard and Store. Until steps Frames one at a time for tests that wait on a
 * condition, with an optional check after each step. Shared settings changed mid-test, such as
 * CrewCanHurt or the time speed multiplier, are set back before the test goes on.
 */
using System.Linq;
using PegasusMod;
using UnityEngine;
using Xunit;

// Jobs 4, 7 and 8: wandering, food and the haynet, health; and the rules under them.
public class CareTests
{
    /// <summary>
    /// Base config that the pegasus tests start from; tests append their own sections to it, which
    /// is why it ends with a newline.
    /// </summary>
    const string Full = "[Jar]\nNewJarsHaveAPegasus = true\n";

    /// <summary>
    /// Single throws unless exactly one pegasus has data and isn't wild, so a test calling this
    /// must have let out one tame pegasus and no second one.
    /// </summary>
    static Pegasus Tame => Pegasus.All.Single(p => p.Data != null && !p.Data.Wild);

    /// <summary>
    /// Builds a goto command to a spot 2 m on the pegasus's -x side at its current z, read at the
    /// time of the call.
    /// </summary>
    static string Near(Pegasus p) => $"goto {p.transform.position.x - 2f} {p.transform.position.z}";

    // With seed 0, "buy ...", then "buy jar": the jar lies where this walk can grab it.
    static readonly string[] GrabJar = { "land", "look 90", "hold w 1.3", "face jar", "press e" };

    // Until done, at most this many simulated seconds; each frame is checked.
    static bool Until(System.Func<bool> done, float seconds, System.Action each = null)
    {
        // The frame count is truncated, so a leftover part frame is never stepped; done is asked
        // before each step and once more after the last, so a condition reached on the final frame
        // still passes.
        for (int n = (int)(seconds / Frames.Dt); n > 0; n--)
        {
            if (done()) return true;
            Frames.Step();
            // The callback runs after the step, so its asserts see each frame's new state.
            each?.Invoke();
        }
        return done();
    }

    [Fact]
    public void LeftAloneItWandersRoundItsJarOutOfHazardsAndGoesBackToIt()
    {
        using var h = new Host(Full + "[Wandering]\nReturnAfterAtLeast = 20\nReturnAfterAtMost = 25\nWaitAtJar = 3\n", "--seed", "2");
        // (-21, 24) lies beside the quicksand that the hazard test centres at (-26, 0, 24).
        h.Run("type buy jar", "land", "face jar", "hold w 1", "face jar", "press e", "goto -21 24", "look 270", "press lmb");
        var p = Tame;
        var jar = Object.FindObjectsOfType<Jar>().Single();
        var sand = Object.FindObjectOfType<QuicksandTrigger>().GetComponent<Collider>().bounds;
        // Let out into the quicksand, it gets out of it first.
        bool Over() => sand.Contains(new Vector3(p.transform.position.x, sand.center.y, p.transform.position.z));
        Assert.True(Over());
        Assert.True(Until(() => !Over(), 3f));
        Assert.Contains("Food 100%    Health 100%", h.Run("look 0", "press scan"));
        float far = 0f;
        bool flew = false, walked = false;
        for (int back = 1; back <= 3; back++)
        {
            // Each pass waits up to 60 s for one more return, while the callback checks every
            // frame of the wander for hazards and records how it moved.
            Assert.True(Until(() => p.Mind.Returns >= back, 60f, () =>
            {
                var at = p.transform.position;
                far = Mathf.Max(far, Vector3.Distance(at, jar.transform.position));
                flew |= p.Air;
                walked |= !p.Air && p.Vel.magnitude > 1f;
                Assert.False(sand.Contains(at + Vector3.up * 0.1f), "in the quicksand at " + at);
                Assert.True(at.y > -1f, "in the pit at " + at);
            }));
            // At each return it stands exactly on the jar, not merely near it.
            Assert.Equal(jar.transform.position, p.transform.position);
        }
        // Across the three wanders it must both fly and walk faster than 1 m/s, and get between 10
        // and 40 m from the jar.
        Assert.True(flew && walked && far > 10f && far <= 40f, $"flew {flew}, walked {walked}, {far} m out");
    }

    [Fact]
    public void RiddenItHungersUntilItWontBeRiddenAndCarrotsAndTheHaynetFeedIt()
    {
        using var h = new Host(Full + "[Food and health]\nRidingHunger = 100\n", "--seed", "0");
        h.Run("type buy carrot", "type buy jar");
        h.Run(GrabJar);
        h.Run("goto -4 -20", "look 180", "press lmb", "face pegasus", "press e", "hold jump 2");
        var p = Tame;
        float was = p.Data.Food;
        Assert.Matches(@"\[screen\] Food \d+%    Health 100%", h.Run("wait 6"));
        // Six seconds of riding take about 0.1 off food, allowed between 0.09 and 0.11.
        Assert.InRange(was - p.Data.Food, 0.09f, 0.11f);
        // Spent in the air, it keeps its rider until it has glided down.
        Assert.True(Until(() => p.Rider < 0, 80f));
        Assert.False(p.Air);
        // Food is at zero once it drops its rider, and the player is then at ground height.
        Assert.Equal(0f, p.Data.Food, 2);
        Assert.InRange(World.Player.transform.position.y, -0.1f, 0.5f);
        Assert.Contains("It's too hungry to be ridden", h.Run("face pegasus", "press e"));
        Assert.Equal(-1, p.Rider);

        h.Run("goto ship", "look 90", "hold w 1.1", "face item", "press e");
        Assert.Contains("holding Carrot", h.Run("state"));
        h.Run(Near(p), "face pegasus");
        was = p.Data.Food;
        // One carrot fed with lmb raises food by about 0.1 (0.095 to 0.11).
        h.Run("press lmb", "wait 2");
        Assert.InRange(p.Data.Food - was, 0.095f, 0.11f);

        Assert.Contains("The haynet on the outside of the ship is now full. It cost $50.", h.Run("type buy hay"));
        Assert.Contains("credits 800", h.Run("state"));
        Assert.Equal(1f, Haynet.Hay);
        // It eats what it needs (was keeps its food until it eats), and the rest stays in the net.
        Assert.True(Until(() => Haynet.Hay < 1f || (was = p.Data.Food) < 0f, 120f));
        Assert.True(p.Data.Food > 0.99f);
        // For example, if food stood at 0.1 after the carrot, it takes 0.9 from the full net to
        // reach 1 and leaves 0.1, so the hay left matches was.
        Assert.Equal(was, Haynet.Hay, 2);
    }

    [Fact]
    public void ItSharesItsRidersHurtsHealsAndDyingInTheAirLandsItsRiderAndDropsItsLoad()
    {
        using var h = new Host(Full, "--seed", "0");
        h.Run("type buy saddlebag", "type buy jar");
        h.Run(GrabJar);
        h.Run("goto 0 20", "press lmb", "goto ship", "look 90", "hold w 1.1", "face item", "press e");
        var p = Tame;
        h.Run(Near(p), "face pegasus", "press lmb", "wait 3", "goto ship", "face item", "hold w 0.4", "face item", "press e");
        h.Run(Near(p), "face pegasus", "press b", "wait 1");
        Assert.Single(p.Bagged);
        // With no rider, a hurt command leaves the pegasus untouched; once it is ridden, the same
        // 10 takes 0.1 off its health.
        h.Run("hurt 10");
        Assert.Equal(1f, p.Data.Health);
        h.Run(Near(p), "face pegasus", "press e", "hurt 10");
        Assert.Equal(0.9f, p.Data.Health, 3);
        // 24 s at 5% a minute heals 0.02, so 0.9 rises to about 0.92.
        h.Run("wait 24");
        Assert.InRange(p.Data.Health, 0.915f, 0.925f);                   // heals 5% a minute
        // Two 49-point hurts after climbing for 3 s leave it dying in the air with player 0 still
        // riding.
        Assert.Contains("Health 5", h.Run("hold jump 3", "hurt 49", "hurt 49"));
        Assert.True(p.Dying && p.Air && p.Rider == 0);
        var id = p.Data.Id;
        // On every frame it must still have its rider or be on the ground, so the rider is set
        // down only after it has landed.
        Assert.True(Until(() => p.Dead, 45f, () => Assert.True(p.Rider == 0 || !p.Air)));
        Assert.InRange(World.Player.transform.position.y, -0.1f, 0.5f);
        Assert.False(World.Player.isPlayerDead);
        var left = h.Run("state");
        // The shovel and saddlebag it carried are left in the world as items worth 0.
        Assert.Matches(@"Item Shovel at \([^)]*\): value 0, weight 1.08\r?\n", left);
        Assert.Matches(@"Item Saddlebag at \([^)]*\): value 0, weight 1.03\r?\n", left);
        // Its record leaves Store at once, and after the ship leaves, its name is gone from what
        // Store.OnDisk returns too.
        Assert.False(Store.All.ContainsKey(id));
        h.Run("goto ship", "leave");
        Assert.DoesNotContain(p.Data.Name, Store.OnDisk());
    }

    [Fact]
    public void HazardChecksKnowTheMoonsTriggers()
    {
        using var h = new Host();
        h.Run("land");
        Vector3 sand = new(-26f, 0f, 24f), pit = new(40f, 0f, 30f), open = new(-10f, 0f, 40f);
        // This moon has three hazard triggers; the end of the test takes two of them out of the
        // count.
        Assert.Equal(3, Hazard.Count);
        Assert.True(Hazard.Safe(open) && Hazard.SafeStep(open) && Hazard.SafeAir(open + Vector3.up * 8f));
        Assert.False(Hazard.Safe(sand) || Hazard.SafeStep(sand) || Hazard.SafeAir(sand + Vector3.up * 2f));
        Assert.False(Hazard.Safe(new Vector3(-20.6f, 0f, 24f)));   // 1.4 m from its edge
        Assert.True(Hazard.GroundBelow(open + Vector3.up * 20f, out var g) && g.y == 0f);
        Assert.False(Hazard.GroundBelow(pit + Vector3.up * 20f, out _));
        Assert.False(Hazard.SafeStep(pit) || Hazard.SafeAir(pit + Vector3.up * 10f));
        Assert.True(Hazard.SafeFlight(new Vector3(20f, 5f, 30f), new Vector3(20f, 5f, 60f), 8f));
        Assert.False(Hazard.SafeFlight(new Vector3(30f, 5f, 30f), new Vector3(50f, 5f, 30f), 8f));
        Assert.True(Hazard.SafeWalk(new[] { open, open + Vector3.right * 7.5f }));
        Assert.False(Hazard.SafeWalk(new[] { new Vector3(-14f, 0f, 24f), new Vector3(-32f, 0f, 24f) }));
        // Over the quicksand, a 2 m height comes back as 2.5, while over open ground Over gives
        // the ground's own height, 0.
        Assert.Equal(2.5f, Hazard.Over(sand, 2f), 3);
        Assert.Equal(open.y, Hazard.Over(open, 2f));
        // Picks round the quicksand land only where it is safe, and inside 0.9 of the distance.
        for (int i = 0; i < 200; i++)
            if (Mind.Pick(sand, sand, 12f, out _) is Vector3 to)
                Assert.True(Hazard.SafeAir(to) && Vector3.Distance(to, sand) <= 10.8f, "picked " + to);
        // Water one is already in, and out-of-bounds triggers switched off when the round starts, don't count.
        var q = Object.FindObjectOfType<QuicksandTrigger>();
        q.isWater = q.isInsideWater = true;
        Object.FindObjectOfType<OutOfBoundsTrigger>().disableWhenRoundStarts = true;
        // After Forget the count is taken again: the quicksand now counts as water one is already
        // in and the out-of-bounds trigger as off, which leaves one hazard.
        Hazard.Forget();
        Assert.Equal(1, Hazard.Count);
    }

    [Fact]
    public void FoodRatesFollowRiderLoadAirGroundAndCompany()
    {
        using var h = new Host(Full, "--seed", "2");
        h.Run("type buy jar", "land", "face jar", "hold w 1", "face jar", "press e", "goto 0 20", "press lmb");
        var p = Tame;
        var day = TimeOfDay.Instance;
        // At time speed 1 a trip lasts 600 s; a multiplier of 0 still gives a finite 700 s.
        Assert.Equal(600f, Care.TripSeconds);
        // Grazing gains half the food bar over a 600 s trip.
        Assert.Equal(0.5f / 600f, Care.FoodRate(p), 6);            // grazing
        day.globalTimeSpeedMultiplier = 0.05f;
        Assert.Equal(7200f, Care.TripSeconds);
        day.globalTimeSpeedMultiplier = 0f;
        Assert.Equal(700f, Care.TripSeconds);
        day.globalTimeSpeedMultiplier = 1f;
        p.Air = true;
        Assert.Equal(-0.02f / 60f, Care.FoodRate(p), 6);           // idle in the air
        p.Air = false;
        StartOfRound.Instance.currentLevel.sceneName = World.Company;
        Assert.Equal(-0.02f / 60f, Care.FoodRate(p), 6);           // no grazing at the Company
        StartOfRound.Instance.currentLevel.sceneName = "Level1Experimentation";
        h.Run("face pegasus", "press e");
        Assert.Equal(-0.12f / 60f, Care.FoodRate(p), 6);
        // carryWeight counts 105 lb per unit over a base of 1, so 1 + 200/105 stands for 200 lb.
        World.Player.carryWeight = 1f + 200f / 105f;
        Assert.Equal(-0.24f / 60f, Care.FoodRate(p), 6);           // twice as fast at 200 lb
        World.Player.carryWeight = 1f;
        p.Data.Wild = true;
        Assert.Equal(0f, Care.FoodRate(p));
        p.Data.Wild = false;
        // Warnings at 25% and 10% for its rider; no healing at half full; nothing changes in orbit.
        p.Data.Food = 0.2501f;
        // Each food value is set just above its threshold: ridden, it loses 0.12 a minute, so half
        // a second takes 0.001 and 0.2501 ends at 0.2491, under 25%.
        Assert.Contains("It's getting hungry (25% left)", h.Run("wait 0.5"));
        p.Data.Food = 0.1001f;
        Assert.Contains("It's very hungry (10% left)", h.Run("wait 0.5"));
        p.Data.Food = 0.5f;
        p.Data.Health = 0.5f;
        h.Run("wait 30");
        Assert.Equal(0.5f, p.Data.Health, 4);
        p.Data.Food = 0.9f;
        StartOfRound.Instance.inShipPhase = true;
        h.Run("wait 10");
        Assert.Equal(0.9f, p.Data.Food);
        Assert.Equal(0.5f, p.Data.Health);
    }

    [Fact]
    public void HayWordsAnswersAndRefusals()
    {
        // IsHay accepts hay alone or after buy, with a count, in any case, with outer spaces and a
        // trailing !, and refuses other words, extra words, an empty string and null.
        foreach (var yes in new[] { "hay", "buy hay", "Buy 2 Hay!", " HAY " }) Assert.True(Haynet.IsHay(yes), yes);
        foreach (var no in new[] { "hay bale", "buy", "buy hay now", "haystack", "", null }) Assert.False(Haynet.IsHay(no), no);
        using var h = new Host();
        Assert.Contains("You can only buy hay after landing", h.Run("type buy hay"));
        Assert.Contains("* Hay (fills the haynet)  //  Price: $50", h.Run("type store"));
        h.Run("land");
        var term = Object.FindObjectOfType<Terminal>();
        term.groupCredits = 40;
        // With 40 of the 50 credits needed, the purchase is refused and the net stays empty.
        Assert.Contains("You don't have enough credits. Hay costs $50, and you have $40.", h.Run("type hay"));
        Assert.Equal(0f, Haynet.Hay);
        term.groupCredits = 1000;
        h.Run("type hay");
        // After one $50 purchase from 1000 credits, a second is refused as full and not charged,
        // leaving 950.
        Assert.Contains("The haynet is already full.", h.Run("type buy hay"));
        Assert.Equal(950, term.groupCredits);
        Assert.Contains("There was no", h.Run("type hay please"));
        // Leaving the moon empties the net.
        h.Run("leave");
        Assert.Equal(0f, Haynet.Hay);
    }

    [Fact]
    public void OnlyItsRidersOwnHitsHurtIt()
    {
        using var h = new Host(Full, "--seed", "2");
        h.Run("type buy jar", "land", "face jar", "hold w 1", "face jar", "press e", "goto 0 20", "press lmb", "face pegasus", "press e");
        var p = Tame;
        // A crew hit lowers the player's health on screen but not the pegasus's while CrewCanHurt
        // is off.
        Assert.Contains("Health 90", h.Run("hurt 10 crew"));
        Assert.Equal(1f, p.Data.Health);
        // CrewCanHurt is a shared setting, so it is set back to false before the test goes on.
        Plugin.C.CrewCanHurt.Value = true;
        h.Run("hurt 10 crew");
        Assert.Equal(0.9f, p.Data.Health, 3);
        Plugin.C.CrewCanHurt.Value = false;
        // Hurt to nothing on the ground, it dies at once; a dead one takes no more.
        h.Run("hurt 45", "hurt 45");
        Assert.True(p.Dead);
        Assert.Equal(-1, p.Rider);
        // Hurting a dead pegasus leaves its health at 0.
        Care.Hurt(p, 0.5f);
        Assert.Equal(0f, p.Data.Health);
    }
}
