namespace Megaron.RoR2Mod.Runtime1310
{
    internal static class MegaronRules
    {
        internal static bool Finite(float v)
        {
            return !float.IsNaN(v) && !float.IsInfinity(v);
        }

        /// <summary>
        /// The Mega Bomb plan's integer hash, so every machine gets the same value for a seed and
        /// index.
        /// </summary>
        internal static float LightningHash(uint seed, int index)
        {
            return TU1MegaBombPlan.Hash(seed, unchecked((uint)index));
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
