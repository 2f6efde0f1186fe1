/*
 * Runs a Storm Array cast on the server in two stages. Launch takes the owner's damage, team, cast
 * point and range, broadcasts the charge effects, then broadcasts one tracking bolt per enemy in
 * range and keeps each bolt id with its target. Once the flight time has passed, FixedUpdate
 * resolves all bolts in the same tick and destroys the volley, so a cast strikes only once.
 */
using RoR2;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace Megaron.RoR2Mod.Runtime1310
{
    /// <summary>
    /// One Storm Array cast on the server: a tracking bolt from the spike tips in turn to every
    /// living enemy within antiAirRange, striking after antiAirFlightSeconds. The blasts are
    /// clipped to the range sphere around the cast point, and each enemy is hit once per cast.
    /// </summary>
    public sealed class MegaronStormVolley : MonoBehaviour
    {
        private CharacterBody owner;
        /// <summary>
        /// Each bolt id is paired with its target; the same id goes out again with StormCancel or
        /// StormImpact so clients act on the right bolt.
        /// </summary>
        private readonly List<KeyValuePair<uint, CharacterBody>> bolts = new List<KeyValuePair<uint, CharacterBody>>();
        private Vector3 center;
        private float age, flight, range, damage;
        private TeamIndex team;

        internal static void Launch(CharacterBody body)
        {
            if (!NetworkServer.active || !body) return;
            MegaronStormVolley volley = new GameObject("Megaron storm volley").AddComponent<MegaronStormVolley>();
            volley.owner = body; volley.center = body.corePosition;
            volley.range = MegaronFeatures.Data.antiAirRange; volley.flight = MegaronFeatures.Data.antiAirFlightSeconds;
            volley.damage = body.damage * MegaronConfig.StormCoefficient.Value;
            volley.team = body.teamComponent ? body.teamComponent.teamIndex : TeamIndex.None;
            MegaronFxMessage.Broadcast(MegaronFxKind.StormDetonate, body, body.corePosition, Vector3.zero, 0f, 0f, 0);
            MegaronFxMessage.Broadcast(MegaronFxKind.StormDischarge, body, body.corePosition, Vector3.zero,
                MegaronFxPlan.LightningLife, MegaronConfig.Width * .5f, 0);
            MegaronBodyDriver driver = body.GetComponent<MegaronBodyDriver>();
            // Without a rig, three empty slots make every bolt start at the body's core.
            Transform[] spikes = driver && driver.Rig ? MegaronFeatures.Spikes(driver.Rig.transform) : new Transform[3];
            foreach (CharacterBody target in volley.Enemies(volley.center, volley.range))
            {
                // Bolts take spikes 0, 1, 2, 0, and so on, in target order.
                int spike = volley.bolts.Count % 3;
                Vector3 start = spikes[spike] ? spikes[spike].position : body.corePosition;
                NetworkIdentity identity = target.GetComponent<NetworkIdentity>();
                uint id = MegaronFxMessage.Broadcast(MegaronFxKind.StormLaunch, body, start, target.corePosition, volley.flight,
                    MegaronConfig.StormBlastRadius.Value, 0, identity ? identity.netId.Value : 0, (byte)spike);
                volley.bolts.Add(new KeyValuePair<uint, CharacterBody>(id, target));
            }
        }

        private IEnumerable<CharacterBody> Enemies(Vector3 point, float radius)
        {
            // ToArray copies the body list when Enemies is called, so kills during Hit do not
            // change the collection being walked.
            return CharacterBody.readOnlyInstancesList.ToArray()
                .Where(body => MegaronShell.Enemy(body, team) && (body.corePosition - point).sqrMagnitude <= radius * radius);
        }

        private void FixedUpdate()
        {
            if (!NetworkServer.active) { Destroy(gameObject); return; }
            age += Time.fixedDeltaTime;
            // The small tolerance keeps float drift in the summed steps from holding the strike
            // back an extra tick.
            if (age + .00001f < flight) return;
            float blast = MegaronConfig.StormBlastRadius.Value;
            // Shared by all bolts, so an enemy inside several blasts is still hit once.
            var hitOnce = new HashSet<HealthComponent>();
            foreach (KeyValuePair<uint, CharacterBody> bolt in bolts)
            {
                CharacterBody target = bolt.Value;
                if (!target || !target.healthComponent || !target.healthComponent.alive)
                {
                    // A dead or missing target is not struck; its bolt is told to fade instead.
                    MegaronFxMessage.Broadcast(MegaronFxKind.StormCancel, owner, center, Vector3.zero, 0f, 0f, bolt.Key);
                    continue;
                }
                Vector3 strike = target.corePosition;
                foreach (CharacterBody victim in Enemies(strike, blast))
                {
                    // Victims must also lie within range of the cast point: with range 40, an
                    // enemy 3 m from the strike but 45 m from center is skipped.
                    if ((victim.corePosition - center).sqrMagnitude > range * range || !hitOnce.Add(victim.healthComponent)) continue;
                    MegaronShell.Hit(victim, owner, gameObject, damage);
                }
                MegaronFxMessage.Broadcast(MegaronFxKind.StormImpact, owner, strike, Vector3.zero, 0f, blast, bolt.Key);
            }
            Destroy(gameObject);
        }
    }
}
