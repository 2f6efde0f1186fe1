using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Megaron.RoR2Mod.Runtime1310
{
    /// <summary>
    /// Shared sprite materials with procedural textures: Cloud and Smoke are soft alpha-blended
    /// puffs with ragged edges, Core, Halo and Flare are additive glows. One quad mesh serves every
    /// sprite.
    /// </summary>
    internal static class MegaronFxSprites
    {
        internal static Material Cloud, Smoke, Core, Halo, Flare;
        private static Mesh quad;
        private static readonly List<UnityEngine.Object> Owned = new List<UnityEngine.Object>();

        /// <summary>
        /// Builds everything again when any piece is missing or was destroyed.
        /// </summary>
        internal static void Ensure()
        {
            if (Cloud && Smoke && Core && Halo && Flare && quad) return;
            Shutdown();
            // The edge radius wobbles with the angle, so the puffs are not perfect discs.
            Cloud = Make("Megaron FX Cloud", false, (r, a) => new Color(1f, 1f, 1f, Mathf.Pow(Mathf.Clamp01(1f - r / Edge(a, 0f)), 1.4f)));
            Smoke = Make("Megaron FX Smoke", false, (r, a) => new Color(.72f, .72f, .75f, .8f * Mathf.Pow(Mathf.Clamp01(1f - r / Edge(a, 1.7f)), 2f)));
            Core = Make("Megaron FX Core", true, (r, a) => new Color(1f, 1f, 1f, MathF.Exp(-r * r * 9f) + .35f * MathF.Exp(-r * r * 2.5f)));
            Halo = Make("Megaron FX Halo", true, (r, a) => new Color(1f, 1f, 1f, Mathf.Pow(Mathf.Clamp01(1f - r), 2.2f)));
            Flare = Make("Megaron FX Flare", true, (r, a) => new Color(1f, 1f, 1f, Mathf.Clamp01(MathF.Exp(-r * r * 14f) +
                Mathf.Clamp01(1f - r) * .6f * (Mathf.Pow(Mathf.Abs(Mathf.Cos(a)), 60f) + Mathf.Pow(Mathf.Abs(Mathf.Sin(a)), 60f)))));
            quad = new Mesh
            {
                name = "Megaron FX Sprite",
                vertices = new[] { new Vector3(-.5f, -.5f, 0f), new Vector3(-.5f, .5f, 0f), new Vector3(.5f, .5f, 0f), new Vector3(.5f, -.5f, 0f) },
                uv = new[] { new Vector2(0f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(1f, 0f) },
                triangles = new[] { 0, 1, 2, 0, 2, 3 }
            };
            quad.RecalculateNormals(); quad.RecalculateBounds();
            Owned.Add(quad);
        }

        private static float Edge(float angle, float phase)
        {
            return .82f + .1f * Mathf.Sin(angle * 5f + phase) + .08f * Mathf.Sin(angle * 9f + 1.3f + phase);
        }

        /// <summary>
        /// The pixel function gets the distance from the centre (1 at the edge midpoints) and the
        /// angle in radians.
        /// </summary>
        private static Material Make(string name, bool additive, Func<float, float, Color> pixel)
        {
            const int size = 64;
            Texture2D texture = new Texture2D(size, size) { name = name };
            Color[] colors = new Color[size * size];
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    float u = (x + .5f) / size * 2f - 1f, v = (y + .5f) / size * 2f - 1f;
                    colors[y * size + x] = pixel(Mathf.Sqrt(u * u + v * v), Mathf.Atan2(v, u));
                }
            texture.SetPixels(colors); texture.Apply(true, false);
            Material material = MegaronFxMaterials.Create(name, texture, 3000, additive);
            Owned.Add(texture); Owned.Add(material);
            return material;
        }

        /// <summary>
        /// A unit quad in the parent's XY plane; callers scale, turn and tint it.
        /// </summary>
        internal static MeshRenderer Sprite(Transform parent, string name, Material material, Color color)
        {
            Ensure();
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.AddComponent<MeshFilter>().sharedMesh = quad;
            MeshRenderer r = go.AddComponent<MeshRenderer>();
            r.sharedMaterial = material; r.shadowCastingMode = ShadowCastingMode.Off; r.receiveShadows = false;
            MegaronFx.Tint(r, color);
            return r;
        }

        /// <summary>
        /// Turns a sprite to face the view camera, spun about the view axis by the given degrees.
        /// </summary>
        internal static void Face(Renderer sprite, float spin)
        {
            Camera camera = MegaronFx.ViewCamera;
            if (camera) sprite.transform.rotation = Quaternion.LookRotation(-camera.transform.forward, camera.transform.up) *
                Quaternion.Euler(0f, 0f, spin);
        }

        internal static void Shutdown()
        {
            foreach (UnityEngine.Object o in Owned) if (o) UnityEngine.Object.Destroy(o);
            Owned.Clear();
            Cloud = Smoke = Core = Halo = Flare = null; quad = null;
        }
    }
}
