using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using UnityEngine;

namespace Megaron.RoR2Mod.Runtime1310 {
/// <summary>
/// The recorded Mega Bomb: the surfaces of megaron_megabomb.bin under the child paths that
/// TU1MegaBombEffect looks up, plus the pieces the effect generates itself, its particle systems
/// and its lights. Ready only when the file's SHA-256, vertex count and surface count match
/// megaron_core.json; otherwise MegaronMegaBombFx uses the bundle effect.
/// </summary>
internal static class MegaronRecordedMegaBomb {
    // Pieces whose mesh TU1MegaBombEffect builds in Awake; they only need a filter and a renderer.
    private static readonly string[] Generated = {
        "Subtype5_A/BLAST_WALL_Outer", "Subtype2/Reconstructed_FlameColumn", "Four_Rotating_Rays",
        "Subtype2/Lower_Fireball", "Subtype2/Upper_Fireball" };
    private static readonly string[] Particles = {
        "Gold_White_Sparks", "Pink_Rising_Sparks", "WhiteHot_Fire", "AfterSmoke",
        "Detached_Hot_Cloud", "Wave_Spray", "Ignition_Flare", "Fireball_Halo" };
    private static readonly string[] Lights = { "Subtype2/Core_Light", "Subtype2/Fireball_Light" };
    private static readonly List<string> paths = new List<string>();
    private static readonly List<int> copies = new List<int>();
    private static readonly List<Mesh> meshes = new List<Mesh>();
    // Tinted copies of the surfaces, one set per tint (core death red, laser blue).
    private static readonly Dictionary<Color, Mesh[]> tinted = new Dictionary<Color, Mesh[]>();
    private static Material material;
    private static Vector3 scale;

    internal static bool Ready { get; private set; }

