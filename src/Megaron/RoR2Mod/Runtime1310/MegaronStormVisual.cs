using UnityEngine;

namespace Megaron.RoR2Mod.Runtime1310
{
    /// <summary>
    /// The Storm Array charge: a white core, a red shell and a red cloud grow on each spike tip over
    /// the charge time and flicker faster as it fills. MegaronFx ends it on StormStop or
    /// StormDetonate; it also ends itself 2 s after a full charge or once every spike is gone.
    /// </summary>
    public sealed class MegaronStormVisual : MonoBehaviour
    {
        private Transform[] spikes;
        private MeshRenderer[] cores, shells, clouds;
        private float age, life;

        internal void Begin(Transform[] spikes, float life, Material glow, Material cloud)
        {
            this.spikes = spikes; this.life = Mathf.Max(.1f, life);
            cores = new MeshRenderer[spikes.Length]; shells = new MeshRenderer[spikes.Length]; clouds = new MeshRenderer[spikes.Length];
            for (int i = 0; i < spikes.Length; i++)
            {
                if (!spikes[i]) continue;
                cores[i] = MegaronFx.Shape(transform, Color.white); cores[i].sharedMaterial = glow;
                shells[i] = MegaronFx.Shape(transform, new Color(1f, .05f, .03f, .55f)); shells[i].sharedMaterial = glow;
                clouds[i] = MegaronFxSprites.Sprite(transform, "Spike charge cloud", cloud, new Color(1f, .2f, .15f, .3f));
            }
            Draw();
        }

        private void Update()
        {
            if (spikes == null) return;
            age += Time.deltaTime;
            bool any = false;
            foreach (Transform spike in spikes) any |= spike;
            if (!any || age > life + 2f) Destroy(gameObject);
            else Draw();
        }

        private void Draw()
        {
            float t = Mathf.Clamp01(age / life);
            float full = MegaronConfig.Width * .05f;
            for (int i = 0; i < spikes.Length; i++)
            {
                if (!cores[i]) continue;
                bool shown = spikes[i];
                cores[i].enabled = shells[i].enabled = clouds[i].enabled = shown;
                if (!shown) continue;
                // The flicker rate rises from 8 to 30 Hz as the charge fills.
                float flicker = 1f + .12f * Mathf.Sin(age * Mathf.Lerp(8f, 30f, t) * Mathf.PI * 2f + i * 2.1f);
                float r = full * (.15f + .85f * t) * flicker;
                Vector3 tip = spikes[i].position;
                cores[i].transform.position = shells[i].transform.position = clouds[i].transform.position = tip;
                cores[i].transform.localScale = Vector3.one * r;
                cores[i].transform.localRotation = Quaternion.Euler(age * 140f, age * 90f + i * 40f, age * 60f);
                shells[i].transform.localScale = Vector3.one * r * 1.8f;
                shells[i].transform.localRotation = Quaternion.Euler(-age * 80f, age * 120f, i * 30f);
                clouds[i].transform.localScale = Vector3.one * r * 3.2f;
                MegaronFxSprites.Face(clouds[i], age * 70f + i * 120f);
                MegaronFx.Tint(cores[i], new Color(1.5f + t * 1.5f, 1.5f + t, 1.5f + t, 1f));
                MegaronFx.Tint(clouds[i], new Color(1f, .2f, .15f, .15f + .35f * t));
            }
        }
    }
}
