using System.Globalization;
using System.Linq;
using GameNetcodeStuff;
using PegasusMod;
using UnityEngine;
using Xunit;

// Saddlebags and cargo: bags fitted (up to 8), B to pack what you hold or take the last one out,
// U by the ship to unload into it, the weight slowing it, and the scrap counted once.
public class CargoTests
{
    const string Full = "[Jar]\nNewJarsHaveAPegasus = true\n";
    // ... and kept near its jar, so that it's at hand.
    const string Near = Full + "[Wandering]\nDistance = 2\n";

    static Pegasus P => Pegasus.All.Single();
    static PlayerControllerB Me => World.Player;
    static string F(float v) => v.ToString("0.00", CultureInfo.InvariantCulture);

    // A jar and these goods bought, the ship landed, and the jar opened 22 m out from the ship's door.
    static Host Out(string settings = Near, params string[] buy)
    {
        var h = new Host(settings);
        foreach (var b in buy.Prepend("jar")) h.Run("type buy " + b);
        h.Run("land", "goto ship", "face jar", "hold w 1", "face jar", "press e", "goto 30 -5", "press lmb", "wait 2");
        Assert.Single(Pegasus.All);
        return h;
    }

    // Goes up to its side, once it's on the ground, and looks at it.
    static string By(Host h, params string[] then)
    {
        for (int i = 0; i < 80 && P.Air && P.RiderPlayer == null; i++) h.Run("wait 0.25");
        var at = P.transform.position + P.transform.right * 1.5f;
        return h.Run(new[] { $"goto {F(at.x)} {F(at.z)}", "face pegasus" }.Concat(then).ToArray());
    }

    // Walks in a straight line to within a metre of this spot.
    static void Walk(Host h, Vector3 to)
    {
        var d = to - Me.transform.position;
        d.y = 0f;
        var yaw = Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg;
        h.Run($"look {F(yaw)}", $"hold w {F((d.magnitude - 1f) / (Me.movementSpeed / Me.carryWeight))}");
    }

    // An item of this kind (and value) lying in front of the player, picked up.
    static GrabbableObject Grab(Host h, string name, int value = 0)
    {
        var item = StartOfRound.Instance.allItemsList.itemsList.Append(Saddlebag.Item).First(i => i.itemName == name);
        var g = Object.Instantiate(item.spawnPrefab, Me.transform.position + Me.transform.forward, Quaternion.identity,
            StartOfRound.Instance.propsContainer).GetComponent<GrabbableObject>();
        g.isInFactory = false;
        g.scrapValue = value;
        g.NetworkObject.Spawn();
        h.Run("face item", "press e");
        Assert.Same(g, Me.currentlyHeldObjectServer);
        return g;
    }

    // Rides it up to the ship's door.
    static void RideToShip(Host h)
    {
        Assert.Contains("E: get off", By(h, "press e", "wait 0.5"));
        for (int i = 0; i < 20 && !Cargo.ByShip(P); i++)
        {
            var d = new Vector3(9f, 0f, -5.5f) - P.transform.position;
            h.Run($"look {F(Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg)}", "hold w 0.4");
        }
        Assert.True(Cargo.ByShip(P));
    }

