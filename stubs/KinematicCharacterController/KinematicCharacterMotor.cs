// Stand-in for the Kinematic Character Controller (KinematicCharacterController): the capsule motor and its controller callbacks.
using UnityEngine;

namespace KinematicCharacterController
{
    public struct HitStabilityReport { }

    public struct CharacterGroundingReport
    {
        public bool IsStableOnGround;
        public Vector3 GroundNormal;
        public Collider GroundCollider;
    }

    public interface ICharacterController
    {
        void SetupCharacterMotor(KinematicCharacterMotor motor);
        void UpdateRotation(ref Quaternion currentRotation, float deltaTime);
        void UpdateVelocity(ref Vector3 currentVelocity, float deltaTime);
        void BeforeCharacterUpdate(float deltaTime);
        void PostGroundingUpdate(float deltaTime);
        void AfterCharacterUpdate(float deltaTime);
        bool IsColliderValidForCollisions(Collider coll);
        void OnGroundHit(Collider hitCollider, Vector3 hitNormal, Vector3 hitPoint, ref HitStabilityReport hitStabilityReport);
        void OnMovementHit(Collider hitCollider, Vector3 hitNormal, Vector3 hitPoint, ref HitStabilityReport hitStabilityReport);
        void ProcessHitStabilityReport(Collider hitCollider, Vector3 hitNormal, Vector3 hitPoint, Vector3 atCharacterPosition, Quaternion atCharacterRotation, ref HitStabilityReport hitStabilityReport);
        void OnDiscreteCollisionDetected(Collider hitCollider);
    }

    // Moves its transform as a capsule (local offset CapsuleYOffset along the character's up) each fixed step.
    // The transform is the position's source of truth, so setting it (or SetPosition) teleports the character.
    public class KinematicCharacterMotor : MonoBehaviour
    {
        const float GroundSnap = 0.5f, Skin = 0.001f;

        public ICharacterController CharacterController;
        public CapsuleCollider Capsule;
        public float CapsuleRadius = 0.5f, CapsuleHeight = 2f, CapsuleYOffset;
        public float MaxStableSlopeAngle = 60f;
        public float SimulatedCharacterMass = 1f; // the mod sets it by name; nothing reads it, as no rigidbodies are pushed here
        public Vector3 BaseVelocity;
        public CharacterGroundingReport GroundingStatus;

        void Awake()
        {
            if (!Capsule) Capsule = GetComponent<CapsuleCollider>();
            if (!Capsule) Capsule = gameObject.AddComponent<CapsuleCollider>();
            SetCapsuleDimensions(CapsuleRadius, CapsuleHeight, CapsuleYOffset);
        }

        public void SetCapsuleDimensions(float radius, float height, float yOffset)
        {
            CapsuleRadius = radius; CapsuleHeight = Mathf.Max(height, radius * 2f); CapsuleYOffset = yOffset;
            if (Capsule) { Capsule.radius = radius; Capsule.height = CapsuleHeight; Capsule.center = new Vector3(0f, yOffset, 0f); Capsule.direction = 1; }
        }

        public void SetPosition(Vector3 position) => transform.position = position;

        bool Blocks(Collider c) => !c.isTrigger && c != Capsule && !Physics.Ignored(Capsule, c) && CharacterController.IsColliderValidForCollisions(c);

        static bool Touches(Bounds a, Bounds b)
        {
            var d = Physics.Abs(a.center - b.center) - a.extents - b.extents;
            return d.x <= 0f && d.y <= 0f && d.z <= 0f;
        }

