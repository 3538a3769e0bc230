using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using PegasusMod;
using Unity.Netcode;
using UnityEngine;
using Xunit;

// Another player's machine: what the host sends is handed to the mod's handlers as client 1, whose
// copies of the pegasus and the jar stand in the spawn table under the host's ids.
public class ClientTests
{
    const string Settings = "[Wild pegasi]\nChanceOnSafestMoons = 100\nChanceOnRiskiestMoons = 100\n";

    static NetworkManager NM => NetworkManager.Singleton;
    static CustomMessagingManager CM => NM.CustomMessagingManager;

    // The host's object and client 1's copy of it, under the same id.
    readonly List<(ulong Id, NetworkObject Host, NetworkObject Copy)> objs = new();
    PlayerControllerB host, friend;

    // Client 1's copy of a spawned object, under its id (the host's stays in the table until Be(1)).
    T Copy<T>(T of, GameObject prefab) where T : Component
    {
        var mine = of.GetComponent<NetworkObject>();
        var copy = Object.Instantiate(prefab, of.transform.position, Quaternion.identity).GetComponent<NetworkObject>();
        copy.SpawnAsCopyOf(mine.NetworkObjectId);
        NM.SpawnManager.SpawnedObjects[mine.NetworkObjectId] = mine;
        objs.Add((mine.NetworkObjectId, mine, copy));
        return copy.GetComponent<T>();
    }

    // Plays this machine: 0 the host, 1 the friend's machine.
    void Be(ulong id)
    {
        NM.IsServer = NM.IsHost = id == 0;
        NM.LocalClientId = id;
        StartOfRound.Instance.localPlayerController = id == 0 ? host : friend;
        foreach (var (n, h, c) in objs)
        {
            if (h == null) continue;
            NM.SpawnManager.SpawnedObjects[n] = id == 0 ? h : c;
            // Only this machine's pegasi are about (a copy not yet started joins by itself).
            if (h.GetComponent<Pegasus>() is not { } hp) continue;
            var cp = c.GetComponent<Pegasus>();
            Pegasus.All.RemoveAll(x => x == hp || x == cp);
            if ((id == 0 ? hp : cp).Anim != null) Pegasus.All.Add(id == 0 ? hp : cp);
        }
    }

    // What was sent to one machine arrives there.
    static void Deliver(ulong to, ulong from)
    {
        var q = CM.Queued(to).ToList();
        CM.Queued(to).Clear();
        foreach (var (name, data) in q) CM.Receive(name, from, data);
    }

    // Beside the pegasus, facing it.
    static string[] Beside(Pegasus p) => new[] { $"goto {p.transform.position.x - 2f} {p.transform.position.z}", "face pegasus" };

    [Fact]
    public void ALateJoinerAsksAndIsKeptUpToDate()
    {
        using var h = new Host(Settings + "TameChance = 100\n[Jar]\nPutAwayWhenLeaving = true\n", "--seed", "1");
        h.Run("type buy jar", "land", "type buy hay", "wait 1.5");
        host = World.Player;
        friend = World.Join(1);
        var peg = Pegasus.All.Single();
        var jar = Object.FindObjectOfType<Jar>();
        var cpeg = Copy(peg, Pegasus.Prefab);
        var cjar = Copy(jar, Jar.Item.spawnPrefab);
        cjar.isInShipRoom = cjar.isInElevator = true;

        // Its copies don't know what they are, so they ask ("ask", "askjar"); the host answers.
        Be(1);
        Frames.Run(2.1f);
        Assert.Null(cpeg.Data);
        Assert.Equal(0, cjar.Peg);
        Be(0);
        Deliver(0, 1);
        Be(1);
        Haynet.Set(0f);
        Deliver(1, 0);
        Assert.True(cpeg.Known);
        Assert.Equal((peg.Data.Name, peg.Data.Coat, true), (cpeg.Data.Name, cpeg.Data.Coat, cpeg.Data.Wild));
        Assert.Equal(-1, cjar.Peg);
        Assert.Equal(1f, Haynet.Hay);

        // The host jumps on (which tames it) and rides off: rider, food and where it is follow.
        Be(0);
        h.Run(Beside(peg));
        h.Run("press e");
        peg.Data.Food = 0.3f;
        h.Run("hold w 1.5");
        Be(1);
        Deliver(1, 0);
        Assert.Equal((0, false), (cpeg.Rider, cpeg.Data.Wild));
        Assert.InRange(cpeg.Data.Food, 0.28f, 0.3f);
        Assert.True(Vector3.Distance(cpeg.Where, peg.transform.position) < 0.5f);
        Frames.Run(0.5f);
        Assert.True(Vector3.Distance(cpeg.transform.position, peg.transform.position) < 2.5f); // it runs on ahead of what it heard

        // The ship leaves: it goes into the empty jar, the hay is gone, and the friend is told.
        var id = peg.Data.Id;
        Be(0);
        h.Run("leave");
        Be(1);
        Frames.Run(3f); // the host's own notice is gone
        Haynet.Set(1f);
        Deliver(1, 0);
        Assert.Equal((id, 0f), (cjar.Peg, Haynet.Hay));
        Assert.Contains("Put away in an empty jar on the ship", h.Run("wait 0.1"));
    }

    [Fact]
    public void AFriendThrownOffFallsOnTheirMachineAndOnlyTheRiderOrHostMovesIt()
    {
        using var h = new Host(Settings + "TameChance = 0\n", "--seed", "1", "--with", "coroner");
        host = World.Player;
        friend = World.Join(1);
        World.Join(2);
        h.Run("land");
        var peg = Pegasus.All.Single();
        var cpeg = Copy(peg, Pegasus.Prefab);

        // The friend jumps on, on their machine; the host starts breaking it in under them.
        Be(1);
        Deliver(1, 0);
        h.Run(Beside(cpeg));
        h.Run("press e");
        Be(0);
        Deliver(0, 1);
        Be(1);
        Deliver(1, 0);
        Assert.Equal(((int)friend.playerClientId, Breaking.Throws), (cpeg.Rider, cpeg.Break));
        Frames.Run(1f);

        // Their machine drives it now: the host takes its moves from them, and passes them on,
        // but not from anyone else.
        Be(0);
        var moves = CM.Queued(0).Where(m => m.Name == "Pegasus.State").ToList();
        CM.Queued(0).Clear();
        Assert.NotEmpty(moves);
        foreach (var (n, d) in moves) CM.Receive(n, 2, d);
        Assert.Equal(peg.transform.position, peg.Where);
        Assert.DoesNotContain(CM.Queued(1), m => m.Name == "Pegasus.State");
        foreach (var (n, d) in moves) CM.Receive(n, 1, d);
        Assert.True(Vector3.Distance(peg.Where, cpeg.transform.position) < 0.01f);
        Assert.Contains(CM.Queued(2), m => m.Name == "Pegasus.State");
        Assert.DoesNotContain(CM.Queued(1), m => m.Name == "Pegasus.State");

        // It climbs and throws them; they fall where they are, and Coroner hears of it.
        for (int i = 0; i < 40 && cpeg.Rider >= 0; i++)
        {
            Be(1);
            Frames.Run(0.5f);
            Be(0);
            Deliver(0, 1);
            Be(1);
            Deliver(1, 0);
        }
        Assert.Equal((-1, 1), (cpeg.Rider, cpeg.Data.Tries));
        Assert.True(friend.transform.position.y > 10f);
        Frames.Run(5f);
        Assert.True(friend.isPlayerDead);
        Assert.Contains("Player 1 died: DeathPegasusTaming", h.S.Said());
    }
}
