using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace PegasusMod;

internal static partial class SelfTest
{

    /// <summary>
    /// Coroutine that takes the pegasus p through a stay at the Company. It is left outdoors by its
    /// jar, saved and reloaded, carried past on a trip to another moon and found again on return.
    /// It is then ridden, closed back into its jar, and a second jar is made to claim it. Each
    /// Check lambda returns null to pass or a text describing what it found; company is the level
    /// index landed at.
    /// </summary>
    private static IEnumerator StayPart(Pegasus p, Jar jar, int company)
    {
        var sor = StartOfRound.Instance;
        var me = sor.localPlayerController;
        // These are captured before the ship leaves because later checks compare against them.
        // After returning, the code works with the pegasus found in Pegasus.All rather than with
        // p.
        int id = p.Data.Id; int coat = p.Data.Coat; string name = p.Data.Name;

        // ---- It's at home, in its jar, before it has done anything ----------
        yield return Wait(1f);
        var home = jar.transform.position;
        Check("at the Company: its home is exactly where its jar is",
              () => Near(Vector3.Distance(p.Home, home), 0f, 0.01f, "distance"));
        // An empty jar is expected to save the negative of id plus one. For example, pegasus 4
        // gives -5.
        Check("its empty jar remembers whose home it is", () =>
            jar.GetItemDataToSave() == -(id + 1) ? null : $"it saves {jar.GetItemDataToSave()}, and the pegasus is {id}");

        // a new jar takes a pegasus of its own
        var spare = UnityEngine.Object.Instantiate(Jar.Item.spawnPrefab, home + Vector3.right * 1.5f + Vector3.up * 0.5f,
                                                   Quaternion.identity, sor.propsContainer);
        var full = spare.GetComponent<Jar>();
        // fallTime is cleared before Spawn, in the same order Spawn<T> uses for items.
        full.fallTime = 0f;
        spare.GetComponent<NetworkObject>().Spawn();
        yield return Wait(3f);
        // The 3 second wait gives the new jar time to take a pegasus before its Peg is read. The
        // check fails on an id of zero or below, or on the same id as the first.
        int id2 = full.Peg; int coat2 = Store.Get(id2).Coat; string name2 = Store.Get(id2).Name;
        Check("a second jar has a different pegasus", () => id2 <= 0 || id2 == id ? $"{id2} and {id}" : null);

        // ---- At the Company, it's supplied and eats what there is, but has no grass ----------------------------------
        p.Data.Bags = 3; p.Data.Food = 0.6f; p.Data.Health = 0.8f;
        // FoodRate is multiplied by 60 to give a per-minute figure. Without grass it must come to
        // -0.02, within 0.0001.
        Check("at the Company, it can't graze, so it gets hungry",
              () => Near(Care.FoodRate(p) * 60f, -0.02f, 0.0001f, "each minute"));
        // Hay is put in the haynet here so the check after leaving can see it fall to zero.
        Haynet.Set(0.7f);

        // ---- At the Company, an item it's carrying shows on its pack --------
        Stand(p, home + Vector3.forward * 2.5f);
        // The player is moved outdoors beside the pegasus so the load action happens within reach.
        GoOutdoors(me, Beside(p, 2f));                       // back on the surface, right next to it
        // Scrap value 47 tags this item so it can be picked out again after landing by its name
        // and that value.
        GrabbableObject packed = Spawn<GrabbableObject>(Any(i => i.isScrap && !i.twoHanded), Beside(p, 2f), 47);
        string packedName = packed.itemProperties.itemName;
        yield return Wait(0.7f);
        Net.Act("load", p.Id, packed.NetworkObjectId);
        yield return Wait(0.8f);

        // On failure, Bags reports the bag count, the Bagged list and the Packed list together.
        Check("at the Company: an item goes in its bags", () =>
              p.Packed.Contains(packed) ? null : Bags(p));

        // ---- It can be left ----------------------------------------
        yield return Leave();
        // Food and health are read from the store, not the live pegasus, as the baseline for the
        // no-hunger check after returning.
        float foodLeft = Store.Get(id).Food;
        float healthLeft = Store.Get(id).Health;
        Check("hay left in the haynet disappears when the ship leaves", () =>
              Near(Haynet.Hay, 0f, 0.0001f, "hay"));
        // The conditions are tested in order: the ship is in orbit, nothing is outdoors, the
        // stored record still exists, and it is marked Stays.
        Check("after leaving the Company, no pegasus is outdoors, but it's remembered", () =>
              !sor.inShipPhase ? "the ship didn't leave" :
              Pegasus.All.Count > 0 ? "one is still outdoors" :
              Store.All.TryGetValue(id, out var d) ? d.Stays ? null : "it isn't marked as staying" : "it's been forgotten");

        // ---- Saving while it's there: both of them are kept -------------------------------------------------------------------
        GameNetworkManager.Instance.SaveGame();
        Check("saving in orbit keeps both of them, the one outdoors and the one in a jar", () =>
              Store.All.ContainsKey(id) ? Store.All.ContainsKey(id2) ? null : "lost the one in the jar" : "lost the one outdoors");
        // The comparison after loading uses the coat and name captured at the start, not values
        // read back from the store.
        Store.Load();                                        // as a round does when it starts
        Check("both are still there, unchanged, after loading the save again", () =>
            Store.All.TryGetValue(id, out var e) && e.Stays && e.Coat == coat && e.Name == name &&
            Store.All.TryGetValue(id2, out var f) && f.Coat == coat2 && f.Name == name2 ? null : "something changed");

        // ---- And it doesn't follow you anywhere ---------------------------------
        int moon = Array.FindIndex(sor.levels, l => l.sceneName == "Level1Experimentation");
        // The moon is looked up by its scene name among sor.levels.
        yield return Land(moon);
        Check("it doesn't follow you to another moon", () =>
              !sor.shipHasLanded ? "didn't land" :
              Pegasus.All.Count > 0 ? "it's here" :
              Store.All.ContainsKey(id) ? null : "it's been forgotten");

        // ---- It's back at the Company, where it was, waiting ---------------------------
        yield return Leave();
        yield return Land(company);
        // This waits up to 10 seconds for a pegasus to appear outdoors before checking which one
        // it is.
        yield return Until(() => Pegasus.All.Count > 0, 10f);
        Check("back at the Company: it's still there, and it's the same one", () =>
              !sor.shipHasLanded || sor.currentLevelID != company ? "didn't land" :
              Pegasus.All.Count != 1 ? $"{Pegasus.All.Count} are outdoors" :
              Pegasus.All[0].Data.Id != id || Pegasus.All[0].Data.Coat != coat || Pegasus.All[0].Data.Name != name
                  ? $"it's {Pegasus.All[0].Data.Name}, number {Pegasus.All[0].Data.Id}" : null);
        // again may be null; the Note uses null-conditional access and each following check tests
        // for null first.
        var again = Pegasus.All.FirstOrDefault();
        Note($"stay: food {foodLeft:0.000} and health {healthLeft:0.000} when the ship left, and {again?.Data.Food:0.000} and {again?.Data.Health:0.000} soon after landing again");
        Check("its saddlebags are still on, and it didn't get hungry while you were away", () =>
              again == null ? "no pegasus" :
              again.Data.Bags != 3 || again.Anim.Bags.Count != 3 ? Bags(again) :
              Near(again.Data.Food, foodLeft, 0.02f, "food") ?? Near(again.Data.Health, healthLeft, 0.02f, "health"));

        // what was in its bags stayed where it was left - on the ground, once
        var kept = UnityEngine.Object.FindObjectsOfType<GrabbableObject>().Where(g => g.itemProperties.itemName == packedName && g.scrapValue == 47).ToList();
        // Exactly one matching item must exist. It must be grabbable, outside the ship room, and
        // within 60 m of the jar's first position.
        Check("Company R&D kept what was in its bags, on the ground by it, and only once", () =>
              kept.Count != 1 ? $"{kept.Count} of them" :
              !kept[0].grabbable || kept[0].isInShipRoom ? "it can't be picked up there" :
              Vector3.Distance(kept[0].transform.position, home) > 60f ? $"{Vector3.Distance(kept[0].transform.position, home):0} m away" : null);

        // the jar saved belongs to the one in it - and this one was empty, so it waits for it again
        var jars = UnityEngine.Object.FindObjectsOfType<Jar>();
        // Two jars are expected: one whose Peg is -1 (empty) and one holding the second pegasus
        // id2.
        Check("both jars are back, one empty and one full", () =>
              jars.Length == 2 && jars.Count(j => j.Peg == -1) == 1 && jars.Count(j => j.Peg == id2) == 1 ? null : string.Join(", ", jars.Select(j => j.Peg)));
        Check("the one in the jar is the same one too", () =>
            Store.All.TryGetValue(id2, out var e2) && e2.Coat == coat2 && e2.Name == name2 ? null : "it changed");
        // The home jar is found by HomeOf matching the first pegasus's id, not by which object was
        // passed in.
        var own = jars.FirstOrDefault(j => j.HomeOf == id);
        Check("it has its own jar again", () =>
              own == null ? "no jar is its home" :
              again != null ? again.JarId == own.NetworkObjectId ? null : "it's linked to a different jar" : "no pegasus");

        // and it's where it was left. The jar may be put back a little way from the exact
        // spot, which is fine: the pegasus goes back to its own jar.
        if (again == null || own == null) { yield break; }
        Check("its jar is where it was left", () => Near(Vector3.Distance(own.transform.position, home), 0f, 0.3f, "distance"));
        Check("its home is still exactly where its jar is", () => Near(Vector3.Distance(again.Home, own.transform.position), 0f, 0.01f, "distance"));

        // ---- and it's still catchable once it has been asked back --------------------
        me.isInElevator = false; me.isInHangarShipRoom = false; me.isInsideFactory = false;
        if (Pegasus.Ground(home + Vector3.forward * 2.5f, 2f, 6f, out var b)) { me.TeleportPlayer(b.point); }
        // Stand had pushed ReturnAt 5000 seconds ahead; setting it to now triggers a return. The
        // Returns counter taken next lets the wait detect one completed return, up to 60 s.
        again.Mind.ReturnAt = Time.time;                     // ask it to go back now
        int returns = again.Mind.Returns;
        yield return Until(() => again.Mind.Returns > returns, 60f);
        Check("it goes back exactly to its jar, as before", () =>
              again.Mind.Returns > returns ? Near(Vector3.Distance(again.transform.position, own.transform.position), 0f, 0.01f, "distance") : "it didn't get there");
        yield return Picture("28-still-there", () => again.transform.position + Vector3.up * 1.3f, again.Yaw + 60f, 5.5f, 0.8f, false);

        me.TeleportPlayer(again.transform.position + again.transform.right * 2f);
        yield return Wait(0.5f);
        // The ride action is sent inside the lambda, so this check both acts and verifies.
        Check("it can still be ridden", () => { Net.Act("ride", again.Id); return again.RiderPlayer == me ? null : "couldn't get on"; });
        yield return Wait(1f);
        Net.Act("off", again.Id);
        yield return Wait(1f);

        // ---- and it goes back in by itself, as it did ----------------------
        me.TeleportPlayer(again.transform.position + again.transform.right * 2f);
        yield return Wait(0.5f);
        // The close action names the jar and the pegasus. It is expected to leave nothing
        // outdoors, the jar holding id, HomeOf 0 and Stays cleared.
        Net.Act("close", own.NetworkObjectId, again.Id);
        yield return Wait(1f);
        Check("it goes back in its jar, which then isn't waiting for it", () =>
              Pegasus.All.Count > 0 ? "still outdoors" :
              own.Peg != id ? $"the jar holds {own.Peg}" :
              own.HomeOf == 0 && !Store.Get(id).Stays ? null : "it's still marked as staying");

        // ---- And two jars can't both hold the same one ---------------------------
        var other = UnityEngine.Object.Instantiate(Jar.Item.spawnPrefab, home + Vector3.right * 3f + Vector3.up * 0.5f,
                                                   Quaternion.identity, sor.propsContainer);
        var dupe = other.GetComponent<Jar>();
        dupe.fallTime = 0f;
        // Save data claiming id is loaded before Spawn, so the new jar starts out claiming the
        // pegasus already in the other jar. The check passes only if exactly one jar ends up with
        // that Peg.
        dupe.LoadItemSaveData(id);                           // this one says it holds the one that's in the other jar
        other.GetComponent<NetworkObject>().Spawn();
        yield return Wait(2.5f);
        Check("the same pegasus can't be in two jars", () =>
              UnityEngine.Object.FindObjectsOfType<Jar>().Count(j => j.Peg == id) != 1 ? $"it's in {UnityEngine.Object.FindObjectsOfType<Jar>().Count(j => j.Peg == id)}" : null);
    }

