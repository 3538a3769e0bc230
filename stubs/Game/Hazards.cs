// Stand-in for the game's hazards: quicksand, kill and out-of-bounds triggers, the storm that strikes metal, explosions, and the enemies (the kidnapper fox).
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public class QuicksandTrigger : MonoBehaviour
{
    public bool isWater, isInsideWater;
    public float movementHinderance = 1.6f, sinkingSpeedMultiplier = 0.15f;
    bool holding;

    private void Update()
    {
        var p = StartOfRound.Instance?.localPlayerController;
        if (p == null) return;
        bool inside = World.Standing(this) == p;
        if (inside != holding)
        {
            holding = inside;
            p.isMovementHindered += inside ? 1 : -1;
            p.hinderedMultiplier = inside ? movementHinderance : 1f;
            if (!inside) p.sinkingValue = 0f;
        }
        if (!inside || isWater) return;
        // sinks while standing in it, and suffocates when under
        p.sinkingValue = Mathf.Clamp01(p.sinkingValue + Time.deltaTime * sinkingSpeedMultiplier);
        if (p.sinkingValue >= 1f) p.KillPlayer(Vector3.zero, false, CauseOfDeath.Suffocation);
    }
}

public class KillLocalPlayer : MonoBehaviour
{
    public CauseOfDeath causeOfDeath = CauseOfDeath.Gravity;
    public bool dontSpawnBody;

    private void Update() => World.Standing(this)?.KillPlayer(Vector3.zero, !dontSpawnBody, causeOfDeath);
}

public class OutOfBoundsTrigger : MonoBehaviour
{
    public bool disableWhenRoundStarts;

    private void Update()
    {
        var p = World.Standing(this);
        if (p != null && !(disableWhenRoundStarts && !StartOfRound.Instance.inShipPhase))
            p.TeleportPlayer(StartOfRound.Instance.outsideShipSpawnPosition.position);
    }
}

public class StormyWeather : MonoBehaviour
{
    public List<GrabbableObject> metalObjects = new();
    public GrabbableObject targetingMetalObject;
    public float strikeMetalObjectTimer, randomThunderTime, getObjectToTargetInterval;
    public bool hasShownStrikeWarning;
    public AudioSource targetedStrikeAudio, randomStrikeAudio;
    public GameObject setStaticToObject; // what the static electricity (the warning) crackles round

    private void OnEnable()
    {
        metalObjects.Clear();
        metalObjects.AddRange(FindObjectsOfType<GrabbableObject>().Where(g => g.itemProperties != null && g.itemProperties.isConductiveMetal));
        targetingMetalObject = null;
        randomThunderTime = TimeOfDay.Instance.globalTime + 7f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        var day = TimeOfDay.Instance;
        if (day == null || StartOfRound.Instance == null || !StartOfRound.Instance.IsServer) return;
        if (day.globalTime > randomThunderTime)
        {
            LightningStrikeRandom();
            randomThunderTime = day.globalTime + Random.Range(8f, 30f);
        }
        if (targetingMetalObject == null)
        {
            getObjectToTargetInterval += Time.deltaTime;
            if (getObjectToTargetInterval < 4f) return;
            getObjectToTargetInterval = 0f;
            metalObjects.RemoveAll(g => g == null);
            var can = metalObjects.Where(g => !g.isInFactory && !g.isInShipRoom && !g.deactivated).ToList();
            if (can.Count == 0 || Random.Range(0, 100) >= 20) return;
            targetingMetalObject = can[Random.Range(0, can.Count)];
            strikeMetalObjectTimer = Random.Range(4f, 9f);
            hasShownStrikeWarning = false;
            return;
        }
        strikeMetalObjectTimer -= Time.deltaTime;
        if (strikeMetalObjectTimer <= 0f)
        {
            if (!targetingMetalObject.isInFactory) LightningStrike(targetingMetalObject.transform.position, true);
            targetingMetalObject = null;
            setStaticToObject = null;
        }
        else if (!hasShownStrikeWarning)
        {
            hasShownStrikeWarning = true;
            SetStaticElectricityWarning(targetingMetalObject.NetworkObject, strikeMetalObjectTimer);
        }
    }

