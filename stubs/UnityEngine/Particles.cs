// Stand-in for the Unity engine (UnityEngine): particle systems; live particles are simulated as data (nothing is drawn).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum ParticleSystemCullingMode { Automatic, AlwaysSimulate }
    public enum ParticleSystemRenderMode { Billboard }
    public enum ParticleSystemShapeType { Cone, Sphere }
    public enum ParticleSystemSimulationSpace { Local, World }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }

    public sealed class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
    }

    // The modules hold the system's settings: a module read from the system is its own, so setting a member on it changes the system.
    public sealed class ParticleSystem : Component
    {
        List<Particle> m_Particles = new List<Particle>();
        bool m_Playing, m_Emitting, m_HasLast;
        float m_Time, m_TimeDue, m_DistanceDue;
        Vector3 m_Last;
        uint m_Random = 1;
        static uint s_Seeds;

        static ParticleSystem() { StandInLoop.Resetting += () => s_Seeds = 0; }

        // The engine gives every particle system its renderer.
        public ParticleSystem() { gameObject.AddComponent<ParticleSystemRenderer>(); }

        public MainModule main { get; } = new MainModule();
        public EmissionModule emission { get; } = new EmissionModule();
        public ShapeModule shape { get; } = new ShapeModule();
        /// <summary>
        /// Size and color over lifetime are stored but never applied to particles here; Unity
        /// scales and tints each particle over its life when these modules are enabled.
        /// </summary>
        public SizeOverLifetimeModule sizeOverLifetime { get; } = new SizeOverLifetimeModule();
        public ColorOverLifetimeModule colorOverLifetime { get; } = new ColorOverLifetimeModule();
        public VelocityOverLifetimeModule velocityOverLifetime { get; } = new VelocityOverLifetimeModule();

        public bool useAutoRandomSeed { get; set; } = true;
        public uint randomSeed { get; set; }
        public bool isEmitting => m_Emitting;
        public int particleCount => m_Particles.Count;

        public void Play(bool withChildren = true)
        {
            foreach (var s in Family(withChildren))
            {
                if (!s.m_Playing) s.m_Random = (s.useAutoRandomSeed ? unchecked(++s_Seeds * 2654435761u) : s.randomSeed) ^ 0x9E3779B9u | 1u;
                if (!s.m_Emitting) { s.m_Time = s.m_TimeDue = s.m_DistanceDue = 0f; s.m_HasLast = false; }
                s.m_Playing = s.m_Emitting = true;
            }
        }

        public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
        {
            foreach (var s in Family(withChildren))
            {
                s.m_Playing = s.m_Emitting = false;
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) s.m_Particles.Clear();
            }
        }

        public void Clear(bool withChildren = true) { foreach (var s in Family(withChildren)) s.m_Particles.Clear(); }

        public void Emit(int count) { for (int i = 0; i < count; i++) Spawn(default); }
        public void Emit(EmitParams emitParams, int count) { for (int i = 0; i < count; i++) Spawn(emitParams); }

        public int GetParticles(Particle[] particles)
        {
            int n = Mathf.Min(particles.Length, m_Particles.Count);
            m_Particles.CopyTo(0, particles, 0, n);
            return n;
        }

        public void SetParticles(Particle[] particles, int size) =>
            m_Particles = particles.Take(Mathf.Min(size, main.maxParticles)).Where(p => p.remainingLifetime > 0f).ToList();

        IEnumerable<ParticleSystem> Family(bool withChildren) => withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };

        void OnEnable() { if (main.playOnAwake) Play(false); }

        // Live particles age and move (velocity plus velocity over lifetime) and expire; while emitting, the system
        // emits at rateOverTime and per metre moved at rateOverDistance, and a non-looping one stops after its duration.
        void Update()
        {
            float dt = Time.deltaTime;
            var vol = velocityOverLifetime;
            for (int i = 0; i < m_Particles.Count; i++)
            {
                var p = m_Particles[i];
                p.remainingLifetime -= dt;
                var v = p.velocity;
                if (vol.enabled)
                {
                    float age = 1f - p.remainingLifetime / Mathf.Max(p.startLifetime, 1e-6f), r = Unit(p.randomSeed);
                    var extra = new Vector3(vol.x.Evaluate(age, r), vol.y.Evaluate(age, r), vol.z.Evaluate(age, r));
                    if (vol.space != main.simulationSpace) extra = vol.space == ParticleSystemSimulationSpace.Local ? transform.rotation * extra : Quaternion.Inverse(transform.rotation) * extra;
                    v += extra;
                }
                p.position += v * dt;
                m_Particles[i] = p;
            }
            m_Particles.RemoveAll(p => p.remainingLifetime <= 0f);
            if (m_Emitting)
            {
                m_Time += dt;
                float duration = main.duration, t = main.loop ? m_Time % duration / duration : Mathf.Clamp01(m_Time / duration);
                var here = transform.position;
                if (emission.enabled)
                {
                    m_TimeDue += emission.rateOverTime.Evaluate(t, Random()) * dt;
                    if (m_HasLast) m_DistanceDue += emission.rateOverDistance.Evaluate(t, Random()) * Vector3.Distance(here, m_Last);
                    int n = (int)m_TimeDue + (int)m_DistanceDue;
                    m_TimeDue -= (int)m_TimeDue; m_DistanceDue -= (int)m_DistanceDue;
                    Emit(n);
                }
                m_Last = here; m_HasLast = true;
                if (!main.loop && m_Time >= duration) m_Emitting = false;
            }
            if (!m_Emitting && m_Particles.Count == 0) m_Playing = false;
        }

        void Spawn(EmitParams e)
        {
            if (m_Particles.Count >= main.maxParticles) return;
            float t = Mathf.Clamp01(m_Time / main.duration);
            Vector3 pos = Vector3.zero, dir = Vector3.forward;
            if (shape.enabled && shape.shapeType == ParticleSystemShapeType.Sphere) { dir = Direction(); pos = dir * shape.radius * Random(); }
            else if (shape.enabled)
            {
                // A cone along +Z: from a disc of the radius, leaning outward up to the angle at the rim.
                float around = Random() * 2f * Mathf.PI, reach = Mathf.Sqrt(Random()), lean = shape.angle * Mathf.Deg2Rad * reach;
                var d = new Vector3(Mathf.Cos(around), Mathf.Sin(around), 0f);
                pos = d * shape.radius * reach;
                dir = d * Mathf.Sin(lean) + Vector3.forward * Mathf.Cos(lean);
            }
            var v = dir * main.startSpeed.Evaluate(t, Random());
            if (main.simulationSpace == ParticleSystemSimulationSpace.World) { pos = transform.TransformPoint(pos); v = transform.rotation * v; }
            float life = e.m_Lifetime ?? main.startLifetime.Evaluate(t, Random());
            var p = new Particle
            {
                position = e.m_Position ?? pos, velocity = e.m_Velocity ?? v, startColor = e.m_Color ?? main.startColor.Evaluate(Random()),
                rotation = main.startRotation.Evaluate(t, Random()) * Mathf.Rad2Deg, startLifetime = life, remainingLifetime = life, randomSeed = Next(),
                startSize3D = Vector3.one * (e.m_Size ?? main.startSize.Evaluate(t, Random())),
            };
            if (life > 0f) m_Particles.Add(p);
        }

        uint Next() { m_Random ^= m_Random << 13; m_Random ^= m_Random >> 17; m_Random ^= m_Random << 5; return m_Random; }
        float Random() => (Next() >> 8) / 16777216f;
        static float Unit(uint seed) => (unchecked(seed * 2654435761u) >> 8) / 16777216f;
        Vector3 Direction()
        {
            float z = Random() * 2f - 1f, around = Random() * 2f * Mathf.PI, r = Mathf.Sqrt(1f - z * z);
            return new Vector3(Mathf.Cos(around) * r, Mathf.Sin(around) * r, z);
        }

        public struct Particle
        {
            public Vector3 position, velocity, startSize3D;
            public Color startColor;
            public float rotation, startLifetime, remainingLifetime;
            public uint randomSeed;
        }

        // Each member that is set overrides the system's own value for the emitted particles.
        public struct EmitParams
        {
            internal Vector3? m_Position, m_Velocity;
            internal float? m_Size, m_Lifetime;
            internal Color? m_Color;
            public Vector3 position { get => m_Position ?? default; set => m_Position = value; }
            public Vector3 velocity { get => m_Velocity ?? default; set => m_Velocity = value; }
            public float startSize { get => m_Size ?? 0f; set => m_Size = value; }
            public float startLifetime { get => m_Lifetime ?? 0f; set => m_Lifetime = value; }
            public Color startColor { get => m_Color ?? default; set => m_Color = value; }
        }

        // A constant, a random value between two constants, or a curve over the normalized time times a multiplier.
        public struct MinMaxCurve
        {
            float m_Min, m_Max, m_Multiplier;
            AnimationCurve m_Curve;
            public MinMaxCurve(float constant) : this(constant, constant) { }
            public MinMaxCurve(float min, float max) { m_Min = min; m_Max = max; m_Multiplier = 1f; m_Curve = null; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) { m_Min = m_Max = 0f; m_Multiplier = multiplier; m_Curve = curve; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
            internal float Evaluate(float time, float random) => m_Curve != null ? m_Curve.Evaluate(time) * m_Multiplier : Mathf.LerpUnclamped(m_Min, m_Max, random);
        }

        public struct MinMaxGradient
        {
            Color m_Color;
            Gradient m_Gradient;
            public MinMaxGradient(Color color) { m_Color = color; m_Gradient = null; }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient { m_Color = Color.white, m_Gradient = gradient };
            internal Color Evaluate(float time) => m_Gradient != null ? m_Gradient.Evaluate(time) : m_Color;
        }

        [Serializable]
        public sealed class MainModule
        {
            float m_Duration = 5f;
            int m_MaxParticles = 1000;
            public float duration { get => m_Duration; set => m_Duration = Mathf.Max(0.05f, value); }
            public bool loop { get; set; } = true;
            public bool playOnAwake { get; set; } = true;
            public ParticleSystemSimulationSpace simulationSpace { get; set; }
            public int maxParticles { get => m_MaxParticles; set => m_MaxParticles = Mathf.Max(0, value); }
            /// <summary>
            /// cullingMode is never read in this stub, so it pauses nothing, while Unity's
            /// Automatic mode may pause a system that is out of view.
            /// </summary>
            public ParticleSystemCullingMode cullingMode { get; set; }
            public MinMaxCurve startLifetime { get; set; } = 5f;
            public MinMaxCurve startSpeed { get; set; } = 5f;
            public MinMaxCurve startSize { get; set; } = 1f;
            public MinMaxCurve startRotation { get; set; } = 0f;
            public MinMaxGradient startColor { get; set; } = Color.white;
        }

        [Serializable]
        public sealed class EmissionModule
        {
            public bool enabled { get; set; } = true;
            public MinMaxCurve rateOverTime { get; set; } = 10f;
            public MinMaxCurve rateOverDistance { get; set; } = 0f;
        }

        [Serializable]
        public sealed class ShapeModule
        {
            public bool enabled { get; set; } = true;
            public ParticleSystemShapeType shapeType { get; set; }
            public float angle { get; set; } = 25f;
            public float radius { get; set; } = 1f;
        }

        [Serializable]
        public sealed class SizeOverLifetimeModule
        {
            public bool enabled { get; set; }
            public MinMaxCurve size { get; set; } = 1f;
        }

        [Serializable]
        public sealed class ColorOverLifetimeModule
        {
            public bool enabled { get; set; }
            public MinMaxGradient color { get; set; } = Color.white;
        }

        [Serializable]
        public sealed class VelocityOverLifetimeModule
        {
            public bool enabled { get; set; }
            public ParticleSystemSimulationSpace space { get; set; }
            public MinMaxCurve x { get; set; } = 0f;
            public MinMaxCurve y { get; set; } = 0f;
            public MinMaxCurve z { get; set; } = 0f;
        }
    }
}
