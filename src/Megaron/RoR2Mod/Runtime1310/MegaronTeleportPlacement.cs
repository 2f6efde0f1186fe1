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

        private static bool Owned(CharacterBody owner, Collider collider)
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
