/*
 * Forces wild spawns on and checks that each landing brings one wild pegasus. It then covers
 * jumping on, bucking, the climb to the throw height, the throw and its fall damage, and bailing
 * out low. It also covers taming by a roll or by a carrot. Always sets tame chances to 0 and both
 * throw heights to 24, so every jump-on ends in a throw from exactly 24 m. Wild.Chance and
 * Wild.TameChance are also checked directly with worked inputs.
 */
using System.Globalization;
using System.Linq;
using PegasusMod;
using Unity.Netcode;
using UnityEngine;
using Xunit;

// Wild pegasi: one turning up on landing, jumping on, the bucking, the climb and the throw, and taming.
public class WildTests
{
    // Always one; no try tames it, and it throws from 24 m, a fall that hurts but doesn't kill.
    const string Always = "[Wild pegasi]\nChanceOnSafestMoons = 100\nChanceOnRiskiestMoons = 100\nTameChance = 0\n" +
        "TameChanceAfterEachThrow = 0\nThrowHeightAtLeast = 24\nThrowHeightAtMost = 24\n";

    // Lands, and walks up to the wild one that came.
    static Pegasus LandBesideIt(Host h)
    {
        Assert.Contains("A wild pegasus is on 41 Experimentation", h.Run("land"));
        var w = Pegasus.All.Single();
        var at = w.transform.position;
        // Stands 3 m east of it, in the invariant culture so the coordinates read back.
        h.Run(string.Format(CultureInfo.InvariantCulture, "goto {0} {1}", at.x + 3f, at.z));
        return w;
    }

    [Fact]
    public void AWildOneComesOnLandingThenBucksClimbsAndThrowsItsRider()
    {
        using var h = new Host(Always);
        var w = LandBesideIt(h);
        var me = World.Player;
        Assert.True(w.Data.Wild);
        Assert.False(w.Air);
        Assert.InRange(w.transform.position.y, -0.05f, 0.05f);
        // however often the landing runs, that day brings no second one
        Wild.Landed();
        h.Run("wait 0.5");
        Assert.Single(Pegasus.All);

        Assert.Contains("[tip] Jump on : [E]", h.Run("face pegasus"));
        Assert.Contains("Hold on!", h.Run("press e", "wait 1"));
        Assert.Equal(me, w.RiderPlayer);
        // With a tame chance of 0, the jump-on goes straight into Throws and the buck animation,
        // still on the ground.
        Assert.Equal(Breaking.Throws, w.Break);
        Assert.Equal("buck", w.Anim.Current);
        Assert.False(w.Air);
        // climbing, past the height where you can still jump off
        Assert.Contains("It's too high to jump off now", h.Run("wait 2.5", "press e"));
        Assert.Equal(me, w.RiderPlayer);
        // Both throw heights at 24 make the top exactly 24, and after 2.5 s it is between 10 and
        // 24 m up.
        Assert.Equal(24f, w.BreakTop);
        Assert.InRange(w.transform.position.y, 10f, 24f);

        // Within eight more seconds the rider is thrown. A try is counted, the pegasus stays wild
        // and riderless, and its 3 to 15 s rest blocks another mount.
        var o = h.Run("wait 8", "state");
        Assert.Contains("rider none, bags 0/0, tries 1, breaking None", o);
        Assert.True(w.Data.Wild);
        Assert.InRange(w.RestUntil - Time.time, 3f, 15f);
        Assert.False(Riding.CanMount(me, w));
        // thrown from the top: they fell to the ground, and the game's fall damage hurt them
        Assert.False(me.disableMoveInput);
        Assert.InRange(me.transform.position.y, 0f, 0.5f);
        Assert.InRange(me.health, 1, 99);
    }

    [Fact]
    public void JumpingOffWhileItIsLowIsNoTryButItNeedsARest()
    {
        using var h = new Host(Always);
        var w = LandBesideIt(h);
        h.Run("face pegasus", "press e");
        // While it is still low the rider may bail, which counts no try but sets a rest of over 10
        // s.
        Assert.True(Wild.CanBail(w));
        h.Run("press e");
        Assert.Equal(-1, w.Rider);
        Assert.Equal(Breaking.None, w.Break);
        Assert.Equal(0, w.Data.Tries);
        Assert.False(World.Player.disableMoveInput);
        Assert.True(w.RestUntil > Time.time + 10f);
        Assert.Contains("Give it a moment to calm down", h.Run("face pegasus", "press e"));
        Assert.Equal(-1, w.Rider);
    }

