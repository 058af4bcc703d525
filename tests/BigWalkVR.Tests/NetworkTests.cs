/*
 * Networking between two players: each job runs between two GameHost processes on loopback (one
 * hosts, one joins, at a free port), then the rules those jobs rest on run in process against the
 * plugin's own parse, validate and apply methods with crafted messages.
 */
using System.Collections;
using System.Reflection;
using Mirror;
using Mirror.Authenticators;
using UnityEngine;
using Xunit;

namespace BigWalkVR.Tests;

public class NetworkTests
{
    private const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;
    private static readonly Type Hands = typeof(VrHandNetworking);

    public NetworkTests() => VrLog.Initialize(new BepInEx.Logging.ManualLogSource("NetworkTests"));

    private static object? Call(Type type, string name, params object?[] args) => type.GetMethod(name, Private)!.Invoke(null, args);
    private static object? Field(object target, string name) => target.GetType().GetField(name, Private)!.GetValue(target);
    private static IDictionary Static(string name) => (IDictionary)Hands.GetField(name, Private)!.GetValue(null)!;

    private static ArraySegment<byte> Packet(byte type, Action<NetworkWriter> body, byte version = 7, int extra = 0)
    {
        var writer = new NetworkWriter();
        writer.WriteUInt(0x52565742);
        writer.WriteByte(version);
        writer.WriteByte(type);
        body(writer);
        for(var index = 0; index < extra; index++) writer.WriteByte(0);
        return ((ArraySegment<byte>)writer.ToArraySegment()).ToArray();
    }

    private static ArraySegment<byte> Pose(ushort sequence, byte flags = 3, float leftX = -0.2f, byte version = 7, int extra = 0) =>
        Packet(3, writer =>
        {
            writer.WriteUShort(sequence);
            writer.WriteByte(flags);
            writer.WriteUInt(Compression.CompressQuaternion(Quaternion.Euler(0, 90, 0)));
            writer.WriteUInt(Compression.CompressQuaternion(Quaternion.Euler(-20, 30, 0)));
            foreach(var position in new[] { new Vector3(leftX, 1.1f, 0.3f), new Vector3(0.2f, 1.1f, 0.3f), Vector3.zero, Vector3.zero })
            {
                writer.WriteVector3(position);
                writer.WriteUInt(Compression.CompressQuaternion(Quaternion.identity));
            }
        }, version, extra);

    private static bool Rpc(uint netId, ArraySegment<byte> payload) =>
        (bool)Call(Hands, "HandleRpc", new RpcMessage { netId = netId, functionHash = 46615, payload = payload })!;

    private sealed class SentMessages : NetworkConnection
    {
        public readonly List<byte[]> Sent = new();
        public SentMessages() : base(1) { }
        public override void Send(Il2CppSystem.ArraySegment<byte> segment, int channelId = 0) => Sent.Add(((ArraySegment<byte>)segment).ToArray());
    }

    [Fact]
    public void PosesGoOutAtTwentyHertzOnlyOnceAckedAndADisconnectStartsOver()
    {
        var player = PlayerCharacter.Create("Local VR", Vector3.zero, Quaternion.identity);
        player.GetComponent<NetworkIdentity>().netId = 501;
        var sent = new SentMessages();
        var time = typeof(Time).GetProperty(nameof(Time.unscaledTime))!;
        int Second()
        {
            sent.Sent.Clear();
            for(var frame = 0; frame < 90; frame++)
            {
                time.SetValue(null, Time.unscaledTime + 1f / 90f);
                VrHandNetworking.UpdateLocalPose(player, Quaternion.identity, Vector3.up, Quaternion.identity, true,
                    Vector3.up, Quaternion.identity, true, TrackedControllerRole.LeftHand);
            }
            return sent.Sent.Count;
        }
        (NetworkClient.connection, NetworkClient.isConnected, NetworkClient.ready) = (sent, true, true);
        try
        {
            Assert.Equal(1, Second());
            Rpc(501, Packet(2, _ => { }));
            Assert.Equal(18, Second());
            Call(Hands, "HandleClientDisconnected");
            Assert.Equal(1, Second());
        }
        finally
        {
            (NetworkClient.connection, NetworkClient.isConnected, NetworkClient.ready) = (null, false, false);
            VrHandNetworking.Reset();
            UnityEngine.Object.DestroyImmediate(player.gameObject);
        }
    }

    [Fact]
    public void PosesAreCheckedForLengthFlagsFiniteValuesAndRange()
    {
        bool Kept(uint netId, ArraySegment<byte> payload)
        {
            Assert.False(Rpc(netId, payload));
            return Static("RemotePoses").Contains(netId);
        }
        Assert.True(Kept(101, Pose(1)));
        Assert.False(Kept(102, Pose(1, extra: 1)));
        Assert.False(Kept(103, Pose(1, flags: 16)));
        Assert.False(Kept(104, Pose(1, flags: 4 | 8)));
        Assert.False(Kept(105, Pose(1, leftX: float.NaN)));
        Assert.False(Kept(106, Pose(1, leftX: -4.1f)));
        Assert.True(Rpc(107, Pose(1, version: 6)));
        Assert.True(Rpc(107, new byte[5]));
    }

    [Fact]
    public void OnlyNewerSequencesReplaceAPoseAcrossTheWrap()
    {
        object Flags(ushort sequence, byte flags)
        {
            Rpc(201, Pose(sequence, flags));
            return Field(Static("RemotePoses")[201u]!, "Flags")!;
        }
        Assert.Equal((byte)3, Flags(65535, 3));
        Assert.Equal((byte)1, Flags(0, 1));
        Assert.Equal((byte)1, Flags(0, 2));
        Assert.Equal((byte)1, Flags(0x8000, 2));
        Assert.Equal((byte)1, Flags(65000, 2));
        Assert.Equal((byte)2, Flags(0x7FFF, 2));
    }

