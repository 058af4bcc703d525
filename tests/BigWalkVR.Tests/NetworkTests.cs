/*
 * Networking between two players: each job runs between two GameHost processes on loopback (one
 * hosts, one joins, at a free port; three pairs: a modded headset host asking for a password with
 * a headset player joining, a vanilla host with a headset player joining, and a modded host that
 * goes away while the joining player waits at the password screen), then the rules those jobs rest
 * on run in process against the plugin's own parse, validate and apply methods with crafted
 * messages.
 */
using System.Collections;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using Mirror;
using Mirror.Authenticators;
using UnityEngine;
using Xunit;

namespace BigWalkVR.Tests;

/// <summary>
/// Holds the three two-process runs; each Lazy runs its pair the first time a test asks for it, and
/// as an xUnit class fixture the instance is shared by all of NetworkTests' facts, so each pair
/// runs at most once.
/// </summary>
public sealed class NetworkRuns
{
    private static readonly string[] Vr = { "-bigwalkvr-vr", "-force-d3d11" };
    /// <summary>
    /// Frame 0 rest pose: head at 1.7 m, hands low and ahead; every headset script here starts with
    /// it except the vanilla run's, which starts looking up.
    /// </summary>
    private const string Rest = "0 head 0 1.7 0 | left -0.2 1.1 0.3 | right 0.2 1.1 0.3\n";

    // The host raises its left hand; the joining player raises its right hand, takes the sign with
    // its left, swings it up and lets go, then looks up and to the right.
    internal readonly Lazy<(GameHostRun Host, GameHostRun Client)> Modded = new(() => Pair(
        Rest + "150 left -0.3 1.3 0.5", [.. Vr, "--password", "secret", "--world", "1", "--frames", "800"],
        Rest + """
            200-299 right 0.2 1.9 0.1
            300 right 0.2 1.1 0.3
            320 left -0.4 1.1 0.6
            330-389 left grip
            380-389 left -0.4 1.1..1.4 0.6..0.9 pitch 0..-60
            410 left -0.2 1.1 0.3
            430 head 0 1.7 0 yaw 60 pitch -20
            """, [.. Vr, "--password", "secret", "--world", "90", "--frames", "600"]));

    // The joining headset player looks 20 degrees up.
    internal readonly Lazy<(GameHostRun Host, GameHostRun Client)> Vanilla = new(() => Pair(
        null, ["--vanilla", "--world", "1", "--frames", "360"],
        "0 head 0 1.7 0 pitch -20 | left -0.2 1.1 0.3 | right 0.2 1.1 0.3", [.. Vr, "--world", "30", "--frames", "270"]));

    // The joining player has no password and waits at the password screen until the host quits.
    internal readonly Lazy<(GameHostRun Host, GameHostRun Client)> HostLeaves = new(() => Pair(
        null, ["--password", "secret", "--world", "1", "--frames", "90"], null, ["--frames", "270"]));

    // The host starts first; the joining player retries until the host listens.
    private static (GameHostRun Host, GameHostRun Client) Pair(string? hostInput, string[] hostArguments, string? clientInput, string[] clientArguments)
    {
        // Binding port 0 lets the system choose a free loopback port; the listener is stopped at
        // once so the host can listen on that port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port.ToString();
        listener.Stop();
        var (host, client) = (new GameHostRun(), new GameHostRun());
        // Appends the option (--host or --join) and the port; with a script, it is written as
        // headset.txt in that run's own game root and passed with --input.
        string[] Arguments(GameHostRun run, string? input, string[] arguments, string option)
        {
            if(input == null) return [.. arguments, option, port];
            var path = Path.Combine(run.GameRoot, "headset.txt");
            File.WriteAllText(path, input);
            return [.. arguments, option, port, "--input", path];
        }
        // The host runs on a pool thread while the client runs here; waiting afterwards makes both
        // outputs complete before the pair is returned and surfaces a failure of the host run.
        var hosting = Task.Run(() => host.Run(null, Arguments(host, hostInput, hostArguments, "--host")));
        client.Run(null, Arguments(client, clientInput, clientArguments, "--join"));
        hosting.Wait();
        return (host, client);
    }
}

