/*
 * Stand-in for Mirror's NetworkIdentity and NetworkBehaviour. An identity carries the net id the
 * server gives it, its prefab asset id or its scene id (a hash of its hierarchy path, the same in
 * every process that builds the same world) and its owner connection. A behaviour's commands and
 * RPCs travel as Command/Rpc messages whose function hash is a stable hash of the method name;
 * subclasses decode them in InvokeCommand/InvokeRpc.
 */
using System;
using System.Linq;
using UnityEngine;

namespace Mirror
{
    public partial class NetworkIdentity : MonoBehaviour
    {
        public uint netId;
        public uint assetId;
        public ulong sceneId;
        public bool isLocalPlayer;
        public NetworkConnectionToClient connectionToClient;

        internal NetworkBehaviour[] NetworkBehaviours =>
            GetComponentsInChildren<NetworkBehaviour>(true).Where(behaviour => behaviour.gameObject == gameObject).ToArray();

        internal ulong ComputeSceneId()
        {
            string path = name;
            for (Transform parent = transform.parent; parent != null; parent = parent.parent) path = parent.name + "/" + path;
            ulong hash = 14695981039346656037UL;
            foreach (char c in path) hash = (hash ^ c) * 1099511628211UL;
            return hash == 0 ? 1 : hash;
        }

        internal void StopClient()
        {
            foreach (NetworkBehaviour behaviour in NetworkBehaviours) behaviour.OnStopClient();
            isLocalPlayer = false;
        }
    }

    public partial class NetworkBehaviour : MonoBehaviour
    {
        public NetworkIdentity netIdentity => GetComponent<NetworkIdentity>();
        public uint netId => netIdentity.netId;
        public byte ComponentIndex => (byte)Array.IndexOf(netIdentity.NetworkBehaviours, this);
        public bool isLocalPlayer => netIdentity != null && netIdentity.isLocalPlayer;
        public NetworkConnectionToClient connectionToClient => netIdentity.connectionToClient;

        public virtual void OnStartLocalPlayer() { }

        public virtual void OnStopClient() { }

        protected internal virtual bool InvokeCommand(ushort functionHash, NetworkReader reader, NetworkConnectionToClient sender) => false;

        protected internal virtual bool InvokeRpc(ushort functionHash, NetworkReader reader) => false;

        protected static ushort FunctionHash(string functionName) => NetworkMessages.StableHash(functionName);

        protected void SendCommandInternal(string functionName, Action<NetworkWriter> write, int channelId)
        {
            NetworkWriterPooled writer = NetworkWriterPool.Get();
            write(writer);
            NetworkClient.Send(new CommandMessage
            {
                netId = netId, componentIndex = ComponentIndex, functionHash = FunctionHash(functionName),
                payload = writer.ToArraySegment()
            }, channelId);
            NetworkWriterPool.Return(writer);
        }

        protected void SendRPCInternal(string functionName, Action<NetworkWriter> write, int channelId, bool includeOwner)
        {
            NetworkWriterPooled writer = NetworkWriterPool.Get();
            write(writer);
            var message = new RpcMessage
            {
                netId = netId, componentIndex = ComponentIndex, functionHash = FunctionHash(functionName),
                payload = writer.ToArraySegment()
            };
            foreach (NetworkConnectionToClient connection in NetworkServer.connections.Values.ToArray())
                if (connection.isReady && (includeOwner || connection != connectionToClient))
                    connection.BufferRpc(message, channelId);
            NetworkWriterPool.Return(writer);
        }
    }
}
