// Stand-in for the game's GrabbableObject (an item that falls to the floor, is held, used, dropped and saved) and its PhysicsProp and Shovel kinds.
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public class GrabbableObject : NetworkBehaviour
{
    public Item itemProperties;
    public bool grabbable = true, grabbableToEnemies = true, isHeld, isHeldByEnemy, isPocketed, deactivated;
    public bool reachedFloorTarget, hasHitGround, isInFactory = true, isInElevator, isInShipRoom, scrapPersistedThroughRounds;
    public PlayerControllerB playerHeldBy;
    public Transform parentObject;
    public Vector3 targetFloorPosition, startFallingPosition;
    public int floorYRot = -1, scrapValue;
    public float fallTime;
    public MeshRenderer mainObjectRenderer;

    static int Floor => LayerMask.GetMask("Room", "Colliders", "Railing");

    public virtual void Start()
    {
        if (itemProperties.itemSpawnsOnGround)
        {
            startFallingPosition = transform.localPosition;
            FallToGround();
        }
        else
        {
            fallTime = 1f;
            hasHitGround = reachedFloorTarget = true;
            targetFloorPosition = transform.localPosition;
        }
    }

    public virtual void Update()
    {
        if (!isHeld && parentObject == null)
        {
            if (fallTime < 1f)
            {
                reachedFloorTarget = false;
                FallWithCurve();
                if (transform.localPosition.y - targetFloorPosition.y < 0.05f && !hasHitGround) { hasHitGround = true; OnHitGround(); }
                return;
            }
            if (!reachedFloorTarget)
            {
                if (!hasHitGround) { hasHitGround = true; OnHitGround(); }
                reachedFloorTarget = true;
                var r = itemProperties.restingRotation;
                transform.rotation = Quaternion.Euler(r.x, floorYRot == -1 ? transform.eulerAngles.y : floorYRot, r.z);
            }
            transform.localPosition = targetFloorPosition;
        }
        else if (isHeld || isHeldByEnemy) reachedFloorTarget = false;
    }

    public virtual void LateUpdate()
    {
        if (parentObject == null) return;
        transform.rotation = parentObject.rotation;
        transform.Rotate(itemProperties.rotationOffset);
        transform.position = parentObject.position + parentObject.rotation * itemProperties.positionOffset;
    }

    /// <summary>
    /// The drop eases by the square of fallTime and sets no rotation. The game's own fall reads an
    /// animation curve on StartOfRound. Worked number: a 3 m drop advances fallTime by 2 per second
    /// (6 / 3), so the item lands after about half a second; any drop shorter than 0.5 m takes the
    /// same time as one of 0.5 m.
    /// </summary>
    public void FallWithCurve()
    {
        float far = Mathf.Max((startFallingPosition - targetFloorPosition).magnitude, 0.5f);
        transform.localPosition = Vector3.Lerp(startFallingPosition, targetFloorPosition, fallTime * fallTime);
        fallTime = Mathf.Min(1f, fallTime + Time.deltaTime * 6f / far);
    }

    public void FallToGround(bool randomizePosition = false, bool laserHit = false, Vector3 hitPoint = default)
    {
        fallTime = 0f;
        if (Physics.Raycast(transform.position, Vector3.down, out var hit, 80f, Floor, QueryTriggerInteraction.Ignore))
        {
            targetFloorPosition = hit.point + itemProperties.verticalOffset * Vector3.up;
            if (transform.parent != null) targetFloorPosition = transform.parent.InverseTransformPoint(targetFloorPosition);
        }
        else targetFloorPosition = transform.localPosition;
        if (randomizePosition) targetFloorPosition += new Vector3(Random.Range(-0.5f, 0.5f), 0f, Random.Range(-0.5f, 0.5f));
    }

    public Vector3 GetItemFloorPosition(Vector3 startPosition = default)
    {
        if (startPosition == Vector3.zero) startPosition = transform.position + Vector3.up * 0.15f;
        return Physics.Raycast(startPosition, Vector3.down, out var hit, 80f, Floor | 1, QueryTriggerInteraction.Ignore)
            ? hit.point + Vector3.up * (0.04f + itemProperties.verticalOffset) : startPosition;
    }

    public virtual void EnableItemMeshes(bool enable)
    {
        foreach (var r in GetComponentsInChildren<Renderer>())
            if (!r.CompareTag("DoNotSet") && !r.CompareTag("InteractTrigger")) r.enabled = enable;
    }

    public void EnablePhysics(bool enable)
    {
        foreach (var c in GetComponentsInChildren<Collider>())
            if (!c.CompareTag("DoNotSet") && !c.CompareTag("InteractTrigger")) c.enabled = enable;
    }

    public void SetScrapValue(int setValueTo)
    {
        scrapValue = setValueTo;
        var node = GetComponentInChildren<ScanNodeProperties>();
        if (node == null) return;
        node.subText = $"Value: ${setValueTo}";
    }

    /// <summary>
    /// Only the owner reaches ItemActivate, and it is called directly. The game's version also
    /// checks cooldown and battery and passes the use on to other clients through a server call.
    /// </summary>
    public void UseItemOnClient(bool buttonDown = true)
    {
        if (!IsOwner) return;
        ItemActivate(true, buttonDown);
    }

    public void DiscardItemOnClient() => DiscardItem();

    public virtual void ItemActivate(bool used, bool buttonDown = true) { }
    public virtual void GrabItem() { }
    public virtual void OnHitGround() { }
    public virtual void EquipItem() { EnableItemMeshes(true); isPocketed = false; }
    public virtual void PocketItem() { isPocketed = true; EnableItemMeshes(false); }
    public virtual void DiscardItem() { playerHeldBy = null; }

    public virtual int GetItemDataToSave()
    {
        if (!itemProperties.saveItemVariable) Debug.LogError($"GetItemDataToSave is being called on {itemProperties.itemName}, which does not have saveItemVariable set true.");
        return 0;
    }

    public virtual void LoadItemSaveData(int saveData) { }
}

public class PhysicsProp : GrabbableObject { }

public class Shovel : GrabbableObject { }
