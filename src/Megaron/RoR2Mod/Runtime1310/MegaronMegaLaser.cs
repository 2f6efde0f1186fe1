/*
 * Runs on the server only. It finds a target along the owner's aim ray, casts a second ray from
 * the muzzle toward that target, and fires a blast with no falloff where that ray ends. It then
 * broadcasts a beam effect and a detonation effect.
 */
using RoR2; using System.IO; using UnityEngine; using UnityEngine.Rendering; using UnityEngine.Networking;
namespace Megaron.RoR2Mod.Runtime1310 {
    internal static class MegaronMegaLaser {
        internal const float Range = 1000f;
        internal const float Radius = 250f;
        internal const float DamageCoefficient = 500f;
        internal static void Fire(CharacterBody owner, Vector3 fallback) {
            // Only the server fires, and only for an owner that is still alive.
            if (!NetworkServer.active || !owner || !owner.healthComponent || !owner.healthComponent.alive) return;
            Ray ray = owner.inputBank ? owner.inputBank.GetAimRay() : new Ray(owner.corePosition, fallback);
            var driver = owner.GetComponent<MegaronBodyDriver>();
            Vector3 muzzle = driver && driver.Rig && driver.Rig.barrelFace ?
                driver.Rig.barrelFace.position : (owner.aimOriginTransform
                ? owner.aimOriginTransform.position : owner.corePosition);
            // If the aim ray hits nothing, the target is the point at full range.
            Vector3 target = ray.origin + ray.direction * Range;
            int mask = (int)RoR2.LayerIndex.world.mask | (int)RoR2.LayerIndex.entityPrecise.mask;
            if (MegaronTeleportPlacement.RaycastExternal(owner, ray, Range, mask, out var surface))
                target = surface.point;
            Vector3 direction = (target - muzzle).normalized;
            // When the muzzle sits on the target, the direction normalizes to zero, so the
            // fallback direction is used instead.
            if (direction.sqrMagnitude < 0.001f) direction = fallback.normalized;
            // The second ray starts 0.25 units ahead of the muzzle.
            Vector3 rayOrigin = muzzle + direction * 0.25f;
            Vector3 impact = rayOrigin + direction * Range;
            if (MegaronTeleportPlacement.RaycastExternal(owner, new Ray(rayOrigin, direction),
                Range, mask, out surface)) impact = surface.point;
            // Damage is the owner's damage times 500. For example, a damage of 12 deals 6000 to
            // everything within 250 units, with no falloff, and the owner is never hit.
            new BlastAttack {
                attacker = owner.gameObject,
                inflictor = owner.gameObject,
                position = impact,
                radius = Radius,
                baseDamage = owner.damage * DamageCoefficient,
                baseForce = 0f,
                bonusForce = Vector3.zero,
                teamIndex = owner.teamComponent ? owner.teamComponent.teamIndex : TeamIndex.Player,
                crit = owner.RollCrit(),
                procCoefficient = 1f,
                falloffModel = BlastAttack.FalloffModel.None,
                attackerFiltering = AttackerFiltering.NeverHitSelf
            }.Fire();
            // The beam effect runs from the shifted ray origin to the impact point. The detonation
            // effect carries the blast radius.
            MegaronFxMessage.Broadcast(MegaronFxKind.LaserFire, owner, rayOrigin, impact, 0.4f, 0f, 0);
            MegaronFxMessage.Broadcast(MegaronFxKind.MegaLaserDetonate, owner, impact,
                Vector3.zero, 0f, Radius, 0);
        }
    }
}
