/*
 * The stand-in's Mirror transport: TCP on the loopback address only, at a port the host program
 * chooses. Each message is one frame: int32 little-endian length, one channel byte, the message
 * bytes. Nothing runs on other threads: Poll (called once per frame) accepts clients, reads what
 * has arrived and hands whole frames to NetworkServer/NetworkClient on the calling thread.
 * Host(port) starts a server with the host's own client (port 0: no listener, single player);
 * Join(port) connects a client; Shutdown stops both.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Mirror
{
    public static partial class LoopbackTransport
    {
        private sealed class Peer
        {
            public TcpClient client;
            public byte[] buffer = new byte[4096];
            public int count;
        }

        private static TcpListener listener;
        private static readonly Dictionary<int, Peer> clients = new Dictionary<int, Peer>();
        private static Peer server;
        private static int nextConnectionId = 1;

        public static void Host(int port)
        {
            NetworkServer.Listen(port);
            NetworkClient.ConnectHost();
        }

        public static void Join(int port) => NetworkClient.Connect(port);

        internal static void StartServer(int port)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine($"[Mirror] Listening on loopback port {port}");
        }

        // Retries for up to ten seconds so a client started beside its host can wait for it.
        internal static bool StartClient(int port)
        {
            for (int attempt = 0; attempt < 100; attempt++)
            {
                try
                {
                    var client = new TcpClient { NoDelay = true };
                    client.Connect(IPAddress.Loopback, port);
                    server = new Peer { client = client };
                    Console.WriteLine($"[Mirror] Connected to loopback port {port}");
                    return true;
                }
                catch (SocketException)
                {
                    Thread.Sleep(100);
                }
            }
            Console.WriteLine($"[Mirror] Could not connect to loopback port {port}");
            return false;
        }

        public static void Poll()
        {
            while (listener != null && listener.Pending())
            {
                int connectionId = nextConnectionId++;
                var client = listener.AcceptTcpClient();
                client.NoDelay = true;
                clients[connectionId] = new Peer { client = client };
                NetworkServer.OnTransportConnected(connectionId);
            }
            foreach (var pair in clients.ToArray())
                if (!Read(pair.Value, (data, channel) => NetworkServer.OnTransportData(pair.Key, data, channel)))
                    ServerDisconnect(pair.Key);
            if (server != null && !Read(server, NetworkClient.OnTransportData))
            {
                Close(server);
                server = null;
                NetworkClient.OnTransportDisconnected();
            }
        }

        internal static void ServerSend(int connectionId, ArraySegment<byte> data, int channelId)
        {
            if (clients.TryGetValue(connectionId, out Peer peer)) Write(peer, data, channelId);
        }

        internal static void ClientSend(ArraySegment<byte> data, int channelId)
        {
            if (server != null) Write(server, data, channelId);
        }

        internal static void ServerDisconnect(int connectionId)
        {
            if (!clients.Remove(connectionId, out Peer peer)) return;
            Close(peer);
            NetworkServer.OnTransportDisconnected(connectionId);
        }

        public static void Shutdown()
        {
            if (NetworkClient.active) NetworkClient.OnTransportDisconnected();
            if (server != null) Close(server);
            server = null;
            NetworkServer.Shutdown();
            listener?.Stop();
            listener = null;
        }

        private static void Write(Peer peer, ArraySegment<byte> data, int channelId)
        {
            var frame = new byte[5 + data.Count];
            BinaryPrimitives.WriteInt32LittleEndian(frame, data.Count + 1);
            frame[4] = (byte)channelId;
            data.AsSpan().CopyTo(frame.AsSpan(5));
            try
            {
                peer.client.GetStream().Write(frame, 0, frame.Length);
            }
            catch (Exception exception) when (exception is IOException || exception is InvalidOperationException)
            {
                Console.WriteLine("[Mirror] Send failed: " + exception.Message);
            }
        }

        // Returns false once the other side has closed the connection.
        private static bool Read(Peer peer, Action<ArraySegment<byte>, int> deliver)
        {
            Socket socket = peer.client.Client;
            try
            {
                if (socket.Poll(0, SelectMode.SelectRead) && socket.Available == 0) return false;
                while (socket.Available > 0)
                {
                    if (peer.count == peer.buffer.Length) Array.Resize(ref peer.buffer, peer.buffer.Length * 2);
                    int read = peer.client.GetStream().Read(peer.buffer, peer.count, peer.buffer.Length - peer.count);
                    if (read == 0) return false;
                    peer.count += read;
                }
            }
            catch (Exception exception) when (exception is IOException || exception is SocketException || exception is ObjectDisposedException)
            {
                return false;
            }
            int offset = 0;
            while (peer.count - offset >= 4)
            {
                int length = BinaryPrimitives.ReadInt32LittleEndian(peer.buffer.AsSpan(offset));
                if (peer.count - offset - 4 < length) break;
                byte[] message = peer.buffer.AsSpan(offset + 5, length - 1).ToArray();
                int channelId = peer.buffer[offset + 4];
                offset += 4 + length;
                deliver(new ArraySegment<byte>(message), channelId);
            }
            Array.Copy(peer.buffer, offset, peer.buffer, 0, peer.count - offset);
            peer.count -= offset;
            return true;
        }

        private static void Close(Peer peer)
        {
            try
            {
                peer.client.Close();
            }
            catch (ObjectDisposedException)
            {
            }
        }
    }
}
