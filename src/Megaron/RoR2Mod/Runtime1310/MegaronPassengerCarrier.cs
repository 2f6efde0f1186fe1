using System;
using System.Collections.Generic;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace Megaron.RoR2Mod.Runtime1310
{
    /// <summary>
    /// The standing deck and the four seats. The server decides boarding and leaving; every
    /// machine applies the resulting messages, carries riders standing on the deck and keeps
    /// seated riders, whose motors are held, on their seats.
    /// </summary>
    public sealed class MegaronPassengerCarrier : MonoBehaviour
    {
        private const float SeatReach = 3f;
        private readonly CharacterBody[] riders = new CharacterBody[4];
        private readonly Transform[] seats = new Transform[4];
        private List<MegaronDeckSurface> decks = new List<MegaronDeckSurface>();
        private CharacterBody body;
        private bool passengers;

        private void Awake() { body = GetComponent<CharacterBody>(); }

        private void Start()
        {
            passengers = MegaronConfig.PassengerEnabled.Value;
            Transform model = body.modelLocator ? body.modelLocator.modelTransform : null;
            if (!passengers || !model) return;
            var own = new List<Collider>();
            HurtBoxGroup group = body.hurtBoxGroup;
            if (group) foreach (HurtBox box in group.hurtBoxes) if (box && box.collider) own.Add(box.collider);
            decks = MegaronHullGeometry.Deck(model, this, own.ToArray());
            for (int i = 0; i < seats.Length; i++) seats[i] = MegaronVisualRig.Find(model, "PassengerSeat" + i);
        }

        /// <summary>
        /// A fresh interact press by a seated rider leaves; by another player body (not a tank)
        /// within reach of a free seat, it boards the nearest one.
        /// </summary>
        private void FixedUpdate()
        {
            if (!passengers || !NetworkServer.active) return;
            foreach (CharacterBody rider in CharacterBody.readOnlyInstancesList)
            {
                if (!rider || rider == body || !rider.isPlayerControlled || !rider.inputBank || !rider.inputBank.interact.justPressed || rider.GetComponent<MegaronPassengerCarrier>()) continue;
                if (Array.IndexOf(riders, rider) >= 0) { Send(rider, -1); continue; }
                if (Seated(rider)) continue;
                int best = -1; float nearest = SeatReach;
                for (int i = 0; i < seats.Length; i++)
                {
                    if (riders[i] || !seats[i]) continue;
                    float distance = Vector3.Distance(rider.transform.position, seats[i].position);
                    if (distance <= nearest) { nearest = distance; best = i; }
                }
                if (best >= 0) Send(rider, best);
            }
        }

        private static bool Seated(CharacterBody rider)
        {
            foreach (MegaronPassengerCarrier carrier in FindObjectsOfType<MegaronPassengerCarrier>()) if (Array.IndexOf(carrier.riders, rider) >= 0) return true;
            return false;
        }

        private void Send(CharacterBody rider, int seat)
        {
            NetworkIdentity tank = GetComponent<NetworkIdentity>(), passenger = rider.GetComponent<NetworkIdentity>();
            if (!tank || !passenger) return;
            new MegaronPassengerMessage { Tank = tank.netId.Value, Rider = passenger.netId.Value, Seat = seat, Exit = seat < 0 ? Exit(rider) : Vector3.zero }.Broadcast();
        }

        /// <summary>
        /// On the ground beside the hull, three metres out from the side the rider is on.
        /// </summary>
        private Vector3 Exit(CharacterBody rider)
        {
            Transform hull = body && body.modelLocator && body.modelLocator.modelBaseTransform ? body.modelLocator.modelBaseTransform : transform;
            Vector3 right = hull.right; right.y = 0f; right = right.normalized;
            float side = Vector3.Dot(rider.transform.position - transform.position, right) < 0f ? -1f : 1f;
            return transform.position + Vector3.down * (MegaronConfig.Height * .5f) + right * (side * (MegaronConfig.Width * .5f + 3f)) + Vector3.up * (HalfHeight(rider) + .5f);
        }

        private static float HalfHeight(CharacterBody rider)
        {
            var motor = rider.characterMotor ? rider.characterMotor.Motor : null;
            return motor ? motor.CapsuleHeight * .5f : 1f;
        }

        private static void Move(CharacterBody rider, Vector3 position)
        {
            var motor = rider.characterMotor ? rider.characterMotor.Motor : null;
            if (motor) motor.SetPosition(position); else rider.transform.position = position;
        }

        private static void Hold(CharacterBody rider, bool held)
        {
            CharacterMotor motor = rider.characterMotor;
            if (!motor) return;
            motor.velocity = Vector3.zero;
            if (motor.Motor) { motor.Motor.BaseVelocity = Vector3.zero; motor.Motor.enabled = !held; }
        }

        private static GameObject Find(uint id) =>
            NetworkServer.active ? NetworkServer.FindLocalObject(new NetworkInstanceId(id)) : ClientScene.FindLocalObject(new NetworkInstanceId(id));

        /// <summary>
        /// A seat index boards that seat when it is free, leaving any other seat first. A negative
        /// seat leaves this tank at Exit.
        /// </summary>
        internal static void Apply(MegaronPassengerMessage message)
        {
            GameObject tank = Find(message.Tank), passenger = Find(message.Rider);
            MegaronPassengerCarrier carrier = tank ? tank.GetComponent<MegaronPassengerCarrier>() : null;
            CharacterBody rider = passenger ? passenger.GetComponent<CharacterBody>() : null;
            if (!carrier || !rider || message.Seat >= carrier.riders.Length) return;
            if (message.Seat < 0)
            {
                int seat = Array.IndexOf(carrier.riders, rider);
                if (seat < 0) return;
                carrier.riders[seat] = null; Hold(rider, false); Move(rider, message.Exit);
                return;
            }
            if (carrier.riders[message.Seat]) return;
            foreach (MegaronPassengerCarrier other in FindObjectsOfType<MegaronPassengerCarrier>())
            { int seat = Array.IndexOf(other.riders, rider); if (seat >= 0) other.riders[seat] = null; }
            carrier.riders[message.Seat] = rider; Hold(rider, true);
            carrier.Sit();
        }

        /// <summary>
        /// Runs before the tank's motor moves: each deck catches up with the hull pose of the last
        /// step, riders whose ground is that deck move with it, and then Previous is the pose they
        /// were carried to.
        /// </summary>
        internal void Step(float deltaTime)
        {
            foreach (MegaronDeckSurface deck in decks)
            {
                if (!deck) continue;
                deck.Follow();
                Carry(deck);
                deck.Previous = deck.Current;
            }
            Sit();
        }

        private static void Carry(MegaronDeckSurface deck)
        {
            foreach (CharacterBody rider in CharacterBody.readOnlyInstancesList)
            {
                var motor = rider && rider.characterMotor ? rider.characterMotor.Motor : null;
                Collider ground = motor && motor.enabled ? motor.GroundingStatus.GroundCollider : null;
                if (ground && ground.transform.IsChildOf(deck.transform)) Move(rider, deck.Carry(rider.transform.position));
            }
        }

        private void Sit()
        {
            for (int i = 0; i < riders.Length; i++)
            {
                if (!riders[i]) { riders[i] = null; continue; }
                if (seats[i]) Move(riders[i], seats[i].position + seats[i].up * HalfHeight(riders[i]));
            }
        }

        /// <summary>
        /// Brings the tank and its riders to the new position. The server has already moved the
        /// tank itself. With teleport the deck roots jump to the hull instead of moving there.
        /// </summary>
        internal static void Place(CharacterBody body, Vector3 position, bool teleport)
        {
            MegaronPassengerCarrier carrier = body ? body.GetComponent<MegaronPassengerCarrier>() : null;
            if (!carrier) return;
            if (!NetworkServer.active) Move(body, position);
            foreach (MegaronDeckSurface deck in carrier.decks)
            {
                if (!deck) continue;
                Carry(deck);
                if (teleport && deck.Source) deck.transform.SetPositionAndRotation(deck.Source.position, deck.Source.rotation); else deck.Follow();
                deck.Previous = deck.Current;
            }
            carrier.Sit();
        }

        private void OnDestroy()
        {
            for (int i = 0; i < riders.Length; i++)
            {
                if (riders[i]) { Hold(riders[i], false); Move(riders[i], Exit(riders[i])); }
                riders[i] = null;
            }
            foreach (MegaronDeckSurface deck in decks) if (deck) Destroy(deck.gameObject);
        }
    }
}