    // The warning: static electricity round the target until the strike.
    public void SetStaticElectricityWarning(NetworkObject warningObject, float particleTime) => setStaticToObject = warningObject.gameObject;

    public void LightningStrikeRandom()
    {
        var nodes = RoundManager.Instance.outsideAINodes;
        if (nodes.Length == 0) return;
        var at = nodes[Random.Range(0, nodes.Length)].transform.position + new Vector3(Random.Range(-32f, 32f), 0f, Random.Range(-32f, 32f));
        if (Physics.Raycast(at + Vector3.up * 100f, Vector3.down, out var hit, 200f, StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore))
            LightningStrike(hit.point, false);
    }

    // The bolt comes down from a point in the sky with a clear line to the target; with none, it hits what is in the way.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LightningStrike(Vector3 strikePosition, bool useTargetedObject)
    {
        var sound = useTargetedObject && targetingMetalObject != null ? targetedStrikeAudio : randomStrikeAudio;
        int mask = StartOfRound.Instance.collidersAndRoomMaskAndDefault;
        var to = strikePosition + Vector3.up * 0.5f;
        var sky = to;
        bool clear = false;
        for (int i = 0; i < 7 && !clear; i++)
        {
            sky = strikePosition + Vector3.up * 80f + (i == 6 ? Vector3.zero : new Vector3(Random.Range(-32f, 32f), 0f, Random.Range(-32f, 32f)));
            clear = !Physics.Linecast(sky, to, mask, QueryTriggerInteraction.Ignore);
        }
        if (!clear && Physics.Raycast(sky, to - sky, out var hit, 100f, mask, QueryTriggerInteraction.Ignore)) strikePosition = hit.point;
        if (sound != null) sound.transform.position = strikePosition + Vector3.up * 0.5f;
        Landmine.SpawnExplosion(strikePosition + Vector3.up * 0.25f, false, 2.4f, 5f);
    }
}

public class Landmine : NetworkBehaviour
{
    /// <summary>
    /// This stub only hurts locally owned players and ignores spawnExplosionEffect, overridePrefab
    /// and goThroughCar. The game's explosion also shows its effect, hits enemies and pushes
    /// rigidbodies.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void SpawnExplosion(Vector3 explosionPosition, bool spawnExplosionEffect = false, float killRange = 1f, float damageRange = 1f, int nonLethalDamage = 50, float physicsForce = 0f, GameObject overridePrefab = null, bool goThroughCar = false)
    {
        foreach (var p in StartOfRound.Instance.allPlayerScripts)
        {
            if (p == null || !p.isPlayerControlled || p.isPlayerDead || !p.IsOwner) continue;
            float d = Vector3.Distance(explosionPosition, p.transform.position);
            if (d > 4f && Physics.Linecast(explosionPosition, p.transform.position + Vector3.up * 0.3f, LayerMask.GetMask("Room"), QueryTriggerInteraction.Ignore)) continue;
            if (d < killRange) p.KillPlayer((p.transform.position - explosionPosition).normalized * physicsForce, true, CauseOfDeath.Blast);
            else if (d < damageRange) p.DamagePlayer(nonLethalDamage, true, true, CauseOfDeath.Blast);
        }
    }
}

/// <summary>
/// Empty here; the game's EnemyAI carries the behaviour that all enemies share.
/// </summary>
public class EnemyAI : NetworkBehaviour { }

// The kidnapper fox: while dragging, its tongue pulls the player towards it.
public class BushWolfEnemy : EnemyAI
{
    public PlayerControllerB draggingPlayer;
    public bool dragging;

    private void Update()
    {
        if (!dragging || draggingPlayer == null || draggingPlayer.isPlayerDead) return;
        var pull = transform.position - draggingPlayer.transform.position;
        pull.y = 0f;
        if (pull.magnitude > 1.5f) draggingPlayer.externalForces += pull.normalized * 6f;
    }
}
