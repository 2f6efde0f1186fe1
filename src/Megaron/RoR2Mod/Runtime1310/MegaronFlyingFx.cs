/*
 * Animates one flying shell and the trail it leaves. Begin builds child objects for two shell mesh
 * sections, two camera-facing sprites, three particle emitters and three line traces, then starts
 * a looping whistle. Update must not run before Begin, because a null message makes it return.
 * While flying, Update advances age, places the shell at MegaronShellFlight.At, re-aligns the
 * child objects and redraws each trace from past positions. Flight ends either when age reaches
 * message.Life or when EndFlight is called with an impact point. That hides the shell, stops the
 * emitters, releases the whistle and reports MegaronFx.EndFlying, after which the object fades its
 * traces and destroys itself once the smoke lifetime has passed.
 */
using UnityEngine;

namespace Megaron.RoR2Mod.Runtime1310
{
    public sealed class MegaronFlyingFx : MonoBehaviour
    {
        /// <summary>
        /// Each trace samples 49 points, which is 48 equal steps reaching back over shellTraceLife
        /// seconds.
        /// </summary>
        private const int TracePoints = 49;
        private MegaronFxMessage message;
        private MeshRenderer redCore, coreVeil, headHalo, plumeShell;
        private ParticleSystem head, wake, smoke;
        private LineRenderer[] traces;
        /// <summary>
        /// age counts seconds of flight, and tailAge counts seconds since the flight ended.
        /// </summary>
        private float age, tailAge;
        private bool ended;
        private Vector3 shellUp;
        private MegaronAudioVoice whistle;

        internal void Begin(MegaronFxMessage m, Vector3 up)
        {
            MegaronFxSprites.Ensure(); message = m; transform.position = m.Position;
            // An up vector close to zero falls back to world up, so LookRotation always has a
            // usable hint.
            var p = MegaronFxPlan.Data; shellUp = up.sqrMagnitude > 0.001f ? up : Vector3.up;
            // Converts plan sizes, given relative to shellCoreDiameter, to the profile width; Max
            // keeps a zero diameter from dividing by zero.
            float coreScale = MegaronShellProfile.Width / Mathf.Max(0.01f, p.shellCoreDiameter);
            redCore = Section("Full barrel-section red shell", new Color(3f, 0.025f, 0.015f, 1f), 1f);
            // The veil is drawn 4.5% larger than the red core so that it encloses it.
            coreVeil = Section("Thin white veil over barrel-section shell", new Color(1f, 1f, 1f, 0.075f), 1.045f);
            headHalo = MegaronFxSprites.Sprite(transform, "White head glow", MegaronFxSprites.Halo, new Color(1f, 1f, 1f, .20f));
            headHalo.transform.localScale = Vector3.one * MegaronShellProfile.Width * p.shellHeadHaloScale;
            plumeShell = MegaronFxSprites.Sprite(transform, "Irregular white smoke envelope", MegaronFxSprites.Cloud,
                new Color(2.8f, 2.8f, 2.8f, 0.76f));
            plumeShell.transform.localScale = Vector3.one * MegaronShellProfile.Width * 3.6f;
            // The head emitter works in local space and emits over time, so its smoke stays
            // wrapped around the shell. Seeding from the Id gives the same pattern for the same
            // shell.
            head = Emitter("Flashing white smoke around red shell", true, MegaronShellProfile.Width * 2.1f,
                MegaronShellProfile.Width * 3.5f, .075f, .16f, 0f, p.shellHeadEmissionPerSecond,
                new Color(1.8f, 1.8f, 1.8f, .88f), false, m.Id + 1);
            // The wake works in world space and emits per meter, so trail density follows the
            // distance flown, not the frame rate.
            wake = Emitter("Dense white pink cannon wake", false, p.shellParticleSizeMin * coreScale, p.shellParticleSizeMax * coreScale,
                p.shellParticleLifetime * .65f, p.shellParticleLifetime, p.shellEmissionPerMeter, 0f, Color.white, false, m.Id + 2);
            // Half a shell length back puts the wake at the shell's tail, and smoke copies this
            // position.
            wake.transform.localPosition = Vector3.back * (MegaronShellProfile.Length * .5f);
            smoke = Emitter("Soft white outer wake", false, MegaronShellProfile.Width * .9f, MegaronShellProfile.Width * 1.8f,
                p.shellSmokeLifetime * .7f, p.shellSmokeLifetime, .4f, 0f, new Color(.9f, .9f, .94f, .38f), true, m.Id + 3);
            smoke.transform.localPosition = wake.transform.localPosition;
            traces = new LineRenderer[3];
            for (int i = 0; i < traces.Length; i++)
            {
                // Trace 0 is the full-width center line, and the two side traces are 55% as wide.
                traces[i] = MegaronFx.Line(transform, p.shellTraceWidth * coreScale * (i == 0 ? 1f : .55f),
                    new Color(2f, .1f, .08f, .85f), new Color(1f, 0f, .03f, 0f));
                traces[i].positionCount = TracePoints;
                var gradient = new Gradient();
                gradient.SetKeys(new[] { new GradientColorKey(new Color(1f, .7f, .75f), 0f),
                    new GradientColorKey(new Color(1f, .03f, .02f), .16f), new GradientColorKey(new Color(.7f, 0f, .02f), 1f) },
                    new[] { new GradientAlphaKey(.85f, 0f), new GradientAlphaKey(.55f, .35f), new GradientAlphaKey(0f, 1f) });
                traces[i].colorGradient = gradient;
                // Every point starts at the tail position so no stray segment is drawn before the
                // first Update.
                for (int j = 0; j < TracePoints; j++) traces[i].SetPosition(j, TraceAt(0f));
            }
            AlignBillboards();
            // The whistle is attached to the transform, and Update starts a new one if this one is
            // gone.
            whistle = MegaronAudio.Play("ShellWhistle", m.Position, true, transform, 0.65f, false, 1f, 0f);
        }

