using UnityEngine;

namespace Megaron.RoR2Mod.Runtime1310
{
    internal static class MegaronShellFlight
    {
        /// <summary>
        /// Shells fly straight with zero gravity, so the position is linear in time.
        /// </summary>
        internal static Vector3 At(Vector3 origin, Vector3 velocity, float t)
        {
            return origin + velocity * t;
        }

        /// <summary>
        /// Flicker of the white smoke envelope, in [0.4, 1]: two sine waves at unrelated rates, with
        /// a phase taken from the shell id so every client draws the same shell alike and shells
        /// fired together do not flash in step.
        /// </summary>
        internal static float PlumePulse(float age, uint id)
        {
            float phase = id % 1024u * 2.3999632f;
            float pulse = .7f + .18f * Mathf.Sin(age * 39.6f + phase) + .12f * Mathf.Sin(age * 73.5f + phase * 2f);
            return Mathf.Clamp01(pulse);
        }
    }
}
