/*
 * Builds and caches the character's model, materials, portrait and skill icons from files under
 * Root, recording each created Unity object in Owned so Shutdown can destroy it. Build needs Root
 * set first and a material to copy. It loads shell profile and hull geometry data, tints the hull
 * texture and adds the mask, then derives body and glow materials. Next it reads a binary mesh
 * file into a hidden, persistent hierarchy with turret yaw, gun pitch and recoil nodes. Each mesh
 * surface gets a visible renderer built from MegaronRenderSeparation vertices and a shadow-casting
 * underlay using the unmodified mesh, paired by MegaronSurfaceAppearance.
 */
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Rendering;

namespace Megaron.RoR2Mod.Runtime1310 {
internal static class MegaronAssets {
    /// <summary>
    /// Directory that every loaded file path is combined with; it must be set before Build.
    /// </summary>
    internal static string Root;
    internal static GameObject Model;
    internal static Material BodyMaterial;
    internal static Material GlowMaterial;
    private static Material SolidBodyMaterial;
    private static Material SolidGlowMaterial;
    internal static Texture2D Portrait;
    internal static Sprite Icon;
    internal static Sprite SingleIcon, TripleIcon, TeleportIcon, StormIcon;
    /// <summary>
    /// Everything Build creates is recorded here so Shutdown can destroy it.
    /// </summary>
    private static readonly List<Object> Owned = new List<Object>();

