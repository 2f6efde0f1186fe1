// Stand-in for the Unity engine (UnityEngine): the mesh collider, tested triangle by triangle.
using System;
using static UnityEngine.Physics;

namespace UnityEngine
{
    // Tested triangle by triangle. A concave mesh is hit only on its front faces (clockwise winding, as
    // Unity's queries do not hit back faces); a convex one is a solid that a ray from inside does not hit.
    public class MeshCollider : Collider
    {
        public Mesh sharedMesh;
        public bool convex;

        // The world-space vertices and their bounds, kept while the mesh's vertex array and the collider's pose stay the same.
        Vector3[] m_Local, m_World;
        Matrix4x4 m_Pose;
        Bounds m_Bounds;

        Vector3[] Vertices()
        {
            var m = transform.localToWorldMatrix;
            if (m_Local != sharedMesh.m_Vertices || !Same(m, m_Pose))
            {
                m_Local = sharedMesh.m_Vertices; m_Pose = m;
                m_World = Array.ConvertAll(m_Local, v => m.MultiplyPoint3x4(v));
                m_Bounds = Bounds.Enclosing(m_World, transform.position);
            }
            return m_World;
        }

        // The rows that place a point (the last row of a pose is 0 0 0 1).
        static bool Same(Matrix4x4 a, Matrix4x4 b) =>
            a.m00 == b.m00 && a.m01 == b.m01 && a.m02 == b.m02 && a.m03 == b.m03 && a.m10 == b.m10 && a.m11 == b.m11 &&
            a.m12 == b.m12 && a.m13 == b.m13 && a.m20 == b.m20 && a.m21 == b.m21 && a.m22 == b.m22 && a.m23 == b.m23;

        bool Inside(Vector3 p, Vector3[] v, int[] tri)
        {
            if (tri.Length < 3) return false;
            var mid = Vector3.zero;
            foreach (var x in v) mid += x;
            mid /= v.Length;
            for (int i = 0; i + 2 < tri.Length; i += 3)
            {
                Vector3 a = v[tri[i]], n = Vector3.Cross(v[tri[i + 1]] - a, v[tri[i + 2]] - a);
                if (n.sqrMagnitude < 1e-20f) continue;
                float m = Vector3.Dot(mid - a, n);
                // A flat mesh encloses nothing: its centre lies on its faces' planes.
                if (m * m <= 1e-10f * n.sqrMagnitude * (mid - a).sqrMagnitude || Vector3.Dot(p - a, n) * m < 0f) return false;
            }
            return true;
        }

        internal override bool Ray(Vector3 o, Vector3 d, float max, out float t, out Vector3 n)
        {
            t = max; n = default;
            if (!sharedMesh) return false;
            Vector3[] v = Vertices(); int[] tri = sharedMesh.m_Triangles; bool hit = false;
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

        internal override Func<Vector3, Vector3> Closest() => p => Nearest(p, p, out _);

        internal override Vector3 Nearest(Vector3 a, Vector3 b, out Vector3 onSegment)
        {
            onSegment = a; var best = a + Vector3.one * 1e18f;
            if (!sharedMesh) return best;
            Vector3[] v = Vertices(); int[] tri = sharedMesh.m_Triangles;
            if (convex && Inside(a, v, tri)) return onSegment = a;
            for (int i = 0; i + 2 < tri.Length; i += 3)
            {
                Vector3 p = v[tri[i]], q = v[tri[i + 1]], w = v[tri[i + 2]], s = SegmentPoint(a, b, x => OnTriangle(x, p, q, w)), c = OnTriangle(s, p, q, w);
                if ((c - s).sqrMagnitude < (best - onSegment).sqrMagnitude) { best = c; onSegment = s; }
            }
            return best;
        }

        internal override Bounds Extent()
        {
            if (!sharedMesh) return new Bounds(transform.position, Vector3.zero);
            Vertices();
            return m_Bounds;
        }
    }
}
