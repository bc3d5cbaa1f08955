// Stand-in for LabFusion's network side, run in one process: a server that the host starts, players with
// small ids, rigs and platform ids that the server gives out, byte-for-byte serialization, and a relay that
// keeps each message that goes out where it can be read.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Combat;
using Il2CppSLZ.Marrow.Interaction;
using LabFusion.Entities;
using LabFusion.Network.Serialization;
using LabFusion.Player;
using LabFusion.SDK.Modules;
using UnityEngine;

namespace LabFusion.Network
{
    public static class NetworkInfo
    {
        public static bool HasServer { get; internal set; }
    }

    /// <summary>
    /// The host's part: start a server with the local player, let other players join with their rigs, disconnect.
    /// </summary>
    public static class NetworkHelper
    {
        private const ulong FirstPlatformId = 76561198000000001UL;

        public static NetworkPlayer StartServer(RigManager localRig)
        {
            Disconnect();
            NetworkInfo.HasServer = true;
            return Join(localRig, true);
        }

        public static NetworkPlayer JoinPlayer(RigManager rig) => Join(rig, false);

        private static NetworkPlayer Join(RigManager rig, bool local)
        {
            byte smallId = (byte)NetworkPlayerManager.Players.Count;
            var player = new NetworkPlayer(new PlayerID(smallId, FirstPlatformId + smallId), rig, local);
            NetworkPlayerManager.Players.Add(player);
            return player;
        }

        public static void Disconnect()
        {
            NetworkInfo.HasServer = false;
            NetworkPlayerManager.Players.Clear();
            MessageRelay.Sent.Clear();
        }
    }

    public readonly struct MessageRoute
    {
        public MessageRoute(string name) { Name = name; }

        public string Name { get; }

        public override string ToString() => Name;
    }

    public static class CommonMessageRoutes
    {
        public static readonly MessageRoute ReliableToOtherClients = new MessageRoute("ReliableToOtherClients");
    }

    public sealed class SentMessage
    {
        public Type Handler { get; internal set; }
        public MessageRoute Route { get; internal set; }
        public byte Sender { get; internal set; }
        public byte[] Data { get; internal set; }
    }

    public static class MessageRelay
    {
        /// <summary>
        /// Every message that went out, oldest first.
        /// </summary>
        public static List<SentMessage> Sent { get; } = new List<SentMessage>();

        public static void RelayModule<TMessage, TData>(TData data, MessageRoute route)
            where TMessage : ModuleMessageHandler where TData : INetSerializable
        {
            // The message is only recorded here, and no handler is invoked on any side. In
            // LabFusion the bytes go over the network to the other clients, whose handler then
            // reads them. Here an incoming message has to be fed in by calling
            // ModuleMessageManager.ReceiveMessage.
            Sent.Add(new SentMessage { Handler = typeof(TMessage), Route = route, Sender = PlayerIDManager.LocalSmallID, Data = NetWriter.Write(data) });
        }
    }
}

namespace LabFusion.Network.Serialization
{
    public enum Precision { None }

    public interface INetSerializable
    {
        int? GetSize();
        void Serialize(INetSerializer serializer);
    }

    public interface INetSerializer
    {
        void SerializeValue(ref byte value);
        void SerializeValue(ref float value);
        void SerializeValue(ref Vector3 value);
        void SerializeValue<TEnum>(ref TEnum value, Precision precision) where TEnum : unmanaged, Enum;
    }

    /// <summary>
    /// Little-endian: a byte as one byte, a float as four, a Vector3 as three floats, an enum as its underlying type.
    /// </summary>
    public sealed class NetWriter : INetSerializer
    {
        private readonly BinaryWriter _writer;
        private readonly MemoryStream _stream;

        private NetWriter(int capacity)
        {
            _stream = new MemoryStream(capacity);
            _writer = new BinaryWriter(_stream);
        }

        /// <summary>
        /// The bytes of the data; they must come to the size that the data states.
        /// </summary>
        public static byte[] Write(INetSerializable data)
        {
            int? size = data.GetSize();
            var writer = new NetWriter(size ?? 0);
            data.Serialize(writer);
            byte[] bytes = writer._stream.ToArray();
            if (size.HasValue && bytes.Length != size.Value)
                throw new InvalidDataException($"{data.GetType().Name} wrote {bytes.Length} bytes but states {size.Value}.");
            return bytes;
        }

        public void SerializeValue(ref byte value) => _writer.Write(value);
        public void SerializeValue(ref float value) => _writer.Write(value);

        public void SerializeValue(ref Vector3 value)
        {
            _writer.Write(value.x);
            _writer.Write(value.y);
            _writer.Write(value.z);
        }

        public void SerializeValue<TEnum>(ref TEnum value, Precision precision) where TEnum : unmanaged, Enum =>
            _writer.Write(MemoryMarshal.AsBytes(MemoryMarshal.CreateSpan(ref value, 1)));
    }

    public sealed class NetReader : INetSerializer
    {
        private readonly BinaryReader _reader;

        public NetReader(byte[] bytes) { _reader = new BinaryReader(new MemoryStream(bytes, false)); }

