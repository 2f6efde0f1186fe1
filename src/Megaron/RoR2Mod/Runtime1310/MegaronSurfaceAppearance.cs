using RoR2;
using UnityEngine;

namespace Megaron.RoR2Mod.Runtime1310
{
    /// <summary>
    /// Sits on a SolidUnderlay. The character model only knows the visible renderer, so whatever it
    /// does to that one (hiding, disabling) is copied to the underlay every frame.
    /// </summary>
    public sealed class MegaronSurfaceAppearance : MonoBehaviour
    {
        /// <summary>
        /// Public, so that instantiating the model template carries the pair over to the copy.
        /// </summary>
        public MeshRenderer visible, underlay;

        internal void Bind(MeshRenderer visible, MeshRenderer underlay)
        {
            this.visible = visible;
            this.underlay = underlay;
            Follow();
        }

        private void LateUpdate() => Follow();

        private void Follow()
        {
            if (!visible || !underlay) return;
            underlay.enabled = visible.enabled;
            underlay.forceRenderingOff = visible.forceRenderingOff;
        }

        /// <summary>
        /// Only the visible BODY and GLOW surfaces take part; their shadow-casting underlays do not.
        /// </summary>
        internal static bool NativeSurface(Renderer renderer) =>
            renderer && (renderer.name == "BODY" || renderer.name == "GLOW");

        internal static CharacterModel.RendererInfo RendererInfo(Renderer renderer) =>
            new CharacterModel.RendererInfo { renderer = renderer, defaultMaterial = renderer.sharedMaterial };

        /// <summary>
        /// Blending keywords off and depth writes on, drawn in the given queue.
        /// </summary>
        internal static void Opaque(Material material, int renderQueue)
        {
            foreach (string keyword in new[] { "_ALPHABLEND_ON", "_ALPHAPREMULTIPLY_ON", "_ALPHATEST_ON" })
                material.DisableKeyword(keyword);
            if (material.HasProperty("_ZWrite")) material.SetFloat("_ZWrite", 1f);
            material.renderQueue = renderQueue;
        }

        /// <summary>
        /// A plain copy without emission: the underlay only casts shadows behind its visible twin.
        /// </summary>
        internal static Material SolidMaterial(Material source)
        {
            var material = new Material(source) { name = source.name + " Solid" };
            material.DisableKeyword("_EMISSION");
            return material;
        }
    }
}
