using RoR2;
using UnityEngine;

namespace Megaron.RoR2Mod.Runtime1310
{
    internal static class MegaronTeleportPlacement
    {
        /// <summary>
        /// The nearest hit along the ray that does not belong to the owner: its body and model
        /// colliders, its hurtboxes (their health component) and its deck (located to the body).
        /// </summary>
        internal static bool RaycastExternal(CharacterBody owner, Ray ray, float maxDistance, int layerMask, out RaycastHit hit)
        {
            hit = default;
            bool found = false;
            foreach (RaycastHit candidate in Physics.RaycastAll(ray, maxDistance, layerMask))
                if ((!found || candidate.distance < hit.distance) && !Owned(owner, candidate.collider)) { hit = candidate; found = true; }
            return found;
        }

        /// <summary>
        /// The ground is looked for from half a body height above the destination down to three
        /// body heights below it. The capsule is lifted off that ground by what its lower sphere
        /// needs to clear the slope, plus 5 cm, so standing on a ramp is not read as blocked.
        /// </summary>
        internal static MegaronPlacement Evaluate(CharacterBody body, Vector3 destination)
        {
            if (!body || !MegaronRules.Finite(destination.x) || !MegaronRules.Finite(destination.y) || !MegaronRules.Finite(destination.z))
                return new MegaronPlacement { Code = MegaronPlacementCode.InvalidPoint };
            if ((destination - body.transform.position).magnitude > MegaronConfig.TeleportRange.Value)
                return new MegaronPlacement { Code = MegaronPlacementCode.OutOfRange };
            float height = MegaronConfig.Height, radius = MegaronConfig.MotorRadius;
            int world = (int)LayerIndex.world.mask;
            if (!Physics.Raycast(destination + Vector3.up * (height * .5f), Vector3.down, out RaycastHit ground, height * 3.5f, world, QueryTriggerInteraction.Ignore))
                return new MegaronPlacement { Code = MegaronPlacementCode.NoGround };
            float lift = radius * (1f / Mathf.Max(ground.normal.y, .2f) - 1f) + .05f;
            if (Physics.CheckCapsule(ground.point + Vector3.up * (radius + lift), ground.point + Vector3.up * (height - radius + lift), radius, world, QueryTriggerInteraction.Ignore))
                return new MegaronPlacement { Code = MegaronPlacementCode.Blocked };
            return new MegaronPlacement { Code = MegaronPlacementCode.Fits, Position = ground.point + Vector3.up * (height * .5f) };
        }

        internal static bool Owned(CharacterBody owner, Collider collider)
        {
            if (!owner || !collider) return false;
            Transform t = collider.transform;
            Transform model = owner.modelLocator ? owner.modelLocator.modelTransform : null;
            if (t.IsChildOf(owner.transform) || model && t.IsChildOf(model)) return true;
            EntityLocator locator = collider.GetComponent<EntityLocator>();
            HurtBox box = collider.GetComponent<HurtBox>();
            return locator && locator.entity == owner.gameObject ||
                box && box.healthComponent && box.healthComponent == owner.healthComponent;
        }
    }
}