    /// <summary>
    /// Returns at once while Model exists, so repeated calls reuse the first build. The shell
    /// profile is loaded early because its data places the barrel face and muzzle later on.
    /// </summary>
    internal static void Build(Material originalMaterial) {
        if (Model) return;
        MegaronShellProfile.Load(Root);
        MegaronHullGeometry.Load(Root);
        Texture2D hull = LoadTexture("hull1.png");
        Texture2D mask = LoadTexture("RED_MASK.PNG");
        Color[] colors = hull.GetPixels();
        // The mask is indexed per hull pixel, so it needs at least as many pixels as the hull.
        // Colour multiply and add are per channel: a white hull pixel over a black mask becomes
        // the tint (50, 170, 175)/255, and mask colour is added on top.
        Color[] m = mask.GetPixels();
        Color tint = new Color(50f / 255f, 170f / 255f, 175f / 255f);
        for (int i = 0; i < colors.Length; i++) colors[i] = colors[i] * tint + m[i];
        // Apply(true, false) rebuilds mipmaps and keeps the texture readable.
        hull.SetPixels(colors); hull.Apply(true, false);
        BodyMaterial = new Material(originalMaterial) { name = "Megaron Original Hull" };
        Owned.Add(BodyMaterial);
        // Each setter only writes properties the shader has. Both _EmTex and _EmissionMap are set
        // so either emission naming is covered.
        SetTexture(BodyMaterial, "_MainTex", hull);
        SetTexture(BodyMaterial, "_EmTex", mask);
        SetTexture(BodyMaterial, "_EmissionMap", mask);
        SetColor(BodyMaterial, "_Color", Color.white);
        SetColor(BodyMaterial, "_EmColor", Color.red);
        SetColor(BodyMaterial, "_EmissionColor", Color.red * 2f);
        SetFloat(BodyMaterial, "_EmPower", 2f);
        SetFloat(BodyMaterial, "_Smoothness", 0.15f);
        BodyMaterial.EnableKeyword("_EMISSION");
        GlowMaterial = new Material(originalMaterial) { name = "Megaron Red Glow" };
        Owned.Add(GlowMaterial);
        SetTexture(GlowMaterial, "_MainTex", Texture2D.whiteTexture);
        SetTexture(GlowMaterial, "_EmTex", Texture2D.whiteTexture);
        SetTexture(GlowMaterial, "_EmissionMap", Texture2D.whiteTexture);
        SetColor(GlowMaterial, "_Color", Color.red);
        SetColor(GlowMaterial, "_EmColor", Color.red);
        SetColor(GlowMaterial, "_EmissionColor", Color.red * 2f);
        SetFloat(GlowMaterial, "_EmPower", 2f);
        GlowMaterial.EnableKeyword("_EMISSION");
        MegaronSurfaceAppearance.Opaque(BodyMaterial, 2000);
        MegaronSurfaceAppearance.Opaque(GlowMaterial, 2000);
        // The solid variants are created from the fully configured materials and are used only by
        // the underlay renderers.
        SolidBodyMaterial = MegaronSurfaceAppearance.SolidMaterial(BodyMaterial);
        Owned.Add(SolidBodyMaterial);
        SolidGlowMaterial = MegaronSurfaceAppearance.SolidMaterial(GlowMaterial);
        Owned.Add(SolidGlowMaterial);
        Model = new GameObject("MegaronModel");
        // Kept inactive and persistent across scene loads; the model is never shown directly.
        Owned.Add(Model); Model.SetActive(false); Object.DontDestroyOnLoad(Model);
        // Offsets are in unscaled model units, because the overall scale is applied only after
        // every child has been placed.
        Transform ground = Child(Model.transform, "GroundOffset", new Vector3(0f, 1.0986654f, 0f));
        Transform turret = Child(ground, "TurretYaw", new Vector3(0f, 9.972160f, 0f));
        Transform pitch = Child(turret, "GunPitch", new Vector3(0f, 1.3309460f, 0f));
        Transform recoil = Child(pitch, "GunRecoil", Vector3.zero);
        // File layout: "MGRN", version 1 and exactly 3 meshes. Each mesh has a 1–64 byte UTF-8
        // name, 1–65535 vertices, exactly 2 surfaces, the vertex data, then each surface's kind
        // and indices. One muzzle vector closes the file. Any mismatch throws
        // InvalidDataException.
        using (BinaryReader reader = new BinaryReader(File.OpenRead(Path.Combine(Root, "megaron_model.bin")))) {
            if (System.Text.Encoding.ASCII.GetString(reader.ReadBytes(4)) != "MGRN" || reader.ReadInt32() != 1) throw new InvalidDataException("Megaron runtime mesh version mismatch.");
            int count = reader.ReadInt32(); if (count != 3) throw new InvalidDataException("Expected three Megaron meshes.");
            for (int mesh = 0; mesh < count; mesh++) {
                int n = reader.ReadInt32(); if (n < 1 || n > 64) throw new InvalidDataException("Invalid mesh name.");
                string name = System.Text.Encoding.UTF8.GetString(reader.ReadBytes(n));
                int vertexCount = reader.ReadInt32(), surfaces = reader.ReadInt32();
                if (vertexCount < 1 || vertexCount > 65535 || surfaces != 2) throw new InvalidDataException("Invalid mesh counts.");
                Vector3[] vertices = new Vector3[vertexCount]; Vector3[] normals = new Vector3[vertexCount];
                Vector2[] uvs = new Vector2[vertexCount]; Vector2[] uv2s = new Vector2[vertexCount]; Color[] colorsForMesh = new Color[vertexCount];
                // Each vertex is 14 floats: position, normal, UV, second UV and RGBA colour.
                for (int v = 0; v < vertexCount; v++) { vertices[v] = Vector(reader); normals[v] = Vector(reader); uvs[v] = new Vector2(reader.ReadSingle(), reader.ReadSingle()); uv2s[v] = new Vector2(reader.ReadSingle(), reader.ReadSingle()); colorsForMesh[v] = new Color(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle()); }
                Transform meshRoot = Child(ground, name, Vector3.zero);
                for (int surface = 0; surface < surfaces; surface++) {
                    int kind = reader.ReadInt32(), indexCount = reader.ReadInt32();
                    // Kind 0 is body and kind 1 is glow. The index count must be a positive
                    // multiple of 3 and at most 100000.
                    if (kind < 0 || kind > 1 || indexCount < 3 || indexCount % 3 != 0 || indexCount > 100000) throw new InvalidDataException("Invalid mesh surface.");
                    int[] triangles = new int[indexCount];
                    for (int i = 0; i < indexCount; i++) { triangles[i] = reader.ReadInt32(); if (triangles[i] < 0 || triangles[i] >= vertexCount) throw new InvalidDataException("Vertex reference out of range."); }
                    // Both surfaces of a mesh share the same vertex arrays, but each gets its own
                    // single-submesh Mesh. SetTriangles skips bounds here, so bounds are
                    // recalculated explicitly.
                    Mesh sharedMesh = new Mesh { name = name + "_" + kind, vertices = vertices, normals = normals, uv = uvs, uv2 = uv2s, colors = colorsForMesh };
                    Owned.Add(sharedMesh); sharedMesh.SetTriangles(triangles, 0, false);
                    sharedMesh.RecalculateBounds(); sharedMesh.RecalculateTangents();
                    Transform renderRoot = Child(meshRoot, kind == 0 ? "BODY" : "GLOW", Vector3.zero);
                    // The visible copy takes vertices moved by MegaronRenderSeparation at the
                    // effective scale, while the underlay keeps the originals. Only the underlay
                    // casts shadows.
                    Mesh separated = Object.Instantiate(sharedMesh);
                    separated.name = sharedMesh.name + " Aspect Surface";
                    separated.vertices = MegaronRenderSeparation.Vertices(vertices, normals, MegaronConfig.EffectiveScale);
                    separated.RecalculateBounds();
                    Owned.Add(separated);
                    renderRoot.gameObject.AddComponent<MeshFilter>().sharedMesh = separated;
                    MeshRenderer renderer = renderRoot.gameObject.AddComponent<MeshRenderer>();
                    renderer.sharedMaterial = kind == 0 ? BodyMaterial : GlowMaterial;
                    renderer.shadowCastingMode = ShadowCastingMode.Off;
                    Component underlayRoot = Child(renderRoot, "SolidUnderlay", Vector3.zero);
                    underlayRoot.gameObject.layer = renderRoot.gameObject.layer;
                    underlayRoot.gameObject.AddComponent<MeshFilter>().sharedMesh = sharedMesh;
                    MeshRenderer underlay = underlayRoot.gameObject.AddComponent<MeshRenderer>();
                    underlay.sharedMaterial = kind == 0 ? SolidBodyMaterial : SolidGlowMaterial;
                    underlay.shadowCastingMode = ShadowCastingMode.On;
                    underlayRoot.gameObject.AddComponent<MegaronSurfaceAppearance>().Bind(renderer, underlay);
                }
                // "gun" follows pitch and recoil, "turretbase" follows yaw, and other meshes stay
                // under GroundOffset. Reparenting keeps world position, so the gun root ends up at
                // local y of 1.0986654 minus 12.4017714, which is -11.303106, under GunRecoil.
                if (name == "gun") meshRoot.SetParent(recoil, true);
                else if (name == "turretbase") meshRoot.SetParent(turret, true);
            }
            // The authored muzzle comes from the vector after the last mesh and is then moved
            // under the recoil node like the barrel points.
            Child(ground, "AuthoredMuzzle", Vector(reader)).SetParent(recoil, true);
            Child(ground, "BarrelFace", MegaronShellProfile.Data.faceCenter).SetParent(recoil, true);
            // Placed half the shell's source length plus 0.1 forward of the barrel face centre.
            Child(
                ground,
                "muzzle",
                MegaronShellProfile.Data.faceCenter +
                Vector3.forward * (MegaronShellProfile.Data.lengthSource * 0.5f + 0.1f)).SetParent(recoil, true);
            // Rejects any bytes left after the muzzle vector.
            if (reader.BaseStream.Position != reader.BaseStream.Length) throw new InvalidDataException("Unexpected mesh trailing data.");
        }
        Child(ground, "BodyCenter", new Vector3(0f, 7.5f, 0f));
        Child(ground, "AimOrigin", new Vector3(0f, 11.303106f, 0f));
        Child(ground, "Head", new Vector3(0f, 18f, 0f));
        MegaronFeatures.AddMarkers(Model.transform);
        // Scale is applied last to the whole hierarchy, so every offset above scales uniformly.
        Model.transform.localScale = Vector3.one * MegaronConfig.EffectiveScale;
        Portrait = LoadTexture("MegaronPortrait.png");
        Icon = Sprite.Create(Portrait, new Rect(0, 0, Portrait.width, Portrait.height), Vector2.one * .5f);
        Owned.Add(Icon);
        SingleIcon = SkillIcon("HeavyShot");
        TripleIcon = SkillIcon("TripleVolley");
        TeleportIcon = SkillIcon("Teleport");
        StormIcon = SkillIcon("StormArray");
    }

