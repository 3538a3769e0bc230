// Stand-in for the game's player (GameNetcodeStuff.PlayerControllerB): walking, jumping, falling with fall damage, the hover tip, grabbing, using and dropping items, damage and death.
using System.Collections;
using System.Runtime.CompilerServices;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
        public Camera gameplayCamera;
        public CharacterController thisController;
        public Animator playerBodyAnimator;
        public SkinnedMeshRenderer thisPlayerModel, thisPlayerModelArms;
        public Transform localVisor, localItemHolder;
        public Light[] allHelmetLights;
        public TextMeshProUGUI cursorTip;
        public InteractTrigger hoveringOverTrigger;
        public QuickMenuManager quickMenuManager;
        public EnemyAI inAnimationWithEnemy;
        public GrabbableObject currentlyHeldObjectServer, currentlyGrabbingObject;
        public GrabbableObject[] ItemSlots = new GrabbableObject[4];
        public int currentItemSlot, health = 100, isMovementHindered;
        public ulong playerClientId, actualClientId;
        public string playerUsername = "Player";
        public float movementSpeed = 4.6f, jumpForce = 13f, carryWeight = 1f, grabDistance = 3f, cameraUp;
        public float fallValue, fallValueUncapped, sinkingValue, hinderedMultiplier = 1f;
        public Vector3 externalForces, externalForceAutoFade;
        public bool isPlayerControlled, isPlayerDead, isInsideFactory, isInHangarShipRoom, isInElevator, isHoldingObject, twoHanded;
        public bool isGrabbingObjectAnimation, isCrouching, isJumping, isTypingChat, inTerminalMenu, inSpecialInteractAnimation, inVehicleAnimation;
        public bool isClimbingLadder, isPlayerSliding, isPlayerSitting, disableMoveInput, takingFallDamage, criticallyInjured;
        bool jumpHeld, crouchHeld, wasInShip, wasInRoom;

        static int Interactable => LayerMask.GetMask("Props", "Room", "InteractableObject");
        bool Busy => isTypingChat || inTerminalMenu || quickMenuManager != null && quickMenuManager.isMenuOpen;

        private void Update()
        {
            if (!IsOwner || !isPlayerControlled || isPlayerDead) return;
            float dt = Time.deltaTime;
            gameplayCamera.transform.localEulerAngles = new Vector3(cameraUp, 0f, 0f);
            var a = IngamePlayerSettings.Instance?.playerInput.actions;
            Vector2 move = Vector2.zero;
            if (a != null)
            {
                bool jump = a.FindAction("Jump").IsPressed(), crouch = a.FindAction("Crouch").IsPressed();
                if (jump && !jumpHeld) Jump_performed(new InputAction.CallbackContext(true));
                if (crouch && !crouchHeld) Crouch_performed(new InputAction.CallbackContext(true));
                jumpHeld = jump;
                crouchHeld = crouch;
                if (!disableMoveInput && !Busy && !inSpecialInteractAnimation) move = a.FindAction("Move").ReadValue<Vector2>();
            }
            if (move.sqrMagnitude > 1f) move.Normalize();
            // walking speed is divided by what is carried, as in the game
            float speed = movementSpeed / carryWeight * (isCrouching ? 0.5f : 1f) / (isMovementHindered > 0 ? hinderedMultiplier : 1f);
            var v = transform.rotation * new Vector3(move.x, 0f, move.y) * speed + externalForces + externalForceAutoFade;
            externalForces = Vector3.zero;
            externalForceAutoFade = Vector3.Lerp(externalForceAutoFade, Vector3.zero, 2f * dt);
            fallValue = Mathf.Clamp(fallValue - 38f * dt, -150f, jumpForce);
            fallValueUncapped -= 38f * dt;
            var hit = thisController.Move((v + Vector3.up * fallValue) * dt);
            if ((hit & CollisionFlags.Above) != 0 && fallValue > 0f) fallValue = fallValueUncapped = 0f;
            if (thisController.isGrounded && fallValue <= 0f)
            {
                if (takingFallDamage)
                {
                    int damage = fallValueUncapped < -48.5f ? 100 : fallValueUncapped < -45f ? 80 : fallValueUncapped < -40f ? 50 : 30;
                    DamagePlayer(damage, true, true, CauseOfDeath.Gravity, 0, true);
                }
                fallValue = fallValueUncapped = 0f;
                isJumping = takingFallDamage = false;
            }
            else if (fallValueUncapped < -38f) takingFallDamage = true;

            // in and out of the ship, taking what is carried along
            var s = StartOfRound.Instance;
            bool ship = s.shipBounds.bounds.Contains(transform.position), room = s.shipInnerRoomBounds.bounds.Contains(transform.position);
            if (ship != wasInShip || room != wasInRoom)
            {
                isInElevator = wasInShip = ship;
                isInHangarShipRoom = wasInRoom = room;
                foreach (var g in ItemSlots) if (g != null) SetItemInElevator(room, ship, g);
            }
            SetHoverTipAndCurrentInteractTrigger();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void LateUpdate()
        {
            if (gameplayCamera != null) gameplayCamera.transform.localEulerAngles = new Vector3(cameraUp, 0f, 0f);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetHoverTipAndCurrentInteractTrigger()
        {
            if (isGrabbingObjectAnimation || cursorTip == null) return;
            hoveringOverTrigger = null;
            cursorTip.text = "";
            var eye = gameplayCamera.transform;
            if (!Physics.Raycast(new Ray(eye.position, eye.forward), out var hit, grabDistance, Interactable, QueryTriggerInteraction.Ignore)
                || hit.collider.gameObject.layer == LayerMask.NameToLayer("Room")) return;
            var trigger = hit.collider.GetComponent<InteractTrigger>();
            if (trigger != null && trigger.interactable)
            {
                hoveringOverTrigger = trigger;
                cursorTip.text = trigger.hoverTip;
                return;
            }
            var g = hit.collider.CompareTag("PhysicsProp") ? hit.collider.GetComponent<GrabbableObject>() : null;
            if (g == null || !g.grabbable || g.isHeld) return;
            cursorTip.text = FirstEmptyItemSlot() == -1 ? "Inventory full!" : twoHanded ? "[Hands full]" : "Grab : [E]";
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Interact_performed(InputAction.CallbackContext context)
        {
            if (!context.performed || !IsOwner || !isPlayerControlled || isPlayerDead || isGrabbingObjectAnimation || Busy || inAnimationWithEnemy != null) return;
            BeginGrabObject();
            var t = hoveringOverTrigger;
            if (t != null && !t.holdInteraction && (!isHoldingObject || t.oneHandedItemAllowed)) t.Interact(transform);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Jump_performed(InputAction.CallbackContext context)
        {
            if (!context.performed || !IsOwner || !isPlayerControlled || isPlayerDead || inSpecialInteractAnimation || Busy || !thisController.isGrounded || isJumping) return;
            if (isCrouching) { Crouch(false); return; }
            fallValue = fallValueUncapped = jumpForce;
            isJumping = true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Crouch_performed(InputAction.CallbackContext context)
        {
            if (!context.performed || !IsOwner || !isPlayerControlled || isPlayerDead || inSpecialInteractAnimation || Busy || !thisController.isGrounded) return;
            Crouch(!isCrouching);
        }

        public void Crouch(bool crouch)
        {
            isCrouching = crouch;
            if (playerBodyAnimator != null) playerBodyAnimator.SetBool("crouching", crouch);
        }

        public void ActivateItem_performed(InputAction.CallbackContext context)
        {
            if (!context.performed || !IsOwner || !isPlayerControlled || isPlayerDead || isGrabbingObjectAnimation || Busy || currentlyHeldObjectServer == null) return;
            currentlyHeldObjectServer.UseItemOnClient();
        }

        public void Discard_performed(InputAction.CallbackContext context)
        {
            if (!context.performed || !IsOwner || !isPlayerControlled || isPlayerDead || isGrabbingObjectAnimation || Busy || currentlyHeldObjectServer == null) return;
            DiscardHeldObject();
        }

        public int FirstEmptyItemSlot()
        {
            if (ItemSlots[currentItemSlot] == null) return currentItemSlot;
            for (int i = 0; i < ItemSlots.Length; i++) if (ItemSlots[i] == null) return i;
            return -1;
        }

        public void BeginGrabObject()
        {
            var eye = gameplayCamera.transform;
            if (!Physics.Raycast(new Ray(eye.position, eye.forward), out var hit, grabDistance, Interactable, QueryTriggerInteraction.Ignore)
                || hit.collider.gameObject.layer == LayerMask.NameToLayer("Room") || !hit.collider.CompareTag("PhysicsProp") || twoHanded || sinkingValue > 0.73f) return;
            var g = hit.collider.gameObject.GetComponent<GrabbableObject>();
            if (g == null || inSpecialInteractAnimation || g.isHeld || g.isPocketed || !g.IsSpawned || !g.grabbable || FirstEmptyItemSlot() == -1) return;
            currentlyGrabbingObject = g;
            isGrabbingObjectAnimation = true;
            if (cursorTip != null) cursorTip.text = "";
            twoHanded = g.itemProperties.twoHanded;
            carryWeight = Mathf.Clamp(carryWeight + (g.itemProperties.weight - 1f), 1f, 10f);
            StartCoroutine(GrabObject());
        }

        IEnumerator GrabObject()
        {
            var g = currentlyGrabbingObject;
            // what was in hand goes into the pocket, and the new thing into a free slot
            if (currentlyHeldObjectServer != null) currentlyHeldObjectServer.PocketItem();
            currentItemSlot = FirstEmptyItemSlot();
            ItemSlots[currentItemSlot] = g;
            g.NetworkObject.ChangeOwnership(OwnerClientId);
            g.parentObject = localItemHolder;
            g.playerHeldBy = this;
            g.isHeld = true;
            g.hasHitGround = false;
            g.EnablePhysics(false);
            g.GrabItem();
            g.EquipItem();
            currentlyHeldObjectServer = g;
            isHoldingObject = true;
            yield return new WaitForSeconds(0.2f);
            isGrabbingObjectAnimation = false;
            currentlyGrabbingObject = null;
        }

        public void DiscardHeldObject(bool placeObject = false, NetworkObject parentObjectTo = null, Vector3 placePosition = default, bool matchRotationOfParent = true)
        {
            var g = currentlyHeldObjectServer;
            if (g == null) return;
            Drop(g);
            g.DiscardItemOnClient();
        }

        public void DropAllHeldItems(bool itemsFall = true, bool disconnecting = false)
        {
            foreach (var g in ItemSlots)
            {
                if (g == null) continue;
                Drop(g);
                g.DiscardItemOnClient();
            }
            currentItemSlot = 0;
        }

        void Drop(GrabbableObject g)
        {
            var s = StartOfRound.Instance;
            var at = g.GetItemFloorPosition();
            bool ship = isInElevator || s.shipBounds.bounds.Contains(at);
            SetObjectAsNoLongerHeld(ship, isInHangarShipRoom, (ship ? s.elevatorTransform : s.propsContainer).InverseTransformPoint(at), g, (int)transform.eulerAngles.y);
        }

        public void SetObjectAsNoLongerHeld(bool droppedInElevator, bool droppedInShipRoom, Vector3 targetFloorPosition, GrabbableObject dropObject, int floorYRot = -1)
        {
            var s = StartOfRound.Instance;
            for (int i = 0; i < ItemSlots.Length; i++) if (ItemSlots[i] == dropObject) ItemSlots[i] = null;
            dropObject.parentObject = null;
            dropObject.transform.SetParent(droppedInElevator ? s.elevatorTransform : s.propsContainer, true);
            SetItemInElevator(droppedInShipRoom, droppedInElevator, dropObject);
            dropObject.EnablePhysics(true);
            dropObject.EnableItemMeshes(true);
            dropObject.isHeld = dropObject.isPocketed = false;
            dropObject.isInFactory = isInsideFactory;
            dropObject.fallTime = 0f;
            dropObject.startFallingPosition = dropObject.transform.localPosition;
            dropObject.targetFloorPosition = targetFloorPosition;
            dropObject.floorYRot = floorYRot;
            carryWeight = Mathf.Clamp(carryWeight - (dropObject.itemProperties.weight - 1f), 1f, 10f);
            if (currentlyHeldObjectServer == dropObject)
            {
                currentlyHeldObjectServer = null;
                isHoldingObject = twoHanded = false;
            }
        }

        // An item brought into the ship's room counts as collected scrap; taken out again, it no longer does.
        public void SetItemInElevator(bool droppedInShipRoom, bool droppedInElevator, GrabbableObject gObject)
        {
            gObject.isInElevator = droppedInElevator;
            if (gObject.isInShipRoom == droppedInShipRoom) return;
            gObject.isInShipRoom = droppedInShipRoom;
            StartOfRound.Instance.currentShipItemCount += droppedInShipRoom ? 1 : -1;
            var rm = RoundManager.Instance;
            if (gObject.scrapPersistedThroughRounds || rm == null) return;
            rm.scrapCollectedInLevel += droppedInShipRoom ? gObject.scrapValue : -gObject.scrapValue;
            if (!droppedInShipRoom || !gObject.itemProperties.isScrap) return;
            if (!rm.scrapDroppedInShip.Contains(gObject)) rm.scrapDroppedInShip.Add(gObject);
            HUDManager.Instance?.DisplayTip("Got scrap!", "To sell, use the terminal to route the ship to the company building.", false, true, "LCTip_SellScrap");
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TeleportPlayer(Vector3 pos, bool withRotation = false, float rot = 0f, bool allowInteractTrigger = false, bool enableController = true)
        {
            thisController.enabled = false;
            transform.position = pos;
            thisController.enabled = enableController;
            if (withRotation) transform.rotation = Quaternion.Euler(0f, rot, 0f);
            fallValue = fallValueUncapped = 0f;
            takingFallDamage = false;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DamagePlayer(int damageNumber, bool hasDamageSFX = true, bool callRPC = true, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown, int deathAnimation = 0, bool fallDamage = false, Vector3 force = default)
        {
            // In this stub hasDamageSFX, callRPC and fallDamage are ignored, so no damage sound
            // plays and the new health is never sent to other clients. In the game, callRPC shares
            // the new health with the other clients.
            if (!IsOwner || isPlayerDead) return;
            // a hit under 50 that would kill a player who isn't yet badly hurt leaves them at 5
            health = health - damageNumber <= 0 && !criticallyInjured && damageNumber < 50 ? 5 : Mathf.Clamp(health - damageNumber, 0, 100);
            HUDManager.Instance?.UpdateHealthUI(health, true);
            takingFallDamage = false;
            if (health <= 0) KillPlayer(force, true, causeOfDeath, deathAnimation);
            else if (health < 10) criticallyInjured = true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DamagePlayerFromOtherClientClientRpc(int damageAmount, Vector3 hitDirection, int playerWhoHit, int newHealthAmount)
        {
            if (IsOwner) DamagePlayer(damageAmount, true, true, CauseOfDeath.Bludgeoning, 0, false, hitDirection);
            else health = newHealthAmount;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void KillPlayer(Vector3 bodyVelocity, bool spawnBody = true, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown, int deathAnimation = 0, Vector3 positionOffset = default)
        {
            // In this stub bodyVelocity, spawnBody, causeOfDeath, deathAnimation and
            // positionOffset are all ignored, and no dead body is left behind. In the game,
            // spawnBody spawns a body for the dead player.
            if (!IsOwner || isPlayerDead || !StartOfRound.Instance.allowLocalPlayerDeath) return;
            isPlayerDead = true;
            isPlayerControlled = false;
            health = 0;
            DropAllHeldItems();
            isCrouching = false;
            HUDManager.Instance?.UpdateHealthUI(0, false);
        }
    }
}