        void FixedUpdate()
        {
            var cc = CharacterController;
            if (cc == null) return;
            float dt = Time.fixedDeltaTime, r = CapsuleRadius, axis = CapsuleHeight * 0.5f - r;
            Vector3 pos = transform.position; Quaternion rot = transform.rotation;
            cc.BeforeCharacterUpdate(dt);
            cc.UpdateRotation(ref rot, dt);
            Vector3 vel = BaseVelocity;
            cc.UpdateVelocity(ref vel, dt);
            Vector3 up = rot * Vector3.up;
            var ground = GroundingStatus;

            // On stable ground a velocity that does not leave it runs along the ground, at its horizontal speed.
            bool stay = ground.IsStableOnGround && Vector3.Dot(vel, ground.GroundNormal) <= 1e-4f;
            if (stay)
            {
                var flat = vel - up * Vector3.Dot(vel, up);
                vel = flat.sqrMagnitude < 1e-12f ? Vector3.zero : Vector3.Cross(ground.GroundNormal, Vector3.Cross(flat, up)).normalized * flat.magnitude;
            }

            // The capsule sweep: rays from the end-sphere centres and the middle along the motion; the capsule
            // stops where its surface would touch the hit plane, and the rest of the motion slides along it.
            var move = vel * dt;
            for (int i = 0; i < 4 && move.sqrMagnitude > 1e-12f; i++)
            {
                float len = move.magnitude, allowed = len; var dir = move / len; RaycastHit hit = default;
                var centre = pos + up * CapsuleYOffset;
                foreach (var from in new[] { centre - up * axis, centre, centre + up * axis })
                    if (Physics.Nearest(from, dir, len + 4f * r, Blocks, out var h))
                    {
                        float reach = h.distance - r / Mathf.Max(-Vector3.Dot(dir, h.normal), 1e-4f) - Skin;
                        if (reach < allowed) { allowed = Mathf.Max(reach, 0f); hit = h; }
                    }
                if (hit.collider is null) { pos += move; break; }
                pos += dir * allowed;
                var report = new HitStabilityReport();
                cc.OnMovementHit(hit.collider, hit.normal, hit.point, ref report);
                move = dir * (len - allowed);
                move -= hit.normal * Vector3.Dot(move, hit.normal);
                float into = Vector3.Dot(vel, hit.normal);
                if (into < 0f) vel -= hit.normal * into;
            }

            // Walls the rays missed (a glancing approach): push the capsule out of what it overlaps, unless that
            // contact is ground, which the probe below handles.
            Vector3 low = pos + up * (CapsuleYOffset - axis), high = pos + up * (CapsuleYOffset + axis);
            var box = new Bounds((low + high) * 0.5f, Physics.Abs(high - low) + Vector3.one * 2f * r);
            foreach (var c in World.All<Collider>())
            {
                if (c.isTrigger || !Touches(box, c.bounds) || !Blocks(c)) continue;
                var d = -c.Nearest(low, high, out var onAxis) + onAxis;
                float dist = d.magnitude;
                if (dist >= r || dist < 1e-6f || Vector3.Angle(d, up) <= MaxStableSlopeAngle) continue;
                var n = d / dist;
                pos += n * (r - dist); low += n * (r - dist); high += n * (r - dist);
                float into = Vector3.Dot(vel, n);
                if (into < 0f) vel -= n * into;
            }

            // Ground: a ray down from the lower sphere's centre. Standing puts the capsule's bottom exactly on the
            // hit point. While airborne, ground counts once the sphere rests on a stable slope.
            float snap = stay ? GroundSnap : r * (1f / Mathf.Cos(Mathf.Min(MaxStableSlopeAngle, 80f) * Mathf.Deg2Rad) - 1f) + 0.02f;
            ground = default;
            if ((stay || Vector3.Dot(vel, up) <= 1e-4f) && Physics.Nearest(low, -up, r + snap, Blocks, out var g))
            {
                ground = new CharacterGroundingReport
                {
                    IsStableOnGround = Vector3.Angle(g.normal, up) <= MaxStableSlopeAngle, GroundNormal = g.normal, GroundCollider = g.collider,
                };
                var report = new HitStabilityReport();
                cc.OnGroundHit(g.collider, g.normal, g.point, ref report);
                if (ground.IsStableOnGround)
                {
                    pos -= up * (g.distance - r);
                    float into = Vector3.Dot(vel, g.normal);
                    if (into < 0f) vel -= g.normal * into;
                }
            }
            GroundingStatus = ground;
            BaseVelocity = vel;
            cc.PostGroundingUpdate(dt);
            transform.SetPositionAndRotation(pos, rot);
            cc.AfterCharacterUpdate(dt);
        }
    }
}
