/*
 * Carries meltdown-core events from the server to every client and watches a body's health to
 * produce them. MegaronCoreMonitor runs on the server, maps the body's combined health fraction to
 * a warning tier and hands each change, or a periodic heartbeat, to Broadcast. Broadcast stamps a
 * scene name and a fresh sequence number, runs the message locally, then sends it to clients. On
 * each receiver, OnReceived drops messages for another scene, with out-of-range fields or a
 * sequence already seen, and passes the rest to MegaronCoreFx. The static received and errors sets
 * are shared by every message until Reset clears them.
 */
using System;
using System.Collections.Generic;
using R2API.Networking;
using R2API.Networking.Interfaces;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;

namespace Megaron.RoR2Mod.Runtime1310
{
    public sealed class MegaronCoreMessage : INetMessage
    {
        /// <summary>
        /// Serialize and Deserialize must keep the same field order; Scene is written second even
        /// though it is declared later.
        /// </summary>
        internal MegaronCoreKind Kind;
        internal uint Sequence, Core, Owner;
        internal byte Warning;
        internal string Scene;
        internal Vector3 Position, HullAngles;
        internal float Scale, Age, TurretYaw, GunPitch;
        /// <summary>
        /// Sequence numbers already handled on this instance, used to drop repeats.
        /// </summary>
        static readonly HashSet<uint> received = new HashSet<uint>();
        /// <summary>
        /// Keys of the form "kind/exception type" or "send/exception type", so each distinct
        /// failure is logged only once.
        /// </summary>
        static readonly HashSet<string> errors = new HashSet<string>();
        static uint nextSequence;
        public void Serialize(NetworkWriter w)
        {
            // A null Scene is sent as an empty string, which never matches an active scene name,
            // so receivers drop it.
            w.Write((byte) Kind); w.Write(Scene ?? ""); w.Write(Sequence); w.Write(Core); w.Write(Owner);
            w.Write(Warning); w.Write(Position); w.Write(HullAngles); w.Write(Scale); w.Write(Age);
            w.Write(TurretYaw); w.Write(GunPitch);
        }
        public void Deserialize(NetworkReader r)
        {
            Kind = (MegaronCoreKind) r.ReadByte(); Scene = r.ReadString(); Sequence = r.ReadUInt32(); Core = r.ReadUInt32(); Owner = r.ReadUInt32();
            Warning = r.ReadByte(); Position = r.ReadVector3(); HullAngles = r.ReadVector3(); Scale = r.ReadSingle(); Age = r.ReadSingle();
            TurretYaw = r.ReadSingle(); GunPitch = r.ReadSingle();
        }
        public void OnReceived()
        {
            // Rejects unknown enum values, sequence 0, non-finite numbers and scales outside (0,
            // 8]. For example, Scale 9 or Age -1 is discarded silently.
            if (Scene != SceneManager.GetActiveScene().name || Kind > MegaronCoreKind.Cancel || Sequence == 0U || Warning > (byte) MegaronCoreWarning.Critical ||
                !Finite(Scale) || Scale <= 0F || Scale > 8F || !Finite(Age) || Age < 0F ||
                !Finite(Position.x) || !Finite(Position.y) || !Finite(Position.z) ||
                !Finite(HullAngles.x) || !Finite(HullAngles.y) || !Finite(HullAngles.z)) return;
            // With no graphics device there is nothing to show, and the short-circuit leaves the
            // sequence unrecorded. Otherwise Add returns false for a sequence seen before, so if
            // this instance gets a message it already ran locally, the duplicate is dropped.
            if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null || !received.Add(Sequence)) return;
            // Clears the set to cap its size but keeps the current sequence so an immediate repeat
            // is still dropped.
            if (received.Count > 16384) { received.Clear(); received.Add(Sequence); }
            try { MegaronCoreFx.Receive(this); }
            catch (Exception e) { if (errors.Add(Kind + "/" + e.GetType().FullName)) MegaronPlugin.Log.LogError("Megaron core visuals/audio failed; server countdown continues: " + e); }
        }

        /// <summary>
        /// Server only. The pre-increment means the first sequence is 1, never the rejected 0.
        /// </summary>
        internal static void Broadcast(MegaronCoreMessage message)
        {
            if (!NetworkServer.active) return;
            if (message.Scene == null) message.Scene = SceneManager.GetActiveScene().name;
            message.Sequence = ++nextSequence;
            // Runs the message on the server first, so a host gets the visuals even if the send
            // below throws.
            message.OnReceived();
            try { message.Send(NetworkDestination.Clients); }
            catch (Exception e) { if (errors.Add("send/" + e.GetType().FullName)) MegaronPlugin.Log.LogError("Megaron core transport failed; server countdown continues: " + e); }
        }
        static bool Finite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }
        internal static void Reset() { received.Clear(); errors.Clear(); }
    }

    public sealed class MegaronCoreMonitor : MonoBehaviour
    {
        CharacterBody body;
        MegaronCoreWarning warning;
        float heartbeat;
        internal uint DeathCore;
        bool latched;
        void Awake() { body = GetComponent<CharacterBody>(); }
        /// <summary>
        /// Returns true once, then false until Unlatch or the next living FixedUpdate clears the
        /// flag.
        /// </summary>
        internal bool Latch() { if (latched) return false; latched = true; return true; }
        internal void Unlatch() { latched = false; }
        internal void ClearWarning()
        {
            warning = MegaronCoreWarning.Healthy;
            if (body) MegaronCoreMessage.Broadcast(WarningMessage());
        }
        MegaronCoreMessage WarningMessage()
        {
            NetworkIdentity identity = GetComponent<NetworkIdentity>();
            // Owner is 0 when the body has no NetworkIdentity.
            return new MegaronCoreMessage { Kind = MegaronCoreKind.Warning, Owner = identity ? identity.netId.Value : 0U, Warning = (byte) warning, Position = body.corePosition, Scale = MegaronConfig.EffectiveScale };
        }
        void FixedUpdate()
        {
            if (!NetworkServer.active || !Run.instance || !body || !body.healthComponent) return;
            // While the body is dead, this runs every physics tick and skips the warning logic.
            if (!body.healthComponent.alive) { MegaronCoreManager.BeginDeath(body); return; }
            latched = false;
            MegaronCoreWarning next = MegaronCoreRules.Warning(warning, body.healthComponent.combinedHealthFraction);
            heartbeat += Time.fixedDeltaTime;
            // Sends on every tier change, and repeats about every 0.75 s while not Healthy; that
            // is shorter than the 2 s staleness limit in MegaronCoreWarningFx.Update. heartbeat
            // keeps growing while Healthy, so it only matters after a change has reset it.
            if (next != warning || (next != MegaronCoreWarning.Healthy && heartbeat >= .75F))
            {
                warning = next; heartbeat = 0F;
                MegaronCoreMessage.Broadcast(WarningMessage());
            }
        }
    }
}