    /// <summary>
    /// Coroutine that makes the local player pick up g. It first drops any other held item, then
    /// teleports the player 0.8 m beside g. It aims the camera at g's BoxCollider centre and starts
    /// the grab, then waits up to 5 s for g to be held with the grab animation finished. g must
    /// have a BoxCollider, which Any guarantees for items it picks.
    /// </summary>
    private static IEnumerator Grab(GrabbableObject g)
    {
        var me = StartOfRound.Instance.localPlayerController;
        if (me.currentlyHeldObjectServer != null && me.currentlyHeldObjectServer != g)
        {
            me.DiscardHeldObject();
            yield return Wait(1.2f);
        }
        me.TeleportPlayer(g.transform.position + Vector3.right * 0.8f + Vector3.up * 0.1f);
        yield return Wait(0.4f);

        // everything else that could be in the way is switched off while reaching for it
        List<Collider> others = UnityEngine.Object.FindObjectsOfType<GrabbableObject>()
            .Where(o => o != g)
            .SelectMany(o => o.GetComponentsInChildren<Collider>())
            .Where(col => col.enabled)
            .ToList();
        // Only colliders that were enabled are collected, so re-enabling them afterwards restores
        // exactly the earlier state.
        foreach (var off in others) { off.enabled = false; }
        var cam = me.gameplayCamera.transform;
        var was = cam.rotation;
        // TransformPoint turns the collider's local centre into a world point, so the look
        // direction works wherever g is.
        cam.rotation = Quaternion.LookRotation(g.transform.TransformPoint(g.GetComponent<BoxCollider>().center) - cam.position);
        me.BeginGrabObject();
        cam.rotation = was;
        // The null test skips colliders whose objects were destroyed during the grab.
        foreach (var on in others) { if (on != null) { on.enabled = true; } }

        yield return Until(() => me.currentlyHeldObjectServer == g && !me.isGrabbingObjectAnimation, 5f);
        yield return Wait(0.3f);
    }

