namespace Megaron.RoR2Mod.Runtime1310
{
    internal static class MegaronRules
    {
        internal static bool Finite(float v)
        {
            return !float.IsNaN(v) && !float.IsInfinity(v);
        }

        /// <summary>
        /// Integer-only mixing, so every machine gets the same value for a seed and index. The top
        /// 24 bits fill a float mantissa exactly, which keeps the result in [0, 1).
        /// </summary>
        internal static float LightningHash(uint seed, int index)
        {
            uint h = Mix(seed ^ Mix(unchecked((uint)index + 0x9E3779B9u)));
            return (h >> 8) * (1f / 16777216f);
        }

        private static uint Mix(uint x)
        {
            unchecked
            {
                x ^= x >> 16; x *= 0x7FEB352Du;
                x ^= x >> 15; x *= 0x846CA68Bu;
                return x ^ (x >> 16);
            }
        }

        /// <summary>
        /// Round k is due once age reaches k × spacing, within the usual 0.00001 tolerance. Spacing
        /// 0 makes every round due at once; none is due after the last.
        /// </summary>
        internal static bool RoundDue(float age, int fired, int total, float spacing)
        {
            return fired < total && age + .00001f >= fired * spacing;
        }
    }
}
