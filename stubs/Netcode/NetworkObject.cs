// Stand-in for Unity Netcode's NetworkObject and NetworkBehaviour: ids, Spawn/Despawn and the spawned-objects table.
using System;
using System.Linq;
using UnityEngine;

namespace Unity.Netcode
{
    public sealed class NetworkObject : MonoBehaviour
    {
        [NonSerialized] ulong id;
        public ulong NetworkObjectId => id;
        public ulong OwnerClientId { get; private set; }
        public NetworkManager NetworkManager => NetworkManager.Singleton;
        // Read from the table, so an Instantiate copy of a spawned object is not spawned.
        public bool IsSpawned => id != 0 && NetworkManager != null
            && NetworkManager.SpawnManager.SpawnedObjects.TryGetValue(id, out var o) && ReferenceEquals(o, this);
        public bool IsOwner => NetworkManager != null && OwnerClientId == NetworkManager.LocalClientId;

        NetworkBehaviour[] Behaviours => GetComponentsInChildren<NetworkBehaviour>(true).Where(b => b.NetworkObject == this).ToArray();

        public void Spawn(bool destroyWithScene = false)
        {
            var nm = NetworkManager;
            // A spawn on a machine that is not the server throws InvalidOperationException in this
            // stub, while Netcode throws NotServerException.
            if (nm == null || !nm.IsServer) throw new InvalidOperationException("Only the server can spawn NetworkObjects");
            if (IsSpawned) throw new InvalidOperationException("Object is already spawned");
            id = nm.SpawnManager.NextId++;
            OwnerClientId = NetworkManager.ServerClientId;
            nm.SpawnManager.SpawnedObjects[id] = this;
            foreach (var b in Behaviours) b.OnNetworkSpawn();
        }

        public void Despawn(bool destroy = true)
        {
            if (!IsSpawned) throw new InvalidOperationException("Object is not spawned");
            Drop();
            if (destroy) Destroy(gameObject);
        }

        /// <summary>
        /// This stub sets the owner with no server or spawn check and raises no ownership
        /// callbacks. Netcode lets only the server change ownership of a spawned object.
        /// </summary>
        public void ChangeOwnership(ulong newOwnerClientId) => OwnerClientId = newOwnerClientId;

        // Stand-in: this copy plays another machine's instance of a spawned object, under its id
        // (it takes the id's place in the table).
        public void SpawnAsCopyOf(ulong networkObjectId)
        {
            id = networkObjectId;
            NetworkManager.SpawnManager.SpawnedObjects[id] = this;
            foreach (var b in Behaviours) b.OnNetworkSpawn();
        }

        void Drop()
        {
            NetworkManager.SpawnManager.SpawnedObjects.Remove(id);
            foreach (var b in Behaviours) b.OnNetworkDespawn();
        }

        private void OnDestroy()
        {
            if (IsSpawned) Drop();
        }
    }

    public abstract class NetworkBehaviour : MonoBehaviour
    {
        public NetworkManager NetworkManager => NetworkManager.Singleton;
        public NetworkObject NetworkObject
        {
            get
            {
                for (var t = transform; t != null; t = t.parent)
                {
                    var o = t.GetComponent<NetworkObject>();
                    if (o != null) return o;
                }
                return null;
            }
        }
        public bool IsServer => NetworkManager != null && NetworkManager.IsServer;
        public bool IsOwner => NetworkObject is { } o && o.IsOwner;
        public bool IsSpawned => NetworkObject is { } o && o.IsSpawned;
        public ulong NetworkObjectId => NetworkObject is { } o ? o.NetworkObjectId : 0;
        public ulong OwnerClientId => NetworkObject is { } o ? o.OwnerClientId : 0;

        public virtual void OnNetworkSpawn() { }
        public virtual void OnNetworkDespawn() { }
        public virtual void OnDestroy() { }
    }
}
