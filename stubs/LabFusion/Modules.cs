// Stand-in for LabFusion's module SDK, spawners and scene state: modules registered with the module manager,
// message handlers that receive bytes from a sender, and entities spawned and despawned in one process.
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppSLZ.Marrow.Data;
using Il2CppSLZ.Marrow.Interaction;
using LabFusion.Entities;
using LabFusion.Network;
using LabFusion.Network.Serialization;
using UnityEngine;

namespace LabFusion.SDK.Modules
{
    public abstract class Module
    {
        public abstract string Name { get; }
        public abstract string Author { get; }
        public abstract Version Version { get; }
        public abstract ConsoleColor Color { get; }

        protected virtual void OnModuleRegistered() { }

        internal void Register() => OnModuleRegistered();
    }

    public static class ModuleManager
    {
        private static readonly List<Module> Modules = new List<Module>();

        public static void RegisterModule<T>() where T : Module, new()
        {
            var module = new T();
            Modules.Add(module);
            module.Register();
        }

        /// <summary>
        /// A fresh start of the game: no modules and no message handlers.
        /// </summary>
        public static void Reset()
        {
            Modules.Clear();
            ModuleMessageManager.Handlers.Clear();
        }
    }

    public sealed class ReceivedMessage
    {
        private readonly byte[] _bytes;

        internal ReceivedMessage(byte? sender, byte[] bytes)
        {
            Sender = sender;
            _bytes = bytes;
        }

        public byte? Sender { get; }

        public T ReadData<T>() where T : INetSerializable, new() => new NetReader(_bytes).Read<T>();
    }

    public abstract class ModuleMessageHandler
    {
        protected abstract void OnHandleMessage(ReceivedMessage received);

        internal void Handle(ReceivedMessage received) => OnHandleMessage(received);
    }

    public static class ModuleMessageManager
    {
        internal static readonly List<ModuleMessageHandler> Handlers = new List<ModuleMessageHandler>();

        public static void RegisterHandler<T>() where T : ModuleMessageHandler, new() => Handlers.Add(new T());

        public static ModuleMessageHandler GetHandlerByType(Type type) => Handlers.FirstOrDefault(type.IsInstanceOfType);

        /// <summary>
        /// A message arrives from a sender: its bytes go to the handler registered for it, if any.
        /// </summary>
        public static void ReceiveMessage<T>(byte? sender, byte[] bytes) where T : ModuleMessageHandler =>
            GetHandlerByType(typeof(T))?.Handle(new ReceivedMessage(sender, bytes));
    }
}

namespace LabFusion.Scene
{
    public static class NetworkSceneManager
    {
        public static bool IsLevelNetworked => NetworkInfo.HasServer;
    }
}

namespace LabFusion.Marrow.Pool
{
    public static class LocalAssetSpawner
    {
        public static Spawnable CreateSpawnable(string barcode) => new Spawnable { barcode = barcode };
    }
}

namespace LabFusion.RPC
{
    /// <summary>
    /// No crate assets here: a spawned entity is an empty object named by the barcode, registered as networked.
    /// </summary>
    public static class NetworkAssetSpawner
    {
        public sealed class SpawnCallbackInfo
        {
            public GameObject Spawned;
            public NetworkEntity Entity;
        }

        public sealed class SpawnRequestInfo
        {
            public Spawnable Spawnable;
            public Vector3 Position;
            public Quaternion Rotation;
            public bool SpawnEffect;
            public EntitySource SpawnSource;
            public Action<SpawnCallbackInfo> SpawnCallback;
        }

        public sealed class DespawnRequestInfo
        {
            public ushort EntityID;
            public bool DespawnEffect;
        }

        public static void Spawn(SpawnRequestInfo info)
        {
            var spawned = new GameObject(info.Spawnable.barcode);
            spawned.transform.position = info.Position;
            spawned.transform.rotation = info.Rotation;
            var entity = new NetworkEntity(true);
            IMarrowEntityExtender.Cache.Add(spawned.AddComponent<MarrowEntity>(), entity);
            // The callback runs before Spawn returns, with an entity that this process owns at
            // once. In LabFusion, spawning loads the crate asset and goes through the server, so
            // the callback comes later.
            info.SpawnCallback?.Invoke(new SpawnCallbackInfo { Spawned = spawned, Entity = entity });
        }

        public static void Despawn(DespawnRequestInfo info)
        {
            MarrowEntity marrowEntity = IMarrowEntityExtender.Cache.Find(info.EntityID);
            if (marrowEntity is null) return;
            IMarrowEntityExtender.Cache.Remove(marrowEntity);
            UnityEngine.Object.Destroy(marrowEntity.gameObject);
        }
    }
}