    /// <summary>
    /// Runs text through the terminal's parser as if the player had typed it, and returns the
    /// matched node's display text, or "" if no node matched. The screen text, textAdded, current
    /// node and modifyingText are saved first and restored in finally, even if parsing throws.
    /// </summary>
    private static string Typed(string what)
    {
        var terminal = UnityEngine.Object.FindObjectOfType<Terminal>();
        var was = (terminal.screenText.text, terminal.textAdded, terminal.currentNode, terminal.modifyingText);
        try
        {
            terminal.modifyingText = true;
            terminal.currentNode = null;
            terminal.screenText.text = "\n" + what;
            // Setting textAdded to the text's length marks everything after the leading newline as
            // the typed input.
            terminal.textAdded = what.Length;
            return terminal.ParsePlayerSentence()?.displayText ?? "";
        }
        finally
        {
            // modifyingText is set again before the saved text is written back, as at the start,
            // and only then restored to its saved value.
            terminal.modifyingText = true;
            terminal.screenText.text = was.Item1;
            (terminal.textAdded, terminal.currentNode, terminal.modifyingText) = (was.Item2, was.Item3, was.Item4);
        }
    }

    /// <summary>
    /// Spawns an item prefab 0.5 m above the given point and returns it cast to T. The hard cast
    /// throws InvalidCastException if the item's component is not a T. The scrap value is only set
    /// when above zero, after the network spawn.
    /// </summary>
    private static T Spawn<T>(Item item, Vector3 at, int value = 0) where T : GrabbableObject
    {
        var obj = UnityEngine.Object.Instantiate(item.spawnPrefab, at + Vector3.up * 0.5f, Quaternion.identity, StartOfRound.Instance.propsContainer);
        var grabbable = obj.GetComponent<GrabbableObject>();
        grabbable.fallTime = 0f;
        obj.GetComponent<NetworkObject>().Spawn();
        if (value > 0) { grabbable.SetScrapValue(value); }
        return (T)grabbable;
    }

