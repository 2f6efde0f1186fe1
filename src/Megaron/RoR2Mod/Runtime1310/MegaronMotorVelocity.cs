using UnityEngine;

namespace Megaron.RoR2Mod.Runtime1310
{
    /// <summary>
    /// Adjusts the velocity the motor's own controller has already computed for this step.
    /// </summary>
    internal delegate void MegaronMotorVelocity(ref Vector3 velocity, float deltaTime);
}
