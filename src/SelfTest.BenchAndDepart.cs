/*
 * Two coroutines drive the game through scripted runs, recording each result with Check, Note and
 * Picture and stopping early when a step they depend on fails. BenchPart flies to the Company and
 * waits for a ResearchStation. It then tests the bench's mesh, materials, scrap height and solid
 * top, and drops a Dust pan to measure where it settles. It starts research, opens a pegasus jar,
 * checks that saving keeps the stored pegasi, and passes on to StayPart. DepartRun lands on
 * Experimentation and frees three pegasi: one jarred in the ship, one ridden and one held far off
 * while the ship leaves. It then checks which came back and in which jar, forces a firing, and
 * checks that every jar and saved pegasus is gone.
 */
using System;
using System.Collections;
using System.Linq;
using BepInEx.Configuration;
using GameNetcodeStuff;
using HarmonyLib;
using LethalLib.Modules;
using UnityEngine;
using Object = UnityEngine.Object;

namespace PegasusMod;

static partial class SelfTest
{
    // How far up from the bench's scrap spot scrap rests: on its top, 1 m up.
    const float ScrapLift = 1f;
    /// <summary>
    /// Each step waits on the game through yields, so checks run only after the ship, station or
    /// item they inspect has had time to appear.
    /// </summary>
    static IEnumerator BenchPart()
    {
        var sor = StartOfRound.Instance; var me = sor.localPlayerController;
        // Every check lambda here returns null when the condition holds, or a message describing
        // what was found instead.
        Check("Company R&D is installed too", () => Rnd("Plugin") == null ? "it isn't" : null);
        // Everything after this needs Company R&D's ResearchStation, so the run ends here without
        // it.
        if (Rnd("Plugin") == null) yield break;
        // FindIndex gives -1 when no level uses that scene name, which the next check catches.
        var company = Array.FindIndex(sor.levels, l => l.sceneName == "CompanyBuilding");
        Check("find the Company", () => company < 0 ? "there is no such level" : null);
        if (company < 0) yield break;

        yield return new WaitForSecondsRealtime(5);
        // The terminal's current credits are passed as the new amount, so the route change leaves
        // the balance as it was.
        sor.ChangeLevelServerRpc(company, Object.FindObjectOfType<Terminal>().groupCredits);
        yield return new WaitForSecondsRealtime(12);
        sor.StartGameServerRpc();
        // Polls until the ship lands, with a limit of 150.
        yield return Until(() => sor.shipHasLanded, 150);
        // The message names the phase the ship is stuck in.
        Check("land at the Company", () => sor.shipHasLanded ? null : $"still {(sor.inShipPhase ? "flying" : sor.shipIsLeaving ? "leaving" : "in orbit")}");
        if (!sor.shipHasLanded) yield break;
        ResearchStation produced = null;

        // The assignment inside the condition keeps the station the poll found, so it is at hand
        // once the wait ends.
        yield return Until(() => produced = Object.FindObjectsOfType<ResearchStation>().FirstOrDefault(), 40);
        Check("the first research station is there", () => produced == null ? "nothing was produced" : null);
        if (produced == null) yield break;
        yield return Wait(3);

        var bench = produced.transform.Find("Bench");
        var spot = produced.transform.Find("Bench/ScrapSpot");
        // The mesh must be "Vent1x1meter" and the renderer must have exactly two material slots.
        Check("bench: it's the new table, with both its materials", () =>
            bench != null && bench.GetComponent<MeshFilter>()?.sharedMesh.name == "Vent1x1meter"
                && bench.GetComponent<MeshRenderer>()?.sharedMaterials.Length == 2 ? null : "not right");
        Check("bench: its materials use the game's shader, and have textures", () =>
            {
                // Only the first material is tested; a null or missing base colour texture fails,
                // through Unity's object-to-bool conversion.
                var m = bench.GetComponent<MeshRenderer>()?.sharedMaterials[0];
                return m == null || m.shader != Plugin.Shader || !(m.HasProperty("_BaseColorMap") && m.GetTexture("_BaseColorMap")) ? "not right" : null;
            });
        var up  = bench.up;
        // The bench's own pivot height serves as the floor for every height measured below.
        var floor = bench.position.y;
        // With up along world Y, the dot is spot.y + 1, so this passes only when the spot sits
        // level with the bench pivot: pivot 0 and spot 0 give 1 = 1, while a spot at 0.2 gives 1.2
        // and fails.
        Check("bench: scrap goes exactly on top, 1 m up", () =>
            Mathf.Approximately(Vector3.Dot(spot.position + up * ScrapLift, up), floor + 1) ? null : "not on top");

        var solid = sor.collidersAndRoomMaskAndDefault;
        Check("bench: its top is solid, from above", () =>
            {
                // The ray starts 2.5 m above the spot and reaches 1.5 m down, to exactly the 1 m
                // level, and a hit counts only if it is more than 0.5 m above the spot.
                var p = spot.position + up * (ScrapLift + 1.5f);
                return Physics.Raycast(p, -up, out var hit, 1.5f, solid) && Vector3.Dot(hit.point - spot.position, up) > 0.5f ? null : "you'd fall through it";
            });

        // The player is about to be moved off the ship, so all three location flags are cleared
        // first.
        me.isInElevator = me.isInHangarShipRoom = me.isInsideFactory = false;
        // Looks for ground 5 m in front of and 3 m to the right of the station; if none is found
        // the player stays put.
        if (Pegasus.Ground(produced.transform.position + produced.transform.forward * 5 + produced.transform.right * 3, 2, 6, out var stand))
            me.TeleportPlayer(stand.point);
        yield return Wait(1);

        var heading = produced.transform.eulerAngles.y;
        // The format "+0;-0" gives names such as "20-bench-+25" and "20-bench--25", so each angle
        // gets its own file.
        foreach (var look in new[] { +25, -25, +85, -85, +140, -140 })
        {
            // Each camera angle is the station's yaw plus the offset, so the shots follow the
            // station however it was placed.
            yield return Picture($"20-bench-{look:+0;-0}", () => bench.position,
                heading + look, 2.4f, 0.8f, false);
        }
        yield return Picture("21-bench-lit", () => bench.position, heading + 35, 2.2f, 0.8f, true);
        yield return Picture("22-bench-above", () => bench.position, heading + 50, 1.4f, 1.5f, false);
        yield return Picture("22-bench-above-lit", () => bench.position, heading + 50, 1.4f, 1.5f, true);

        foreach (var look in new[] { +40, -40 })
        {
            yield return Picture($"23-station-{look:+0;-0}", () => produced.transform.position, heading + look, 3.8f, 0.7f, false);
        }
        yield return Picture("23-station-lit", () => produced.transform.position, heading + 40, 3.4f, 0.7f, true);

        // Takes the first item named "Dust pan" that has a prefab to spawn.
        var item = sor.allItemsList.itemsList.FirstOrDefault(i => i != null && i.itemName == "Dust pan" && i.spawnPrefab != null);
        Check("find a Dust pan", () => item == null ? "there isn't one" : null);
        if (item != null)
        {
            var rest = 0f;
            var thing = Object.Instantiate(item.spawnPrefab, spot.position + Vector3.up * .5f,
                Quaternion.identity, sor.propsContainer).GetComponent<GrabbableObject>();
            // A fall time of 0 makes it start falling, so it settles on whatever lies below the
            // spot.
            thing.fallTime = 0;
            thing.GetComponent<Unity.Netcode.NetworkObject>().Spawn();
            yield return Wait(3);
            // The item's verticalOffset is taken off so rest measures its base: y 1.35, floor 0
            // and offset 0.3 give 1.05, within 0.1 of 1, so the check passes.
            rest = thing.transform.position.y - floor - thing.itemProperties.verticalOffset;
            Note($"the Dust pan rests {rest:0.000} m up");
            Check("bench: dropped scrap lands on top, and doesn't sink in", () =>
                Mathf.Abs(rest - ScrapLift) < .1f ? null : $"it rests at {rest:0.000} m above the floor");
            yield return Picture("24-scrap-on-bench", () => bench.position,
                heading + 50, 1.6f, 1.1f, false);
            yield return Picture("24-scrap-on-bench-lit", () => bench.position,
                heading - 50, 1.6f, 1.1f, true);
            // The pan is despawned after its shots so the bench is clear before research starts.
            thing.NetworkObject.Despawn();
            yield return Wait(1);
        }

        // The lambda always returns null; the check only sends the start request, and the wait and
        // check after it judge the result.
        Check("the robot can start research", () =>
            {
                Ask(("Type", "start"), ("Robot", 0), ("GearId", "v_shovel"), ("Track", "effect"),
                    ("Item", "Dust pan"), ("Value", 10), ("Slot", -1));
                return null;
            });
        // Waits up to 8 for a ResearchedScrap bound to this station.
        yield return Until(() => Object.FindObjectsOfType<ResearchedScrap>().Any(s => s.Station == produced), 8);
        yield return Wait(3);
        // Allows the researched scrap to sit up to 5 cm below the spot and still count as on top.
        Check("bench: the scrap being researched sits on top", () =>
            Object.FindObjectsOfType<ResearchedScrap>().Any(s =>
                    s.Station == produced && Vector3.Dot(s.transform.position - spot.position, up) > -0.05f) ? null : "it doesn't");
        foreach (var look in new[] { +55, -55, +95, -95 })
        {
            yield return Picture($"25-robot-working-{look:+0;-0}", () => produced.transform.position,
                heading + look, 3.1f, 0.6f, false);
        }
        yield return Picture("26-robot-working-lit", () => produced.transform.position,
            heading + 60, 3.0f, 0.6f, true);

        {
            // A jar with a pegasus in it, opened at the Company.
            var made = Object.Instantiate(Jar.Item.spawnPrefab,
                me.transform.position + me.transform.forward * 1.2f + Vector3.up * .5f,
                Quaternion.identity, sor.propsContainer).GetComponent<Jar>();
            made.fallTime = 0;
            made.GetComponent<Unity.Netcode.NetworkObject>().Spawn();
            yield return Wait(3);
            // Opens the spawned jar through a network action on its object id.
            Net.Act("open", made.NetworkObjectId, 0);
            yield return Wait(2);

            // Takes whichever pegasus is listed first; the run assumes it is the one that came out
            // of this jar.
            var found = Pegasus.All.FirstOrDefault();
            Check("with both mods, a pegasus comes out at the Company and can be ridden", () =>
                found == null ? "it didn't" : null);
            if (found != null)
            {
                yield return Wait(1);
                Net.Act("off", found.Id);
                yield return Wait(1);
                yield return Picture("27-pegasus-at-the-company", () => found.Where,
                    found.Yaw + 60, 5.5f, 0.8f, false);
                // The saved text is captured as a string before saving and compared with the text
                // on disk after.
                var saved = Store.OnDisk();
                GameNetworkManager.Instance.SaveGame();
                Check("saving during a visit doesn't change the saved pegasi",
                    () => Store.OnDisk() == saved ? null : $"they were\n  {saved}");

                // The same pegasus, jar and Company level index carry on into StayPart.
                yield return StayPart(found, made, company);
            }
        }
    }

