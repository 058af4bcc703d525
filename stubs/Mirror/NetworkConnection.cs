/*
 * Stand-in for Mirror's connections. A connection to a client (id 0 is the host's own client) and
 * the client's connection to the server send a packed message as one frame: over the loopback TCP
 * transport to another process, or, inside a host, straight to the other side's message handlers.
 * BufferRpc (non-public, found by reflection) sends an Rpc message at once instead of batching.
 */
using System;
using System.Runtime.CompilerServices;

namespace Mirror
{
    public abstract partial class NetworkConnection
    {
        public readonly int connectionId;
        public bool isAuthenticated;
        public bool isReady;
        public NetworkIdentity identity;

        protected NetworkConnection(int connectionId)
        {
            this.connectionId = connectionId;
        }

        public abstract void Send(Il2CppSystem.ArraySegment<byte> segment, int channelId = Channels.Reliable);

        public void Send<T>(T message, int channelId = Channels.Reliable)
        {
            NetworkWriterPooled writer = NetworkWriterPool.Get();
            NetworkMessages.Pack(message, writer);
            Send(writer.ToArraySegment(), channelId);
            NetworkWriterPool.Return(writer);
        }

        // Local delivery runs the receiver at once, so it gets its own copy of the bytes.
        protected static ArraySegment<byte> Copy(Il2CppSystem.ArraySegment<byte> segment) =>
            new ArraySegment<byte>(((ArraySegment<byte>)segment).ToArray());
    }

    public partial class NetworkConnectionToClient : NetworkConnection
    {
        public NetworkConnectionToClient(int connectionId) : base(connectionId)
        {
        }

        public override void Send(Il2CppSystem.ArraySegment<byte> segment, int channelId = Channels.Reliable)
        {
            if (connectionId == 0) NetworkClient.OnTransportData(Copy(segment), channelId);
            else LoopbackTransport.ServerSend(connectionId, segment, channelId);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal void BufferRpc(RpcMessage message, int channelId) => Send(message, channelId);
    }

    public partial class NetworkConnectionToServer : NetworkConnection
    {
        private readonly bool local;

        public NetworkConnectionToServer(bool local) : base(0)
        {
            this.local = local;
        }

        public override void Send(Il2CppSystem.ArraySegment<byte> segment, int channelId = Channels.Reliable)
        {
            if (local) NetworkServer.OnTransportData(0, Copy(segment), channelId);
            else LoopbackTransport.ClientSend(segment, channelId);
        }
    }
}