    [Fact]
    public void ABoughtBagFittedThenScrapPackedTakenOutPackedAgainAndUnloadedIntoTheShipOnce()
    {
        using var h = Out(Full, "saddlebag");
        h.Run("goto ship");
        Walk(h, Object.FindObjectsOfType<Saddlebag>().Single().transform.position);
        h.Run("face item", "press e");
        Assert.Contains("bags 0/1", By(h, "press lmb", "wait 1", "state"));
        Assert.Single(P.Anim.Bags);

        var scrap = Object.FindObjectsOfType<GrabbableObject>().Where(g => g.itemProperties.isScrap && !g.isInShipRoom
            && g.itemProperties.weight > 1.05f).OrderBy(g => g.transform.position.magnitude).First();
        h.Run($"goto {F(scrap.transform.position.x + 1f)} {F(scrap.transform.position.z)}", "face item", "press e");
        Assert.Equal(scrap.itemProperties.weight, Me.carryWeight, 3);
        Assert.Contains("Put in saddlebag : [B]", By(h));
        var o = h.Run("press b", "wait 1", "state");
        Assert.Contains("bags 1/1", o);
        Assert.Contains("weight 1.00, holding nothing", o);
        Assert.Matches($@"Item {scrap.itemProperties.itemName} at [^\n]*, packed", o);
        Assert.True(Riding.TopSpeed(Me, Cargo.Extra(P)) < Riding.RunSpeed(Me));

        // Far from the ship nothing unloads.
        o = By(h, "press u", "wait 1");
        Assert.Contains("Take out of saddlebag : [B]", o);
        Assert.Contains("Bring it next to the ship first", o);
        Cargo.Unload(P, Me);   // nor when asked for anyway, as another player's request
        h.Run("wait 1");
        Assert.Contains(scrap, P.Packed);

        // B with empty hands: the last one comes out onto the ground beside it, to be picked up again.
        h.Run("press b", "wait 2");
        Assert.Empty(P.Bagged);
        Assert.True(scrap.grabbable && !scrap.isHeld && scrap.reachedFloorTarget);
        Assert.InRange(scrap.transform.position.y, -0.1f, 0.5f);
        Assert.InRange(Vector3.Distance(scrap.transform.position, P.transform.position), 0.5f, 5f);
        h.Run($"goto {F(scrap.transform.position.x + 1f)} {F(scrap.transform.position.z)}", "face item", "press e");
        Assert.Same(scrap, Me.currentlyHeldObjectServer);
        By(h, "press b", "wait 1");
        Assert.Contains(scrap, P.Packed);

        RideToShip(h);
        Assert.Contains("Unload into ship : [U]", h.Run("screen"));
        o = h.Run("press u", "wait 1", "state");
        Assert.Contains("Unloaded 1 into the ship", o);
        Assert.Contains($"scrap collected {scrap.scrapValue},", o);
        Assert.Matches($@"Item {scrap.itemProperties.itemName} at [^\n]*, in the ship\n", o);
        Assert.True(StartOfRound.Instance.shipInnerRoomBounds.bounds.Contains(scrap.transform.position));
        Assert.Contains("Its saddlebags are empty", h.Run("press u"));
        Assert.Contains($"scrap collected {scrap.scrapValue},", h.Run("state"));
    }

    // Eight bags at most, and no more items than bags: the ninth of each is refused and stays in hand.
    [Fact]
    public void EightBagsAtMostAndNoMoreItemsThanBags()
    {
        using var h = Out();
        P.Data.Bags = 7;
        var bag = Grab(h, "Saddlebag");
        By(h, "press lmb", "wait 1");
        Assert.Equal(8, P.Data.Bags);
        Assert.Equal(8, P.Anim.Bags.Count);
        Assert.True(bag == null);

        var ninth = Grab(h, "Saddlebag");
        Assert.Contains("It can't carry any more saddlebags", By(h, "press lmb", "wait 1"));
        Assert.Equal(8, P.Data.Bags);

        P.Data.Bags = 2;
        h.Run("press b", "wait 1");
        Grab(h, "Large axle", 20);
        By(h, "press b", "wait 1");
        var third = Grab(h, "Metal sheet", 30);
        Assert.Contains("Its saddlebags are full", By(h, "press b", "wait 1"));
        Assert.Same(third, Me.currentlyHeldObjectServer);
        Assert.Equal(2, P.Bagged.Count);
        Assert.Contains(ninth, P.Packed);

        // A load asked for anyway (another player's, sent before they saw it full) is not taken.
        h.Run("press q", "wait 1");
        Cargo.Load(P, third, Me);
        h.Run("wait 1");
        Assert.Equal(2, P.Bagged.Count);
        Assert.True(third.grabbable);
    }