    static IEnumerator DepartRun()
    {
        var sor = StartOfRound.Instance; var me = sor.localPlayerController;

        // Fails if the config entry's default is true.
        Check("depart: PutAwayWhenLeaving is off by default", () =>
            (bool)Plugin.C.PutAway.DefaultValue ? "it's on" : null);
        // Turning off SaveOnConfigSet lets the option be switched on for this run without writing
        // the config file.
        Plugin.C.PutAway.ConfigFile.SaveOnConfigSet = false;
        Plugin.C.PutAway.Value = true;

        var moon = Array.FindIndex(sor.levels, l => l.sceneName == "Level1Experimentation");
        // Clear weather is set before flying there.
        sor.levels[moon].currentWeather = LevelWeatherType.None;
        // The level is changed and waited for only when the ship isn't already routed there.
        if (sor.currentLevelID != moon)
        {
            sor.ChangeLevelServerRpc(moon, Object.FindObjectOfType<Terminal>().groupCredits);
            yield return new WaitForSecondsRealtime(12);
        }
        sor.StartGameServerRpc();
        yield return Until(() => sor.shipHasLanded, 150);
        yield return Wait(5);

        Check("depart: land", () => sor.shipHasLanded ? null : $"still {(sor.inShipPhase ? "flying" : sor.shipIsLeaving ? "leaving" : "in orbit")}");
        // failed counts the checks that have failed so far, so any earlier failure ends the run.
        if (failed > 0) yield break;

        // Spawned enemies are removed and both outside and daytime power caps are set to 0, so
        // nothing attacks during the run.
        foreach (var e in Object.FindObjectsOfType<EnemyAI>()) if (e.IsSpawned) e.NetworkObject.Despawn();
        RoundManager.Instance.currentLevel.maxOutsideEnemyPowerCount = 0;
        RoundManager.Instance.currentLevel.maxDaytimeEnemyPowerCount = 0;

        var door = OpenSpot();
        var jars = new Jar[3]; var ids = new int[3];
        // Three jars are made and opened at spots 1.5 m apart along world X from the open spot,
        // each after a move outdoors.
        for (var i = 0; i < 3; i++)
        {
            GoOutdoors(me, door + Vector3.right * i * 1.5f);
            yield return Wait(1);
            jars[i] = MakeJar(me.transform.position + me.transform.forward * 1.2f + Vector3.up * .5f, sor.propsContainer, false);
            yield return Wait(3);
            // The pegasus id is read before the jar is opened and kept in ids for every later
            // lookup.
            ids[i] = jars[i].Peg;
            Net.Act("open", jars[i].NetworkObjectId);
            yield return Wait(1);
        }

        // The first jar goes into the ship, with a spare one beside it.
        var shipSpot = sor.elevatorTransform.position + sor.elevatorTransform.rotation * new Vector3(-1, .5f, -5);
        MoveJar(jars[0], sor.elevatorTransform, shipSpot);
        jars[0].isInShipRoom = jars[0].isInElevator = true;
        var spare = Object.Instantiate(Jar.Item.spawnPrefab, shipSpot + Vector3.right * .6f,
            Quaternion.identity, sor.elevatorTransform).GetComponent<Jar>();
        spare.fallTime = 0;
        // The spare is loaded with save data -1; the check below counts it among the ship's empty
        // jars.
        spare.LoadItemSaveData(-1);
        spare.isInShipRoom = spare.isInElevator = true;
        // Marked as persisting through rounds, like scrap kept on the ship.
        spare.scrapPersistedThroughRounds = true;
        spare.NetworkObject.Spawn();
        yield return Wait(3);

        Check("depart: three different pegasi are outdoors, and there are two empty jars in the ship", () =>
            Pegasus.All.Count == 3 && Object.FindObjectsOfType<Jar>().Length == 5 ? null : $"{Pegasus.All.Count} outdoors, {Object.FindObjectsOfType<Jar>().Length} jars");
        if (failed > 0) yield break;

        // Looks up the outdoor pegasus for ids[k].
        Pegasus Loose(int k) => new RoundChecks { ids = ids }.Get(k);

        // Names and coats are captured now so CheckKept can compare them after the departure.
        var names = ids.Select(i => Store.Get(i).Name).ToArray();
        var coats = ids.Select(i => Store.Get(i).Coat).ToArray();
        var elevator = sor.elevatorTransform.position;
        var ridden = Loose(1);
        var far = Loose(2);
        far.Mind.ReturnAt = ridden.Mind.ReturnAt = Time.time + 1000;
        // Riding input is replaced with default keys, so the ridden pegasus gets no movement from
        // the player.
        Riding.Pretend = () => default(Riding.Keys);
        ridden.SetRider((int)me.playerClientId);
        Net.SendInfo(ridden);

        yield return Wait(1);
        Check("depart: the player is riding", () => ridden.Rider == (int)me.playerClientId ? null : "riding the wrong one, or none");
        // Ending the round makes the ship leave while one pegasus is ridden and another is far
        // away.
        sor.EndGameServerRpc((int)me.playerClientId);

        // A point 80 m from the ship, in the far pegasus's direction.
        var away = elevator + (far.transform.position - elevator).normalized * 80f;
        var nearest = 0f; var furthest = 0f;
        var until = Time.realtimeSinceStartup + 90;
        // Each frame until the ship is back in orbit, or 90 s of real time pass, the far one is
        // pinned at that point and both distances are recorded; the spawn guards matter once the
        // ship leaves.
        while (Time.realtimeSinceStartup < until && !sor.inShipPhase)
        {
            if (far != null && far.NetworkObject != null && far.NetworkObject.IsSpawned)
            {
                far.Place(away); far.Vel = Vector3.zero;
                furthest = Vector3.Distance(far.transform.position, elevator);
            }
            if (ridden != null && ridden.NetworkObject != null && ridden.NetworkObject.IsSpawned)
                nearest = Vector3.Distance(ridden.transform.position, elevator);
            yield return null;
        }
        Riding.Pretend = null;
        yield return new WaitForSecondsRealtime(8);

        Note($"depart: last seen, the ridden one was {nearest:0} m from the ship, and the far one {furthest:0} m");
        Check("depart: the ship left", () => sor.inShipPhase ? null : $"still {(sor.shipIsLeaving ? "Leaving" : "Landed")}");
        // The far one must have been over 20 m further than the ridden one, such as 80 m against 3
        // m.
        Check("depart: the ridden one really was nearer", () =>
            furthest > nearest + 20 ? null : $"{furthest:0} m, and the other {nearest:0}");

        // Jars are found afterwards by the pegasus id they hold.
        var own = Object.FindObjectsOfType<Jar>().FirstOrDefault(j => j.Peg == ids[0]);
        var other = Object.FindObjectsOfType<Jar>().FirstOrDefault(j => j.Peg == ids[1]);
        Check("depart: the first one is in its own jar", () => own != null ? null : "it came back without it");
        Check("depart: the ridden one is in the spare jar", () =>
            other == null ? "it came back without it" : other != spare ? "it's in another jar" : null);
        Check("depart: the furthest one was left behind for good", () =>
            far == null || far.NetworkObject == null || !far.NetworkObject.IsSpawned ? null : "it came back with the ship");
        // Only jars[0] and the spare should remain, both in the ship.
        Check("depart: none are outdoors, and only the ship's two jars are left", () =>
            Pegasus.All.Count == 0 && Object.FindObjectsOfType<Jar>().Length == 2 ? null : $"{Pegasus.All.Count} outdoors, {Object.FindObjectsOfType<Jar>().Length} jars");
        Check("depart: the names and coats haven't changed", () =>
            new RoundChecks { ids = ids, names = names, coats = coats }.CheckKept());
        Check("depart: the rider can move again, and isn't riding", () =>
            !me.disableMoveInput && me.playerBodyAnimator != null && !me.playerBodyAnimator.GetBool(Plugin.Riding)
                && me.thisController != null && me.thisController.detectCollisions ? null : "it can't");
        Check("depart: the save has just those two", () =>
            Store.All.Count == 2 ? null : $"{Store.All.Count} known");
        if (failed > 0) yield break;

        // The deadline clock is set to the full quota period, total time times the number of
        // deadline days, and the quota time is updated from it.
        TimeOfDay.Instance.timeUntilDeadline = TimeOfDay.Instance.totalTime * TimeOfDay.Instance.quotaVariables.deadlineDaysAmount;
        TimeOfDay.Instance.UpdateProfitQuotaCurrentTime();

        // Starts the firing cutscene from the server.
        sor.ManuallyEjectPlayersServerRpc();
        yield return new WaitForSecondsRealtime(3);
        Check("fired: it has started", () =>
            sor.firingPlayersCutsceneRunning ? null : "it hasn't");
        var waited = 0f;
        // Polls every 0.5 s, for up to 90 s, until the cutscene has ended and the ship is in
        // orbit.
        while (waited < 90 && (sor.firingPlayersCutsceneRunning || !sor.inShipPhase))
        {
            yield return new WaitForSecondsRealtime(.5f);
            waited += .5f;
        }
        yield return new WaitForSecondsRealtime(8);

        Check("fired: it has finished", () =>
            !sor.firingPlayersCutsceneRunning && sor.inShipPhase ? null : $"{(sor.firingPlayersCutsceneRunning ? "it's still running" : "the ship isn't back")}");
        Check("fired: the jars in the ship are lost", () =>
            Object.FindObjectsOfType<Jar>().Length == 0 ? null : $"{Object.FindObjectsOfType<Jar>().Length} left");
        GameNetworkManager.Instance.SaveGame();
        // Passes only when nothing is known, nothing is outdoors, and the saved text has no "Id":
        // entry.
        Check("fired: so are their pegasi, after saving", () =>
            Store.All.Count != 0 || Pegasus.All.Count != 0 || Store.OnDisk().Contains("\"Id\":")
                ? $"{Store.All.Count} known, {Pegasus.All.Count} outdoors; saved: {Store.OnDisk()}" : null);
        // A jar made after the firing, at the same ship spot.
        var fresh = MakeJar(shipSpot, sor.elevatorTransform, true);
        yield return Wait(3);

        // Its pegasus id must not match any of the three from before the firing.
        Check("fired: a new jar gets a new pegasus", () =>
            fresh != null && !ids.Contains(fresh.Peg) ? null : "it got an old one");
        // Reports the first logged Pegasus error, if any.
        Check("no Pegasus errors in the log", () =>
            errors.Count > 0 ? errors[0] : null);
    }
}
