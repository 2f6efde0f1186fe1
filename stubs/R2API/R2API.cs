// Stand-in for the R2API mod library (R2API, R2API.Networking, R2API.Networking.Interfaces): tokens, prefab clones, net messages.
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.Networking;

namespace R2API
{
    public static class LanguageAPI
    {
        public static void Add(string key, string value) { } // the game's text table: nothing here shows a token's text
    }

    public static class PrefabAPI
    {
        static GameObject holder;

        // The clone sits under an inactive holder, so it never wakes; its own active state stays as the original's.
        public static GameObject InstantiateClone(GameObject g, string nameToSet, bool registerNetwork = true)
        {
            if (!holder) holder = World.InertHolder("PrefabAPI clones");
            var clone = UnityEngine.Object.Instantiate(g, holder.transform, false);
            clone.name = nameToSet;
            return clone;
        }
    }
}

namespace R2API.Networking
{
    [Flags]
    public enum NetworkDestination : byte { Clients = 1, Server = 2 }

    public static class NetworkingAPI
    {
        internal static readonly HashSet<Type> Registered = new HashSet<Type>();
        static NetworkingAPI() { StandInLoop.Resetting += () => Registered.Clear(); }
        public static void RegisterMessageType<TMessage>() where TMessage : Interfaces.INetMessage, new() => Registered.Add(typeof(TMessage));
    }
}

namespace R2API.Networking.Interfaces
{
    public interface ISerializableObject
    {
        void Serialize(NetworkWriter writer);
        void Deserialize(NetworkReader reader);
    }

    public interface INetMessage : ISerializableObject
    {
        void OnReceived();
    }

    // One process is both the server and the only client: each destination is one receiver, this process.
    public static class NetMessageExtensions
    {
        static readonly ManualLogSource Log = new ManualLogSource("R2API");

        public static void Send(this INetMessage message, NetworkDestination destination) =>
            Deliver(message, ((destination & NetworkDestination.Server) != 0 ? 1 : 0) + ((destination & NetworkDestination.Clients) != 0 ? 1 : 0));

        public static void Send(this INetMessage message, NetworkConnection target)
        {
            if (target == null) throw new ArgumentNullException(nameof(target));
            Deliver(message, 1);
        }

        static void Deliver(INetMessage message, int receivers)
        {
            var type = message.GetType();
            if (!NetworkingAPI.Registered.Contains(type)) { Log.LogError($"Message type {type.FullName} is not registered; nothing sent."); return; }
            var writer = new NetworkWriter();
            message.Serialize(writer);
            byte[] bytes = writer.ToArray();
            for (int i = 0; i < receivers; i++)
            {
                // A failure on the receiving side never reaches the sender.
                try
                {
                    var copy = (INetMessage)Activator.CreateInstance(type);
                    copy.Deserialize(new NetworkReader(bytes));
                    copy.OnReceived();
                }
                catch (Exception e) { Log.LogError($"Handling {type.Name} failed: {e}"); }
            }
        }
    }
}