    // Each refusal is told at once, and nothing changes hands.
    [Fact]
    public void TheKeysRefuseAWildOneOneWithoutBagsAndEmptyBags()
    {
        using var h = Out();
        var held = Grab(h, "Large axle", 20);
        Assert.DoesNotContain("Put in saddlebag", By(h));
        Assert.Contains("It has no saddlebags", By(h, "press b"));
        Assert.Same(held, Me.currentlyHeldObjectServer);

        P.Data.Bags = 1;
        h.Run("press q", "wait 3");
        Assert.Contains("Its saddlebags are empty", By(h, "press b"));
        Assert.Contains("Its saddlebags are empty", By(h, "wait 3", "press u"));

        h.Run($"goto {F(held.transform.position.x + 1f)} {F(held.transform.position.z)}", "face item", "press e");
        P.Data.Wild = true;
        Assert.Contains("You need to tame it first", By(h, "press b"));
        Assert.Same(held, Me.currentlyHeldObjectServer);

        // The host's own check: a load for a wild one is not taken either.
        h.Run("press q", "wait 1");
        Cargo.Load(P, held, Me);
        h.Run("wait 1");
        Assert.Empty(P.Bagged);
        Assert.True(held.grabbable);
    }

    // Packed, an item's weight above 1 leaves the player and slows the pegasus as it slowed them.
    [Fact]
    public void PackedWeightLeavesThePlayerAndSlowsItsRunByTheSameShare()
    {
        using var h = Out();
        P.Data.Bags = 2;
        Grab(h, "Metal sheet", 10);
        Assert.Equal(1.23f, Me.carryWeight, 3);
        By(h, "press b", "wait 1");
        Assert.Equal(1f, Me.carryWeight, 3);
        Grab(h, "Large axle", 10);
        By(h, "press b", "wait 1");
        Assert.Equal(1f, Me.carryWeight, 3);
        Assert.Equal(0.39f, Cargo.Extra(P), 3);
        Assert.Equal(0.39f * 105f, Cargo.Pounds(P), 2);

        By(h, "press e", "wait 0.5", "look 180", "hold w 4");
        var loaded = P.Vel.magnitude;
        h.Run("press b", "press b", "hold w 3");
        Assert.Empty(P.Bagged);
        var free = P.Vel.magnitude;
        Assert.Equal(Riding.RunSpeed(Me), free, 0.05);
        Assert.Equal(1 + Plugin.C.WeightEffect.Value * 0.39, free / loaded, 0.01);
    }

    // Scrap unloaded, packed again from the ship's floor and unloaded again is counted once.
    [Fact]
    public void ScrapGoingInAndOutOfTheShipIsCountedOnce()
    {
        using var h = Out();
        P.Data.Bags = 2;
        var a = Grab(h, "Large axle", 40);
        By(h, "press b", "wait 1");
        var b = Grab(h, "Metal sheet", 25);
        By(h, "press b", "wait 1");
        var rm = RoundManager.Instance;
        int items = StartOfRound.Instance.currentShipItemCount;
        RideToShip(h);
        h.Run("press u", "wait 2");
        Assert.Equal(65, rm.scrapCollectedInLevel);
        Assert.Equal(items + 2, StartOfRound.Instance.currentShipItemCount);
        Assert.True(a.isInShipRoom && b.isInShipRoom);

        // Packed again from the ship's floor: they come off the total, and go back on it once.
        Cargo.Load(P, a, Me);
        Cargo.Load(P, b, Me);
        h.Run("wait 1");
        Assert.Equal(2, P.Packed.Count);
        Assert.Equal(0, rm.scrapCollectedInLevel);
        Assert.Equal(items, StartOfRound.Instance.currentShipItemCount);
        h.Run("press u", "wait 2");
        Assert.Equal(65, rm.scrapCollectedInLevel);
        Assert.Equal(items + 2, StartOfRound.Instance.currentShipItemCount);
        Assert.NotEqual(a.transform.position, b.transform.position);
    }
}
