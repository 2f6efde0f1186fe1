using UnityEngine;

namespace Megaron.RoR2Mod.Runtime1310
{
    internal static class MegaronRenderSeparation
    {
        /// <summary>
        /// Visible surface offset in metres. The model is scaled by the scale afterwards, so the
        /// offset is divided by it to stay this size in the world.
        /// </summary>
        private const float Offset = .003f;

        /// <summary>
        /// Returns a new array with each vertex pushed out along its normal, so the visible surface
        /// sits just outside the shadow-casting underlay without z-fighting. Vertices without a
        /// usable normal stay where they are.
        /// </summary>
        internal static Vector3[] Vertices(Vector3[] vertices, Vector3[] normals, float scale)
        {
            float distance = Offset / scale;
            Vector3[] result = new Vector3[vertices.Length];
            for (int i = 0; i < vertices.Length; i++)
            {
                Vector3 normal = normals != null && i < normals.Length ? normals[i] : Vector3.zero;
                float length = normal.magnitude;
                result[i] = length > 1e-6f ? vertices[i] + normal * (distance / length) : vertices[i];
            }
            return result;
        }
    }
}
