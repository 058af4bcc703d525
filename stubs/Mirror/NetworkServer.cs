/*
 * Stand-in for Mirror's NetworkServer: the server side of a host. Listen gives every scene
 * identity a net id and starts the loopback listener; messages from connections go to registered
 * handlers by message id. Commands reach the addressed behaviour if the sender owns the object; a
 * ready connection gets a spawn message for every spawned object; AddPlayer creates the player
 * from the client's registered spawn handler and gives the connection ownership of it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Mirror.Authenticators;
using UnityEngine;

namespace Mirror
{
    public static partial class NetworkServer
    {
        public static bool active;
        public static NetworkConnectionToClient localConnection;
        public static Dictionary<int, NetworkConnectionToClient> connections = new Dictionary<int, NetworkConnectionToClient>();
        public static readonly Dictionary<uint, NetworkIdentity> spawned = new Dictionary<uint, NetworkIdentity>();
        private static readonly Dictionary<ushort, Action<NetworkConnectionToClient, NetworkReader, int>> handlers =
            new Dictionary<ushort, Action<NetworkConnectionToClient, NetworkReader, int>>();
        private static uint nextNetId = 1;

        /// <summary>
        /// Handlers accept messages from any connection, authenticated or not, and a new
        /// registration silently replaces an old one. Mirror by default disconnects unauthenticated
        /// senders and warns on replacement.
        /// </summary>
        public static void RegisterHandler<T>(Action<NetworkConnectionToClient, T, int> handler) =>
            handlers[NetworkMessages.GetId<T>()] = (connection, reader, channelId) => handler(connection, Reader<T>.read(reader), channelId);

        // Port 0 starts the server for the host's own client only.
        public static void Listen(int port)
        {
            if (active) return;
            active = true;
            RegisterHandler<CommandMessage>(OnCommandMessage);
            RegisterHandler<ReadyMessage>(OnClientReadyMessage);
            RegisterHandler<AddPlayerMessage>(OnAddPlayerMessage);
            HouseAuthenticator.instance.OnStartServer();
            // Listen spawns the scene objects itself, whereas in Mirror that is a separate
            // SpawnObjects call.
            foreach (NetworkIdentity identity in Resources.FindObjectsOfTypeAll<NetworkIdentity>().Where(identity => identity.netId == 0))
            {
                identity.sceneId = identity.ComputeSceneId();
                Spawn(identity.gameObject);
            }
            Console.WriteLine($"[Mirror] Server started with {spawned.Count} scene objects");
            if (port > 0) LoopbackTransport.StartServer(port);
        }

        internal static void OnTransportData(int connectionId, ArraySegment<byte> data, int channelId)
        {
            if (!connections.TryGetValue(connectionId, out NetworkConnectionToClient connection)) return;
            var reader = new NetworkReader(data);
            ushort id = reader.ReadUShort();
            if (handlers.TryGetValue(id, out var handler)) handler(connection, reader, channelId);
            else Console.WriteLine($"[Mirror] Server: unknown message id {id} from connection {connectionId}");
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void OnTransportConnected(int connectionId)
        {
            Console.WriteLine($"[Mirror] Server: connection {connectionId} connected");
            // Any id is accepted here, overwriting an existing entry. Mirror rejects id 0, an id
            // already in use and connections beyond its limit.
            connections[connectionId] = new NetworkConnectionToClient(connectionId);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void OnTransportDisconnected(int connectionId)
        {
            if (!connections.Remove(connectionId, out NetworkConnectionToClient connection)) return;
            Console.WriteLine($"[Mirror] Server: connection {connectionId} disconnected");
            if (connection.identity != null) Destroy(connection.identity.gameObject);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void OnCommandMessage(NetworkConnectionToClient conn, CommandMessage msg, int channelId)
        {
            if (!spawned.TryGetValue(msg.netId, out NetworkIdentity identity))
            {
                Console.WriteLine($"[Mirror] Spawned object not found when handling Command message netId={msg.netId}");
                return;
            }
            // Every command here requires ownership. Mirror exempts commands declared with
            // requiresAuthority = false, and it also rejects a sender that is not ready.
            if (identity.connectionToClient != conn)
            {
                Console.WriteLine($"[Mirror] Command for object without authority netId={msg.netId}");
                return;
            }
            NetworkBehaviour[] behaviours = identity.NetworkBehaviours;
            if (msg.componentIndex >= behaviours.Length ||
                !behaviours[msg.componentIndex].InvokeCommand(msg.functionHash, new NetworkReader(msg.payload), conn))
                Console.WriteLine($"[Mirror] Found no receiver for incoming Command [{msg.functionHash}] on {identity.name}");
        }

        private static void OnClientReadyMessage(NetworkConnectionToClient conn, ReadyMessage msg, int channelId)
        {
            conn.isReady = true;
            // Every spawned object is sent, with no interest filtering and without the
            // ObjectSpawnStarted/ObjectSpawnFinished messages that Mirror sends around this batch.
            foreach (NetworkIdentity identity in spawned.Values.ToArray()) SendSpawn(conn, identity);
        }

        private static void OnAddPlayerMessage(NetworkConnectionToClient conn, AddPlayerMessage msg, int channelId)
        {
            if (conn.identity != null) return;
            GameObject player = NetworkClient.SpawnPrefab(new SpawnMessage { assetId = msg.assetId, rotation = Quaternion.identity });
            if (player != null) AddPlayerForConnection(conn, player);
        }

        public static void AddPlayerForConnection(NetworkConnectionToClient conn, GameObject player)
        {
            NetworkIdentity identity = player.GetComponent<NetworkIdentity>();
            identity.connectionToClient = conn;
            conn.identity = identity;
            Spawn(player);
            Console.WriteLine($"[Mirror] Server: player {player.name} netId {identity.netId} added for connection {conn.connectionId}");
        }

        public static void Spawn(GameObject obj)
        {
            NetworkIdentity identity = obj.GetComponent<NetworkIdentity>();
            identity.netId = nextNetId++;
            spawned[identity.netId] = identity;
            foreach (NetworkConnectionToClient connection in connections.Values.ToArray())
                if (connection.isReady) SendSpawn(connection, identity);
        }

        private static void SendSpawn(NetworkConnectionToClient conn, NetworkIdentity identity) => conn.Send(new SpawnMessage
        {
            netId = identity.netId, isLocalPlayer = identity.connectionToClient == conn, sceneId = identity.sceneId,
            assetId = identity.assetId, position = identity.transform.position, rotation = identity.transform.rotation
        });

        public static void Destroy(GameObject obj)
        {
            NetworkIdentity identity = obj.GetComponent<NetworkIdentity>();
            if (spawned.Remove(identity.netId))
                foreach (NetworkConnectionToClient connection in connections.Values.ToArray())
                    if (connection.isReady) connection.Send(new ObjectDestroyMessage { netId = identity.netId });
            UnityEngine.Object.Destroy(obj);
        }

        public static void Shutdown()
        {
            if (!active) return;
            foreach (int connectionId in connections.Keys.ToArray())
                if (connectionId != 0) LoopbackTransport.ServerDisconnect(connectionId);
            connections.Clear();
            spawned.Clear();
            localConnection = null;
            active = false;
            Console.WriteLine("[Mirror] Server stopped");
        }
    }
}
