/*
 * Builds an unlit particle material for the effects. It tries a game shader first, then two
 * built-in fallbacks, and throws if none is supported. It then sets blend, depth and feature
 * switches and keywords so the material draws a plain tinted texture. Each float is written only
 * if the chosen shader has that property, so the same settings work with any of the three shaders.
 */
using UnityEngine;

namespace Megaron.RoR2Mod.Runtime1310
{
    // MaterialPropertyBlock cannot change RenderingMode. The shared material toggles the
    // DISABLEREMAP, VERTEXCOLOR and VERTEXALPHA keywords.
    internal static class MegaronFxMaterials
    {
        internal static Material Create(string name, Texture texture, int queue, bool additive)
        {
            // Each fallback is taken when the previous shader is missing or unsupported on this
            // GPU.
            Shader shader = RoR2.LegacyShaderAPI.Find("Hopoo Games/FX/Cloud Remap");
            if (!shader || !shader.isSupported) shader = Shader.Find("Legacy Shaders/Particles/Alpha Blended");
            if (!shader || !shader.isSupported) shader = Shader.Find("Sprites/Default");
            if (!shader || !shader.isSupported)
                throw new System.InvalidOperationException("No supported Megaron particle shader could be loaded.");
            Material material = new Material(shader) { name = name, renderQueue = queue };
            // As Unity BlendMode values, a source factor of 5 is SrcAlpha. For the destination, 1
            // (One) gives additive blending and 10 (OneMinusSrcAlpha) gives ordinary alpha
            // blending.
            Set(material, "_SrcBlend", 5f);
            Set(material, "_DstBlend", additive ? 1f : 10f);
            // Depth writes and culling are turned off so the glow does not hide what lies behind
            // it and both faces draw. A ZTest of 4 is LessEqual in Unity's CompareFunction.
            Set(material, "_ZWrite", 0f); Set(material, "_Cull", 0f); Set(material, "_ZTest", 4f);
            Set(material, "_InvFade", 1f); Set(material, "_Boost", 1f); Set(material, "_AlphaBoost", 1f);
            Set(material, "_AlphaBias", 0f); Set(material, "_ExternalAlpha", 1f);
            Set(material, "_DisableRemapOn", 1f); Set(material, "_VertexColorOn", 1f); Set(material, "_VertexAlphaOn", 1f);
            Set(material, "_CloudsOn", 0f);
            Set(material, "_FadeCloseOn", 0f);
            // Do not enable clouds/fresnel/depth fade.
            material.EnableKeyword("DISABLEREMAP");
            material.EnableKeyword("VERTEXCOLOR");
            material.EnableKeyword("VERTEXALPHA");
            foreach (string keyword in new[] { "USE_CLOUDS", "FADECLOSE", "FRESNEL", "USE_UV1", "CLOUDOFFSET", "SOFTPARTICLES_ON" })
                material.DisableKeyword(keyword);
            // The texture and the white base colors are set only where the chosen shader defines
            // them, so tinting comes from vertex colors and the per-renderer property blocks.
            if (material.HasProperty("_MainTex")) material.SetTexture("_MainTex", texture);
            foreach (string property in new[] { "_Color", "_TintColor", "_EmColor", "_EmissionColor" })
                if (material.HasProperty(property)) material.SetColor(property, Color.white);
            return material;
        }

        private static void Set(Material material, string property, float value)
        {
            if (material.HasProperty(property)) material.SetFloat(property, value);
        }
    }
}
