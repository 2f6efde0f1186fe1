// Stand-in for the Unity engine (UnityEngine): the collider shapes that physics queries test exactly.
using System;
using static UnityEngine.Physics;

namespace UnityEngine
{
    public abstract class Collider : Component
    {
        public bool enabled = true;
        public bool isTrigger;
        internal override bool IsOn => enabled;

        /// <summary>
        /// This gives the shape's box even when the collider is disabled or its object is inactive,
        /// whereas Unity gives an empty box in those cases.
        /// </summary>
        public Bounds bounds => Extent();

        // World-space shape tests. Ray takes a unit direction; a ray starting inside a solid does not hit it.
        internal abstract bool Ray(Vector3 o, Vector3 d, float max, out float t, out Vector3 n);
        // The solid's point nearest to a point (the point itself inside), for the collider where it is now.
        internal abstract Func<Vector3, Vector3> Closest();
        internal Vector3 Closest(Vector3 p) => Closest()(p);
        internal abstract Bounds Extent();

        // The collider's point nearest to the segment a-b, and the segment's point nearest to it.
        internal virtual Vector3 Nearest(Vector3 a, Vector3 b, out Vector3 onSegment)
        {
            var closest = Closest();
            onSegment = SegmentPoint(a, b, closest);
            return closest(onSegment);
        }
        internal bool Overlaps(Vector3 a, Vector3 b, float r) => (Nearest(a, b, out var s) - s).magnitude < r;
    }

    public class BoxCollider : Collider
    {
        public Vector3 center, size = Vector3.one;

        void Frame(out Vector3 c, out Quaternion q, out Vector3 e)
        {
            c = transform.TransformPoint(center); q = transform.rotation;
            e = Abs(Vector3.Scale(size, transform.lossyScale)) * 0.5f;
        }

        internal override bool Ray(Vector3 o, Vector3 d, float max, out float t, out Vector3 n)
        {
            Frame(out var c, out var q, out var e);
            var inv = Quaternion.Inverse(q);
            Vector3 lo = inv * (o - c), ld = inv * d;
            float near = float.NegativeInfinity, far = float.PositiveInfinity; int axis = -1;
            t = 0f; n = default;
            for (int i = 0; i < 3; i++)
            {
                float p = Component(lo, i), v = Component(ld, i), h = Component(e, i);
                if (Mathf.Abs(v) < 1e-9f) { if (Mathf.Abs(p) > h) return false; continue; }
                float t1 = (-h - p) / v, t2 = (h - p) / v;
                if (t1 > t2) (t1, t2) = (t2, t1);
                if (t1 > near) { near = t1; axis = i; }
                far = Mathf.Min(far, t2);
            }
            if (axis < 0 || near > far || near < 0f || near > max) return false;
            t = near; n = q * (Axis(axis) * -Mathf.Sign(Component(ld, axis)));
            return true;
        }

        internal override Func<Vector3, Vector3> Closest()
        {
            Frame(out var c, out var q, out var e);
            var inv = Quaternion.Inverse(q);
            return p =>
            {
                var l = inv * (p - c);
                return c + q * new Vector3(Mathf.Clamp(l.x, -e.x, e.x), Mathf.Clamp(l.y, -e.y, e.y), Mathf.Clamp(l.z, -e.z, e.z));
            };
        }

        internal override Bounds Extent()
        {
            Frame(out var c, out var q, out var e);
            return new Bounds(c, 2f * (Abs(q * new Vector3(e.x, 0, 0)) + Abs(q * new Vector3(0, e.y, 0)) + Abs(q * new Vector3(0, 0, e.z))));
        }
    }

    public class SphereCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;

        void Frame(out Vector3 c, out float r)
        {
            var s = Abs(transform.lossyScale);
            c = transform.TransformPoint(center); r = radius * Mathf.Max(s.x, Mathf.Max(s.y, s.z));
        }

        internal override bool Ray(Vector3 o, Vector3 d, float max, out float t, out Vector3 n)
        {
            Frame(out var c, out var r);
            bool hit = RaySphere(o, d, c, r, out t) && t <= max;
            n = (o + d * t - c).normalized;
            return hit;
        }

        internal override Func<Vector3, Vector3> Closest()
        {
            Frame(out var c, out var r);
            return p => (p - c).magnitude <= r ? p : c + (p - c).normalized * r;
        }

        internal override Bounds Extent() { Frame(out var c, out var r); return new Bounds(c, Vector3.one * 2f * r); }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f, height = 2f;
        public int direction = 1;

        // The capsule's segment (the centres of its end spheres) and radius in world space.
        internal void Frame(out Vector3 a, out Vector3 b, out float r)
        {
            var s = Abs(transform.lossyScale);
            float along = Component(s, direction), across = Mathf.Max(Component(s, (direction + 1) % 3), Component(s, (direction + 2) % 3));
            r = radius * across;
            var half = transform.rotation * Axis(direction) * Mathf.Max(height * along * 0.5f - r, 0f);
            var c = transform.TransformPoint(center);
            a = c - half; b = c + half;
        }

        internal override bool Ray(Vector3 o, Vector3 d, float max, out float t, out Vector3 n)
        {
            Frame(out var a, out var b, out var r);
            t = float.PositiveInfinity; n = default;
            if ((o - OnSegment(o, a, b)).sqrMagnitude <= r * r) return false;
            if (RaySphere(o, d, a, r, out float ta)) t = ta;
            if (RaySphere(o, d, b, r, out float tb) && tb < t) t = tb;
            float len = (b - a).magnitude;
            if (len > 1e-6f)
            {
                var u = (b - a) / len;
                Vector3 oc = o - a, dd = d - u * Vector3.Dot(d, u), oo = oc - u * Vector3.Dot(oc, u);
                float qa = dd.sqrMagnitude, qb = Vector3.Dot(dd, oo), disc = qb * qb - qa * (oo.sqrMagnitude - r * r);
                if (qa > 1e-12f && disc >= 0f)
                {
                    float tc = (-qb - Mathf.Sqrt(disc)) / qa, s = Vector3.Dot(oc + d * tc, u);
                    if (tc >= 0f && s >= 0f && s <= len && tc < t) t = tc;
                }
            }
            if (t > max || float.IsPositiveInfinity(t)) return false;
            var p = o + d * t;
            n = (p - OnSegment(p, a, b)).normalized;
            return true;
        }

        internal override Func<Vector3, Vector3> Closest()
        {
            Frame(out var a, out var b, out var r);
            return p =>
            {
                var s = OnSegment(p, a, b);
                return (p - s).magnitude <= r ? p : s + (p - s).normalized * r;
            };
        }

        internal override Bounds Extent() { Frame(out var a, out var b, out var r); return new Bounds((a + b) * 0.5f, Abs(b - a) + Vector3.one * 2f * r); }
    }
}
