using System.Collections.Generic;
using System.Linq;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace Megaron.RoR2Mod.Runtime1310
{
    /// <summary>
    /// Server-side void patrols on combat stages while a living player Megaron is present: a
    /// guaranteed opening patrol after VoidDelay, then a VoidChance roll every VoidInterval. The
    /// clock runs only while those conditions hold and restarts on each stage.
    /// </summary>
    public sealed class MegaronVoidPursuit : MonoBehaviour
    {
        /// <summary>
        /// Read by name, so a species the game does not offer (its expansion off) is skipped.
        /// </summary>
        private static readonly string[] Species = { "Reaver", "Jailer", "Devastator" };
        private readonly List<CharacterBody> hunters = new List<CharacterBody>();
        private SceneInfo stage;
        private System.Random rolls;
        private float age;
        private int patrols;

        private void Awake()
        {
            Run.onRunDestroyGlobal += OnRunDestroyed;
        }

        private void FixedUpdate()
        {
            SceneInfo scene = SceneInfo.instance;
            if (!NetworkServer.active || !Run.instance || !MegaronConfig.VoidEnabled.Value || !scene || !scene.sceneDef
                || scene.sceneDef.sceneType != SceneType.Stage) return;
            if (stage != scene) { stage = scene; age = 0f; patrols = 0; }
            CharacterBody[] megarons = CharacterBody.readOnlyInstancesList.Where(b => b && b.isPlayerControlled
                && b.GetComponent<MegaronCoreMonitor>() && b.healthComponent && b.healthComponent.alive).ToArray();
            if (megarons.Length == 0) return;
            age += Time.fixedDeltaTime;
            // Patrol n (0 is the opening one) falls due at delay + n × interval.
            if (age < MegaronConfig.VoidDelay.Value + patrols * MegaronConfig.VoidInterval.Value) return;
            ulong seed = Run.instance.seed;
            rolls ??= new System.Random((int)(seed ^ seed >> 32));
            if (patrols++ == 0 || rolls.NextDouble() * 100.0 < MegaronConfig.VoidChance.Value)
                Patrol(megarons[rolls.Next(megarons.Length)]);
        }

        /// <summary>
        /// One of each species, spread around the Megaron a hull length from its centre, each
        /// standing on world ground found below its spot; a spot without ground is skipped.
        /// </summary>
        private void Patrol(CharacterBody megaron)
        {
            hunters.RemoveAll(h => !h || !h.healthComponent.alive);
            float turn = (float)rolls.NextDouble() * 360f;
            var spawned = new List<string>();
            foreach (string species in Species)
            {
                if (hunters.Count >= MegaronConfig.VoidCap.Value) break;
                turn += 120f;
                if (!(MegaronApi.GetStatic(typeof(VoidSpawnCards), species) is SpawnCard card)) continue;
                Vector3 spot = megaron.transform.position + Quaternion.Euler(0f, turn, 0f) * Vector3.forward * MegaronConfig.Length;
                if (!Physics.Raycast(spot + Vector3.up * MegaronConfig.Height, Vector3.down, out RaycastHit ground,
                    MegaronConfig.Height * 3f, (int)LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) continue;
                CharacterBody hunter = card.Spawn(ground.point, TeamIndex.Void);
                if (!hunter) continue;
                hunters.Add(hunter);
                spawned.Add(species);
            }
            MegaronPlugin.Log.LogInfo("Void patrol " + patrols + ": " + (spawned.Count > 0 ? string.Join(", ", spawned) : "none") +
                "; " + hunters.Count + "/" + MegaronConfig.VoidCap.Value + " hunters living.");
        }

        private void OnRunDestroyed(Run run)
        {
            hunters.Clear();
            stage = null;
            rolls = null;
            age = 0f;
            patrols = 0;
        }

        private void OnDestroy()
        {
            Run.onRunDestroyGlobal -= OnRunDestroyed;
        }
    }
}
