/*
 * Stand-in for Mirror's message layer: NetworkMessages ids (a stable 16-bit hash of the message
 * type's full name, written first in every message), the messages the stand-in exchanges
 * (Command, Rpc, Ready, AddPlayer, Spawn, ObjectDestroy; under IL2CPP a struct with a segment is
 * a reference wrapper, so these are classes) and the weaver's GeneratedNetworkCode with one
 * writer and reader per message type, registered into Writer<T>/Reader<T> at load.
 */
using System.Runtime.CompilerServices;
using Mirror.Authenticators;
using UnityEngine;

namespace Mirror
{
    public static partial class NetworkMessages
    {
        internal static ushort StableHash(string text)
        {
            int hash = 23;
            unchecked
            {
                foreach (char c in text) hash = hash * 31 + c;
            }
            return (ushort)hash;
        }

        public static ushort GetId<T>() => StableHash(typeof(T).FullName);

        internal static void Pack<T>(T message, NetworkWriter writer)
        {
            writer.WriteUShort(GetId<T>());
            Writer<T>.write(writer, message);
        }
    }

    public partial class CommandMessage
    {
        public uint netId;
        public byte componentIndex;
        public ushort functionHash;
        public Il2CppSystem.ArraySegment<byte> payload;
    }

    public partial class RpcMessage
    {
        public uint netId;
        public byte componentIndex;
        public ushort functionHash;
        public Il2CppSystem.ArraySegment<byte> payload;
    }

    public partial class ReadyMessage { }

    public partial class AddPlayerMessage
    {
        /// <summary>
        /// Unlike Mirror, whose AddPlayerMessage has no fields, this stub's message carries an
        /// asset id, which the server uses to look up the client's spawn handler.
        /// </summary>
        public uint assetId;
    }

    public partial class SpawnMessage
    {
        /// <summary>
        /// Mirror's SpawnMessage also has isOwner, scale and a payload of serialized component
        /// state. This stub's has none of them, so a spawned object gets only its ids, position and
        /// rotation.
        /// </summary>
        public uint netId;
        public bool isLocalPlayer;
        public ulong sceneId;
        public uint assetId;
        public Vector3 position;
        public Quaternion rotation;
    }

    public partial class ObjectDestroyMessage
    {
        public uint netId;
    }

    public static partial class GeneratedNetworkCode
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void _Write_HouseAuthenticator_AuthResponseMessage(NetworkWriter writer, HouseAuthenticator.AuthResponseMessage value)
        {
            writer.WriteByte(value.code);
            writer.WriteString(value.message);
        }

        public static HouseAuthenticator.AuthResponseMessage _Read_HouseAuthenticator_AuthResponseMessage(NetworkReader reader) =>
            new HouseAuthenticator.AuthResponseMessage { code = reader.ReadByte(), message = reader.ReadString() };

        public static void _Write_CommandMessage(NetworkWriter writer, CommandMessage value)
        {
            writer.WriteUInt(value.netId);
            writer.WriteByte(value.componentIndex);
            writer.WriteUShort(value.functionHash);
            writer.WriteBytesAndSizeSegment(value.payload);
        }

        public static CommandMessage _Read_CommandMessage(NetworkReader reader) => new CommandMessage
        {
            netId = reader.ReadUInt(), componentIndex = reader.ReadByte(), functionHash = reader.ReadUShort(),
            payload = reader.ReadBytesAndSizeSegment()
        };

        public static void _Write_RpcMessage(NetworkWriter writer, RpcMessage value)
        {
            writer.WriteUInt(value.netId);
            writer.WriteByte(value.componentIndex);
            writer.WriteUShort(value.functionHash);
            writer.WriteBytesAndSizeSegment(value.payload);
        }

        public static RpcMessage _Read_RpcMessage(NetworkReader reader) => new RpcMessage
        {
            netId = reader.ReadUInt(), componentIndex = reader.ReadByte(), functionHash = reader.ReadUShort(),
            payload = reader.ReadBytesAndSizeSegment()
        };

        public static void _Write_SpawnMessage(NetworkWriter writer, SpawnMessage value)
        {
            writer.WriteUInt(value.netId);
            writer.WriteBool(value.isLocalPlayer);
            writer.WriteULong(value.sceneId);
            writer.WriteUInt(value.assetId);
            writer.WriteVector3(value.position);
            writer.WriteQuaternion(value.rotation);
        }

        public static SpawnMessage _Read_SpawnMessage(NetworkReader reader) => new SpawnMessage
        {
            netId = reader.ReadUInt(), isLocalPlayer = reader.ReadBool(), sceneId = reader.ReadULong(),
            assetId = reader.ReadUInt(), position = reader.ReadVector3(), rotation = reader.ReadQuaternion()
        };

        public static void _Write_PlayerHeldInformation(NetworkWriter writer, PlayerHeldInformation value)
        {
            writer.WriteUInt(value.propNetId);
            writer.WriteBool(value.hasDropData);
            writer.WriteFloat(value.charge);
            writer.WriteVector3(value.position);
            writer.WriteQuaternion(value.rotation);
            writer.WriteInt(value.actionNumber);
        }

        public static PlayerHeldInformation _Read_PlayerHeldInformation(NetworkReader reader) => new PlayerHeldInformation
        {
            propNetId = reader.ReadUInt(), hasDropData = reader.ReadBool(), charge = reader.ReadFloat(),
            position = reader.ReadVector3(), rotation = reader.ReadQuaternion(), actionNumber = reader.ReadInt()
        };

        /// <summary>
        /// The stub fills the slots from a module initializer, so they are set when the module
        /// loads; Mirror's weaver-generated InitReadWriters runs from Unity's
        /// RuntimeInitializeOnLoadMethod instead.
        /// </summary>
        [ModuleInitializer]
        internal static void InitReadWriters()
        {
            Writer<HouseAuthenticator.AuthResponseMessage>.write = (writer, value) => _Write_HouseAuthenticator_AuthResponseMessage(writer, value);
            Reader<HouseAuthenticator.AuthResponseMessage>.read = _Read_HouseAuthenticator_AuthResponseMessage;
            Writer<HouseAuthenticator.AuthRequestMessage>.write = (writer, value) => writer.WriteString(value.password);
            Reader<HouseAuthenticator.AuthRequestMessage>.read = reader => new HouseAuthenticator.AuthRequestMessage { password = reader.ReadString() };
            Writer<CommandMessage>.write = _Write_CommandMessage;
            Reader<CommandMessage>.read = _Read_CommandMessage;
            Writer<RpcMessage>.write = _Write_RpcMessage;
            Reader<RpcMessage>.read = _Read_RpcMessage;
            Writer<ReadyMessage>.write = (writer, value) => { };
            Reader<ReadyMessage>.read = reader => new ReadyMessage();
            Writer<AddPlayerMessage>.write = (writer, value) => writer.WriteUInt(value.assetId);
            Reader<AddPlayerMessage>.read = reader => new AddPlayerMessage { assetId = reader.ReadUInt() };
            Writer<SpawnMessage>.write = _Write_SpawnMessage;
            Reader<SpawnMessage>.read = _Read_SpawnMessage;
            Writer<ObjectDestroyMessage>.write = (writer, value) => writer.WriteUInt(value.netId);
            Reader<ObjectDestroyMessage>.read = reader => new ObjectDestroyMessage { netId = reader.ReadUInt() };
            Writer<PlayerHeldInformation>.write = _Write_PlayerHeldInformation;
            Reader<PlayerHeldInformation>.read = _Read_PlayerHeldInformation;
        }
    }
}