        private MeshRenderer Section(string name, Color color, float scale)
        {
            MegaronShellProfile.EnsureMesh();
            var o = new GameObject(name); o.transform.SetParent(transform, false);
            o.transform.localScale = Vector3.one * MegaronConfig.EffectiveScale * scale;
            var f = o.AddComponent<MeshFilter>(); f.sharedMesh = MegaronShellProfile.Mesh;
            var r = o.AddComponent<MeshRenderer>(); r.sharedMaterial = MegaronFx.Glow;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; r.receiveShadows = false;
            MegaronFx.Tint(r, color); return r;
        }
        private ParticleSystem Emitter(string name, bool local, float sizeMin, float sizeMax, float lifeMin, float lifeMax,
            float perMeter, float perSecond, Color color, bool grey, uint seed)
        {
            // Configured while inactive and stopped with clear, so nothing plays with default
            // settings before the object is activated at the end.
            var o = new GameObject(name); o.SetActive(false); o.transform.SetParent(transform, false);
            var ps = o.AddComponent<ParticleSystem>(); ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            ps.useAutoRandomSeed = false; ps.randomSeed = seed;
            var main = ps.main; main.playOnAwake = false; main.loop = true; main.duration = 8f;
            main.simulationSpace = local ? ParticleSystemSimulationSpace.Local : ParticleSystemSimulationSpace.World;
            main.startLifetime = new ParticleSystem.MinMaxCurve(lifeMin, lifeMax);
            main.startSize = new ParticleSystem.MinMaxCurve(sizeMin, sizeMax);
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            // Local head particles stay on the shell, while world wake particles drift slowly at
            // 0.1 to 0.6.
            main.startSpeed = local ? new ParticleSystem.MinMaxCurve(0f) : new ParticleSystem.MinMaxCurve(0.1f, 0.6f);
            // AlwaysSimulate keeps the trail advancing while it is off screen.
            main.startColor = color; main.maxParticles = local ? 64 : 1024; main.cullingMode = ParticleSystemCullingMode.AlwaysSimulate;
            var e = ps.emission; e.rateOverTime = perSecond; e.rateOverDistance = perMeter;
            var shape = ps.shape; shape.enabled = true; shape.shapeType = ParticleSystemShapeType.Sphere; shape.radius = local ? .04f : .12f;
            var size = ps.sizeOverLifetime; size.enabled = true;
            // Size starts at 0.8 of the start size for local emitters or 0.35 otherwise, reaches
            // full size at 22% of life, then grows to 1.9 for grey smoke or 1.5 for the rest.
            size.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(new Keyframe(0f, local ? .8f : .35f),
                new Keyframe(.22f, 1f), new Keyframe(1f, grey ? 1.9f : 1.5f)));
            var col = ps.colorOverLifetime; col.enabled = true; var g = new Gradient();
            g.SetKeys(grey
                ? new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(new Color(.65f, .65f, .7f), 1f) }
                : new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, .48f), new GradientColorKey(new Color(.85f, .85f, .9f), 1f) },
                new[] { new GradientAlphaKey(local ? .55f : (grey ? .9f : .65f), 0f),
                    new GradientAlphaKey(local ? .3f : (grey ? .58f : .2f), .5f), new GradientAlphaKey(0f, 1f) });
            col.color = g;
            var r = ps.GetComponent<ParticleSystemRenderer>(); r.sharedMaterial = grey ? MegaronFxSprites.Smoke : MegaronFxSprites.Cloud;
            r.renderMode = ParticleSystemRenderMode.Billboard; r.sortingOrder = 1;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; r.receiveShadows = false;
            // The local emitter puts out 3 particles at once so the head is visible on the first
            // frame.
            o.SetActive(true); ps.Play(); if (local) ps.Emit(3); return ps;
        }
        private Vector3 At(float t)
        {
            // t is seconds of age along the path from message.Position defined by message.End.
            return MegaronShellFlight.At(message.Position, message.End, t);
        }
        private Vector3 DirectionAt(float t)
        {
            // The direction ignores t and is the same for the whole flight.
            return message.End.normalized;
        }
        private Vector3 TraceAt(float t)
        {
            // Offsetting by half a length makes the traces come from the shell's tail, not its
            // center.
            return At(t) - DirectionAt(t) * (MegaronShellProfile.Length * .5f);
        }
        private void AlignBillboards()
        {
            var direction = DirectionAt(age);
            var up = Vector3.ProjectOnPlane(shellUp, direction);
            // When shellUp is parallel to the flight direction, world forward is used as the up
            // hint instead.
            if (up.sqrMagnitude < 0.001f) up = Vector3.ProjectOnPlane(Vector3.forward, direction);
            transform.rotation = Quaternion.LookRotation(direction, up);
            var camera = MegaronFx.ViewCamera;
            if (camera)
            {
                // Looking along the negative camera forward turns the sprites to face the camera.
                var facing = Quaternion.LookRotation(-camera.transform.forward, camera.transform.up);
                headHalo.transform.rotation = facing;
                // The spin runs at 137 degrees per second plus a per-Id offset of (Id mod 31) × 37
                // degrees, so shells do not turn in step.
                plumeShell.transform.rotation = facing * Quaternion.Euler(0f, 0f, age * 137f + (message.Id % 31 * 37f));
            }
            float pulse = MegaronShellFlight.PlumePulse(age, message.Id);
            // The scale swings around 3.3 widths with the pulse, which replaces the 3.6 set in
            // Begin.
            plumeShell.transform.localScale = Vector3.one * MegaronShellProfile.Width * (3.3f + pulse * .35f);
            MegaronFx.Tint(plumeShell, new Color(2.8f * pulse, 2.8f * pulse, 2.8f * pulse, .6f + .16f * pulse));
        }
        private void Update()
        {
            if (message == null) return;
            // After the end, trace alpha falls linearly over shellTraceLife. Destruction waits
            // 0.05 s past the smoke lifetime so the wake and smoke particles, which were stopped
            // without clearing, can die out.
            if (ended)
            {
                tailAge += Time.deltaTime;
                float a = Mathf.Clamp01(1f - tailAge / MegaronFxPlan.Data.shellTraceLife);
                foreach (var r in traces) MegaronFx.Tint(r, new Color(1f, 1f, 1f, a));
                if (tailAge > MegaronFxPlan.Data.shellSmokeLifetime + .05f) Destroy(gameObject);
                return;
            }
            age += Time.deltaTime;
            // A flight that runs to its full life ends exactly at the path's endpoint.
            if (age >= message.Life) { EndFlight(At(message.Life)); return; }
            if (!whistle) whistle = MegaronAudio.Play("ShellWhistle", transform.position, true, transform, 0.65f, false, 1f, 0f);
            transform.position = At(age);
            AlignBillboards();
            // The side axis is perpendicular to the flight and to world up. A vertical flight
            // gives a zero cross product, so world right is used instead.
            var sideway = Vector3.Cross(message.End.normalized, Vector3.up).normalized;
            if (sideway.sqrMagnitude < .01f) sideway = Vector3.right;
            for (int i = 0; i < traces.Length; i++)
                for (int s = 0; s < TracePoints; s++)
                {
                    // Point s is sampled s × shellTraceLife / 48 seconds in the past, clamped at
                    // 0. With shellTraceLife 0.48, s = 10 looks back 0.1 s, and early in flight
                    // the older points pile up at the start.
                    float time = Mathf.Max(0f, age - s * MegaronFxPlan.Data.shellTraceLife / (TracePoints - 1));
                    // Trace 1 sits 0.3 widths to one side and trace 2 the same distance to the
                    // other.
                    float offset = i == 0 ? 0f : (i == 1 ? -1 : 1) * MegaronShellProfile.Width * .3f;
                    traces[i].SetPosition(s, TraceAt(time) + sideway * offset);
                }
        }
        internal void EndFlight(Vector3 impact)
        {
            // Repeat calls do nothing, so EndFlying is reported once.
            if (ended) return;
            // Projects the impact onto the flight direction and divides by End's length, treating
            // that length as distance per second of age. For example, an impact 100 along a
            // direction with length 50 gives 2 s, clamped to the range 0 to Life.
            float intercepted = Mathf.Clamp(Vector3.Dot(impact - message.Position, message.End.normalized)
                / Mathf.Max(1f, message.End.magnitude), 0f, message.Life);
            // age never moves backward, even when the projected impact lies behind the current
            // position.
            age = Mathf.Max(age, intercepted);
            var sideway = Vector3.Cross(DirectionAt(age), Vector3.up).normalized;
            if (sideway.sqrMagnitude < .01f) sideway = Vector3.right;
            for (int i = 0; i < traces.Length; i++)
                for (int s = 0; s < TracePoints; s++)
                {
                    float time = Mathf.Max(0f, age - s * MegaronFxPlan.Data.shellTraceLife / (TracePoints - 1));
                    float offset = i == 0 ? 0f : (i == 1 ? -1 : 1) * MegaronShellProfile.Width * .3f;
                    // The first point is pinned to the exact impact so the trace meets the hit
                    // point.
                    traces[i].SetPosition(s, (s == 0 ? impact : TraceAt(time)) + sideway * offset);
                }
            ended = true;
            transform.position = impact;
            if (redCore) redCore.enabled = false;
            if (coreVeil) coreVeil.enabled = false;
            if (headHalo) headHalo.enabled = false;
            if (plumeShell) plumeShell.enabled = false;
            // The head smoke vanishes at once, while the wake and smoke only stop emitting so
            // their existing particles fade out.
            if (head) head.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            if (wake) wake.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            if (smoke) smoke.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            if (whistle) whistle.Release();
            MegaronFx.EndFlying(message.Id);
        }

        private void OnDestroy()
        {
            if (whistle) whistle.Release();
            // Destruction before EndFlight still reports the shell's end, and the ended check
            // keeps it from being reported twice.
            if (message != null && !ended) MegaronFx.EndFlying(message.Id);
        }
    }
}
