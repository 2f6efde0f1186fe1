/*
 * Strips every HurtBox under a model, inactive children included, and the colliders they sit on.
 */
using System.Linq;
using RoR2;
using UnityEngine;

namespace Megaron.RoR2Mod.Runtime1310
{
    internal static class MegaronDonorHitboxes
    {
        internal static void Remove(Transform model)
        {
            HurtBox[] boxes = model.GetComponentsInChildren<HurtBox>(true);
            // Colliders are gathered before any HurtBox is destroyed; Distinct stops a shared
            // collider from being destroyed twice.
            Collider[] colliders = boxes.Select(h => h.GetComponent<Collider>()).Where(c => c).Distinct().ToArray();
            foreach (HurtBox box in boxes) Object.DestroyImmediate(box);
            foreach (Collider c in colliders) Object.DestroyImmediate(c);
        }
    }
}
