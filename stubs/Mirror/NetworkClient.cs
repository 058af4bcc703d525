/*
 * Stand-in for Mirror's NetworkClient: the client side, either a host's own client (messages go
 * straight to the server in the same process) or a client joined over the loopback transport.
 * After the authenticator accepts it and the world is loaded, it becomes ready and raises
 * OnConnectedEvent (the world adds its player there). Spawn messages bind scene objects by scene
 * id or create prefab objects from the registered spawn handlers; RPCs reach the addressed
 * behaviour; a disconnect stops and removes every spawned object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Mirror.Authenticators;
using UnityEngine;

namespace Mirror
{
    public static partial class NetworkClient
    {
        public static bool active;
        public static bool isConnected;
        public static bool ready;
        public static NetworkConnection connection;
        public static Action OnConnectedEvent;
        public static readonly Dictionary<uint, NetworkIdentity> spawned = new Dictionary<uint, NetworkIdentity>();
        private static readonly Dictionary<ushort, Action<NetworkReader>> handlers = new Dictionary<ushort, Action<NetworkReader>>();
        private static readonly Dictionary<uint, Func<SpawnMessage, GameObject>> spawnHandlers = new Dictionary<uint, Func<SpawnMessage, GameObject>>();

        /// <summary>
        /// A second registration for the same message silently replaces the first, and the handler
        /// runs before authentication too. Mirror's RegisterHandler warns on replacement and by
        /// default rejects unauthenticated messages.
        /// </summary>
        public static void RegisterHandler<T>(Action<T> handler) =>
            handlers[NetworkMessages.GetId<T>()] = reader => handler(Reader<T>.read(reader));

        public static void RegisterSpawnHandler(uint assetId, Func<SpawnMessage, GameObject> spawnHandler) =>
            spawnHandlers[assetId] = spawnHandler;

        internal static GameObject SpawnPrefab(SpawnMessage message)
        {
            if (spawnHandlers.TryGetValue(message.assetId, out var handler)) return handler(message);
            Console.WriteLine($"[Mirror] No spawn handler for assetId {message.assetId:x8}");
            return null;
        }

        private static void Start(NetworkConnection toServer)
        {
            active = true;
            connection = toServer;
            RegisterHandler<RpcMessage>(OnRPCMessage);
            RegisterHandler<SpawnMessage>(OnSpawnMessage);
            RegisterHandler<ObjectDestroyMessage>(OnObjectDestroyMessage);
            HouseAuthenticator.instance.OnStartClient();
        }

        public static void ConnectHost()
        {
            Start(new NetworkConnectionToServer(true));
            NetworkServer.localConnection = new NetworkConnectionToClient(0);
            NetworkServer.connections[0] = NetworkServer.localConnection;
            OnConnected();
        }

        public static void Connect(int port)
        {
            Start(new NetworkConnectionToServer(false));
            if (LoopbackTransport.StartClient(port)) OnConnected();
            else OnTransportDisconnected();
        }

        private static void OnConnected()
        {
            isConnected = true;
            Console.WriteLine("[Mirror] Client connected");
            HouseAuthenticator.instance.OnClientAuthenticate();
        }

        // Ready waits for the world (its manager listens to OnConnectedEvent): a client that joins
        // from the menu calls Ready once it has loaded the world.
        internal static void OnAuthenticated()
        {
            connection.isAuthenticated = true;
            if (OnConnectedEvent != null) Ready();
        }

        public static void Ready()
        {
            ready = true;
            Send(new ReadyMessage());
            // The stub raises OnConnectedEvent here, after becoming ready. In Mirror that event
            // fires when the transport connects, and Ready only marks the client ready and sends
            // the message.
            OnConnectedEvent?.Invoke();
        }

        public static void AddPlayer(uint assetId) => Send(new AddPlayerMessage { assetId = assetId });

        public static void Send<T>(T message, int channelId = Channels.Reliable) => connection.Send(message, channelId);

        internal static void OnTransportData(ArraySegment<byte> data, int channelId)
        {
            var reader = new NetworkReader(data);
            ushort id = reader.ReadUShort();
            if (handlers.TryGetValue(id, out var handler)) handler(reader);
            else Console.WriteLine($"[Mirror] Client: unknown message id {id}");
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void OnRPCMessage(RpcMessage message)
        {
            if (spawned.TryGetValue(message.netId, out NetworkIdentity identity))
            {
                NetworkBehaviour[] behaviours = identity.NetworkBehaviours;
                if (message.componentIndex < behaviours.Length &&
                    behaviours[message.componentIndex].InvokeRpc(message.functionHash, new NetworkReader(message.payload)))
                    return;
            }
            Console.WriteLine($"[Mirror] Found no receiver for incoming RPC [{message.functionHash}] on netId {message.netId}");
        }

        private static void OnSpawnMessage(SpawnMessage message)
        {
            NetworkIdentity identity = null;
            // Scene objects are matched by hashing their hierarchy path at run time, whereas
            // Mirror assigns scene ids in the editor and stores them on each object.
            if (NetworkServer.active) NetworkServer.spawned.TryGetValue(message.netId, out identity);
            else if (message.sceneId != 0)
                identity = Resources.FindObjectsOfTypeAll<NetworkIdentity>()
                    .FirstOrDefault(candidate => candidate.netId == 0 && candidate.ComputeSceneId() == message.sceneId);
            else identity = SpawnPrefab(message)?.GetComponent<NetworkIdentity>();
            if (identity == null)
            {
                Console.WriteLine($"[Mirror] Could not spawn netId {message.netId} (scene id {message.sceneId:x16})");
                return;
            }
            if (!NetworkServer.active)
            {
                identity.netId = message.netId;
                identity.sceneId = message.sceneId;
                identity.assetId = message.assetId;
                identity.transform.SetPositionAndRotation(message.position, message.rotation);
            }
            spawned[message.netId] = identity;
            // Only local-player behaviours get a callback here. Mirror also calls OnStartClient on
            // every spawned object and applies its ownership and serialized state.
            if (!message.isLocalPlayer) return;
            identity.isLocalPlayer = true;
            foreach (NetworkBehaviour behaviour in identity.NetworkBehaviours) behaviour.OnStartLocalPlayer();
        }

        private static void OnObjectDestroyMessage(ObjectDestroyMessage message)
        {
            if (!spawned.Remove(message.netId, out NetworkIdentity identity)) return;
            identity.StopClient();
            // This always destroys the object. Mirror first tries a registered unspawn handler,
            // and it deactivates a scene object rather than destroying it.
            UnityEngine.Object.Destroy(identity.gameObject);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void OnTransportDisconnected()
        {
            Console.WriteLine("[Mirror] Client disconnected");
            foreach (NetworkIdentity identity in spawned.Values.ToArray())
            {
                if (identity == null) continue;
                identity.StopClient();
                if (identity.sceneId == 0) UnityEngine.Object.Destroy(identity.gameObject);
                else identity.netId = 0;
            }
            spawned.Clear();
            isConnected = false;
            ready = false;
            active = false;
            connection = null;
        }
    }
}
