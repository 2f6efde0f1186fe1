using UnityEngine;

namespace Megaron.RoR2Mod.Runtime1310
{
    /// <summary>
    /// The answer to a teleport destination. Position is the body centre standing on the ground
    /// found, and is only meaningful when Fits.
    /// </summary>
    internal sealed class MegaronPlacement
    {
        internal MegaronPlacementCode Code;
        internal Vector3 Position;
        internal bool Fits => Code == MegaronPlacementCode.Fits;
        internal string Message
        {
            get
            {
                switch (Code)
                {
                    case MegaronPlacementCode.Fits: return "Teleport destination clear.";
                    case MegaronPlacementCode.OutOfRange: return "Teleport destination out of range.";
                    case MegaronPlacementCode.NoGround: return "No ground at the teleport destination.";
                    case MegaronPlacementCode.Blocked: return "Not enough room for the tank there.";
                    default: return "Invalid teleport destination.";
                }
            }
        }
    }
}
