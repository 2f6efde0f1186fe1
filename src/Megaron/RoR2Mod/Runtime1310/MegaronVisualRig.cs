using RoR2;
using UnityEngine;

namespace Megaron.RoR2Mod.Runtime1310
{
    /// <summary>
    /// Aims the turret and gun of a live model at the body's aim. Only TurretYaw (local Y) and
    /// GunPitch (local X) turn, so their local angles are the pose the wreck replays; the hull pose
    /// on the model base is the driver's.
    /// </summary>
    public sealed class MegaronVisualRig : MonoBehaviour
    {
        /// <summary>
        /// GunRecoil kick in model units, and the time it takes to ease home.
        /// </summary>
        private const float RecoilDistance = 1.5f, RecoilSeconds = .4f;

        internal Transform turretYaw, gunPitch, barrelFace, muzzle;
        private Transform gunRecoil;
        private Vector3 recoilRest;
        private float recoilAge = RecoilSeconds;
        private CharacterBody body;

        /// <summary>
        /// Depth-first, the root included. Null when no transform has the name.
        /// </summary>
        internal static Transform Find(Transform root, string name)
        {
            if (!root) return null;
            if (root.name == name) return root;
            for (int i = 0; i < root.childCount; i++)
            {
                Transform found = Find(root.GetChild(i), name);
                if (found) return found;
            }
            return null;
        }

        private void Awake()
        {
            turretYaw = Find(transform, "TurretYaw");
            gunPitch = Find(transform, "GunPitch");
            gunRecoil = Find(transform, "GunRecoil");
            barrelFace = Find(transform, "BarrelFace");
            muzzle = Find(transform, "muzzle");
            if (gunRecoil) recoilRest = gunRecoil.localPosition;
        }

        private void LateUpdate()
        {
            if (!body) body = GetComponentInParent<CharacterBody>();
            InputBankTest input = body ? body.inputBank : null;
            if (input && input.aimDirection.sqrMagnitude > 1e-6f)
            {
                Vector3 aim = input.aimDirection;
                if (turretYaw && turretYaw.parent)
                {
                    Vector3 local = turretYaw.parent.InverseTransformDirection(aim);
                    if (local.x * local.x + local.z * local.z > 1e-8f)
                        turretYaw.localRotation = Quaternion.Euler(0f, Mathf.Atan2(local.x, local.z) * Mathf.Rad2Deg, 0f);
                }
                if (gunPitch && gunPitch.parent)
                {
                    // Measured after the turret turned, so only the elevation is left. A positive
                    // X angle lowers the gun.
                    Vector3 local = gunPitch.parent.InverseTransformDirection(aim);
                    float flat = Mathf.Sqrt(local.x * local.x + local.z * local.z);
                    gunPitch.localRotation = Quaternion.Euler(-Mathf.Atan2(local.y, flat) * Mathf.Rad2Deg, 0f, 0f);
                }
            }
            if (gunRecoil && recoilAge < RecoilSeconds)
            {
                recoilAge += Time.deltaTime;
                float back = 1f - Mathf.Clamp01(recoilAge / RecoilSeconds);
                gunRecoil.localPosition = recoilRest + gunRecoil.localRotation * Vector3.back * (RecoilDistance * back * back);
            }
        }

        /// <summary>
        /// Kicks the gun straight back at once; LateUpdate eases it home.
        /// </summary>
        internal void FireVisualRecoil()
        {
            if (!gunRecoil) return;
            recoilAge = 0f;
            gunRecoil.localPosition = recoilRest + gunRecoil.localRotation * Vector3.back * RecoilDistance;
        }
    }
}
