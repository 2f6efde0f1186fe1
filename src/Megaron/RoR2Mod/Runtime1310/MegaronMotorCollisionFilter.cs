/*
 * Wraps an existing character controller and passes every callback on to it. It rejects any
 * collider the owns predicate claims, and runs optional hooks after the wrapped controller's
 * velocity, before-update and after-update callbacks.
 */
using System; using KinematicCharacterController; using UnityEngine;
namespace Megaron.RoR2Mod.Runtime1310 {
sealed class MegaronMotorCollisionFilter : ICharacterController { internal readonly ICharacterController Original; readonly Func<Collider, bool> owns; readonly Action<float> before; readonly MegaronMotorVelocity drive; readonly Action<float> after;
    /// <summary>
    /// owns is called without a null check, so it must be supplied. The three hooks may be null and
    /// are then skipped.
    /// </summary>
    internal MegaronMotorCollisionFilter(ICharacterController original, Func<Collider, bool> owns, Action<float> before = null, MegaronMotorVelocity drive = null, Action<float> after = null) { Original = original; this.owns = owns; this.before = before; this.drive = drive; this.after = after; }
    /// <summary>
    /// When owns returns true, the wrapped controller is not asked at all.
    /// </summary>
    public bool IsColliderValidForCollisions(Collider collider) { return !owns(collider) && Original.IsColliderValidForCollisions(collider); }
    public void SetupCharacterMotor(KinematicCharacterMotor motor) { Original.SetupCharacterMotor(motor); }
    public void UpdateRotation(ref Quaternion rotation, float dt) { Original.UpdateRotation(ref rotation, dt); }
    /// <summary>
    /// drive runs after the wrapped controller has set the velocity, so it receives that value by
    /// ref and can change it for this step.
    /// </summary>
    public void UpdateVelocity(ref Vector3 velocity, float dt) { Original.UpdateVelocity(ref velocity, dt); if (drive != null) drive(ref velocity, dt); }
    /// <summary>
    /// The before hook runs after the wrapped controller's own step.
    /// </summary>
    public void BeforeCharacterUpdate(float dt) { Original.BeforeCharacterUpdate(dt); if (before != null) before(dt); }
    public void PostGroundingUpdate(float dt) { Original.PostGroundingUpdate(dt); }
    /// <summary>
    /// The after hook runs after the wrapped controller's own step.
    /// </summary>
    public void AfterCharacterUpdate(float dt) { Original.AfterCharacterUpdate(dt); if (after != null) after(dt); }
    public void OnGroundHit(Collider c, Vector3 normal, Vector3 point, ref HitStabilityReport report) { Original.OnGroundHit(c, normal, point, ref report); }
    public void OnMovementHit(Collider c, Vector3 normal, Vector3 point, ref HitStabilityReport report) { Original.OnMovementHit(c, normal, point, ref report); }
    public void ProcessHitStabilityReport(Collider c, Vector3 normal, Vector3 point, Vector3 position, Quaternion rotation, ref HitStabilityReport report) { Original.ProcessHitStabilityReport(c, normal, point, position, rotation, ref report); }
    public void OnDiscreteCollisionDetected(Collider c) { Original.OnDiscreteCollisionDetected(c); }
}
}
