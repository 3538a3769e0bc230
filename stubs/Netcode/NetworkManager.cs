// Stand-in for Unity Netcode's NetworkManager and spawn manager: this machine is the host (client 0) unless a test says otherwise.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Unity.Netcode
{
    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;
        public static NetworkManager Singleton { get; private set; }
        // Stand-in: the network prefabs handed over by LethalLib.
        public static readonly List<GameObject> Prefabs = new();
        // Setters are stand-in-only, so a test can act as a client.
        public bool IsServer { get; set; }
        public bool IsHost { get; set; }
        public ulong LocalClientId { get; set; }
        readonly List<ulong> clients = new();
        public IReadOnlyList<ulong> ConnectedClientsIds => clients;
        public NetworkSpawnManager SpawnManager { get; private set; } = new();
        public CustomMessagingManager CustomMessagingManager { get; private set; }

        public NetworkManager() => CustomMessagingManager = new CustomMessagingManager(this);

        private void Awake() => Singleton = this;

        private void OnDestroy()
        {
            if (Singleton == this) Singleton = null;
        }

        public bool StartHost()
        {
            IsServer = IsHost = true;
            LocalClientId = ServerClientId;
            clients.Clear();
            clients.Add(ServerClientId);
            return true;
        }

        // Stand-in: another player joins.
        public void AddClient(ulong id)
        {
            if (!clients.Contains(id)) clients.Add(id);
        }

        // What is still spawned is despawned and destroyed; the next session starts anew.
        public void Shutdown(bool discardMessageQueue = false)
        {
            foreach (var o in SpawnManager.SpawnedObjects.Values.ToList()) if (o != null && o.IsSpawned) o.Despawn();
            IsServer = IsHost = false;
            clients.Clear();
            SpawnManager = new();
            CustomMessagingManager = new CustomMessagingManager(this);
        }
    }

    public class NetworkSpawnManager
    {
        public readonly Dictionary<ulong, NetworkObject> SpawnedObjects = new();
        internal ulong NextId = 1;
    }

    public enum NetworkDelivery { UnreliableSequenced, ReliableSequenced }
}
