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
    const string Wild = "[Wild pegasi]\nChanceOnSafestMoons = 100\nChanceOnRiskiestMoons = 100\n[Jar]\nNewJarsHaveAPegasus = true\n";

    static NetworkManager NM => NetworkManager.Singleton;
    static CustomMessagingManager CM => NM.CustomMessagingManager;

    // The host's object and client 1's copy of it, under the same id.
    readonly List<(ulong Id, NetworkObject Host, NetworkObject Copy)> objs = new();
    PlayerControllerB host, friend;

    T Copy<T>(T of, GameObject prefab) where T : Component
    {
        var no = Object.Instantiate(prefab, of.transform.position, Quaternion.identity).GetComponent<NetworkObject>();
        objs.Add((of.GetComponent<NetworkObject>().NetworkObjectId, of.GetComponent<NetworkObject>(), no));
        return no.GetComponent<T>();
    }

    // Plays this machine: 0 the host, 1 the friend's machine.
    void Be(ulong id)
    {
        NM.IsServer = NM.IsHost = id == 0;
        NM.LocalClientId = id;
        StartOfRound.Instance.localPlayerController = id == 0 ? host : friend;
        foreach (var (n, h, c) in objs) NM.SpawnManager.SpawnedObjects[n] = id == 0 ? h : c;
    }

    static List<string> Deliver(ulong to, ulong from)
    {
        var q = CM.Queued(to).ToList();
        CM.Queued(to).Clear();
        foreach (var (name, data) in q) CM.Receive(name, from, data);
        return q.Select(m => m.Name).ToList();
    }

    [Fact]
    public void ALateJoinerAsksAndIsKeptUpToDate()
    {
        using var h = new Host(Wild, "--seed", "1");
        h.Run("type buy jar", "land", "wait 1.5");
        host = World.Player;
        friend = World.Join(1);
        var peg = Pegasus.All.Single();
        var jar = Object.FindObjectOfType<Jar>();
        var cpeg = Copy(peg, Pegasus.Prefab);
        var cjar = Copy(jar, Jar.Item.spawnPrefab);
        cpeg.GetComponent<NetworkObject>().SpawnAsCopyOf(objs[0].Id);
        cjar.GetComponent<NetworkObject>().SpawnAsCopyOf(objs[1].Id);

        Be(1);
        Frames.Run(2.1f);
        Assert.Null(cpeg.Data);
        Be(0);
        var asked = Deliver(0, 1);
        Assert.Contains("Pegasus.Act", asked);
        Be(1);
        var got = Deliver(1, 0);
        Assert.Equal(new[] { "Pegasus.Info", "Pegasus.Hay", "Pegasus.Jar", "Pegasus.Hay" }, got.Distinct());
        Assert.True(cpeg.Known);
        Assert.Equal(peg.Data.Name, cpeg.Data.Name);
        Assert.Equal(jar.Peg, cjar.Peg);
    }
}
