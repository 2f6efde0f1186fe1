/*
 * Builds and drives the core's particle effects. Smoke makes a looping, world-space plume that
 * rises from a cone under a parent transform. Burst emits individual particles by hand, and
 * Direction turns a seed and index into repeatable directions through MegaronRules.LightningHash,
 * so the same seed gives the same spray.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace Megaron.RoR2Mod.Runtime1310
{
    internal static class MegaronCoreParticles
    {
        internal static ParticleSystem Smoke(Transform parent, Material material, float scale)
        {
            // The object starts inactive and the system stopped, and both are configured before
            // SetActive and Play at the end.
            GameObject systemObject = new GameObject("Core smoke plume"); systemObject.SetActive(false);
            systemObject.transform.SetParent(parent, false);
            ParticleSystem particles = systemObject.AddComponent<ParticleSystem>(); particles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            ParticleSystem.MainModule main = particles.main;
            // World simulation space leaves already-emitted smoke behind when the parent moves.
            main.loop = true; main.playOnAwake = false; main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = 768; main.cullingMode = ParticleSystemCullingMode.AlwaysSimulate;
            main.startLifetime = new ParticleSystem.MinMaxCurve(3.5F, 5.5F);
            main.startSpeed = new ParticleSystem.MinMaxCurve(2F * scale, 4F * scale);
            main.startSize = scale; main.startColor = new Color(.25F, .2F, .25F, .3F);
            ParticleSystem.ShapeModule shape = particles.shape;
            shape.shapeType = ParticleSystemShapeType.Cone; shape.angle = 18F; shape.radius = scale * .8F;
            // Euler(-90, 0, 0) turns the cone's local +Z emission axis to the parent's +Y, so the
            // plume rises.
            systemObject.transform.localRotation = Quaternion.Euler(-90F, 0F, 0F);
            ParticleSystem.SizeOverLifetimeModule size = particles.sizeOverLifetime; size.enabled = true;
            // Each particle grows from 0.6× to 4× its start size over its life.
            size.size = new ParticleSystem.MinMaxCurve(1F, AnimationCurve.Linear(0F, .6F, 1F, 4F));
            ParticleSystem.ColorOverLifetimeModule color = particles.colorOverLifetime; color.enabled = true;
            Gradient gradient = new Gradient();
            // The colour keys stay white, so startColor gives the tint. Alpha fades in by 12% of
            // life, falls to 0.65 at 60%, and reaches 0 at the end.
            gradient.SetKeys(new[] { new GradientColorKey(Color.white, 0F), new GradientColorKey(Color.white, 1F) },
                new[] { new GradientAlphaKey(0F, 0F), new GradientAlphaKey(1F, .12F), new GradientAlphaKey(.65F, .6F), new GradientAlphaKey(0F, 1F) });
            color.color = gradient;
            ParticleSystemRenderer renderer = particles.GetComponent<ParticleSystemRenderer>();
            renderer.sharedMaterial = material; renderer.renderMode = ParticleSystemRenderMode.Billboard;
            systemObject.SetActive(true); particles.Play();
            return particles;
        }
        internal static void Burst(ParticleSystem particles, int count, Vector3 position, float size, float speed, Color tint, float lifetime, uint seed)
        {
            for (int i = 0; i < count; i++)
            {
                // The +1000 and +2000 index offsets keep the angle, height and jitter hashes apart
                // for the same particle.
                Vector3 direction = Direction(seed, i); float jitter = MegaronRules.LightningHash(seed, i + 2000);
                // If jitter lies in 0..1, the factors work out to speed 0.3–1.0×, size 0.55–1.35×
                // and lifetime 0.7–1.0×.
                ParticleSystem.EmitParams emit = new ParticleSystem.EmitParams { position = position, velocity = direction * speed * (.3F + jitter * .7F),
                    startSize = size * (.55F + jitter * .8F), startColor = tint, startLifetime = lifetime * (.7F + jitter * .3F) };
                particles.Emit(emit, 1);
            }
        }
        internal static Vector3 Direction(uint seed, int i)
        {
            // Taking z evenly in [-1, 1] and an even angle gives directions spread evenly over the
            // unit sphere.
            float z = MegaronRules.LightningHash(seed, i) * 2F - 1F, angle = MegaronRules.LightningHash(seed, i + 1000) * Mathf.PI * 2F;
            // Max guards against a slightly negative value from rounding when |z| is 1.
            float radius = Mathf.Sqrt(Mathf.Max(0F, 1F - z * z));
            return new Vector3(Mathf.Cos(angle) * radius, z, Mathf.Sin(angle) * radius);
        }
    }
}
