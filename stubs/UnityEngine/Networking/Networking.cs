// Stand-in for the Unity engine's networking (UnityEngine.Networking, UNet): one process that is server and local client.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace UnityEngine.Networking
{
    public struct NetworkInstanceId : IEquatable<NetworkInstanceId>
    {
        public NetworkInstanceId(uint value) { Value = value; }
        public uint Value { get; }
        public bool Equals(NetworkInstanceId other) => Value == other.Value;
        public override bool Equals(object obj) => obj is NetworkInstanceId other && Equals(other);
        public override int GetHashCode() => (int)Value;
        public override string ToString() => Value.ToString();
    }

    // A local player's connection; messages sent to it are delivered in this process.
    public class NetworkConnection { }

    public class NetworkIdentity : MonoBehaviour
    {
        NetworkInstanceId m_NetId;
        public NetworkInstanceId netId => m_NetId;
        public NetworkConnection clientAuthorityOwner { get; private set; }
        // The server owns what it spawned; a client owns what was spawned with its authority.
        public bool hasAuthority => m_NetId.Value != 0 && (NetworkServer.active || clientAuthorityOwner != null);

        internal void Spawned(uint id, NetworkConnection owner) { m_NetId = new NetworkInstanceId(id); clientAuthorityOwner = owner; }
        void OnDestroy() => NetworkServer.Forget(this);
    }

    public static class NetworkServer
    {
        static readonly Dictionary<uint, NetworkIdentity> spawned = new Dictionary<uint, NetworkIdentity>();
        static uint lastId;

        static NetworkServer() { StandInLoop.Resetting += () => { active = false; spawned.Clear(); lastId = 0; }; }

        /// <summary>
        /// The host sets active directly in this stub, while UNet's NetworkServer.active is
        /// read-only and turns on when the server starts listening.
        /// </summary>
        public static bool active { get; set; } // host: true while hosting

        public static void Spawn(GameObject obj) => SpawnWithClientAuthority(obj, null);

        public static void SpawnWithClientAuthority(GameObject obj, NetworkConnection conn)
        {
            // Both checks throw in this stub, whereas UNet logs an error and returns without
            // spawning.
            if (!active) throw new InvalidOperationException("NetworkServer is not active; cannot spawn " + obj);
            var identity = obj.GetComponent<NetworkIdentity>();
            if (!identity) throw new ArgumentException(obj + " has no NetworkIdentity");
            if (Known(identity)) return;
            identity.Spawned(++lastId, conn);
            spawned[lastId] = identity;
        }

        public static void Destroy(GameObject obj) { var identity = obj ? obj.GetComponent<NetworkIdentity>() : null; if (identity) Forget(identity); Object.Destroy(obj); }

        public static GameObject FindLocalObject(NetworkInstanceId netId) =>
            spawned.TryGetValue(netId.Value, out var identity) && identity ? identity.gameObject : null;

        internal static void Forget(NetworkIdentity identity) { if (Known(identity)) spawned.Remove(identity.netId.Value); }

        static bool Known(NetworkIdentity identity) => spawned.TryGetValue(identity.netId.Value, out var known) && ReferenceEquals(known, identity);
    }

    public static class ClientScene
    {
        /// <summary>
        /// The client lookup reads the server's spawn table, so it finds only what NetworkServer
        /// spawned in this process; UNet's ClientScene keeps its own table of the objects the
        /// client has received.
        /// </summary>
        public static GameObject FindLocalObject(NetworkInstanceId netId) => NetworkServer.FindLocalObject(netId);
    }

    // Little-endian bytes; a string is a ushort byte count and its UTF-8 bytes.
    public class NetworkWriter
    {
        readonly MemoryStream stream = new MemoryStream();
        readonly BinaryWriter w;
        public NetworkWriter() { w = new BinaryWriter(stream); }

        public byte[] ToArray() => stream.ToArray();

        public void Write(byte value) => w.Write(value);
        public void Write(bool value) => w.Write(value);
        public void Write(int value) => w.Write(value);
        public void Write(uint value) => w.Write(value);
        public void Write(ulong value) => w.Write(value);
        public void Write(float value) => w.Write(value);
        public void Write(Vector3 value) { w.Write(value.x); w.Write(value.y); w.Write(value.z); }

        public void Write(string value)
        {
            var bytes = Encoding.UTF8.GetBytes(value ?? "");
            if (bytes.Length > ushort.MaxValue) throw new IndexOutOfRangeException("NetworkWriter: string too long");
            w.Write((ushort)bytes.Length); w.Write(bytes);
        }
    }

    public class NetworkReader
    {
        readonly BinaryReader r;
        public NetworkReader(byte[] buffer) { r = new BinaryReader(new MemoryStream(buffer, false)); }

        public byte ReadByte() => r.ReadByte();
        public bool ReadBoolean() => r.ReadBoolean();
        public int ReadInt32() => r.ReadInt32();
        public uint ReadUInt32() => r.ReadUInt32();
        public ulong ReadUInt64() => r.ReadUInt64();
        public float ReadSingle() => r.ReadSingle();
        public Vector3 ReadVector3() => new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());

        public string ReadString()
        {
            int count = r.ReadUInt16();
            var bytes = r.ReadBytes(count);
            if (bytes.Length != count) throw new EndOfStreamException("NetworkReader: string past the end");
            return Encoding.UTF8.GetString(bytes);
        }
    }
}
