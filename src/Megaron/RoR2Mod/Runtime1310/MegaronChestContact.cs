using RoR2;

namespace Megaron.RoR2Mod.Runtime1310
{
    /// <summary>
    /// One chest found by the radar scan; Legendary ones are drawn orange, the rest yellow.
    /// </summary>
    internal sealed class MegaronChestContact
    {
        internal ChestBehavior Chest;
        internal bool Legendary;
    }
}
