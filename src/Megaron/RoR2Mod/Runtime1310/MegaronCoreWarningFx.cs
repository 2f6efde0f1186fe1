/*
 * Shows a damaged core's warning state at one owner's body: a smoke plume, plus an alarm, electric
 * arcs and sparks at Critical tier. Refresh is called for each warning message. It creates the
 * smoke and material on first use, the arcs and sparks on the first Critical message, and sets
 * emission and visibility for the current tier. Update follows the owner's body each frame,
 * animates the arcs and sparks, and calls Stop when messages go stale or the body dies. Stop fades
 * out and destroys the object after a second; OnDestroy frees the alarm and the material made for
 * this instance.
 */
using RoR2;
using UnityEngine;
using UnityEngine.Rendering;

namespace Megaron.RoR2Mod.Runtime1310
{
    public sealed class MegaronCoreWarningFx : MonoBehaviour
    {
        uint owner;
        byte tier;
        float lastSeen, height, sparkBudget;
        ParticleSystem smoke, sparks;
        MegaronAudioVoice alarm;
        LineRenderer[] arcs;
        bool stopped;
        Material material;
        internal bool Stopped { get { return stopped; } }
        internal void Refresh(MegaronCoreMessage message)
        {
            // height scales with the message's Scale, and the effect sits at 0.56 of it above the
            // core position.
            owner = message.Owner; height = message.Scale * 19.664848F;
            lastSeen = Time.time; transform.position = message.Position + Vector3.up * height * .56F;
            // The alarm is released only when the tier changes to something other than Critical,
            // and started below whenever the tier is Critical and no alarm exists.
            if (tier != message.Warning) { tier = message.Warning; if (tier != (byte) MegaronCoreWarning.Critical && alarm) { alarm.Release(); alarm = null; } }
            if (tier == (byte) MegaronCoreWarning.Critical && !alarm) alarm = MegaronAudio.Play("CoreAlarm", transform.position, true, transform, .8F, true, 1F, 0F);
            if (!smoke)
            {
                MegaronFxSprites.Ensure();
                // This instance owns the material and destroys it in OnDestroy.
                material = MegaronFxMaterials.Create("Megaron damaged hull smoke", MegaronFxSprites.Cloud.mainTexture, 3040, false);
                smoke = MegaronCoreParticles.Smoke(transform, material, 1F);
                ParticleSystem.ShapeModule shape = smoke.shape;
                shape.shapeType = ParticleSystemShapeType.Cone;
                shape.radius = height * .14F; shape.angle = 16F;
                // A one-time puff of 12 particles, seeded by owner, so the plume starts visible.
                MegaronCoreParticles.Burst(smoke, 12, transform.position, height * .11F, 1.2F,
                    new Color(.48F, .49F, .52F, .5F), 3F, owner);
            }
            ParticleSystem.EmissionModule emission = smoke.emission; emission.enabled = true;
            emission.rateOverTime = tier == (byte) MegaronCoreWarning.Critical ? 45 : 18;
            ParticleSystem.MainModule main = smoke.main;
            main.startSize = tier == (byte) MegaronCoreWarning.Critical ? height * .2F : height * .12F;
            main.startColor = tier == (byte) MegaronCoreWarning.Critical ? new Color(.2F, .17F, .21F, .7F) : new Color(.55F, .56F, .59F, .48F);
            // Arcs and sparks are built once, on the first Critical refresh, and kept if the tier
            // later drops.
            if (tier == (byte) MegaronCoreWarning.Critical && arcs == null)
            {
                MegaronFx.Prepare(); arcs = new LineRenderer[6];
                for (int i = 0; i < arcs.Length; i++)
                {
                    arcs[i] = MegaronFx.Line(transform, .22F, Color.white, new Color(1F, .15F, .4F));
                    arcs[i].positionCount = 11;
                }
                // Sparks reuse the smoke builder but switch off automatic emission; Update emits
                // them by hand, and the size curve shrinks them to nothing.
                sparks = MegaronCoreParticles.Smoke(transform, MegaronFxSprites.Core, .15F);
                ParticleSystem.EmissionModule sparkEmission = sparks.emission; sparkEmission.enabled = false;
                ParticleSystem.SizeOverLifetimeModule size = sparks.sizeOverLifetime;
                size.size = new ParticleSystem.MinMaxCurve(1F, AnimationCurve.Linear(0F, 1F, 1F, 0F));
            }
            if (arcs != null) foreach (LineRenderer arc in arcs) if (arc) arc.enabled = tier == (byte) MegaronCoreWarning.Critical;
            if (tier != (byte) MegaronCoreWarning.Critical && sparks) sparks.Clear();
        }
        void Update()
        {
            if (stopped) return;
            CharacterBody current = MegaronCoreFx.Body(owner);
            if (current && current.healthComponent && current.healthComponent.alive)
                transform.position = current.corePosition + Vector3.up * height * .56F;
            // Stops after 2 s with no Refresh, or when the owner is found but dead. If the owner
            // can't be found, only the timeout ends the effect.
            if (Time.time - lastSeen > 2F || (current && (!current.healthComponent || !current.healthComponent.alive))) { Stop(); return; }
            if (tier != (byte) MegaronCoreWarning.Critical) return;
            if (arcs != null) for (int i = 0; i < arcs.Length; i++)
            {
                float angle = i * Mathf.PI * 2F / arcs.Length;
                // Each of the 6 arcs runs from the centre to a point on an elliptical ring 0.42
                // height below, spaced 60° apart.
                Vector3 end = transform.position + new Vector3(Mathf.Cos(angle) * height * .48F, -height * .42F, Mathf.Sin(angle) * height * .42F);
                for (int n = 0; n < 11; n++)
                {
                    float t = n / 10F;
                    // The sine envelope keeps both endpoints fixed and bends the middle. The seed
                    // changes 18 times a second, so the arcs flicker at that rate.
                    Vector3 jitter = MegaronCoreParticles.Direction(owner + (uint)(Time.time * 18F), i * 11 + n) * height * .07F * Mathf.Sin(t * Mathf.PI);
                    arcs[i].SetPosition(n, Vector3.Lerp(transform.position, end, t) + jitter);
                }
            }
            if (sparks)
            {
                // Emits 35 sparks per second, with the fraction carried over. At 60 fps that is
                // about 0.58 a frame, so roughly one spark every other frame.
                sparkBudget += Time.deltaTime * 35F;
                int count = (int) sparkBudget; sparkBudget -= count;
                if (count > 0) MegaronCoreParticles.Burst(sparks, count, transform.position, height * .025F, height * .7F,
                    new Color(1F, .75F, .95F, 1F), .65F, owner + (uint)(Time.time * 100F));
            }
        }
        /// <summary>
        /// Calling it again does nothing.
        /// </summary>
        internal void Stop()
        {
            if (stopped) return;
            stopped = true; if (alarm) alarm.Release();
            if (arcs != null) foreach (LineRenderer arc in arcs) if (arc) arc.enabled = false;
            if (sparks) sparks.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            if (smoke)
            {
                ParticleSystem.EmissionModule emission = smoke.emission; emission.enabled = false;
                ParticleSystem.Particle[] particles = new ParticleSystem.Particle[smoke.particleCount];
                int count = smoke.GetParticles(particles);
                // Caps each remaining smoke particle's life at 0.65 s, so the plume fades before
                // the object is destroyed 1 s later.
                for (int i = 0; i < count; i++) particles[i].remainingLifetime = Mathf.Min(particles[i].remainingLifetime, .65F);
                smoke.SetParticles(particles, count);
            }
            Destroy(gameObject, 1F);
        }
        void OnDestroy() { if (alarm) alarm.Release(); if (material) Destroy(material); }
    }
}
