/*
 * Carries points and a physics body along with a moving deck transform, using Source's matrix when
 * it is set and this object's otherwise.
 */
using RoR2;
using UnityEngine;

namespace Megaron.RoR2Mod.Runtime1310
{
    public sealed class MegaronDeckSurface : MonoBehaviour
    {
        internal MegaronPassengerCarrier Carrier;
        internal Transform Source;
        internal Rigidbody Platform;
        internal Matrix4x4 Previous;
        internal Matrix4x4 Current { get { return Source ? Source.localToWorldMatrix : transform.localToWorldMatrix; } }
        internal Vector3 Carry(Vector3 position)
        { return Current.MultiplyPoint3x4(Previous.inverse.MultiplyPoint3x4(position)); }
        internal void Follow()
        {
            if (Source && Platform) { Platform.MovePosition(Source.position); Platform.MoveRotation(Source.rotation); }
        }
    }
}
