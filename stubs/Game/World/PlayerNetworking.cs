/*
 * Stand-in for the game's PlayerNetworking (the player's Mirror behaviour) and the
 * PlayerHeldInformation it sends. Commands go to the server as Command messages: CmdPickUp picks a
 * prop up (prop net id set) or drops/throws the held one, and the server repeats it to the other
 * clients; CmdSetHolder sets who carries a player, for all; the four gesture commands set the
 * wave/point flags; ten times a second the local player sends its position, body yaw and look,
 * which the others apply to their copy (head bone turned to the look). Each command prints one
 * line where it is called.
 */
using System;
using System.Runtime.CompilerServices;
using Mirror;
using UnityEngine;

public partial class PlayerHeldInformation
{
    public uint propNetId;
    public bool hasDropData;
    public float charge;
    public Vector3 position;
    public Quaternion rotation;
    public int actionNumber;

    public static PlayerHeldInformation ThrowInfo(float charge01, Vector3 position, Quaternion rotation) =>
        new PlayerHeldInformation { hasDropData = true, charge = charge01, position = position, rotation = rotation };
}

public partial class PlayerNetworking : NetworkBehaviour
{
    private static readonly string[] Gestures =
        { nameof(CmdSetGestureLeftWave), nameof(CmdSetGestureLeftPoint), nameof(CmdSetGestureRightWave), nameof(CmdSetGestureRightPoint) };

    public PlayerCharacter playerCharacter;
    private float nextPoseTime;

    public void CmdPickUp(PlayerHeldInformation heldInformation)
    {
        Console.WriteLine($"[Game] PlayerNetworking.CmdPickUp {Describe(heldInformation)} by {name}");
        SendCommandInternal(nameof(CmdPickUp), writer => Writer<PlayerHeldInformation>.write(writer, heldInformation), Channels.Reliable);
    }

    // Carrying: the carrier or the carried player sets who holds the target (none: nobody); the
    // server applies it and tells every client.
    public void CmdSetHolder(PlayerCharacter target, PlayerCharacter holder)
    {
        uint targetId = target.netId, holderId = holder != null ? holder.netId : 0;
        Console.WriteLine($"[Game] PlayerNetworking.CmdSetHolder {target.name} held by {(holder != null ? holder.name : "nobody")} by {name}");
        SendCommandInternal(nameof(CmdSetHolder), writer => { writer.WriteUInt(targetId); writer.WriteUInt(holderId); }, Channels.Reliable);
    }

    private static void SetHolder(uint targetId, uint holderId)
    {
        var spawned = NetworkServer.active ? NetworkServer.spawned : NetworkClient.spawned;
        if (!spawned.TryGetValue(targetId, out NetworkIdentity target)) return;
        target.GetComponent<PlayerCharacter>().poser.playerHoldingMe =
            spawned.TryGetValue(holderId, out NetworkIdentity holder) ? holder.GetComponent<PlayerCharacter>() : null;
    }

    public void CmdSetGestureLeftWave(bool value) => SendGesture(nameof(CmdSetGestureLeftWave), value);
    public void CmdSetGestureLeftPoint(bool value) => SendGesture(nameof(CmdSetGestureLeftPoint), value);
    public void CmdSetGestureRightWave(bool value) => SendGesture(nameof(CmdSetGestureRightWave), value);
    public void CmdSetGestureRightPoint(bool value) => SendGesture(nameof(CmdSetGestureRightPoint), value);

    private void SendGesture(string command, bool value)
    {
        Console.WriteLine($"[Game] PlayerNetworking.{command} {value} by {name}");
        SendCommandInternal(command, writer => writer.WriteBool(value), Channels.Reliable);
    }

    private static string Describe(PlayerHeldInformation information) =>
        (information.propNetId != 0 ? $"pick up netId {information.propNetId}" : information.hasDropData ? "throw" : "drop") +
        $" action {information.actionNumber}";

    private static Prop FindProp(uint propNetId)
    {
        var spawned = NetworkServer.active ? NetworkServer.spawned : NetworkClient.spawned;
        return spawned.TryGetValue(propNetId, out NetworkIdentity identity) ? identity.GetComponent<Prop>() : null;
    }

