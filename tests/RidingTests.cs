/*
 * Lets a tame pegasus out beside the player on a landed moon and rides it through the commands.
 * Each stage checks speed, height, stamina and bar width, then the tests cover the refusals and
 * what ends a ride. Settings turn off wild spawns and set FlyingSeconds to 20, which the stamina
 * figures below depend on. Riding disables the player's own move input, and every way off must
 * restore it.
 */
using System.Linq;
using System.Text.RegularExpressions;
using PegasusMod;
using UnityEngine;
using Xunit;

// Riding: getting on, galloping, flying on stamina, getting off, and what takes a rider off.
public class RidingTests
{
    const string Settings = "[Wild pegasi]\nChanceOnSafestMoons = 0\nChanceOnRiskiestMoons = 0\n[Riding]\nFlyingSeconds = 20\n";

    // Landed, standing at (20, 20) facing north, with a tame one let out 2.5 m ahead.
    static Pegasus Out(Host h)
    {
        h.Run("land", "goto 20 20", "look 0");
        var p = Net.LetOut(Store.New(), World.GroundAt(20f, 22.5f), 0f, null);
        h.Run("wait 0.1");
        return p;
    }

    /// <summary>
    /// Takes the narrowest 10-pixel-high texture on screen, so widths 300 and 240 give 240.
    /// </summary>
    static int Bar(string screen) => Regex.Matches(screen, @"\[texture (\d+)x10\]").Select(m => int.Parse(m.Groups[1].Value)).Min();

    [Fact]
    public void GetOnGallopFlyHoverGlideDownWhenSpentLandAndGetOff()
    {
        using var h = new Host(Settings);
        var p = Out(h);
        var me = World.Player;
        Assert.Contains("[tip] Ride : [E]", h.Run("face pegasus"));
        Assert.Contains("Jump: take off / rise", h.Run("press e"));
        Assert.Equal(me, p.RiderPlayer);
        Assert.True(me.disableMoveInput);

        h.Run("hold w 0.5");
        var early = p.Vel.magnitude;
        h.Run("hold w 2");
        Assert.InRange(early, 1f, 6f);
        // Half a second of W reaches only 1 to 6 m/s, while two more seconds bring it to run
        // speed, still on the ground.
        Assert.InRange(p.Vel.magnitude, Riding.RunSpeed(me) - 0.5f, Riding.RunSpeed(me) + 0.1f);
        Assert.False(p.Air);

        var o = h.Run("hold jump 3");
        Assert.True(p.Air);
        Assert.InRange(p.transform.position.y, 10f, 30f);
        // Three of the 20 flying seconds spend 0.15, leaving about 0.85. The bar's 225 to 270 is
        // that 0.75 to 0.9 range times 300.
        Assert.InRange(p.Stamina, 0.75f, 0.9f);
        Assert.InRange(Bar(o), 225, 270);
        // with no keys it slows to a hover
        h.Run("wait 3");
        var y = p.transform.position.y;
        h.Run("wait 1");
        Assert.InRange(p.transform.position.y - y, -0.2f, 0.2f);
        Assert.InRange(p.Vel.magnitude, 0f, 0.2f);
        // Getting off is refused in the air, and the rider stays on.
        Assert.Contains("Land first", h.Run("press e"));
        Assert.Equal(me, p.RiderPlayer);
        // spent, it glides down and lands
        h.Run("wait 14");
        Assert.True(p.Air);
        Assert.Equal(0f, p.Stamina);
        Assert.True(p.Vel.y < -3f);
        h.Run("wait 8");
        Assert.False(p.Air);
        Assert.InRange(p.transform.position.y, -0.05f, 0.05f);

        h.Run("press e");
        Assert.Equal(-1, p.Rider);
        Assert.False(me.disableMoveInput);
        Assert.InRange(Vector3.Distance(me.transform.position, p.transform.position), 1f, 3f);
        h.Run("wait 1");
        // The rider is down within a second, and getting off at ground level costs no health.
        Assert.InRange(me.transform.position.y, 0f, 0.2f);
        Assert.Equal(100, me.health);
    }

    [Fact]
    public void NobodyGetsOnOneThatIsHungryRestingOrRidden()
    {
        using var h = new Host(Settings);
        var p = Out(h);
        var me = World.Player;
        // Food, RestUntil and another rider are each set and cleared in turn, so only one refusal
        // applies at a time.
        p.Data.Food = 0.01f;
        Assert.Contains("It's too hungry to be ridden", h.Run("face pegasus", "press e"));
        p.Data.Food = 1f;
        p.RestUntil = Time.time + 30f;
        Assert.Contains("Give it a moment to calm down", h.Run("face pegasus", "press e"));
        p.RestUntil = 0f;
        var friend = World.Join(1);
        p.SetRider((int)friend.playerClientId);
        Assert.DoesNotContain("Ride", h.Run("face pegasus", "press e"));
        Assert.Equal(friend, p.RiderPlayer);
        // and nobody in the ship
        me.isInHangarShipRoom = true;
        Assert.False(Riding.CanMount(me, p));
    }

    [Fact]
    public void GettingOffIsOnlyWhenLowAndPutsYouBesideIt()
    {
        using var h = new Host(Settings);
        var p = Out(h);
        var me = World.Player;
        // A 0.2 s jump lifts it only 0.3 to 3 m, low enough that E still lets the rider off
        // without harm.
        h.Run("face pegasus", "press e", "hold jump 0.2");
        Assert.True(p.Air);
        Assert.InRange(p.transform.position.y, 0.3f, 3f);
        h.Run("press e");
        Assert.Equal(-1, p.Rider);
        Assert.InRange(Vector3.Distance(me.transform.position, p.transform.position), 1f, 4f);
        h.Run("wait 1");
        Assert.InRange(me.transform.position.y, 0f, 0.2f);
        Assert.Equal(100, me.health);
    }

    [Fact]
    public void TheFoxsTongueOrATeleportTakesTheRiderOff()
    {
        using var h = new Host(Settings);
        var p = Out(h);
        var me = World.Player;
        h.Run("face pegasus", "press e");
        // a fox about, not dragging anyone, then with its tongue round the rider
        var fox = new GameObject("Fox").AddComponent<BushWolfEnemy>();
        fox.transform.position = new Vector3(30f, 0f, 30f);
        // The fox holds the player as its target, but the rider comes off within half a second
        // only once dragging is true.
        fox.draggingPlayer = me;
        h.Run("wait 0.5");
        Assert.Equal(me, p.RiderPlayer);
        fox.dragging = true;
        h.Run("wait 0.5");
        Assert.Equal(-1, p.Rider);
        Assert.False(me.disableMoveInput);
        fox.dragging = false;

        h.Run("face pegasus", "press e");
        Assert.Equal(me, p.RiderPlayer);
        // Teleporting the rider by goto ends the ride and leaves them where they were sent.
        h.Run("goto 0 30");
        Assert.Equal(-1, p.Rider);
        Assert.False(me.disableMoveInput);
        Assert.InRange(Vector3.Distance(me.transform.position, new Vector3(0f, 0f, 30f)), 0f, 0.3f);
    }
}
