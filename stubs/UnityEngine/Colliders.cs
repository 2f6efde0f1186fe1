// Stand-in for the Unity engine (UnityEngine): the collider shapes that physics queries test exactly.
using System.Linq;
using static UnityEngine.Physics;

namespace UnityEngine
{
    public abstract class Collider : Component
    {
        public bool enabled = true;
        public bool isTrigger;
        internal override bool IsOn => enabled;

        public Bounds bounds { get { Extent(out var min, out var max); return new Bounds((min + max) * 0.5f, max - min); } }

        // World-space shape tests. Ray takes a unit direction; a ray starting inside a solid does not hit it.
        internal abstract bool Ray(Vector3 o, Vector3 d, float max, out float t, out Vector3 n);
        internal abstract bool Overlaps(Vector3 a, Vector3 b, float r);
        internal abstract void Extent(out Vector3 min, out Vector3 max);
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

        internal override bool Overlaps(Vector3 a, Vector3 b, float r)
        {
            Frame(out var c, out var q, out var e);
            var inv = Quaternion.Inverse(q);
            return SegmentDistance(a, b, p =>
            {
                var l = inv * (p - c);
                return c + q * new Vector3(Mathf.Clamp(l.x, -e.x, e.x), Mathf.Clamp(l.y, -e.y, e.y), Mathf.Clamp(l.z, -e.z, e.z));
            }) < r;
        }

        internal override void Extent(out Vector3 min, out Vector3 max)
        {
            Frame(out var c, out var q, out var e);
            var r = Abs(q * new Vector3(e.x, 0, 0)) + Abs(q * new Vector3(0, e.y, 0)) + Abs(q * new Vector3(0, 0, e.z));
            min = c - r; max = c + r;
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

        internal override bool Overlaps(Vector3 a, Vector3 b, float r)
        {
            Frame(out var c, out var cr);
            return (OnSegment(c, a, b) - c).magnitude < r + cr;
        }

        internal override void Extent(out Vector3 min, out Vector3 max)
        {
            Frame(out var c, out var r);
            min = c - Vector3.one * r; max = c + Vector3.one * r;
        }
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
            if (t > max) return false;
            var p = o + d * t;
            n = (p - OnSegment(p, a, b)).normalized;
            return true;
        }

        internal override bool Overlaps(Vector3 a, Vector3 b, float r)
        {
            Frame(out var p, out var q, out var cr);
            return SegmentDistance(a, b, x => OnSegment(x, p, q)) < r + cr;
        }

        internal override void Extent(out Vector3 min, out Vector3 max)
        {
            Frame(out var a, out var b, out var r);
            min = Vector3.Min(a, b) - Vector3.one * r; max = Vector3.Max(a, b) + Vector3.one * r;
        }
    }

    // Tested triangle by triangle. A concave mesh is hit only on its front faces (clockwise winding, as
    // Unity's queries do not hit back faces); a convex one is a solid that a ray from inside does not hit.
    public class MeshCollider : Collider
    {
        public Mesh sharedMesh;
        public bool convex;

        Vector3[] Vertices() { var m = transform.localToWorldMatrix; return sharedMesh.vertices.Select(v => m.MultiplyPoint3x4(v)).ToArray(); }

        bool Inside(Vector3 p, Vector3[] v, int[] tri)
        {
            var mid = Vector3.zero;
            foreach (var x in v) mid += x;
            mid /= v.Length;
            for (int i = 0; i + 2 < tri.Length; i += 3)
            {
                Vector3 a = v[tri[i]], n = Vector3.Cross(v[tri[i + 1]] - a, v[tri[i + 2]] - a);
                if (Vector3.Dot(p - a, n) * Vector3.Dot(mid - a, n) < 0f) return false;
            }
            return true;
        }

        internal override bool Ray(Vector3 o, Vector3 d, float max, out float t, out Vector3 n)
        {
            t = max; n = default;
            if (!sharedMesh) return false;
            Vector3[] v = Vertices(); int[] tri = sharedMesh.triangles; bool hit = false;
            if (convex && Inside(o, v, tri)) return false;
            for (int i = 0; i + 2 < tri.Length; i += 3)
            {
                Vector3 a = v[tri[i]], e1 = v[tri[i + 1]] - a, e2 = v[tri[i + 2]] - a, f = Vector3.Cross(e1, e2);
                float facing = Vector3.Dot(d, f);
                if (!convex && facing >= 0f) continue;
                Vector3 p = Vector3.Cross(d, e2), s = o - a, q = Vector3.Cross(s, e1);
                float det = Vector3.Dot(e1, p);
                if (Mathf.Abs(det) < 1e-12f) continue;
                float u = Vector3.Dot(s, p) / det, w = Vector3.Dot(d, q) / det, tt = Vector3.Dot(e2, q) / det;
                if (u < 0f || w < 0f || u + w > 1f || tt < 0f || tt > t) continue;
                t = tt; n = (facing < 0f ? f : -f).normalized; hit = true;
            }
            return hit;
        }

        internal override bool Overlaps(Vector3 a, Vector3 b, float r)
        {
            if (!sharedMesh) return false;
            Vector3[] v = Vertices(); int[] tri = sharedMesh.triangles;
            if (convex && Inside(a, v, tri)) return true;
            for (int i = 0; i + 2 < tri.Length; i += 3)
            {
                Vector3 p = v[tri[i]], q = v[tri[i + 1]], s = v[tri[i + 2]];
                if (SegmentDistance(a, b, x => OnTriangle(x, p, q, s)) < r) return true;
            }
            return false;
        }

        internal override void Extent(out Vector3 min, out Vector3 max)
        {
            var v = sharedMesh ? Vertices() : new[] { transform.position };
            min = max = v[0];
            foreach (var x in v) { min = Vector3.Min(min, x); max = Vector3.Max(max, x); }
        }
    }
}