/// <summary>
/// xUnit passes the shared NetworkRuns fixture in through the primary constructor.
/// </summary>
public class NetworkTests(NetworkRuns runs) : IClassFixture<NetworkRuns>
{
    /// <summary>
    /// The output lines of a run that contain the text, in their printed order.
    /// </summary>
    private static IEnumerable<string> Lines(GameHostRun run, string text) => run.Output.Split('\n').Where(line => line.Contains(text));

    [Fact]
    public void AModdedHostAcksTheHandshakeAndAVanillaHostGetsNothingMore()
    {
        var (host, client) = runs.Modded.Value;
        // The joining player sends exactly one handshake, which the host logs from connection 1,
        // and both support lines follow.
        Assert.Equal(1, client.Count("[Info] Sending VR handshake for netId"));
        Assert.Contains("[Info] Received VR handshake from connection 1 for netId", host.Output);
        Assert.Contains("[Info] Host supports VR hand pose sync.", client.Output);
        Assert.Contains("[Info] Host supports authoritative VR throw sync.", client.Output);
        // The host never sends a handshake itself.
        Assert.DoesNotContain("Sending VR handshake", host.Output);

        (host, client) = runs.Vanilla.Value;
        Assert.Equal(1, client.Count("[Info] Sending VR handshake for netId"));
        Assert.DoesNotContain("Host supports", client.Output);
        // Against a vanilla host the same handshake finds no receiver, logged once, and no support
        // line follows.
        Assert.Equal(1, host.Count("Found no receiver for incoming Command [46615]"));
    }

    [Fact]
    public void HandPosesDrawEachHeadsetPlayersArmsAndLookOnTheOtherSide()
    {
        var (host, client) = runs.Modded.Value;
        // Takes the sender's last local line holding the pose, renames it remote and requires that
        // exact line on the other side.
        void Drawn(GameHostRun sender, GameHostRun receiver, string pose) =>
            Assert.Contains(Lines(sender, "] local ").Last(line => line.Contains(pose)).Replace("] local ", "] remote "), receiver.Output);
        // Both hands print 0.1 m below their scripted height: the client's right hand 1.9 gives
        // 1.80, the host's left hand 1.3 gives 1.20.
        Drawn(client, host, "right hand (0.20, 1.80, 0.10)");
        // The look comes from the client's head line at frame 430, yaw 60 and pitch −20.
        Drawn(client, host, "looking pitch -20 yaw 60");
        Drawn(host, client, "left hand (-0.30, 1.20, 0.50)");
    }

    [Fact]
    public void AThrowGoesAheadOfThePickUpCommandAndTheHostAppliesItExactly()
    {
        var (host, client) = runs.Modded.Value;
        // The client releases the sign exactly once; its release line, with a non-zero spin, must
        // appear word for word in the host's output.
        var released = Lines(client, "Sign released at").Single();
        Assert.DoesNotContain("spinning (0.00, 0.00, 0.00)", released);
        Assert.Contains(released, host.Output);
        Assert.Contains("UserCode_CmdPickUp throw action 2 on server", host.Output);
    }

    [Fact]
    public void RaisingOrHoldingWithAHandSendsTheGamesWaveCommandOncePerChange()
    {
        var (host, client) = runs.Modded.Value;
        // Each hand gives one True and two False for the game's wave command over the client's
        // script; the host's remote lines show the wave and the held sign.
        Assert.Equal((1, 2), (client.Count("CmdSetGestureRightWave True by"), client.Count("CmdSetGestureRightWave False by")));
        Assert.Equal((1, 2), (client.Count("CmdSetGestureLeftWave True by"), client.Count("CmdSetGestureLeftWave False by")));
        Assert.Contains(Lines(host, "] remote "), line => line.Contains("wave False/True"));
        Assert.Contains(Lines(host, "] remote "), line => line.Contains("wave True/False, point False/False, holding Sign"));
    }

