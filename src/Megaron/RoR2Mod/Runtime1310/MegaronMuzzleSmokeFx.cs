/*
 * Builds a cone particle system at the muzzle in code. It emits smoke for 0.55 s while following
 * the anchor, then stops emitting and destroys itself once the last particles have faded.
 */
using UnityEngine; using UnityEngine.Rendering;
namespace Megaron.RoR2Mod.Runtime1310 {
    public sealed class MegaronMuzzleSmokeFx : MonoBehaviour {
        Transform anchor; ParticleSystem particles; float age;
        internal void Begin(Vector3 point, Vector3 direction, float width, Transform follow) {
            transform.SetPositionAndRotation(point, Quaternion.LookRotation(direction)); anchor = follow;
            // The holder stays inactive while the particle system is configured, then is activated
            // and played at the end.
            var g = new GameObject("Lingering cannon muzzle smoke"); g.SetActive(false);
            g.transform.SetParent(transform, false); particles = g.AddComponent<ParticleSystem>();
            particles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = particles.main; main.playOnAwake = false; main.loop = false;
            // World simulation leaves each puff where it was emitted, even while the emitter
            // follows the anchor.
            main.duration = 0.55f; main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.startLifetime = new ParticleSystem.MinMaxCurve(1.4f, 2.6f);
            // Sizes scale with width. For example, a width of 2 gives start sizes from 0.8 to 1.8
            // and a cone radius of 0.6.
            main.startSize = new ParticleSystem.MinMaxCurve(width * 0.4f, width * 0.9f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(3f, 7f);
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            // AlwaysSimulate keeps the timing going even when the emitter is off screen.
            main.maxParticles = 160; main.cullingMode = ParticleSystemCullingMode.AlwaysSimulate;
            // At 100 per second over 0.55 s, about 55 particles are emitted, well under the cap of
            // 160.
            var emission = particles.emission; emission.rateOverTime = 100f;
            var shape = particles.shape; shape.enabled = true; shape.shapeType = ParticleSystemShapeType.Cone;
            shape.angle = 16f; shape.radius = width * 0.3f;
            var velocity = particles.velocityOverLifetime; velocity.enabled = true;
            velocity.space = ParticleSystemSimulationSpace.World;
            velocity.x = new ParticleSystem.MinMaxCurve(0f, 0f);
            // Only the y axis gets velocity, so the smoke drifts upward at 0.6 to 1.4 units per
            // second.
            velocity.y = new ParticleSystem.MinMaxCurve(0.6f, 1.4f);
            velocity.z = new ParticleSystem.MinMaxCurve(0f, 0f);
            var size = particles.sizeOverLifetime; size.enabled = true;
            // Each particle's size multiplier grows from 0.55 to 1.4 at a quarter of its life, and
            // to 2.4 at the end.
            size.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(
                new Keyframe(0f, 0.55f), new Keyframe(0.25f, 1.4f), new Keyframe(1f, 2.4f)));
            var color = particles.colorOverLifetime; color.enabled = true;
            var gradient = new Gradient();
            // Colour goes from pale grey to dark grey, while alpha falls from 0.55 to 0, so each
            // puff fades out completely.
            gradient.SetKeys(new[] { new GradientColorKey(new Color(0.9f, 0.86f, 0.88f), 0f),
                new GradientColorKey(new Color(0.38f, 0.34f, 0.38f), 0.4f),
                new GradientColorKey(new Color(0.2f, 0.19f, 0.22f), 1f) },
                new[] { new GradientAlphaKey(0.55f, 0f), new GradientAlphaKey(0.4f, 0.35f),
                    new GradientAlphaKey(0f, 1f) });
            color.color = gradient;
            var renderer = particles.GetComponent<ParticleSystemRenderer>();
            renderer.sharedMaterial = MegaronFxSprites.Smoke;
            renderer.renderMode = ParticleSystemRenderMode.Billboard;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            g.SetActive(true); particles.Play();
        }
        void Update() {
            age += Time.deltaTime;
            // The smoke follows the anchor only during the 0.55 s emission window, and only if the
            // anchor still exists.
            if (anchor && age < 0.55f) transform.SetPositionAndRotation(anchor.position, anchor.rotation);
            if (age >= 0.55f && particles.isEmitting)
                particles.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            // 3.3 s is past the 0.55 s emission time plus the 2.6 s longest lifetime, so every
            // particle has finished.
            if (age > 3.3f) Destroy(gameObject);
        }
    }
}