        public T Read<T>() where T : INetSerializable, new()
        {
            var data = new T();
            data.Serialize(this);
            return data;
        }

        public void SerializeValue(ref byte value) => value = _reader.ReadByte();
        public void SerializeValue(ref float value) => value = _reader.ReadSingle();
        public void SerializeValue(ref Vector3 value) => value = new Vector3(_reader.ReadSingle(), _reader.ReadSingle(), _reader.ReadSingle());

        public void SerializeValue<TEnum>(ref TEnum value, Precision precision) where TEnum : unmanaged, Enum =>
            _reader.Read(MemoryMarshal.AsBytes(MemoryMarshal.CreateSpan(ref value, 1)));
    }
}

namespace LabFusion.Player
{
    public sealed class PlayerID
    {
        internal PlayerID(byte smallId, ulong platformId)
        {
            SmallID = smallId;
            PlatformID = platformId;
        }

        public byte SmallID { get; }
        public ulong PlatformID { get; }
    }

    public static class PlayerIDManager
    {
        /// <summary>
        /// Here the id comes from the first player whose entity is owned locally, or 0 when there
        /// are no players. In LabFusion it is the id the local player is given on joining a server.
        /// </summary>
        public static byte LocalSmallID => NetworkPlayerManager.Players.FirstOrDefault(p => p.NetworkEntity.IsOwner)?.PlayerID.SmallID ?? 0;

        public static PlayerID GetPlayerID(byte smallId) =>
            NetworkPlayerManager.TryGetPlayer(smallId, out NetworkPlayer player) ? player.PlayerID : null;
    }
}

namespace LabFusion.Entities
{
    public enum EntitySource { Bonelab }

    public sealed class NetworkEntity
    {
        private static ushort _nextId;

        internal NetworkEntity(bool isOwner) { IsOwner = isOwner; ID = ++_nextId; }

        public ushort ID { get; }
        public bool IsOwner { get; }
        public bool IsRegistered { get; internal set; } = true;
    }

    public sealed class RigRefs
    {
        internal RigRefs(RigManager rig) { RigManager = rig; }

        public RigManager RigManager { get; }
        public Transform Head => RigManager.physicsRig?.m_head;
        public Hand RightHand => RigManager.physicsRig?.rightHand;
    }

    public sealed class NetworkPlayer
    {
        internal NetworkPlayer(PlayerID id, RigManager rig, bool local)
        {
            PlayerID = id;
            RigRefs = new RigRefs(rig);
            NetworkEntity = new NetworkEntity(local);
        }

        public PlayerID PlayerID { get; }
        public NetworkEntity NetworkEntity { get; }
        public RigRefs RigRefs { get; }
        public bool HasRig => RigRefs.RigManager;
    }

    public static class NetworkPlayerManager
    {
        internal static readonly List<NetworkPlayer> Players = new List<NetworkPlayer>();

        public static bool TryGetPlayer(byte smallId, out NetworkPlayer player)
        {
            player = Players.FirstOrDefault(p => p.PlayerID.SmallID == smallId);
            return player is not null;
        }

        public static bool TryGetPlayer(RigManager rig, out NetworkPlayer player)
        {
            player = Players.FirstOrDefault(p => p.HasRig && ReferenceEquals(p.RigRefs.RigManager, rig));
            return player is not null;
        }

        public static bool HasExternalPlayer(RigManager rig) => TryGetPlayer(rig, out NetworkPlayer player) && !player.NetworkEntity.IsOwner;
    }

    public sealed class EntityCache
    {
        private readonly Dictionary<MarrowEntity, NetworkEntity> _entities = new Dictionary<MarrowEntity, NetworkEntity>();

        public bool TryGet(MarrowEntity marrowEntity, out NetworkEntity entity) => _entities.TryGetValue(marrowEntity, out entity);

        internal void Add(MarrowEntity marrowEntity, NetworkEntity entity) => _entities[marrowEntity] = entity;

        internal MarrowEntity Find(ushort id) => _entities.FirstOrDefault(pair => pair.Value.ID == id).Key;

        internal void Remove(MarrowEntity marrowEntity)
        {
            if (_entities.Remove(marrowEntity, out NetworkEntity entity)) entity.IsRegistered = false;
        }
    }

    public static class IMarrowEntityExtender
    {
        public static EntityCache Cache { get; } = new EntityCache();
    }
}

namespace LabFusion.Extensions
{
    public static class NetworkCombatManager
    {
        /// <summary>
        /// Only another player can be attacked.
        /// </summary>
        public static bool CanAttack(NetworkPlayer player) => player is not null && !player.NetworkEntity.IsOwner;
    }
}

namespace LabFusion.Senders
{
    public static class PlayerSender
    {
        /// <summary>
        /// Each damage sent, with the player it was sent to.
        /// </summary>
        public static List<(byte Target, Attack Attack)> SentDamage { get; } = new List<(byte, Attack)>();

        public static void SendPlayerDamage(byte target, Attack attack) => SentDamage.Add((target, attack));
    }
}
