using UnityEngine;

namespace Megaron.RoR2Mod.Runtime1310
{
    /// <summary>
    /// A shell blast: a flash sprite, angular puffs and a light, all fading with the life. The
    /// muzzle flash is the short, small form. A hit on terrain also throws up a dust cloud; a hit
    /// on a character flashes redder.
    /// </summary>
    public sealed class MegaronShellImpactFx : MonoBehaviour
    {
        private MeshRenderer flash, dust;
        private Light glow;
        private Color tint;
        private float age, life, size, spin;
        private bool muzzle;

        internal void Begin(Vector3 point, Vector3 direction, float size, bool characterHit, uint id, bool muzzleFlash)
        {
            MegaronFxSprites.Ensure();
            this.size = size; muzzle = muzzleFlash; life = muzzleFlash ? .25f : .9f;
            // The id gives each blast its own flash angle, the same on every client.
            spin = id % 37u * 29f;
            Vector3 facing = direction.sqrMagnitude > .000001f ? direction.normalized : Vector3.up;
            transform.SetPositionAndRotation(point, Quaternion.LookRotation(facing));
            tint = muzzleFlash ? new Color(2.4f, 1.6f, .9f, 1f) : characterHit ? new Color(2.6f, .7f, .45f, 1f) : new Color(2.4f, 1.3f, .6f, 1f);
            flash = MegaronFxSprites.Sprite(transform, "Shell flash", MegaronFxSprites.Flare, tint);
            // The muzzle flash sits a little ahead of the barrel face.
            flash.transform.position = point + facing * (muzzleFlash ? size * .35f : 0f);
            GameObject puffs = new GameObject("Shell blast puffs");
            puffs.transform.SetParent(transform, false);
            puffs.AddComponent<MegaronBurstFx>().Begin(point + facing * size * (muzzleFlash ? .3f : .1f),
                life * (muzzleFlash ? 1f : .85f), size * (muzzleFlash ? .35f : .6f), muzzleFlash ? 4 : characterHit ? 9 : 12);
            if (!muzzleFlash && !characterHit)
            {
                dust = MegaronFxSprites.Sprite(transform, "Shell dust cloud", MegaronFxSprites.Smoke, new Color(.62f, .55f, .48f, .6f));
            }
            glow = gameObject.AddComponent<Light>();
            glow.type = LightType.Point; glow.shadows = LightShadows.None;
            glow.color = characterHit ? new Color(1f, .35f, .2f) : new Color(1f, .6f, .3f);
            glow.range = size * (muzzleFlash ? 2.5f : 4f);
            Draw();
        }

        private void Update()
        {
            if (!flash) return;
            age += Time.deltaTime;
            if (age >= life) Destroy(gameObject);
            else Draw();
        }

        private void Draw()
        {
            float phase = age / life, fade = 1f - phase;
            // The flash swells to full size within the first fifth, then fades out.
            flash.transform.localScale = Vector3.one * size * (muzzle ? 1.4f : 2.2f) * (.5f + .5f * Mathf.Clamp01(phase * 5f));
            MegaronFxSprites.Face(flash, spin + age * 90f);
            Color c = tint * fade; c.a = fade * fade; MegaronFx.Tint(flash, c);
            glow.intensity = (muzzle ? 6f : 12f) * fade * fade;
            if (!dust) return;
            dust.transform.localScale = Vector3.one * size * (1f + phase * 1.5f);
            // The dust rises slowly from just off the surface.
            dust.transform.position = transform.position + transform.forward * size * .25f + Vector3.up * size * .3f * age;
            MegaronFxSprites.Face(dust, spin - age * 20f);
            MegaronFx.Tint(dust, new Color(.62f, .55f, .48f, .6f * fade));
        }
    }
}