    /// <summary>
    /// Loads from the HUD subfolder, and the sprite covers the whole texture with a centred pivot.
    /// </summary>
    private static Sprite SkillIcon(string name) {
        Texture2D texture = LoadTexture("HUD/" + name + ".png");
        Sprite sprite = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), Vector2.one * .5f);
        Owned.Add(sprite);
        return sprite;
    }

    private static Vector3 Vector(BinaryReader r) { return new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle()); }
    /// <summary>
    /// Creates a new child each call, set only by local position with no rotation or scale change.
    /// </summary>
    internal static Transform Child(Transform parent, string name, Vector3 position) {
        Transform child = new GameObject(name).transform; child.SetParent(parent, false); child.localPosition = position; return child;
    }
    private static Texture2D LoadTexture(string name) {
        // The 2×2 size is replaced by LoadImage. Keeping the texture readable lets Build call
        // GetPixels. A missing file or failed decode throws.
        Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, true) { name = name, wrapMode = TextureWrapMode.Repeat };
        if (!ImageConversion.LoadImage(texture, File.ReadAllBytes(Path.Combine(Root, name)), false)) throw new InvalidDataException("PNG could not load: " + name);
        Owned.Add(texture); return texture;
    }
    /// <summary>
    /// These setters skip properties the shader lacks instead of failing.
    /// </summary>
    private static void SetTexture(Material m, string p, Texture t) { if (m.HasProperty(p)) m.SetTexture(p, t); }
    private static void SetColor(Material m, string p, Color c) { if (m.HasProperty(p)) m.SetColor(p, c); }
    private static void SetFloat(Material m, string p, float f) { if (m.HasProperty(p)) m.SetFloat(p, f); }
    /// <summary>
    /// Clearing Model lets the next Build run in full again.
    /// </summary>
    internal static void Shutdown() { MegaronHullGeometry.Shutdown(); foreach (Object o in Owned) if (o) Object.Destroy(o); Owned.Clear(); Model = null; }
}
}
