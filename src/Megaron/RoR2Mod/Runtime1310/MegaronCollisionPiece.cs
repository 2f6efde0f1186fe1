using System;
using UnityEngine;

namespace Megaron.RoR2Mod.Runtime1310
{
    /// <summary>
    /// One convex piece in model units. Part is "tankbase", "turretbase" or "gun".
    /// </summary>
    [Serializable] internal sealed class MegaronCollisionPiece
    {
        public string part;
        public Vector3[] vertices;
        public int[] triangles;
    }
}
