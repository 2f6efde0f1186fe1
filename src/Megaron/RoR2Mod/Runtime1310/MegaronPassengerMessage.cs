/*
 * Network message that carries a passenger change: tank, rider, seat and exit point. The server
 * applies it locally and then sends it to clients, which apply it on receipt.
 */
using System.Collections.Generic; using RoR2; using UnityEngine; using UnityEngine.Networking; using R2API.Networking; using R2API.Networking.Interfaces;
namespace Megaron.RoR2Mod.Runtime1310 {
    public sealed class MegaronPassengerMessage : INetMessage {
        internal uint Tank, Rider; internal int Seat; internal Vector3 Exit;
        public void Serialize(NetworkWriter w) { w.Write(Tank); w.Write(Rider); w.Write(Seat); w.Write(Exit); }
        public void Deserialize(NetworkReader r) { Tank = r.ReadUInt32(); Rider = r.ReadUInt32(); Seat = r.ReadInt32(); Exit = r.ReadVector3(); }
        /// <summary>
        /// The host skips this, because Broadcast has already applied the change there.
        /// </summary>
        public void OnReceived() { if (!NetworkServer.active) MegaronPassengerCarrier.Apply(this); }
        /// <summary>
        /// Only the server broadcasts. It applies the change itself before sending it to clients.
        /// </summary>
        internal void Broadcast() { if (!NetworkServer.active) return; MegaronPassengerCarrier.Apply(this); this.Send(NetworkDestination.Clients); }
    }
}
