/*
 * Synchronises VR hand, head and held-prop poses, and VR throws, between Mirror peers. It does
 * this by riding custom packets on command and RPC messages that carry a reserved function hash.
 * The local client registers its player and handshakes with the host, or enables both features
 * directly when it is the host. It then sends body-relative pose snapshots at a fixed rate and
 * throws on demand. The host checks each command, stores and relays poses to connections known to
 * run this code, answers handshakes with acknowledgement and capability RPCs, and parks valid
 * throws until the game's pick-up command releases the prop. All state is static and shared by the
 * Harmony patches, so Reset and the disconnect hooks must clear it between sessions.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Mirror;
using UnityEngine;

namespace BigWalkVR;

internal static class VrHandNetworking
{
    private const uint ProtocolMagic = 0x52565742; // BWVR
    /// <summary>
    /// Header version byte. Packets with any other version fail TryReadHeader and are handed back
    /// to Mirror's normal handling.
    /// </summary>
    private const byte ProtocolVersion = 7;
    /// <summary>
    /// Function hash stamped on every command and RPC this class builds; HandleCommand and
    /// HandleRpc use it to tell these packets from the game's own.
    /// </summary>
    private const ushort FunctionHash = 46_615;

    /// <summary>
    /// Packet type codes, written by WriteHeader as the last header byte.
    /// </summary>
    private const byte Handshake = 1;
    private const byte HandshakeAck = 2;
    private const byte HandPose = 3;
    private const byte ThrowCapability = 4;
    private const byte Throw = 5;

    /// <summary>
    /// Bits of the pose flags byte. They are distinct powers of two, so they combine with |.
    /// TryReadPose rejects any other bit and rejects both holding bits set together.
    /// </summary>
    private const byte LeftValid = 1;
    private const byte RightValid = 2;
    private const byte HoldingLeft = 4;
    private const byte HoldingRight = 8;

    private const int HeaderSize = 6; // magic + version + packet type
    /// <summary>
    /// 75 body bytes: ushort sequence (2) + flags (1) + six rotations compressed to uints (24) +
    /// four Vector3s (48).
    /// </summary>
    private const int PosePayloadSize = HeaderSize + 75;
    /// <summary>
    /// 60 body bytes: prop netId (4) + action number (4) + position (12) + uncompressed quaternion
    /// of four floats (16) + two velocity Vector3s (24).
    /// </summary>
    private const int ThrowPayloadSize = HeaderSize + 60;
    /// <summary>
    /// Pose send period of 0.05 s, so at most 20 pose packets per second.
    /// </summary>
    private const float SendInterval = 1f / 20f;
    /// <summary>
    /// Seconds without a new pose after which a remote player's stored pose is dropped and the
    /// game's own pose is left in place.
    /// </summary>
    private const float PoseTimeout = 0.5f;
    /// <summary>
    /// Bound in units on body-local hand and prop positions in pose packets, and on a throw's
    /// distance from the thrower's kernal.
    /// </summary>
    private const float MaximumLocalHandDistance = 4f;
    /// <summary>
    /// Hard caps for throws. The linear cap is lowered further per prop by GetMaximumThrowSpeed.
    /// </summary>
    private const float MaximumThrowSpeed = 10f;
    private const float MaximumThrowAngularSpeed = 50f;
    /// <summary>
    /// Rate for exponential smoothing of remote poses; ApplyAfterPlayerLateUpdate turns it into a
    /// per-frame blend factor.
    /// </summary>
    private const float SmoothingSpeed = 20f;

    /// <summary>
    /// Resolved once by name and parameter types (RpcMessage, int). The BufferRpc helper below
    /// calls it through reflection to queue an RPC on a single connection.
    /// </summary>
    private static readonly MethodInfo BufferRpcMethod = AccessTools.Method(
        typeof(NetworkConnectionToClient), "BufferRpc", new[] { typeof(RpcMessage), typeof(int) });

    /// <summary>
    /// Server side: connection ids that have sent a handshake or a valid pose, and so receive
    /// relayed poses. On a host, RegisterLocalPlayer also adds the host's own client connection.
    /// </summary>
    private static readonly HashSet<int> ModdedConnectionIds = new();
    /// <summary>
    /// Smoothed pose per remote player, keyed by player netId. ReceivePose fills it;
    /// ApplyAfterPlayerLateUpdate reads it and removes stale entries.
    /// </summary>
    private static readonly Dictionary<uint, RemotePoseState> RemotePoses = new();
    /// <summary>
    /// Server side: at most one validated throw per thrower netId, waiting for the matching pick-up
    /// command. A newer throw from the same player replaces the older one.
    /// </summary>
    private static readonly Dictionary<uint, PendingThrow> PendingThrows = new();

    /// <summary>
    /// Client session state, all cleared by ResetClient. localNetId stays zero until
    /// RegisterLocalPlayer sees a connected, ready client.
    /// </summary>
    private static uint localNetId;
    private static bool handshakeSent;
    private static bool hostSupportsPoseSync;
    private static bool hostSupportsThrowSync;
    private static float nextSendTime;
    /// <summary>
    /// Pose sequence counter. It wraps after 65535, which ReceivePose handles with wrap-around
    /// comparison.
    /// </summary>
    private static ushort nextSequence;

    /// <summary>
    /// Command and RPC prefixes intercept packets carrying FunctionHash before Mirror dispatches
    /// them. Connect and disconnect hooks keep ModdedConnectionIds and client state current. The
    /// LateUpdate postfix writes remote poses over the game's animation. The pick-up command gets a
    /// prefix and a postfix that share a PendingThrow through Harmony's __state.
    /// </summary>
    internal static void Install(Harmony harmony)
    {
        harmony.Patch(AccessTools.Method(typeof(NetworkServer), nameof(NetworkServer.OnCommandMessage)),
            prefix: new HarmonyMethod(typeof(VrHandNetworking), nameof(HandleCommand)));
        harmony.Patch(AccessTools.Method(typeof(NetworkClient), nameof(NetworkClient.OnRPCMessage)),
            prefix: new HarmonyMethod(typeof(VrHandNetworking), nameof(HandleRpc)));
        harmony.Patch(AccessTools.Method(typeof(NetworkServer), nameof(NetworkServer.OnTransportConnected)),
            prefix: new HarmonyMethod(typeof(VrHandNetworking), nameof(HandleServerConnected)));
        harmony.Patch(AccessTools.Method(typeof(NetworkServer), nameof(NetworkServer.OnTransportDisconnected)),
            postfix: new HarmonyMethod(typeof(VrHandNetworking), nameof(HandleServerDisconnected)));
        harmony.Patch(AccessTools.Method(typeof(NetworkClient), nameof(NetworkClient.OnTransportDisconnected)),
            postfix: new HarmonyMethod(typeof(VrHandNetworking), nameof(HandleClientDisconnected)));
        harmony.Patch(AccessTools.Method(typeof(PlayerCharacter), nameof(PlayerCharacter.LateUpdate)),
            postfix: new HarmonyMethod(typeof(VrHandNetworking), nameof(ApplyAfterPlayerLateUpdate)));
        harmony.Patch(AccessTools.Method(typeof(PlayerNetworking), nameof(PlayerNetworking.UserCode_CmdPickUp__PlayerHeldInformation)),
            prefix: new HarmonyMethod(typeof(VrHandNetworking), nameof(BeginServerThrow)),
            postfix: new HarmonyMethod(typeof(VrHandNetworking), nameof(CompleteServerThrow)));
    }

    /// <summary>
    /// Takes world-space VR poses of the local player. It returns at once until RegisterLocalPlayer
    /// succeeds and the host has acknowledged pose sync, and it sends at most once per SendInterval
    /// of unscaled time.
    /// </summary>
    internal static void UpdateLocalPose(
        PlayerCharacter player,
        Quaternion headRotation,
        Vector3 leftPosition,
        Quaternion leftRotation,
        bool leftIsValid,
        Vector3 rightPosition,
        Quaternion rightRotation,
        bool rightIsValid,
        TrackedControllerRole? holdingHand)
    {
        if (!RegisterLocalPlayer(player) || !hostSupportsPoseSync || Time.unscaledTime < nextSendTime)
        {
            return;
        }

        // With SendInterval 0.05, a send at t = 10.00 blocks further sends until t = 10.05.
        nextSendTime = Time.unscaledTime + SendInterval;
        Transform body = player.kernal;
        Prop heldProp = player.hands.heldProp;
        // The holding hand counts only while a prop is actually held, so an empty hand never
        // carries a holding flag.
        TrackedControllerRole? activeHoldingHand =
            heldProp != null ? holdingHand : null;

        byte flags = 0;
        if (leftIsValid)
        {
            flags |= LeftValid;
        }

        if (rightIsValid)
        {
            flags |= RightValid;
        }

        if (activeHoldingHand == TrackedControllerRole.LeftHand)
        {
            flags |= HoldingLeft;
        }
        else if (activeHoldingHand == TrackedControllerRole.RightHand)
        {
            flags |= HoldingRight;
        }

        // Positions go through InverseTransformPoint and rotations are left-multiplied by the
        // inverse body rotation. The receiver rebuilds them on its own copy of the body with
        // TransformPoint and body.rotation * r. Invalid hands and a missing prop are sent as zero
        // and identity. The prop's kernal pose is sent in its parent-local space as is.
        SendPose(
            player.playerNetworking,
            nextSequence++,
            flags,
            body.rotation,
            Quaternion.Inverse(body.rotation) * headRotation,
            leftIsValid ? body.InverseTransformPoint(leftPosition) : Vector3.zero,
            leftIsValid ? Quaternion.Inverse(body.rotation) * leftRotation : Quaternion.identity,
            rightIsValid ? body.InverseTransformPoint(rightPosition) : Vector3.zero,
            rightIsValid ? Quaternion.Inverse(body.rotation) * rightRotation : Quaternion.identity,
            heldProp != null ? body.InverseTransformPoint(heldProp.rb.position) : Vector3.zero,
            heldProp != null ? Quaternion.Inverse(body.rotation) * heldProp.rb.rotation : Quaternion.identity,
            heldProp != null ? heldProp.kernal.localPosition : Vector3.zero,
            heldProp != null ? heldProp.kernal.localRotation : Quaternion.identity);
    }

    /// <summary>
    /// Per-prop throw speed cap: the tuning's max force times the prop's launch multiplier, never
    /// above MaximumThrowSpeed. With maxForce 8 and multiplier 2, the product 16 is capped to 10;
    /// with multiplier 0.5 the cap is 4.
    /// </summary>
    internal static float GetMaximumThrowSpeed(PlayerCharacter player, Prop prop)
    {
        return Mathf.Min(MaximumThrowSpeed, player.tunings.throwSettings.maxForce * prop.launchMultiplier);
    }

    /// <summary>
    /// Returns false without sending in any of these cases: the host has not announced throw sync,
    /// the player is not the registered local player, a value is non-finite, the rotation is not
    /// near unit length, or a velocity is over its cap. Returns true once the command has gone to
    /// SendCommand.
    /// </summary>
    internal static bool TrySendThrow(
        PlayerCharacter player,
        Prop prop,
        int actionNumber,
        Vector3 position,
        Quaternion rotation,
        Vector3 linearVelocity,
        Vector3 angularVelocity)
    {
        if (!hostSupportsThrowSync || localNetId != player.playerNetworking.netId)
        {
            return false;
        }

        if (!IsFinite(position) || !IsValidRotation(rotation) ||
            !IsFinite(linearVelocity) || !IsFinite(angularVelocity))
        {
            return false;
        }

        // The per-prop cap is checked here as well because the host's ReceiveThrow drops over-fast
        // throws without any reply.
        float maximumSpeed = GetMaximumThrowSpeed(player, prop);
        if (linearVelocity.sqrMagnitude > maximumSpeed * maximumSpeed ||
            angularVelocity.sqrMagnitude > MaximumThrowAngularSpeed * MaximumThrowAngularSpeed)
        {
            return false;
        }

        NetworkWriterPooled writer = NetworkWriterPool.Get();
        // Write order must match TryReadThrow and total ThrowPayloadSize.
        WriteHeader(writer, Throw);
        writer.WriteUInt(prop.networkIdentity.netId);
        writer.WriteInt(actionNumber);
        writer.WriteVector3(position);
        writer.WriteQuaternion(rotation);
        writer.WriteVector3(linearVelocity);
        writer.WriteVector3(angularVelocity);

        // Throws use the reliable channel and poses the unreliable one. A lost pose is superseded
        // by the next, but a throw is sent only once.
        SendCommand(new CommandMessage
        {
            netId = player.playerNetworking.netId,
            componentIndex = player.playerNetworking.ComponentIndex,
            functionHash = FunctionHash,
            payload = writer.ToArraySegment()
        }, Channels.Reliable);
        // The writer goes back to the pool only after sending, because the payload segment points
        // into its buffer.
        NetworkWriterPool.Return(writer);
        return true;
    }

    /// <summary>
    /// Harmony postfix on PlayerCharacter.LateUpdate, so poses written here override what the game
    /// set this frame. For the local player it only keeps registration and the handshake going. For
    /// others it applies the stored pose if there is one and it is fresh.
    /// </summary>
    private static void ApplyAfterPlayerLateUpdate(PlayerCharacter __instance)
    {
        PlayerCharacter player = __instance;
        if (player == WorldManager.localPlayerCharacter)
        {
            RegisterLocalPlayer(player);
            return;
        }

        uint netId = player.playerNetworking.netId;
        if (!RemotePoses.TryGetValue(netId, out RemotePoseState pose))
        {
            return;
        }
        // A player silent for over 0.5 s loses its entry, and the game's pose stays untouched
        // until a new packet recreates the state.
        if (Time.unscaledTime - pose.ReceivedTime > PoseTimeout)
        {
            RemotePoses.Remove(netId);
            return;
        }

        // Frame-rate-independent blend factor. At 60 fps, dt ≈ 0.0167 gives 1 − e^(−0.333) ≈ 0.28
        // of the remaining gap closed per frame. At 30 fps it is about 0.49.
        float blend = 1f - Mathf.Exp(-SmoothingSpeed * Time.unscaledDeltaTime);
        pose.Blend(blend);
        Transform body = player.kernal;
        body.rotation = pose.BodyRotation;

        Transform head = player.registry.headBone;
        // The head bone is not set outright. It is turned by the difference between the wanted
        // world head rotation and the camera transform's current rotation, applied on top of its
        // existing rotation.
        Quaternion headWorld = body.rotation * pose.HeadRotation;
        Quaternion headDelta = headWorld * Quaternion.Inverse(player.cameraTransform.rotation);
        head.rotation = headDelta * head.rotation;

        // Arms are posed only for hands the sender flagged valid. An invalid hand keeps the arm
        // pose the game produced.
        if ((pose.Flags & LeftValid) != 0)
        {
            LimbSpline leftSpline = player.arms.leftArmLimbSpline;
            Vector3 leftTarget = body.TransformPoint(pose.LeftPosition);
            Quaternion leftRotation = body.rotation * pose.LeftRotation;
            VrRenderer.PositionArm(player, leftSpline, VrRenderer.GetShoulderSource(leftSpline),
                leftTarget, leftRotation, -1f, false);
        }

        if ((pose.Flags & RightValid) != 0)
        {
            LimbSpline rightSpline = player.arms.rightArmLimbSpline;
            Vector3 rightTarget = body.TransformPoint(pose.RightPosition);
            Quaternion rightRotation = body.rotation * pose.RightRotation;
            VrRenderer.PositionArm(player, rightSpline, VrRenderer.GetShoulderSource(rightSpline),
                rightTarget, rightRotation, 1f, false);
        }

        // The held prop follows a hand only when that hand is also valid. The grasper is moved to
        // the hand's rebuilt world pose before the kernal pose is applied.
        if (player.hands.heldProp != null && (pose.Flags & HoldingLeft) != 0 && (pose.Flags & LeftValid) != 0)
        {
            SetRemoteGrasper(player, body.TransformPoint(pose.LeftPosition), body.rotation * pose.LeftRotation);
            ApplyHeldPropPose(player.hands.heldProp, pose.HeldPropKernalPosition, pose.HeldPropKernalRotation);
        }
        else if (player.hands.heldProp != null && (pose.Flags & HoldingRight) != 0 && (pose.Flags & RightValid) != 0)
        {
            SetRemoteGrasper(player, body.TransformPoint(pose.RightPosition), body.rotation * pose.RightRotation);
            ApplyHeldPropPose(player.hands.heldProp, pose.HeldPropKernalPosition, pose.HeldPropKernalRotation);
        }
    }

    /// <summary>
    /// Sets the kernal's local pose, resets the prop transform to its parent's origin, then copies
    /// the kernal's resulting world pose into the rigidbody. The rigidbody is written last so it
    /// reflects both local writes.
    /// </summary>
    internal static void ApplyHeldPropPose(Prop heldProp, Vector3 kernalLocalPosition,
        Quaternion kernalLocalRotation)
    {
        heldProp.kernal.SetLocalPositionAndRotation(kernalLocalPosition, kernalLocalRotation);

        heldProp.transform.SetLocalPositionAndRotation(
            Vector3.zero, Quaternion.identity);
        heldProp.rb.position = heldProp.kernal.position;
        heldProp.rb.rotation = heldProp.kernal.rotation;
    }

    /// <summary>
    /// Clears client and server state together, including parked throws and the set of modded
    /// connections.
    /// </summary>
    internal static void Reset()
    {
        ResetClient();
        ModdedConnectionIds.Clear();
        PendingThrows.Clear();
    }

    /// <summary>
    /// Harmony prefix on NetworkServer.OnCommandMessage: returning true lets Mirror handle the
    /// message, false swallows it. Commands with another hash or an unreadable header pass through.
    /// Any command with a good header is swallowed, even when its content is rejected or its type
    /// is unknown.
    /// </summary>
    private static bool HandleCommand(NetworkConnectionToClient conn, CommandMessage msg)
    {
        if (msg.functionHash != FunctionHash)
        {
            return true;
        }

        if (!TryReadHeader(msg.payload, out NetworkReader reader, out byte packetType))
        {
            return true;
        }
        // The command must name the sender's own player object, so one connection cannot post
        // poses or throws for another player.
        if (conn.identity == null || conn.identity.netId != msg.netId)
        {
            return false;
        }

        // A handshake has no body; any byte after the header invalidates it.
        if (packetType == Handshake && reader.Remaining == 0)
        {
            ModdedConnectionIds.Add(conn.connectionId);
            VrLog.Info($"Received VR handshake from connection {conn.connectionId} for netId {msg.netId}.");
            SendHandshakeAck(conn, msg.netId, msg.componentIndex);
        }
        else if (packetType == HandPose && TryReadPose(reader, out HandPoseSnapshot pose))
        {
            // A valid pose also marks the connection as modded, so it receives relayed poses even
            // without a handshake.
            ModdedConnectionIds.Add(conn.connectionId);
            ReceivePose(msg.netId, pose);
            RelayPose(conn, msg);
        }
        else if (packetType == Throw && TryReadThrow(reader, out ThrowSnapshot throwSnapshot))
        {
            ReceiveThrow(conn, msg.netId, throwSnapshot);
        }

        return false;
    }

    /// <summary>
    /// Harmony prefix on NetworkClient.OnRPCMessage with the same pass-through rule as
    /// HandleCommand. Acknowledgement and capability packets count only when addressed to this
    /// client's own player. Poses for the own player are ignored, so the local rig is never
    /// overwritten.
    /// </summary>
    private static bool HandleRpc(RpcMessage message)
    {
        if (message.functionHash != FunctionHash || !TryReadHeader(
            message.payload, out NetworkReader reader, out byte packetType))
        {
            return true;
        }

        if (packetType == HandshakeAck && reader.Remaining == 0 && message.netId == localNetId)
        {
            hostSupportsPoseSync = true;
            VrLog.Info("Host supports VR hand pose sync.");
        }
        else if (packetType == ThrowCapability && reader.Remaining == 0 && message.netId == localNetId)
        {
            hostSupportsThrowSync = true;
            VrLog.Info("Host supports authoritative VR throw sync.");
        }
        else if (packetType == HandPose && message.netId != localNetId &&
            TryReadPose(reader, out HandPoseSnapshot pose))
        {
            ReceivePose(message.netId, pose);
        }

        return false;
    }

    /// <summary>
    /// Returns false until the client is connected and ready. If the player's netId differs from
    /// the stored one, all client state is reset first, so a changed player object handshakes
    /// again. A host enables both features and marks its local connection directly. A remote client
    /// sends one handshake and waits for the RPCs.
    /// </summary>
    private static bool RegisterLocalPlayer(PlayerCharacter player)
    {
        if (!NetworkClient.isConnected || !NetworkClient.ready)
        {
            return false;
        }

        uint netId = player.playerNetworking.netId;
        if (localNetId != netId)
        {
            ResetClient();
            localNetId = netId;
        }

        if (!handshakeSent)
        {
            if (NetworkServer.active)
            {
                ModdedConnectionIds.Add(NetworkClient.connection.connectionId);
                hostSupportsPoseSync = true;
                hostSupportsThrowSync = true;
            }
            else
            {
                SendHandshake(player.playerNetworking);
            }

            handshakeSent = true;
        }

        return true;
    }

    private static void SendHandshake(PlayerNetworking networking)
    {
        NetworkWriterPooled writer = NetworkWriterPool.Get();
        WriteHeader(writer, Handshake);
        VrLog.Info($"Sending VR handshake for netId {networking.netId}.");
        SendCommand(new CommandMessage
        {
            netId = networking.netId,
            componentIndex = networking.ComponentIndex,
            functionHash = FunctionHash,
            payload = writer.ToArraySegment()
        }, Channels.Reliable);
        NetworkWriterPool.Return(writer);
    }

    /// <summary>
    /// Reply to a handshake. The acknowledgement enables pose sync on that client and the follow-up
    /// capability RPC enables throw sync. Both are reliable and queued to this connection only.
    /// </summary>
    private static void SendHandshakeAck(NetworkConnectionToClient connection, uint netId, byte componentIndex)
    {
        NetworkWriterPooled writer = NetworkWriterPool.Get();
        WriteHeader(writer, HandshakeAck);
        BufferRpc(connection, new RpcMessage
        {
            netId = netId,
            componentIndex = componentIndex,
            functionHash = FunctionHash,
            payload = writer.ToArraySegment()
        }, Channels.Reliable);
        NetworkWriterPool.Return(writer);
        SendThrowCapability(connection, netId, componentIndex);
    }

    private static void SendThrowCapability(NetworkConnectionToClient connection, uint netId, byte componentIndex)
    {
        NetworkWriterPooled writer = NetworkWriterPool.Get();
        WriteHeader(writer, ThrowCapability);
        BufferRpc(connection, new RpcMessage
        {
            netId = netId,
            componentIndex = componentIndex,
            functionHash = FunctionHash,
            payload = writer.ToArraySegment()
        }, Channels.Reliable);
        NetworkWriterPool.Return(writer);
    }

    /// <summary>
    /// Field order must match TryReadPose, and the body totals PosePayloadSize − HeaderSize = 75
    /// bytes. Rotations are packed into uints by Mirror's compression, so they arrive slightly
    /// quantised.
    /// </summary>
    private static void SendPose(
        PlayerNetworking networking,
        ushort sequence,
        byte flags,
        Quaternion bodyRotation,
        Quaternion headRotation,
        Vector3 leftPosition,
        Quaternion leftRotation,
        Vector3 rightPosition,
        Quaternion rightRotation,
        Vector3 heldPropPosition,
        Quaternion heldPropRotation,
        Vector3 heldPropKernalPosition,
        Quaternion heldPropKernalRotation)
    {
        NetworkWriterPooled writer = NetworkWriterPool.Get();
        WriteHeader(writer, HandPose);
        writer.WriteUShort(sequence);
        writer.WriteByte(flags);
        writer.WriteUInt(Compression.CompressQuaternion(bodyRotation));
        writer.WriteUInt(Compression.CompressQuaternion(headRotation));
        writer.WriteVector3(leftPosition);
        writer.WriteUInt(Compression.CompressQuaternion(leftRotation));
        writer.WriteVector3(rightPosition);
        writer.WriteUInt(Compression.CompressQuaternion(rightRotation));
        writer.WriteVector3(heldPropPosition);
        writer.WriteUInt(Compression.CompressQuaternion(heldPropRotation));
        writer.WriteVector3(heldPropKernalPosition);
        writer.WriteUInt(Compression.CompressQuaternion(heldPropKernalRotation));

        SendCommand(new CommandMessage
        {
            netId = networking.netId,
            componentIndex = networking.ComponentIndex,
            functionHash = FunctionHash,
            payload = writer.ToArraySegment()
        }, Channels.Unreliable);
        NetworkWriterPool.Return(writer);
    }

    /// <summary>
    /// On a host, the command goes straight to HandleCommand with the server's local connection,
    /// bypassing the transport. Otherwise the message is serialised by hand as message id, netId,
    /// component index, function hash and size-prefixed payload, then sent as raw bytes on the
    /// given channel.
    /// </summary>
    private static void SendCommand(CommandMessage message, int channelId)
    {
        if (NetworkServer.active)
        {
            HandleCommand(NetworkServer.localConnection, message);
            return;
        }

        NetworkWriterPooled writer = NetworkWriterPool.Get();
        writer.WriteUShort(NetworkMessages.GetId<CommandMessage>());
        writer.WriteUInt(message.netId);
        writer.WriteByte(message.componentIndex);
        writer.WriteUShort(message.functionHash);
        writer.WriteBytesAndSizeSegment(message.payload);
        NetworkClient.connection.Send(writer.ToArraySegment(), channelId);
        NetworkWriterPool.Return(writer);
    }

    /// <summary>
    /// Forwards the original payload unchanged to every ready modded connection except the sender,
    /// so receivers see the sender's own sequence number and apply the same checks. Ids no longer
    /// in NetworkServer.connections are skipped.
    /// </summary>
    private static void RelayPose(NetworkConnectionToClient source, CommandMessage command)
    {
        RpcMessage rpc = new()
        {
            netId = command.netId,
            componentIndex = command.componentIndex,
            functionHash = FunctionHash,
            payload = command.payload
        };

        foreach (int connectionId in ModdedConnectionIds)
        {
            if (connectionId == source.connectionId ||
                !NetworkServer.connections.TryGetValue(connectionId, out NetworkConnectionToClient destination) ||
                !destination.isReady)
            {
                continue;
            }

            BufferRpc(destination, rpc, Channels.Unreliable);
        }
    }

    /// <summary>
    /// Server checks before a throw is parked: the sender must hold the prop named in the packet,
    /// the release point must be within 4 units of the player's kernal, and the speed must be
    /// within that prop's own cap. Failures are dropped without reply.
    /// </summary>
    private static void ReceiveThrow(
        NetworkConnectionToClient connection,
        uint playerNetId,
        ThrowSnapshot throwSnapshot)
    {
        // HandleCommand has already checked that the sender's identity is non-null and matches the
        // command's netId.
        PlayerCharacter player = connection.identity.GetComponent<PlayerNetworking>().playerCharacter;
        Prop heldProp = player.hands.heldProp;
        if (heldProp == null || heldProp.networkIdentity.netId != throwSnapshot.PropNetId)
        {
            return;
        }

        if ((throwSnapshot.Position - player.kernal.position).sqrMagnitude >
            MaximumLocalHandDistance * MaximumLocalHandDistance)
        {
            return;
        }

        float maximumSpeed = GetMaximumThrowSpeed(player, heldProp);
        if (throwSnapshot.LinearVelocity.sqrMagnitude > maximumSpeed * maximumSpeed)
        {
            return;
        }

        PendingThrows[playerNetId] = new PendingThrow(player, heldProp, throwSnapshot);
    }

    /// <summary>
    /// Harmony prefix on the pick-up command. When the call carries drop data, any parked throw for
    /// this player is removed whether or not it matches, so a stale throw is never reused. The
    /// throw goes to the postfix through __state only if its action number matches and the same
    /// prop is still held.
    /// </summary>
    private static void BeginServerThrow(
        PlayerNetworking __instance,
        PlayerHeldInformation heldInformation,
        out PendingThrow __state)
    {
        __state = null;
        if (!NetworkServer.active || !heldInformation.hasDropData ||
            !PendingThrows.Remove(__instance.netId, out PendingThrow pendingThrow))
        {
            return;
        }

        if (pendingThrow.ActionNumber != heldInformation.actionNumber ||
            __instance.playerCharacter.hands.heldProp != pendingThrow.Prop)
        {
            return;
        }

        __state = pendingThrow;
    }

    /// <summary>
    /// Paired postfix. If the game's command released the prop, its rigidbody gets the client's
    /// release pose and velocities. If the prop is still held, or no throw matched, nothing
    /// changes.
    /// </summary>
    private static void CompleteServerThrow(PendingThrow __state)
    {
        if (__state == null || __state.Player.hands.heldProp == __state.Prop)
        {
            return;
        }

        Rigidbody propBody = __state.Prop.rb;
        propBody.position = __state.Position;
        propBody.rotation = __state.Rotation;
        propBody.linearVelocity = __state.LinearVelocity;
        propBody.angularVelocity = __state.AngularVelocity;
    }

    /// <summary>
    /// Invokes the reflected method with the message and channel boxed into an argument array.
    /// </summary>
    private static void BufferRpc(NetworkConnectionToClient connection, RpcMessage message, int channel)
    {
        BufferRpcMethod.Invoke(connection, new object[] { message, channel });
    }

    /// <summary>
    /// The first packet from a player creates state already snapped to that pose.
    /// </summary>
    private static void ReceivePose(uint netId, HandPoseSnapshot pose)
    {
        if (!RemotePoses.TryGetValue(netId, out RemotePoseState state))
        {
            RemotePoses.Add(netId, new RemotePoseState(pose));
            return;
        }

        // Wrap-around age check. With 65535 stored, sequence 0 gives age 1 and is kept. A
        // duplicate gives 0 and a packet one behind gives 65535, so both are dropped.
        ushort age = (ushort)(pose.Sequence - state.Sequence);
        if (age == 0 || age >= 0x8000)
        {
            return;
        }

        state.SetTarget(pose);
    }

    /// <summary>
    /// Checks the six-byte header and leaves the reader at the start of the body. A short payload,
    /// a different magic or a different version yields false, which both prefixes turn into normal
    /// Mirror handling.
    /// </summary>
    private static bool TryReadHeader(Il2CppSystem.ArraySegment<byte> payload, out NetworkReader reader, out byte packetType)
    {
        reader = null;
        packetType = 0;
        if (payload.Count < HeaderSize)
        {
            return false;
        }

        reader = new NetworkReader(payload);
        if (reader.ReadUInt() != ProtocolMagic || reader.ReadByte() != ProtocolVersion)
        {
            return false;
        }

        packetType = reader.ReadByte();
        return true;
    }

    /// <summary>
    /// Requires exactly 75 body bytes, then reads in SendPose's order. Flags may use only the four
    /// known bits and not both holding bits. All four positions must be finite and within
    /// MaximumLocalHandDistance of the body origin.
    /// </summary>
    private static bool TryReadPose(NetworkReader reader, out HandPoseSnapshot pose)
    {
        pose = default;
        if (reader.Remaining != PosePayloadSize - HeaderSize)
        {
            return false;
        }

        ushort sequence = reader.ReadUShort();
        byte flags = reader.ReadByte();
        Quaternion bodyRotation = Compression.DecompressQuaternion(reader.ReadUInt());
        Quaternion headRotation = Compression.DecompressQuaternion(reader.ReadUInt());
        Vector3 leftPosition = reader.ReadVector3();
        Quaternion leftRotation = Compression.DecompressQuaternion(reader.ReadUInt());
        Vector3 rightPosition = reader.ReadVector3();
        Quaternion rightRotation = Compression.DecompressQuaternion(reader.ReadUInt());
        Vector3 heldPropPosition = reader.ReadVector3();
        Quaternion heldPropRotation = Compression.DecompressQuaternion(reader.ReadUInt());
        Vector3 heldPropKernalPosition = reader.ReadVector3();
        Quaternion heldPropKernalRotation = Compression.DecompressQuaternion(reader.ReadUInt());

        if ((flags & ~(LeftValid | RightValid | HoldingLeft | HoldingRight)) != 0 ||
            (flags & (HoldingLeft | HoldingRight)) == (HoldingLeft | HoldingRight))
        {
            return false;
        }

        if (!IsValidPosition(leftPosition) || !IsValidPosition(rightPosition) ||
            !IsValidPosition(heldPropPosition) || !IsValidPosition(heldPropKernalPosition))
        {
            return false;
        }

        pose = new HandPoseSnapshot(
            sequence,
            flags,
            bodyRotation,
            headRotation,
            leftPosition,
            leftRotation,
            rightPosition,
            rightRotation,
            heldPropPosition,
            heldPropRotation,
            heldPropKernalPosition,
            heldPropKernalRotation);
        return true;
    }

    /// <summary>
    /// Requires exactly 60 body bytes and reads in TrySendThrow's order. Only the global caps apply
    /// here; the per-prop cap needs the player and prop, so ReceiveThrow checks it later.
    /// </summary>
    private static bool TryReadThrow(NetworkReader reader, out ThrowSnapshot throwSnapshot)
    {
        throwSnapshot = default;
        if (reader.Remaining != ThrowPayloadSize - HeaderSize)
        {
            return false;
        }

        uint propNetId = reader.ReadUInt();
        int actionNumber = reader.ReadInt();
        Vector3 position = reader.ReadVector3();
        Quaternion rotation = reader.ReadQuaternion();
        Vector3 linearVelocity = reader.ReadVector3();
        Vector3 angularVelocity = reader.ReadVector3();
        if (!IsFinite(position) || !IsValidRotation(rotation) ||
            !IsFinite(linearVelocity) || !IsFinite(angularVelocity))
        {
            return false;
        }

        if (linearVelocity.sqrMagnitude > MaximumThrowSpeed * MaximumThrowSpeed ||
            angularVelocity.sqrMagnitude > MaximumThrowAngularSpeed * MaximumThrowAngularSpeed)
        {
            return false;
        }

        throwSnapshot = new ThrowSnapshot(
            propNetId,
            actionNumber,
            position,
            rotation,
            linearVelocity,
            angularVelocity);
        return true;
    }

    /// <summary>
    /// Finite and at most 4 units from the origin. Comparing squared lengths (at most 16) avoids a
    /// square root.
    /// </summary>
    private static bool IsValidPosition(Vector3 position)
    {
        return IsFinite(position) &&
            position.sqrMagnitude <= MaximumLocalHandDistance * MaximumLocalHandDistance;
    }

    private static bool IsFinite(Vector3 value)
    {
        return float.IsFinite(value.x) && float.IsFinite(value.y) && float.IsFinite(value.z);
    }

    /// <summary>
    /// Accepts a quaternion whose squared length is between 0.99 and 1.01. (0,0,0,1) gives 1 and
    /// passes; (0,0,0,2) gives 4 and fails, as do the zero quaternion and any NaN or infinity.
    /// </summary>
    private static bool IsValidRotation(Quaternion value)
    {
        if (!float.IsFinite(value.x) || !float.IsFinite(value.y) ||
            !float.IsFinite(value.z) || !float.IsFinite(value.w))
        {
            return false;
        }

        float squaredMagnitude = value.x * value.x + value.y * value.y +
            value.z * value.z + value.w * value.w;
        return squaredMagnitude is >= 0.99f and <= 1.01f;
    }

    /// <summary>
    /// Six bytes: uint magic, version byte, packet type. TryReadHeader reads them back in this
    /// order.
    /// </summary>
    private static void WriteHeader(NetworkWriter writer, byte packetType)
    {
        writer.WriteUInt(ProtocolMagic);
        writer.WriteByte(ProtocolVersion);
        writer.WriteByte(packetType);
    }

    private static void SetRemoteGrasper(PlayerCharacter player, Vector3 position, Quaternion rotation)
    {
        player.hands.grasperGuide.SetPositionAndRotation(position, rotation);
        player.hands.grasper.SetPositionAndRotation(position, rotation);
    }

    /// <summary>
    /// Clears any entry left under this connection id, so a new connection starts unmarked until it
    /// handshakes or sends a pose.
    /// </summary>
    private static void HandleServerConnected(int connectionId)
    {
        ModdedConnectionIds.Remove(connectionId);
    }

    private static void HandleServerDisconnected(int connectionId)
    {
        ModdedConnectionIds.Remove(connectionId);
    }

    /// <summary>
    /// Drops remote poses and forgets the host's capabilities, so the next session handshakes
    /// again.
    /// </summary>
    private static void HandleClientDisconnected()
    {
        ResetClient();
    }

    /// <summary>
    /// nextSendTime 0 lets the first update after registration send at once; the sequence restarts
    /// at 0.
    /// </summary>
    private static void ResetClient()
    {
        RemotePoses.Clear();
        localNetId = 0;
        handshakeSent = false;
        hostSupportsPoseSync = false;
        hostSupportsThrowSync = false;
        nextSendTime = 0;
        nextSequence = 0;
    }

    /// <summary>
    /// One decoded pose packet. Positions and rotations are relative to the sender's body, except
    /// the held prop's kernal pose, which is local to the kernal's parent.
    /// </summary>
    private readonly struct HandPoseSnapshot
    {
        internal readonly ushort Sequence;
        internal readonly byte Flags;
        internal readonly Quaternion BodyRotation;
        internal readonly Quaternion HeadRotation;
        internal readonly Vector3 LeftPosition;
        internal readonly Quaternion LeftRotation;
        internal readonly Vector3 RightPosition;
        internal readonly Quaternion RightRotation;
        internal readonly Vector3 HeldPropPosition;
        internal readonly Quaternion HeldPropRotation;
        internal readonly Vector3 HeldPropKernalPosition;
        internal readonly Quaternion HeldPropKernalRotation;

        internal HandPoseSnapshot(
            ushort sequence,
            byte flags,
            Quaternion bodyRotation,
            Quaternion headRotation,
            Vector3 leftPosition,
            Quaternion leftRotation,
            Vector3 rightPosition,
            Quaternion rightRotation,
            Vector3 heldPropPosition,
            Quaternion heldPropRotation,
            Vector3 heldPropKernalPosition,
            Quaternion heldPropKernalRotation)
        {
            Sequence = sequence;
            Flags = flags;
            BodyRotation = bodyRotation;
            HeadRotation = headRotation;
            LeftPosition = leftPosition;
            LeftRotation = leftRotation;
            RightPosition = rightPosition;
            RightRotation = rightRotation;
            HeldPropPosition = heldPropPosition;
            HeldPropRotation = heldPropRotation;
            HeldPropKernalPosition = heldPropKernalPosition;
            HeldPropKernalRotation = heldPropKernalRotation;
        }
    }

    /// <summary>
    /// The internal pose fields hold what is currently applied and move toward the private targets
    /// each frame. Sequence, Flags and ReceivedTime always reflect the latest accepted packet.
    /// </summary>
    private sealed class RemotePoseState
    {
        internal ushort Sequence;
        internal byte Flags;
        internal float ReceivedTime;
        internal Quaternion BodyRotation;
        internal Quaternion HeadRotation;
        internal Vector3 LeftPosition;
        internal Quaternion LeftRotation;
        internal Vector3 RightPosition;
        internal Quaternion RightRotation;
        internal Vector3 HeldPropPosition;
        internal Quaternion HeldPropRotation;
        internal Vector3 HeldPropKernalPosition;
        internal Quaternion HeldPropKernalRotation;
        private Quaternion targetBodyRotation;
        private Quaternion targetHeadRotation;
        private Vector3 targetLeftPosition;
        private Quaternion targetLeftRotation;
        private Vector3 targetRightPosition;
        private Quaternion targetRightRotation;
        private Vector3 targetHeldPropPosition;
        private Quaternion targetHeldPropRotation;
        private Vector3 targetHeldPropKernalPosition;
        private Quaternion targetHeldPropKernalRotation;

        /// <summary>
        /// Current and target values start equal, so a newly seen player snaps to its first pose
        /// instead of blending from identity.
        /// </summary>
        internal RemotePoseState(HandPoseSnapshot pose)
        {
            Sequence = pose.Sequence;
            Flags = pose.Flags;
            ReceivedTime = Time.unscaledTime;
            BodyRotation = targetBodyRotation = pose.BodyRotation;
            HeadRotation = targetHeadRotation = pose.HeadRotation;
            LeftPosition = targetLeftPosition = pose.LeftPosition;
            LeftRotation = targetLeftRotation = pose.LeftRotation;
            RightPosition = targetRightPosition = pose.RightPosition;
            RightRotation = targetRightRotation = pose.RightRotation;
            HeldPropPosition = targetHeldPropPosition = pose.HeldPropPosition;
            HeldPropRotation = targetHeldPropRotation = pose.HeldPropRotation;
            HeldPropKernalPosition = targetHeldPropKernalPosition = pose.HeldPropKernalPosition;
            HeldPropKernalRotation = targetHeldPropKernalRotation = pose.HeldPropKernalRotation;
        }

        /// <summary>
        /// Only the targets move; the applied pose catches up through Blend. Flags switch at once,
        /// so a hand that becomes valid blends from its last stored value, which is zero if it was
        /// sent while invalid.
        /// </summary>
        internal void SetTarget(HandPoseSnapshot pose)
        {
            Sequence = pose.Sequence;
            Flags = pose.Flags;
            ReceivedTime = Time.unscaledTime;
            targetBodyRotation = pose.BodyRotation;
            targetHeadRotation = pose.HeadRotation;
            targetLeftPosition = pose.LeftPosition;
            targetLeftRotation = pose.LeftRotation;
            targetRightPosition = pose.RightPosition;
            targetRightRotation = pose.RightRotation;
            targetHeldPropPosition = pose.HeldPropPosition;
            targetHeldPropRotation = pose.HeldPropRotation;
            targetHeldPropKernalPosition = pose.HeldPropKernalPosition;
            targetHeldPropKernalRotation = pose.HeldPropKernalRotation;
        }

        /// <summary>
        /// Moves each value the given fraction toward its target: 0 keeps the current pose and 1
        /// jumps to the target.
        /// </summary>
        internal void Blend(float amount)
        {
            BodyRotation = Quaternion.Slerp(BodyRotation, targetBodyRotation, amount);
            HeadRotation = Quaternion.Slerp(HeadRotation, targetHeadRotation, amount);
            LeftPosition = Vector3.Lerp(LeftPosition, targetLeftPosition, amount);
            LeftRotation = Quaternion.Slerp(LeftRotation, targetLeftRotation, amount);
            RightPosition = Vector3.Lerp(RightPosition, targetRightPosition, amount);
            RightRotation = Quaternion.Slerp(RightRotation, targetRightRotation, amount);
            HeldPropPosition = Vector3.Lerp(HeldPropPosition, targetHeldPropPosition, amount);
            HeldPropRotation = Quaternion.Slerp(HeldPropRotation, targetHeldPropRotation, amount);
            HeldPropKernalPosition = Vector3.Lerp(
                HeldPropKernalPosition, targetHeldPropKernalPosition, amount);
            HeldPropKernalRotation = Quaternion.Slerp(
                HeldPropKernalRotation, targetHeldPropKernalRotation, amount);
        }
    }

    /// <summary>
    /// One decoded throw packet. The position, rotation and velocities are world-space values,
    /// later written to the prop's rigidbody as sent.
    /// </summary>
    private readonly struct ThrowSnapshot
    {
        internal readonly uint PropNetId;
        internal readonly int ActionNumber;
        internal readonly Vector3 Position;
        internal readonly Quaternion Rotation;
        internal readonly Vector3 LinearVelocity;
        internal readonly Vector3 AngularVelocity;

        internal ThrowSnapshot(
            uint propNetId,
            int actionNumber,
            Vector3 position,
            Quaternion rotation,
            Vector3 linearVelocity,
            Vector3 angularVelocity)
        {
            PropNetId = propNetId;
            ActionNumber = actionNumber;
            Position = position;
            Rotation = rotation;
            LinearVelocity = linearVelocity;
            AngularVelocity = angularVelocity;
        }
    }

    /// <summary>
    /// A validated throw parked with the player and prop it was checked against, so
    /// BeginServerThrow can confirm the same prop is still held.
    /// </summary>
    private sealed class PendingThrow
    {
        internal readonly PlayerCharacter Player;
        internal readonly Prop Prop;
        internal readonly int ActionNumber;
        internal readonly Vector3 Position;
        internal readonly Quaternion Rotation;
        internal readonly Vector3 LinearVelocity;
        internal readonly Vector3 AngularVelocity;

        internal PendingThrow(PlayerCharacter player, Prop prop, ThrowSnapshot throwSnapshot)
        {
            Player = player;
            Prop = prop;
            ActionNumber = throwSnapshot.ActionNumber;
            Position = throwSnapshot.Position;
            Rotation = throwSnapshot.Rotation;
            LinearVelocity = throwSnapshot.LinearVelocity;
            AngularVelocity = throwSnapshot.AngularVelocity;
        }
    }
}
