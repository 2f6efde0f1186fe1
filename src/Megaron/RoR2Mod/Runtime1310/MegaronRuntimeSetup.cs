using RoR2;
using UnityEngine;

namespace Megaron.RoR2Mod.Runtime1310
{
    /// <summary>
    /// Per-body motor setup on the live body: the capsule, and a filter so that none of this
    /// Megaron's own colliders ever blocks its motor.
    /// </summary>
    public sealed class MegaronRuntimeSetup : MonoBehaviour
    {
        private void Start()
        {
            var body = GetComponent<CharacterBody>();
            MegaronApi.ConfigureCapsule(body);
            var motor = body.characterMotor.Motor;
            // before, drive and after are the passenger carrier's deck step, the driver's tank
            // steering and its hull pose update.
            var carrier = GetComponent<MegaronPassengerCarrier>();
            var driver = GetComponent<MegaronBodyDriver>();
            motor.CharacterController = new MegaronMotorCollisionFilter(motor.CharacterController,
                collider => MegaronTeleportPlacement.Owned(body, collider), carrier.Step, driver.Drive, driver.Pose);
        }
    }
}
