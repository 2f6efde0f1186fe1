using UnityEngine;

namespace Megaron.RoR2Mod.Runtime1310
{
    internal static class MegaronBodySize
    {
        /// <summary>
        /// The current default is 10% larger than the previous one. A stored value equal to the
        /// previous default (within the precision a config file keeps) was never chosen by the
        /// user, so it moves to the new default; any other value is kept.
        /// </summary>
        internal static float Migrate(float stored, float defaultValue)
        {
            return Mathf.Abs(stored - defaultValue / 1.1f) <= .0005f ? defaultValue : stored;
        }
    }
}