    private void ApplyHeld(PlayerHeldInformation heldInformation)
    {
        if (heldInformation.propNetId == 0) playerCharacter.hands.Drop(heldInformation);
        else if (FindProp(heldInformation.propNetId) is Prop prop && prop != null) playerCharacter.hands.PickUp(prop, false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UserCode_CmdPickUp__PlayerHeldInformation(PlayerHeldInformation heldInformation)
    {
        Console.WriteLine($"[Game] PlayerNetworking.UserCode_CmdPickUp {Describe(heldInformation)} on server for {name}");
        ApplyHeld(heldInformation);
        SendRPCInternal("RpcPickUp", writer => Writer<PlayerHeldInformation>.write(writer, heldInformation), Channels.Reliable, false);
    }

    private void Update()
    {
        if (!isLocalPlayer || !NetworkClient.ready || Time.unscaledTime < nextPoseTime) return;
        nextPoseTime = Time.unscaledTime + 0.1f;
        SendCommandInternal("CmdSetPose", WritePose, Channels.Unreliable);
    }

    private void WritePose(NetworkWriter writer)
    {
        writer.WriteVector3(playerCharacter.kernal.position);
        writer.WriteQuaternion(playerCharacter.kernal.rotation);
        writer.WriteQuaternion(playerCharacter.cameraTransform.rotation);
    }

    private void ReadPose(NetworkReader reader)
    {
        Vector3 position = reader.ReadVector3();
        Quaternion body = reader.ReadQuaternion();
        Quaternion look = reader.ReadQuaternion();
        if (isLocalPlayer) return;
        playerCharacter.kernal.SetPositionAndRotation(position, body);
        playerCharacter.registry.headBone.rotation = look;
    }

    private byte GestureFlags()
    {
        PlayerGestures gestures = playerCharacter.gestures;
        return (byte)((gestures.leftWave ? 1 : 0) | (gestures.leftPoint ? 2 : 0) | (gestures.rightWave ? 4 : 0) | (gestures.rightPoint ? 8 : 0));
    }

    private void SetGestureFlags(byte flags)
    {
        PlayerGestures gestures = playerCharacter.gestures;
        gestures.leftWave = (flags & 1) != 0;
        gestures.leftPoint = (flags & 2) != 0;
        gestures.rightWave = (flags & 4) != 0;
        gestures.rightPoint = (flags & 8) != 0;
    }

    protected internal override bool InvokeCommand(ushort functionHash, NetworkReader reader, NetworkConnectionToClient sender)
    {
        if (functionHash == FunctionHash(nameof(CmdPickUp)))
            UserCode_CmdPickUp__PlayerHeldInformation(Reader<PlayerHeldInformation>.read(reader));
        else if (functionHash == FunctionHash(nameof(CmdSetHolder)))
        {
            uint targetId = reader.ReadUInt(), holderId = reader.ReadUInt();
            SetHolder(targetId, holderId);
            SendRPCInternal("RpcSetHolder", writer => { writer.WriteUInt(targetId); writer.WriteUInt(holderId); }, Channels.Reliable, true);
        }
        else if (functionHash == FunctionHash("CmdSetPose"))
        {
            int start = reader.Position;
            ReadPose(reader);
            reader.Position = start;
            SendRPCInternal("RpcSetPose", writer => { writer.WriteVector3(reader.ReadVector3()); writer.WriteQuaternion(reader.ReadQuaternion()); writer.WriteQuaternion(reader.ReadQuaternion()); },
                Channels.Unreliable, false);
        }
        else
        {
            int gesture = Array.FindIndex(Gestures, command => FunctionHash(command) == functionHash);
            if (gesture < 0) return false;
            byte flags = (byte)((GestureFlags() & ~(1 << gesture)) | (reader.ReadBool() ? 1 << gesture : 0));
            SetGestureFlags(flags);
            SendRPCInternal("RpcSetGestures", writer => writer.WriteByte(flags), Channels.Reliable, true);
        }
        return true;
    }

    protected internal override bool InvokeRpc(ushort functionHash, NetworkReader reader)
    {
        if (functionHash == FunctionHash("RpcPickUp")) ApplyHeld(Reader<PlayerHeldInformation>.read(reader));
        else if (functionHash == FunctionHash("RpcSetPose")) ReadPose(reader);
        else if (functionHash == FunctionHash("RpcSetHolder")) SetHolder(reader.ReadUInt(), reader.ReadUInt());
        else if (functionHash == FunctionHash("RpcSetGestures")) SetGestureFlags(reader.ReadByte());
        else return false;
        return true;
    }
}
