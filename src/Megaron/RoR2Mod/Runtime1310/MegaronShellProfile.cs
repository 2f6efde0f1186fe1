using System;
using System.IO;
using UnityEngine;

namespace Megaron.RoR2Mod.Runtime1310
{
    /// <summary>
    /// The shell as cut from the barrel, in model units: the barrel face centre, the shell length
    /// and the bore width. Width and Length are the world sizes at the current body scale.
    /// </summary>
    internal static class MegaronShellProfile
    {
        [Serializable] internal sealed class ShellData
        {
            public string version; public Vector3 faceCenter; public float lengthSource, widthSource;
        }
        internal static ShellData Data;
        internal static Mesh Mesh;
        internal static float Width => Data.widthSource * MegaronConfig.EffectiveScale;
        internal static float Length => Data.lengthSource * MegaronConfig.EffectiveScale;

        internal static void Load(string root)
        {
            ShellData data = JsonUtility.FromJson<ShellData>(File.ReadAllText(Path.Combine(root, "megaron_shell.json")));
            if (data == null || data.version != "1.3.12" || !MegaronRules.Finite(data.faceCenter.x) ||
                !MegaronRules.Finite(data.faceCenter.y) || !MegaronRules.Finite(data.faceCenter.z) ||
                !MegaronRules.Finite(data.lengthSource) || !MegaronRules.Finite(data.widthSource) ||
                data.lengthSource <= 0f || data.widthSource <= 0f)
                throw new InvalidDataException("Invalid Megaron 1.3.12 shell profile.");
            Data = data;
        }

        /// <summary>
        /// A width × width × length box along +Z, centred on the shell centre, in model units. Each
        /// face has its own four vertices so the normals stay flat.
        /// </summary>
        internal static void EnsureMesh()
        {
            if (Mesh) return;
            Vector3 half = new Vector3(Data.widthSource, Data.widthSource, Data.lengthSource) * .5f;
            Vector3[] v = new Vector3[24]; int[] t = new int[36];
            for (int face = 0; face < 6; face++)
            {
                Vector3 n = Axis(face / 2) * (face % 2 == 0 ? 1f : -1f), u = Axis(face / 2 + 1), w = Axis(face / 2 + 2);
                for (int c = 0; c < 4; c++)
                    v[face * 4 + c] = Vector3.Scale(n + u * (c < 2 ? -1f : 1f) + w * (c == 1 || c == 2 ? 1f : -1f), half);
                // Winding is chosen so the computed normal points out of the box.
                bool flip = Vector3.Dot(Vector3.Cross(v[face * 4 + 1] - v[face * 4], v[face * 4 + 2] - v[face * 4]), n) < 0f;
                int[] order = flip ? new[] { 0, 2, 1, 0, 3, 2 } : new[] { 0, 1, 2, 0, 2, 3 };
                for (int i = 0; i < 6; i++) t[face * 6 + i] = face * 4 + order[i];
            }
            Mesh = new Mesh { name = "Megaron barrel-section shell", vertices = v, triangles = t };
            Mesh.RecalculateNormals(); Mesh.RecalculateBounds();
        }

        private static Vector3 Axis(int i)
        {
            return i % 3 == 0 ? Vector3.right : i % 3 == 1 ? Vector3.up : Vector3.forward;
        }

        internal static void Shutdown()
        {
            if (Mesh) UnityEngine.Object.Destroy(Mesh);
            Mesh = null;
        }
    }
}