    /// <summary>
    /// Returns the first item by name that passes ok, among those whose prefab component is exactly
    /// PhysicsProp or Shovel and has a BoxCollider. Subclasses fail the type-name test. Sorting by
    /// name makes the choice repeatable; the result is null if nothing matches.
    /// </summary>
    private static Item Any(Func<Item, bool> ok)
    {
        return StartOfRound.Instance.allItemsList.itemsList
            .Where(i =>
            {
                if (i == null || i.spawnPrefab == null || i.spawnPrefab.GetComponent<GrabbableObject>() == null) { return false; }
                string kind = i.spawnPrefab.GetComponent<GrabbableObject>().GetType().Name;
                return (kind == "PhysicsProp" || kind == "Shovel") && i.spawnPrefab.GetComponent<BoxCollider>() != null;
            })
            .Where(ok)
            .OrderBy(i => i.itemName)
            .FirstOrDefault();
    }

    /// <summary>
    /// Gives a point far metres to the pegasus's right, snapped to the ground if Ground finds it,
    /// otherwise the raw point.
    /// </summary>
    private static Vector3 Beside(Pegasus p, float far)
    {
        var at = p.transform.position + p.transform.right * far;
        return Pegasus.Ground(at, 3f, 6f, out var hit) ? hit.point : at;
    }

    /// <summary>
    /// Places the pegasus at rest on the ground. ReturnAt is set 5000 seconds ahead so it does not
    /// head back to its jar during the test.
    /// </summary>
    private static void Stand(Pegasus p, Vector3 at)
    {
        if (Pegasus.Ground(at, 3f, 8f, out var hit)) { at = hit.point; }
        p.Place(at);
        p.Vel = Vector3.zero;
        p.Air = false;
        p.Mind.Reset(p);
        p.Mind.ReturnAt = Time.time + 5000f;
    }

    private static string Bags(Pegasus p) =>
        $"{p.Data.Bags} bags, {p.Bagged.Count} on the list, {p.Packed.Count} packed";
}
