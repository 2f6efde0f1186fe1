using RoR2;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace Megaron.RoR2Mod.Runtime1310
{
    /// <summary>
    /// One physical shell on the server: it flies straight at ShellSpeed for up to shellLifetime
    /// seconds and explodes on the first world or enemy hurtbox hit that is not its owner's.
    /// Clients only see it through ShellFire, then Impact or Expire, all with the same Id.
    /// </summary>
    public sealed class MegaronShell : MonoBehaviour
    {
        private CharacterBody owner;
        private Vector3 velocity;
        private float age, life, damage;
        private TeamIndex team;
        private uint id;

        internal static void Launch(CharacterBody owner, Vector3 muzzle, Vector3 direction)
        {
            if (!NetworkServer.active || !owner) return;
            MegaronShell shell = new GameObject("Megaron Shell").AddComponent<MegaronShell>();
            shell.transform.position = muzzle;
            shell.owner = owner;
            shell.velocity = direction.normalized * MegaronConfig.ShellSpeed.Value;
            shell.life = MegaronConfig.Settings.shellLifetime;
            // Damage and team are taken at launch, so a shell still counts after its owner dies.
            shell.damage = owner.damage * MegaronConfig.Settings.shellDamageCoefficient;
            shell.team = owner.teamComponent ? owner.teamComponent.teamIndex : TeamIndex.None;
            shell.id = MegaronFxMessage.Broadcast(MegaronFxKind.ShellFire, owner, muzzle, shell.velocity, shell.life, 0f, 0);
        }

        private void FixedUpdate()
        {
            if (!NetworkServer.active) { Destroy(gameObject); return; }
            float step = Mathf.Min(Time.fixedDeltaTime, life - age);
            Vector3 from = transform.position;
            // The sweep starts at the shell centre and reaches the nose at the end of the step.
            // Hurtboxes of the owner's team are passed through.
            int mask = (int)LayerIndex.world.mask | (int)LayerIndex.entityPrecise.mask;
            Ray ray = new Ray(from, velocity);
            float reach = velocity.magnitude * step + MegaronShellProfile.Length * .5f;
            while (MegaronTeleportPlacement.RaycastExternal(owner, ray, reach, mask, out RaycastHit hit))
            {
                HurtBox box = hit.collider.GetComponent<HurtBox>();
                CharacterBody struck = box && box.healthComponent ? box.healthComponent.body : null;
                if (!struck || !struck.teamComponent || struck.teamComponent.teamIndex != team) { Explode(hit); return; }
                ray.origin = hit.point + ray.direction * .05f;
                reach -= hit.distance + .05f;
            }
            age += step;
            transform.position = MegaronShellFlight.At(from, velocity, step);
            if (age < life) return;
            MegaronFxMessage.Broadcast(MegaronFxKind.Expire, owner, transform.position, velocity, 0f, 0f, id);
            Destroy(gameObject);
        }

        /// <summary>
        /// Full damage to every living enemy whose core is within the radius and in clear sight of
        /// the blast through the world layer, once each. A struck enemy always counts, however far
        /// its core is from the hit point.
        /// </summary>
        private void Explode(RaycastHit hit)
        {
            float radius = MegaronConfig.ExplosionRadius.Value;
            HurtBox struck = hit.collider.GetComponent<HurtBox>();
            HealthComponent direct = struck ? struck.healthComponent : null;
            // Lifted off the surface so the sight line does not start inside the wall it hit.
            Vector3 eye = hit.point + hit.normal * .1f;
            var hitOnce = new HashSet<HealthComponent>();
            foreach (CharacterBody body in CharacterBody.readOnlyInstancesList.ToArray())
            {
                if (!Enemy(body, team)) continue;
                bool touched = direct && body.healthComponent == direct;
                if (!touched && ((body.corePosition - hit.point).sqrMagnitude > radius * radius ||
                    Physics.Linecast(eye, body.corePosition, (int)LayerIndex.world.mask))) continue;
                if (hitOnce.Add(body.healthComponent)) Hit(body, owner, gameObject, damage);
            }
            MegaronFxMessage.Broadcast(MegaronFxKind.Impact, owner, hit.point, hit.normal, 0f, radius, id, 0,
                (byte)(direct ? 1 : 0));
            Destroy(gameObject);
        }

        internal static bool Enemy(CharacterBody body, TeamIndex team)
        {
            if (!body || !body.healthComponent || !body.healthComponent.alive || !body.teamComponent) return false;
            TeamIndex other = body.teamComponent.teamIndex;
            return other != team && other != TeamIndex.None && other != TeamIndex.Neutral;
        }

        /// <summary>
        /// Deals the hit as MegaronCoreManager does: TakeDamage, then the on-hit events unless the
        /// hit was rejected. A failing hit is logged and does not stop the others.
        /// </summary>
        internal static void Hit(CharacterBody victim, CharacterBody owner, GameObject inflictor, float damage)
        {
            var info = new DamageInfo
            {
                attacker = owner ? owner.gameObject : null, inflictor = inflictor, damage = damage,
                position = victim.corePosition, crit = owner && owner.RollCrit(), procCoefficient = 1f,
                damageColorIndex = DamageColorIndex.Default
            };
            try
            {
                victim.healthComponent.TakeDamage(info);
                if (!info.rejected && GlobalEventManager.instance)
                {
                    GlobalEventManager.instance.OnHitEnemy(info, victim.gameObject);
                    GlobalEventManager.instance.OnHitAll(info, victim.gameObject);
                }
            }
            catch (System.Exception error)
            {
                MegaronPlugin.Log.LogError("Megaron hit failed for " + victim.name + ": " + error);
            }
        }
    }
}