    /// <summary>
    /// Drops what an earlier call loaded. A missing or mismatched file is logged as a warning and
    /// leaves Ready false.
    /// </summary>
    internal static void Initialize(string pluginFolder) {
        Release();
        try {
            byte[] data = File.ReadAllBytes(Path.Combine(pluginFolder, "megaron_megabomb.bin"));
            string hash;
            using (SHA256 sha = SHA256.Create()) hash = BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "");
            MegaronCoreData core = MegaronCorePlan.Data;
            if (core == null || !string.Equals(hash, core.bombSourceSha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("SHA-256 differs from bombSourceSha256.");
            int vertices = Read(data);
            if (vertices != core.bombVertexCount || meshes.Count != core.bombSurfaceCount)
                throw new InvalidDataException(vertices + " vertices in " + meshes.Count + " surfaces, expected " +
                    core.bombVertexCount + " in " + core.bombSurfaceCount + ".");
            material = MegaronFxMaterials.Create("Megaron Recorded Mega Bomb", Texture2D.whiteTexture, 3000, true);
            Ready = true;
            MegaronPlugin.Log.LogInfo("Megaron recorded Mega Bomb loaded: " + vertices + " vertices in " + meshes.Count + " surfaces.");
        } catch (Exception ex) {
            Release();
            MegaronPlugin.Log.LogWarning("Megaron recorded Mega Bomb unavailable; the previous effect is used: " + ex.Message);
        }
    }

    /// <summary>
    /// The megaron_model.bin layout: "MGRN", version 1, mesh count, then per mesh a name (1–64
    /// UTF-8 bytes), a vertex count (1–65535), a surface count, 14 floats per vertex (position,
    /// normal, uv, uv2, colour) and per surface a kind and its indices; a Vector3 follows and the
    /// file ends there. Here every mesh has one surface, named by its child path. Its kind is the
    /// number of numbered children that share it (1–16): the name of a shared one ends in "_0" and
    /// the others are "_1", "_2" and so on. The Vector3 is the scale of the whole effect.
    /// Returns the total vertex count.
    /// </summary>
    private static int Read(byte[] data) {
        int total = 0;
        using (BinaryReader reader = new BinaryReader(new MemoryStream(data))) {
            if (System.Text.Encoding.ASCII.GetString(reader.ReadBytes(4)) != "MGRN" || reader.ReadInt32() != 1) throw new InvalidDataException("Not a version 1 mesh file.");
            int count = reader.ReadInt32();
            if (count < 1 || count > 64) throw new InvalidDataException("Invalid surface count.");
            for (int m = 0; m < count; m++) {
                int n = reader.ReadInt32(); if (n < 1 || n > 64) throw new InvalidDataException("Invalid surface name.");
                string name = System.Text.Encoding.UTF8.GetString(reader.ReadBytes(n));
                int vertexCount = reader.ReadInt32(), surfaces = reader.ReadInt32();
                if (vertexCount < 1 || vertexCount > 65535 || surfaces != 1) throw new InvalidDataException("Invalid counts for " + name + ".");
                Vector3[] positions = new Vector3[vertexCount], normals = new Vector3[vertexCount];
                Vector2[] uvs = new Vector2[vertexCount], uv2s = new Vector2[vertexCount]; Color[] colors = new Color[vertexCount];
                for (int v = 0; v < vertexCount; v++) {
                    positions[v] = Vector(reader); normals[v] = Vector(reader);
                    uvs[v] = new Vector2(reader.ReadSingle(), reader.ReadSingle()); uv2s[v] = new Vector2(reader.ReadSingle(), reader.ReadSingle());
                    colors[v] = new Color(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                }
                int shared = reader.ReadInt32(), indexCount = reader.ReadInt32();
                if (shared < 1 || shared > 16 || (shared > 1 && !name.EndsWith("_0", StringComparison.Ordinal)) ||
                    indexCount < 3 || indexCount % 3 != 0 || indexCount > 100000) throw new InvalidDataException("Invalid surface " + name + ".");
                int[] triangles = new int[indexCount];
                for (int i = 0; i < indexCount; i++) { triangles[i] = reader.ReadInt32(); if (triangles[i] < 0 || triangles[i] >= vertexCount) throw new InvalidDataException("Vertex reference out of range in " + name + "."); }
                Mesh mesh = new Mesh { name = "Recorded " + name, vertices = positions, normals = normals, uv = uvs, uv2 = uv2s, colors = colors };
                mesh.SetTriangles(triangles, 0, true);
                paths.Add(name); copies.Add(shared); meshes.Add(mesh);
                total += vertexCount;
            }
            scale = Vector(reader);
            if (!(scale.x > 0f && scale.y > 0f && scale.z > 0f) || float.IsInfinity(scale.x + scale.y + scale.z)) throw new InvalidDataException("Invalid effect scale.");
            if (reader.BaseStream.Position != reader.BaseStream.Length) throw new InvalidDataException("Unexpected trailing data.");
        }
        return total;
    }

    /// <summary>
    /// Builds the hierarchy at position, its surfaces, generated pieces and lights tinted, and
    /// plays it. The effect destroys the object when it ends (27.76 s).
    /// </summary>
    internal static GameObject Spawn(Vector3 position, Color tint) {
        if (!Ready) return null;
        Mesh[] surfaces;
        if (!tinted.TryGetValue(tint, out surfaces)) {
            surfaces = new Mesh[meshes.Count];
            for (int i = 0; i < surfaces.Length; i++) surfaces[i] = Tint(UnityEngine.Object.Instantiate(meshes[i]), tint);
            tinted[tint] = surfaces;
        }
        GameObject root = new GameObject("Megaron Recorded Mega Bomb");
        root.transform.position = position;
        root.transform.localScale = scale;
        for (int i = 0; i < surfaces.Length; i++)
            for (int c = 0; c < copies[i]; c++)
                Surface(root.transform, copies[i] > 1 ? paths[i].Substring(0, paths[i].Length - 1) + c : paths[i]).sharedMesh = surfaces[i];
        MeshFilter[] generated = Array.ConvertAll(Generated, p => Surface(root.transform, p));
        foreach (string p in Particles) {
            ParticleSystem system = Node(root.transform, "Particles/" + p).gameObject.AddComponent<ParticleSystem>();
            ParticleSystem.MainModule main = system.main; main.playOnAwake = false;
            ParticleSystem.EmissionModule emission = system.emission; emission.enabled = false;
            system.GetComponent<ParticleSystemRenderer>().sharedMaterial = material;
        }
        foreach (string p in Lights) {
            Light light = Node(root.transform, p).gameObject.AddComponent<Light>();
            light.type = LightType.Point; light.color = tint;
        }
        // Awake finds the children and gives the generated pieces their own meshes, which are
        // tinted in place; the effect destroys them with itself.
        TU1MegaBombEffect effect = root.AddComponent<TU1MegaBombEffect>();
        effect.playOnStart = false;
        effect.destroyWhenComplete = true;
        foreach (MeshFilter filter in generated) if (filter.sharedMesh) Tint(filter.sharedMesh, tint);
        effect.Play();
        return root;
    }

    private static MeshFilter Surface(Transform root, string path) {
        GameObject go = Node(root, path).gameObject;
        go.AddComponent<MeshRenderer>().sharedMaterial = material;
        return go.AddComponent<MeshFilter>();
    }

    private static Transform Node(Transform parent, string path) {
        foreach (string part in path.Split('/')) {
            Transform next = parent.Find(part);
            if (!next) { next = new GameObject(part).transform; next.SetParent(parent, false); }
            parent = next;
        }
        return parent;
    }

    private static Mesh Tint(Mesh mesh, Color tint) {
        Color[] colors = mesh.colors;
        for (int i = 0; i < colors.Length; i++) colors[i] *= tint;
        mesh.colors = colors;
        return mesh;
    }

    private static Vector3 Vector(BinaryReader r) { return new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle()); }

    private static void Release() {
        Ready = false;
        foreach (Mesh mesh in meshes) if (mesh) UnityEngine.Object.Destroy(mesh);
        foreach (Mesh[] set in tinted.Values) foreach (Mesh mesh in set) if (mesh) UnityEngine.Object.Destroy(mesh);
        if (material) UnityEngine.Object.Destroy(material);
        paths.Clear(); copies.Clear(); meshes.Clear(); tinted.Clear();
        material = null;
    }
}
}