    [Fact]
    public void TheChanceSpreadsOverTheRiskLevelsAndMoonChancesReplaceIt()
    {
        // D gives the safest chance and S+++ the riskiest. B, two of seven steps up, gives 3 + 12
        // × 2/7 ≈ 6.43, and an unknown grade gives the midpoint, 9.
        Assert.Equal(3f, Wild.Chance("1 Test", "D", "", 3, 15), 3);
        Assert.Equal(15f, Wild.Chance("1 Test", "S+++", "", 3, 15), 3);
        Assert.Equal(3f + 12f * 2f / 7f, Wild.Chance("1 Test", "B", "", 3, 15), 3);
        Assert.Equal(9f, Wild.Chance("1 Test", "Unknown", "", 3, 15), 3);
        // by name without its number or case, a % allowed, and pairs that don't read skipped
        Assert.Equal(10f, Wild.Chance("41 Experimentation", "B", "March: 0, experimentation:10", 3, 15), 3);
        Assert.Equal(0f, Wild.Chance("61 March", "B", "March: 0%, experimentation:10", 3, 15), 3);
        // "lots" and ":5" do not read, while "61 MARCH : 7 %" matches March and gives 7.
        Assert.Equal(7f, Wild.Chance("61 March", "B", "March: lots, :5, 61 MARCH : 7 %", 3, 15), 3);
        // A moon not named in the list falls back to its risk level, here D's 3.
        Assert.Equal(3f, Wild.Chance("8 Titan", "D", "March: 0, nonsense, :5", 3, 15), 3);
    }

    [Fact]
    public void NoneComesAtTheCompanyOrWhereMoonChancesSaysNone()
    {
        using var h = new Host("[Wild pegasi]\nChanceOnSafestMoons = 100\nChanceOnRiskiestMoons = 100\nMoonChances = Experimentation: 0%\n");
        // The company moon gets none at 100%, and Experimentation gets none through its 0% entry.
        // Vow has no entry, so it uses the 100%.
        h.Run("land gordion", "wait 1", "leave", "land experimentation", "wait 1");
        Assert.Empty(Pegasus.All);
        Assert.Contains("A wild pegasus is on 56 Vow", h.Run("leave", "land vow"));
        Assert.Single(Pegasus.All);
    }

    [Fact]
    public void TheTameChanceGrowsWithEachThrowAndARollUnderItTames()
    {
        using var h = new Host("[Wild pegasi]\nChanceOnSafestMoons = 0\nChanceOnRiskiestMoons = 0\n");
        h.Run("land");
        var me = World.Player;
        // The chance is 0.25 with no throws, 0.40 after one, and 1 after nine or twenty.
        Assert.Equal(0.25f, Wild.TameChance(0), 4);
        Assert.Equal(0.40f, Wild.TameChance(1), 4);
        Assert.Equal(1f, Wild.TameChance(9), 4);
        Assert.Equal(1f, Wild.TameChance(20), 4);

        var w = Wild.Appear();
        // A roll of 0.26 is above 0.25, so it bucks, and the bail below ends that ride.
        Wild.JumpedOn(w, me, 0.26f);
        Assert.True(w.Data.Wild);
        Assert.Equal(Breaking.Throws, w.Break);
        Net.Act("bail", w.Id);
        // after one throw a roll of 0.39 is under its 40%
        w.Data.Tries = 1;
        // Clearing the rest lets it be jumped on again at once.
        w.RestUntil = 0f;
        Wild.JumpedOn(w, me, 0.39f);
        Assert.False(w.Data.Wild);
        // Taming sets tries back to 0, stops the breaking and keeps the rider on.
        Assert.Equal(0, w.Data.Tries);
        Assert.Equal(Breaking.None, w.Break);
        Assert.Equal(me, w.RiderPlayer);
        Assert.Contains(w.Data.Name + " was tamed", h.S.Said());
    }

    [Fact]
    public void ACarrotTamesAWildOneAtOnce()
    {
        using var h = new Host(Always);
        var w = LandBesideIt(h);
        var me = World.Player;
        // The carrot is placed 1 m behind the player in the props container and spawned on the
        // network so it can be picked up.
        var carrot = Object.Instantiate(Carrot.Item.spawnPrefab, me.transform.position + Vector3.back,
            Quaternion.identity, StartOfRound.Instance.propsContainer);
        carrot.GetComponent<NetworkObject>().Spawn();
        h.Run("face item", "press e");
        Assert.Equal("Carrot", me.currentlyHeldObjectServer?.itemProperties.itemName);
        var o = h.Run("face pegasus", "press lmb", "wait 1");
        Assert.False(w.Data.Wild);
        Assert.Contains("It's tame now!", o);
        // Unity's overloaded == reports a destroyed object as null, which shows the carrot was
        // used up.
        Assert.True(carrot == null);
    }
}