    [Fact]
    public void JoiningShowsTheHostsVersionOnTheConnectingAndPasswordScreens()
    {
        var client = runs.Modded.Value.Client;
        // The status line the client shows, colour tags included, with the plugin's version on
        // both sides.
        var match = $"Big Walk VR versions:  <color=#285F8F>Client v{BigWalkVrPlugin.Version}</color>  |  " +
            $"<color=#6B4E8A>Host v{BigWalkVrPlugin.Version}</color>  |  <color=#2E7D32>Versions match</color>\"\n";
        Assert.Contains("ConnectingMenu shows \"" + match, client.Output);
        Assert.Contains("PasswordMenu shows \"" + match, client.Output);
        // The password response reaches the menu with its message unchanged.
        Assert.Contains("OnAuthResponseMessage 150 Password required\n", client.Output);
        // No [BWVR: marker appears anywhere in the client's output.
        Assert.DoesNotContain("[BWVR:", client.Output);
        // The vanilla host sends no marker, so the last connecting screen reports the host as not
        // detected.
        Assert.Contains("Host not detected", Lines(runs.Vanilla.Value.Client, "ConnectingMenu shows").Last());
    }

    [Fact]
    public void AHeadsetPlayersLookReachesAVanillaHostThroughTheGamesOwnSync()
    {
        // The vanilla host draws the headset player's look, pitch −20 and yaw 0, through the
        // game's own synchronisation.
        Assert.Contains(Lines(runs.Vanilla.Value.Host, "] remote "), line => line.Contains("looking pitch -20 yaw 0"));
    }

    [Fact]
    public void AHostLeavingClearsTheWaitingPlayersVersionStatus()
    {
        // The host quits at frame 90 while the client, given no password, still waits at the
        // password screen.
        var client = runs.HostLeaves.Value.Client;
        Assert.Contains("Versions match", Lines(client, "PasswordMenu shows").First());
        // Takes the output from the disconnect line on; the ordinal search compares the text byte
        // for byte.
        var after = client.Output[client.Output.IndexOf("[Mirror] Client disconnected", StringComparison.Ordinal)..];
        Assert.Contains("PasswordMenu shows \"Big Walk VR versions:", after);
        // After the disconnect the password screen is redrawn and its last text is back to Host
        // checking.
        Assert.Contains("Host checking...", Lines(client, "PasswordMenu shows").Last());
    }
}

// In process, beside the other tests that use the engine stand-in's clock and objects.
[Collection("Native headset")]
public class NetworkRuleTests
{
    /// <summary>
    /// Static and instance non-public members alike, so the same flags serve Call, Field and
    /// Static.
    /// </summary>
    private const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;
    private static readonly Type Hands = typeof(VrHandNetworking);

    public NetworkRuleTests() => VrLog.Initialize(new BepInEx.Logging.ManualLogSource("NetworkRuleTests"));

    /// <summary>
    /// Invokes a private static method of the type, by name, with the given arguments.
    /// </summary>
    private static object? Call(Type type, string name, params object?[] args) => type.GetMethod(name, Private)!.Invoke(null, args);
    private static object? Field(object target, string name) => target.GetType().GetField(name, Private)!.GetValue(target);
    /// <summary>
    /// One of VrHandNetworking's private static dictionaries, keyed by netId.
    /// </summary>
    private static IDictionary Static(string name) => (IDictionary)Hands.GetField(name, Private)!.GetValue(null)!;

    /// <summary>
    /// Builds one plugin message: a fixed 32-bit header, a version byte (7 unless given), a type
    /// byte, the body, then extra zero bytes for the length checks.
    /// </summary>
    private static ArraySegment<byte> Packet(byte type, Action<NetworkWriter> body, byte version = 7, int extra = 0)
    {
        var writer = new NetworkWriter();
        writer.WriteUInt(0x52565742);
        writer.WriteByte(version);
        writer.WriteByte(type);
        body(writer);
        for(var index = 0; index < extra; index++) writer.WriteByte(0);
        // ToArray copies the written bytes into an array of their own.
        return ((ArraySegment<byte>)writer.ToArraySegment()).ToArray();
    }

    /// <summary>
    /// A type 3 pose packet: sequence, flags, two compressed rotations (yaw 90, then pitch −20 with
    /// yaw 30), and four positions each followed by a rotation; leftX sets the first position's x.
    /// </summary>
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

    /// <summary>
    /// Hands the payload to the private RPC handler as a message for the given netId and returns
    /// the handler's result.
    /// </summary>
    private static bool Rpc(uint netId, ArraySegment<byte> payload) =>
        (bool)Call(Hands, "HandleRpc", new RpcMessage { netId = netId, functionHash = 46615, payload = payload })!;

