using UnityEngine;

namespace Megaron.RoR2Mod.Runtime1310
{
    /// <summary>
    /// A Storm Array strike: a violet-white flash, angular puffs, a swelling cloud and a light,
    /// all sized by the blast radius. It ends itself after 1.2 s.
    /// </summary>
    public sealed class MegaronStormImpact : MonoBehaviour
    {
        private const float Life = 1.2f;
        private MeshRenderer flash, cloud;
        private Light glow;
        private float age, size;

        internal void Begin(Vector3 position, float size, Material cloud)
        {
            MegaronFxSprites.Ensure();
            this.size = size; transform.position = position;
            flash = MegaronFxSprites.Sprite(transform, "Storm strike flash", MegaronFxSprites.Flare, Color.white);
            this.cloud = MegaronFxSprites.Sprite(transform, "Storm strike cloud", cloud, new Color(.8f, .65f, 1f, .6f));
            GameObject puffs = new GameObject("Storm strike puffs");
            puffs.transform.SetParent(transform, false);
            puffs.AddComponent<MegaronBurstFx>().Begin(position, Life * .8f, size * .8f, 10);
            glow = gameObject.AddComponent<Light>();
            glow.type = LightType.Point; glow.shadows = LightShadows.None;
            glow.color = new Color(.85f, .75f, 1f); glow.range = size * 4f;
            Draw();
        }

        private void Update()
        {
            if (!flash) return;
            age += Time.deltaTime;
            if (age >= Life) Destroy(gameObject);
            else Draw();
        }

        private void Draw()
        {
            float phase = age / Life, fade = 1f - phase;
            // The flash is gone by 40% of the life; the cloud keeps swelling while it fades.
            float burst = Mathf.Clamp01(1f - phase * 2.5f);
            flash.transform.localScale = Vector3.one * size * 2f * (.6f + .4f * burst);
            cloud.transform.localScale = Vector3.one * size * (1f + 1.2f * Mathf.Sqrt(phase));
            MegaronFxSprites.Face(flash, age * 120f);
            MegaronFxSprites.Face(cloud, -age * 35f);
            MegaronFx.Tint(flash, new Color(2f * burst, 1.8f * burst, 2.4f * burst, burst));
            MegaronFx.Tint(cloud, new Color(.8f, .65f, 1f, .6f * fade));
            glow.intensity = 16f * fade * fade;
        }
    }
}
