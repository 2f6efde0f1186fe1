using System;

namespace Megaron.RoR2Mod.Runtime1310
{
    /// <summary>
    /// Field names must match the keys in megaron_collision_profile.json for JsonUtility.
    /// </summary>
    [Serializable] internal sealed class MegaronCollisionProfile
    {
        public string version, modelSha256;
        public MegaronCollisionPiece[] pieces;
    }
}