    /// <summary>
    /// A client connection that only counts what the server sends it.
    /// </summary>
    private sealed class Peer(int id) : NetworkConnectionToClient(id)
    {
        public int Received;
        public override void Send(Il2CppSystem.ArraySegment<byte> segment, int channelId = 0) => Received++;
    }

    [Fact]
    public void PosesAreRelayedToReadyModdedPeersUntilTheyDisconnect()
    {
        // Peers 11 to 14; 14 is not ready, and each gets an identity whose netId is its id + 600.
        var peers = Enumerable.Range(11, 4).Select(id => new Peer(id) { isReady = id != 14, identity = new GameObject("Peer").AddComponent<NetworkIdentity>() }).ToArray();
        foreach(var peer in peers)
        {
            peer.identity.netId = (uint)peer.connectionId + 600;
            NetworkServer.connections[peer.connectionId] = peer;
            // Every peer but 13 sends an empty type 1 message first, so 13 is the one that never
            // announced itself.
            if(peer.connectionId != 13) Call(Hands, "HandleCommand", peer, new CommandMessage { netId = peer.identity.netId, functionHash = 46615, payload = Packet(1, _ => { }) });
        }
        // Sends a pose from peer 11 (netId 611) and returns how many messages each peer received
        // for it.
        int[] Relayed(ushort sequence)
        {
            foreach(var peer in peers) peer.Received = 0;
            Call(Hands, "HandleCommand", peers[0], new CommandMessage { netId = 611, functionHash = 46615, payload = Pose(sequence) });
            return peers.Select(peer => peer.Received).ToArray();
        }
        try
        {
            Assert.Equal(2, peers[1].Received);
            // Only peer 12 gets the pose: not the sender 11, not 13, which sent no type 1 message,
            // and not 14, which isn't ready.
            Assert.Equal(new[] { 0, 1, 0, 0 }, Relayed(1));
            // After 12 disconnects, the same pose reaches no one.
            Call(Hands, "HandleServerDisconnected", 12);
            Assert.Equal(new[] { 0, 0, 0, 0 }, Relayed(2));
        }
        finally
        {
            // Removing the connections and calling Reset keep later tests from seeing these peers
            // or their state.
            foreach(var peer in peers)
            {
                NetworkServer.connections.Remove(peer.connectionId);
                UnityEngine.Object.DestroyImmediate(peer.identity.gameObject);
            }
            VrHandNetworking.Reset();
        }
    }

