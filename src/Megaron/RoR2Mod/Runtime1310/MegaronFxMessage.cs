/*
 * Network message that carries one visual effect from the server to clients. Broadcast runs only
 * on the server: it fills in an id and the owner's network id, plays the effect locally, then
 * sends it. OnReceived skips processes with no graphics device and messages from another cast
 * scope, drops duplicates, and hands the rest to MegaronFx.Receive. Send and receive errors are
 * contained and reported once per kind.
 */
using R2API.Networking;
using R2API.Networking.Interfaces;
using RoR2;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace Megaron.RoR2Mod.Runtime1310
{
    public sealed class MegaronFxMessage : INetMessage, ISerializableObject
    {
        /// <summary>
        /// Fields are reused per kind. For example, End is a target point for lasers and a
        /// direction for ShellFire, and Size carries a rejection code for TeleportRejected.
        /// </summary>
        internal MegaronFxKind Kind; internal uint Id, Owner, Target; internal byte Emitter;
        internal Vector3 Position, End; internal float Life, Size;
        internal MegaronCastScope Scope;
        private static uint nextId;
        /// <summary>
        /// Owner, kind and id together identify one delivered effect. The same id can therefore be
        /// reused for different kinds, such as StormLaunch and then StormImpact.
        /// </summary>
        private static readonly HashSet<System.Tuple<uint, byte, uint>> Received =
            new HashSet<System.Tuple<uint, byte, uint>>();
        private static readonly HashSet<string> ReportedFailures = new HashSet<string>();
        private static bool failureNotice;

        /// <summary>
        /// The field order must match Deserialize exactly, because the reader has no field markers.
        /// </summary>
        public void Serialize(NetworkWriter w)
        {
            Scope.Write(w); w.Write((byte)Kind); w.Write(Id); w.Write(Owner);
            w.Write(Position); w.Write(End); w.Write(Life); w.Write(Size);
            w.Write(Target); w.Write(Emitter);
        }
        public void Deserialize(NetworkReader r)
        {
            Scope = MegaronCastScope.Read(r); Kind = (MegaronFxKind)r.ReadByte();
            Id = r.ReadUInt32();
            Owner = r.ReadUInt32(); Position = r.ReadVector3(); End = r.ReadVector3();
            Life = r.ReadSingle(); Size = r.ReadSingle();
            Target = r.ReadUInt32(); Emitter = r.ReadByte();
        }

        public void OnReceived()
        {
            // Skip effects in a GPU-less batch/headless process. A
            // malformed effect packet must never abort trusted gameplay packets.
            if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null) return;
            // Ignore old effects streamed after leaving a run.
            if (!Scope.Matches(MegaronCastScope.Current)) return;
            System.Tuple<uint, byte, uint> key = System.Tuple.Create(Owner, (byte)Kind, Id);
            // A repeat of the same key is ignored. If this process gets the message both from
            // Broadcast's direct call and from the network, the effect plays once.
            if (!Received.Add(key)) return;
            // Past 8192 keys the whole set is dropped and only the current key is kept. Keys from
            // before the reset would be accepted again.
            if (Received.Count > 8192) { Received.Clear(); Received.Add(key); }
            // Any exception from building the effect is caught here, so it never escapes into the
            // networking code that delivered the message.
            try { MegaronFx.Receive(this); }
            catch (System.Exception e) { ReportFailure("receive", Kind, e); }
        }

        private static void ReportFailure(string phase, MegaronFxKind kind, System.Exception error)
        {
            string key = phase + "/" + kind + "/" + error.GetType().FullName;
            // Logged once per phase, kind and exception type until Reset, so a failure that
            // repeats every frame does not flood the log.
            if (ReportedFailures.Add(key))
                MegaronPlugin.Log.LogError("Megaron FX " + phase + " " + kind +
                    " failed; gameplay continues: " + error);
            // The chat notice is shown at most once until Reset. A failure to post it is only
            // logged as a warning.
            if (!failureNotice && SystemInfo.graphicsDeviceType != UnityEngine.Rendering.GraphicsDeviceType.Null)
            {
                failureNotice = true;
                try { Chat.AddMessage("Megaron effects failed to load. The full error is in BepInEx/LogOutput.log."); }
                catch (System.Exception chatError)
                { MegaronPlugin.Log.LogWarning("Megaron effect notice unavailable: " + chatError.Message); }
            }
        }

        /// <summary>
        /// Returns 0 on a non-server, where nothing is sent. Otherwise it returns the id used. An
        /// id of 0 means a new id is taken from the counter, which starts at 1. Callers keep the
        /// returned id to send the matching impact, cancel or expire message later.
        /// </summary>
        internal static uint Broadcast(MegaronFxKind kind, CharacterBody owner, Vector3 from, Vector3 to,
            float life, float size, uint id, uint target = 0, byte emitter = 0)
        {
            if (!NetworkServer.active) return 0;
            NetworkIdentity identity = owner ? owner.GetComponent<NetworkIdentity>() : null;
            // Owner is 0 when the body is null or has no NetworkIdentity; receivers treat 0 as no
            // owner.
            MegaronFxMessage message = new MegaronFxMessage
            { Scope = MegaronCastScope.Current, Kind = kind,
                Id = id != 0 ? id : ++nextId,
                Owner = identity ? identity.netId.Value : 0,
                Position = from,
                End = to, Life = life, Size = size, Target = target, Emitter = emitter };
            message.OnReceived(); // authoritative server may also be a local client
            try { message.Send(R2API.Networking.NetworkDestination.Clients); }
            catch (System.Exception e) { ReportFailure("send", kind, e); }
            return message.Id;
        }

        /// <summary>
        /// Leaves nextId alone, so ids keep rising across resets and do not repeat.
        /// </summary>
        internal static void Reset()
        {
            Received.Clear(); ReportedFailures.Clear(); failureNotice = false;
        }
    }
}