    [Fact]
    public void StalePosesStopBeingApplied()
    {
        var player = PlayerCharacter.Create("Remote VR", Vector3.zero, Quaternion.identity);
        player.GetComponent<NetworkIdentity>().netId = 301;
        Rpc(301, Pose(1));
        Call(Hands, "ApplyAfterPlayerLateUpdate", player);
        Assert.Equal(90f, player.kernal.eulerAngles.y, 0.5f);
        Assert.True(Vector3.Distance(new Vector3(-0.2f, 1.1f, 0.3f), player.kernal.InverseTransformPoint(player.arms.leftArmLimbSpline.endTransform.position)) < 0.01f);

        player.kernal.rotation = Quaternion.identity;
        var pose = Static("RemotePoses")[301u]!;
        pose.GetType().GetField("ReceivedTime", Private)!.SetValue(pose, Time.unscaledTime - 0.6f);
        Call(Hands, "ApplyAfterPlayerLateUpdate", player);
        Assert.Equal(Quaternion.identity, player.kernal.rotation);
        Assert.False(Static("RemotePoses").Contains(301u));
        UnityEngine.Object.DestroyImmediate(player.gameObject);
    }

    [Fact]
    public void ThrowsAreCheckedForValuesHeldPropDistanceSpeedAndActionNumber()
    {
        var player = PlayerCharacter.Create("Thrower", Vector3.zero, Quaternion.identity);
        var identity = player.GetComponent<NetworkIdentity>();
        identity.netId = 401;
        var prop = Prop.Create("Ball", new Vector3(0, 1, 0.5f));
        prop.networkIdentity.netId = 402;
        prop.launchMultiplier = 0.5f;
        player.hands.heldProp = prop;
        var connection = new NetworkConnectionToClient(7) { identity = identity };
        bool Pending(Vector3 position, float speed, float spin = 0, float w = 1, uint propNetId = 402, int extra = 0)
        {
            Static("PendingThrows").Clear();
            var payload = Packet(5, writer =>
            {
                writer.WriteUInt(propNetId);
                writer.WriteInt(9);
                writer.WriteVector3(position);
                writer.WriteQuaternion(new Quaternion(0, 0, 0, w));
                writer.WriteVector3(Vector3.forward * speed);
                writer.WriteVector3(Vector3.up * spin);
            }, extra: extra);
            Call(Hands, "HandleCommand", connection, new CommandMessage { netId = 401, functionHash = 46615, payload = payload });
            return Static("PendingThrows").Contains(401u);
        }
        Assert.True(Pending(new Vector3(0, 1, 0.5f), 5.9f, 49));
        Assert.False(Pending(new Vector3(0, 1, 0.5f), 5.9f, extra: 1));
        Assert.False(Pending(new Vector3(0, float.PositiveInfinity, 0), 1));
        Assert.False(Pending(Vector3.up, 1, w: 0.9f));
        Assert.False(Pending(Vector3.up, 1, spin: 51));
        Assert.False(Pending(Vector3.up, 6.1f));
        Assert.False(Pending(new Vector3(0, 4.1f, 0), 1));
        Assert.False(Pending(Vector3.up, 1, propNetId: 403));

        Assert.True(Pending(Vector3.up, 1));
        NetworkServer.active = true;
        try
        {
            object?[] args = { player.playerNetworking, new PlayerHeldInformation { hasDropData = true, actionNumber = 8 }, null };
            Call(Hands, "BeginServerThrow", args);
            Assert.Null(args[2]);
            Assert.Empty(Static("PendingThrows"));
        }
        finally
        {
            NetworkServer.active = false;
        }
        UnityEngine.Object.DestroyImmediate(player.gameObject);
        UnityEngine.Object.DestroyImmediate(prop.kernal.gameObject);
    }

    [Fact]
    public void HostVersionMarkerIsAddedStrippedAndComparedIntoFourStatusTexts()
    {
        var version = typeof(VrVersionCompatibility);
        string Receive(string text)
        {
            Call(version, "ResetConnection");
            var message = new HouseAuthenticator.AuthResponseMessage { code = 100, message = text };
            Call(version, "ReceiveHostVersion", message);
            return message.message;
        }
        string Status() => (string)Call(version, "GetStatusText")!;
        Call(version, "ResetConnection");
        Assert.Contains("Host checking...", Status());
        Assert.Equal("Welcome", Receive("Welcome[BWVR:1.1.5]"));
        Assert.Contains("Host v1.1.5</color>  |  <color=#2E7D32>Versions match", Status());
        Receive("[BWVR:1.2]");
        Assert.Contains("Client is outdated", Status());
        Receive("[BWVR:1.0.9]");
        Assert.Contains("Host is outdated", Status());
        Assert.Equal("Hi", Receive("Hi[BWVR:one]"));
        Assert.Contains("Host not detected", Status());
        Assert.Equal("Hi", Receive("Hi[BWVR:" + new string('0', 30) + "1.1.5]"));
        Assert.Contains("Host not detected", Status());
        Assert.Equal("Hi[BWVR:1.1.5] ", Receive("Hi[BWVR:1.1.5] "));

        string Attach(byte code)
        {
            var message = new HouseAuthenticator.AuthResponseMessage { code = code, message = "Hello" };
            Call(version, "AttachHostVersion", message);
            return message.message;
        }
        Assert.Equal("Hello", Attach(100));
        NetworkServer.active = true;
        try
        {
            Assert.Equal(("Hello[BWVR:1.1.5]", "Hello[BWVR:1.1.5]", "Hello"), (Attach(100), Attach(150), Attach(101)));
        }
        finally
        {
            NetworkServer.active = false;
        }
    }
}