    /// <summary>
    /// Records a copy of every message the client sends.
    /// </summary>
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
        // Runs one simulated second, 90 frames of 1/90 s each, reporting a local pose every frame,
        // and returns how many messages went out.
        int Second()
        {
            sent.Sent.Clear();
            for(var frame = 0; frame < 90; frame++)
            {
                // unscaledTime is set through its property, so the clock advances by exactly one
                // frame per step.
                time.SetValue(null, Time.unscaledTime + 1f / 90f);
                VrHandNetworking.UpdateLocalPose(player, Quaternion.identity, Vector3.up, Quaternion.identity, true,
                    Vector3.up, Quaternion.identity, true, TrackedControllerRole.LeftHand);
            }
            return sent.Sent.Count;
        }
        (NetworkClient.connection, NetworkClient.isConnected, NetworkClient.ready) = (sent, true, true);
        try
        {
            // Before an ack only one message goes out in the whole second.
            Assert.Equal(1, Second());
            // An empty type 2 message for the local player's netId 501 acts as the host's ack.
            Rpc(501, Packet(2, _ => { }));
            // Once acked, poses go out 18 times in the 90 frames.
            Assert.Equal(18, Second());
            Call(Hands, "HandleClientDisconnected");
            // After a disconnect the client is back to one message per second until acked again.
            Assert.Equal(1, Second());
        }
        finally
        {
            (NetworkClient.connection, NetworkClient.isConnected, NetworkClient.ready) = (null, false, false);
            // Reset clears the ack and pose state held in VrHandNetworking's statics.
            VrHandNetworking.Reset();
            UnityEngine.Object.DestroyImmediate(player.gameObject);
        }
    }

    [Fact]
    public void PosesAreCheckedForLengthFlagsFiniteValuesAndRange()
    {
        // Each pose packet here makes HandleRpc return false; the pose is stored only if it passed
        // every check.
        bool Kept(uint netId, ArraySegment<byte> payload)
        {
            Assert.False(Rpc(netId, payload));
            return Static("RemotePoses").Contains(netId);
        }
        Assert.True(Kept(101, Pose(1)));
        // One trailing byte too many is rejected.
        Assert.False(Kept(102, Pose(1, extra: 1)));
        // Flags 16, and 4 and 8 together, are rejected.
        Assert.False(Kept(103, Pose(1, flags: 16)));
        Assert.False(Kept(104, Pose(1, flags: 4 | 8)));
        // A NaN coordinate and a hand 4.1 m to the side are rejected.
        Assert.False(Kept(105, Pose(1, leftX: float.NaN)));
        Assert.False(Kept(106, Pose(1, leftX: -4.1f)));
        // Version 6 and a five-byte payload both make HandleRpc return true.
        Assert.True(Rpc(107, Pose(1, version: 6)));
        Assert.True(Rpc(107, new byte[5]));
    }

    [Fact]
    public void OnlyNewerSequencesReplaceAPoseAcrossTheWrap()
    {
        // Sends a pose for netId 201 and returns the flags of the pose then stored for it.
        object Flags(ushort sequence, byte flags)
        {
            Rpc(201, Pose(sequence, flags));
            return Field(Static("RemotePoses")[201u]!, "Flags")!;
        }
        // 65535 is stored first, and 0 follows it across the wrap, so flags become 1.
        Assert.Equal((byte)3, Flags(65535, 3));
        Assert.Equal((byte)1, Flags(0, 1));
        // The same sequence 0 again is not newer and leaves flags 1.
        Assert.Equal((byte)1, Flags(0, 2));
        // 0x8000 is exactly 32768 ahead of 0, half the range, and does not count as newer; 65000
        // is behind 0 across the wrap.
        Assert.Equal((byte)1, Flags(0x8000, 2));
        Assert.Equal((byte)1, Flags(65000, 2));
        // 0x7FFF, 32767 ahead of 0, is newer and replaces the pose.
        Assert.Equal((byte)2, Flags(0x7FFF, 2));
    }

    [Fact]
    public void StalePosesStopBeingApplied()
    {
        var player = PlayerCharacter.Create("Remote VR", Vector3.zero, Quaternion.identity);
        player.GetComponent<NetworkIdentity>().netId = 301;
        // The pose's first rotation turns the body to yaw 90, and the left hand lands at its pose
        // position relative to the body.
        Rpc(301, Pose(1));
        Call(Hands, "ApplyAfterPlayerLateUpdate", player);
        Assert.Equal(90f, player.kernal.eulerAngles.y, 0.5f);
        Assert.True(Vector3.Distance(new Vector3(-0.2f, 1.1f, 0.3f), player.kernal.InverseTransformPoint(player.arms.leftArmLimbSpline.endTransform.position)) < 0.01f);

        // Resetting the rotation shows whether the next apply changes it.
        player.kernal.rotation = Quaternion.identity;
        var pose = Static("RemotePoses")[301u]!;
        // Back-dating the pose by 0.6 s makes it stale: the next apply leaves the rotation alone
        // and drops the pose.
        pose.GetType().GetField("ReceivedTime", Private)!.SetValue(pose, Time.unscaledTime - 0.6f);
        Call(Hands, "ApplyAfterPlayerLateUpdate", player);
        Assert.Equal(Quaternion.identity, player.kernal.rotation);
        // The key is given as a uint, the type a netId has.
        Assert.False(Static("RemotePoses").Contains(301u));
        UnityEngine.Object.DestroyImmediate(player.gameObject);
    }

    [Fact]
    public void ThrowsAreCheckedForValuesHeldPropDistanceSpeedAndActionNumber()
    {
        var player = PlayerCharacter.Create("Thrower", Vector3.zero, Quaternion.identity);
        var identity = player.GetComponent<NetworkIdentity>();
        identity.netId = 401;
        // The held prop stands at (0, 1, 0.5) with netId 402.
        var prop = Prop.Create("Ball", new Vector3(0, 1, 0.5f));
        prop.networkIdentity.netId = 402;
        prop.launchMultiplier = 0.5f;
        player.hands.heldProp = prop;
        var connection = new NetworkConnectionToClient(7) { identity = identity };
        // Sends one throw for the player on connection 7 and reports whether it was kept as
        // pending: prop netId, the number 9, position, rotation (0, 0, 0, w), velocity along z and
        // spin about y.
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
        // A throw at the prop's position at 5.9 m/s with spin 49 is kept.
        Assert.True(Pending(new Vector3(0, 1, 0.5f), 5.9f, 49));
        // Rejected in turn: an extra byte, an infinite coordinate, a rotation with w 0.9 that
        // isn't a unit quaternion, spin 51, speed 6.1, a position 4.1 m up, and a prop the player
        // isn't holding.
        Assert.False(Pending(new Vector3(0, 1, 0.5f), 5.9f, extra: 1));
        Assert.False(Pending(new Vector3(0, float.PositiveInfinity, 0), 1));
        Assert.False(Pending(Vector3.up, 1, w: 0.9f));
        Assert.False(Pending(Vector3.up, 1, spin: 51));
        Assert.False(Pending(Vector3.up, 6.1f));
        Assert.False(Pending(new Vector3(0, 4.1f, 0), 1));
        Assert.False(Pending(Vector3.up, 1, propNetId: 403));

        // A valid throw 0.5 m from the prop stays pending for the server step below.
        Assert.True(Pending(Vector3.up, 1));
        NetworkServer.active = true;
        try
        {
            // The held information carries action number 8, unlike the 9 in the pending throw; the
            // third argument is filled by the call.
            object?[] args = { player.playerNetworking, new PlayerHeldInformation { hasDropData = true, actionNumber = 8 }, null };
            Call(Hands, "BeginServerThrow", args);
            // No throw comes back for the other action number, and the pending throw is dropped.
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
            // Each call starts from a reset connection, so every status reflects this one message.
            Call(version, "ResetConnection");
            var message = new HouseAuthenticator.AuthResponseMessage { code = 100, message = text };
            Call(version, "ReceiveHostVersion", message);
            return message.message;
        }
        string Status() => (string)Call(version, "GetStatusText")!;
        Call(version, "ResetConnection");
        Assert.Contains("Host checking...", Status());
        // A marker at the end is removed from the message and its version compared with the
        // client's, here equal.
        Assert.Equal("Welcome", Receive("Welcome[BWVR:1.1.5]"));
        Assert.Contains("Host v1.1.5</color>  |  <color=#2E7D32>Versions match", Status());
        // 1.2 is newer than 1.1.5 and 1.0.9 older, so each reports one side as outdated.
        Receive("[BWVR:1.2]");
        Assert.Contains("Client is outdated", Status());
        Receive("[BWVR:1.0.9]");
        Assert.Contains("Host is outdated", Status());
        // A marker whose version doesn't parse, or is 35 characters long, is still removed but
        // counts as no host version.
        Assert.Equal("Hi", Receive("Hi[BWVR:one]"));
        Assert.Contains("Host not detected", Status());
        Assert.Equal("Hi", Receive("Hi[BWVR:" + new string('0', 30) + "1.1.5]"));
        Assert.Contains("Host not detected", Status());
        // A marker not at the very end, here followed by a space, is left in the text.
        Assert.Equal("Hi[BWVR:1.1.5] ", Receive("Hi[BWVR:1.1.5] "));

        // Runs the host side on a message with the given response code and returns its text.
        string Attach(byte code)
        {
            var message = new HouseAuthenticator.AuthResponseMessage { code = code, message = "Hello" };
            Call(version, "AttachHostVersion", message);
            return message.message;
        }
        // Without an active server nothing is attached.
        Assert.Equal("Hello", Attach(100));
        NetworkServer.active = true;
        try
        {
            // With the server active, codes 100 and 150 get the marker and 101 doesn't.
            Assert.Equal(("Hello[BWVR:1.1.5]", "Hello[BWVR:1.1.5]", "Hello"), (Attach(100), Attach(150), Attach(101)));
        }
        finally
        {
            NetworkServer.active = false;
        }
    }
}
