// Stand-in for the Unity engine (UnityEngine): particle systems; live particles are simulated as data (nothing is drawn).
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

    // The modules are views: setting a member on a module copy changes the system.
    public sealed class ParticleSystem : Component
    {
        float m_Duration = 5f;
        bool m_Loop = true;
        internal bool m_PlayOnAwake = true, m_EmissionOn = true;
        ParticleSystemSimulationSpace m_Space;
        int m_MaxParticles = 1000;
        ParticleSystemCullingMode m_Culling;
        MinMaxCurve m_StartLifetime = 5f, m_StartSpeed = 5f, m_StartSize = 1f, m_StartRotation = 0f;
        MinMaxGradient m_StartColor = Color.white;
        MinMaxCurve m_RateOverTime = 10f, m_RateOverDistance = 0f;
        bool m_ShapeOn = true;
        ParticleSystemShapeType m_ShapeType;
        float m_Angle = 25f, m_Radius = 1f;
        bool m_SizeOn, m_ColorOn, m_VelocityOn;
        MinMaxCurve m_Size = 1f, m_VelocityX = 0f, m_VelocityY = 0f, m_VelocityZ = 0f;
        MinMaxGradient m_Color = Color.white;
        ParticleSystemSimulationSpace m_VelocitySpace;

        List<Particle> m_Particles = new List<Particle>();
        bool m_Playing, m_Emitting, m_HasLast;
        float m_Time, m_TimeDue, m_DistanceDue;
        Vector3 m_Last;
        uint m_Random = 1;
        static uint s_Seeds;

        static ParticleSystem() { StandInLoop.Resetting += () => s_Seeds = 0; }

        // The engine gives every particle system its renderer.
        public ParticleSystem() { gameObject.AddComponent<ParticleSystemRenderer>(); }

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);
        public VelocityOverLifetimeModule velocityOverLifetime => new VelocityOverLifetimeModule(this);

        public bool useAutoRandomSeed { get; set; } = true;
        public uint randomSeed { get; set; }
        public bool isPlaying => m_Playing;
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
            m_Particles = particles.Take(Mathf.Min(size, m_MaxParticles)).Where(p => p.remainingLifetime > 0f).ToList();

        IEnumerable<ParticleSystem> Family(bool withChildren) => withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };

        void OnEnable() { if (m_PlayOnAwake) Play(false); }

        // Live particles age and move (velocity plus velocity over lifetime) and expire; while emitting, the system
        // emits at rateOverTime and per metre moved at rateOverDistance, and a non-looping one stops after its duration.
        void Update()
        {
            float dt = Time.deltaTime;
            for (int i = 0; i < m_Particles.Count; i++)
            {
                var p = m_Particles[i];
                p.remainingLifetime -= dt;
                var v = p.velocity;
                if (m_VelocityOn)
                {
                    float age = 1f - p.remainingLifetime / Mathf.Max(p.startLifetime, 1e-6f), r = Unit(p.randomSeed);
                    var extra = new Vector3(m_VelocityX.Evaluate(age, r), m_VelocityY.Evaluate(age, r), m_VelocityZ.Evaluate(age, r));
                    if (m_VelocitySpace != m_Space) extra = m_VelocitySpace == ParticleSystemSimulationSpace.Local ? transform.rotation * extra : Quaternion.Inverse(transform.rotation) * extra;
                    v += extra;
                }
                p.position += v * dt;
                m_Particles[i] = p;
            }
            m_Particles.RemoveAll(p => p.remainingLifetime <= 0f);
            if (m_Emitting)
            {
                m_Time += dt;
                float t = m_Loop ? m_Time % m_Duration / m_Duration : Mathf.Clamp01(m_Time / m_Duration);
                var here = transform.position;
                if (m_EmissionOn)
                {
                    m_TimeDue += m_RateOverTime.Evaluate(t, Random()) * dt;
                    if (m_HasLast) m_DistanceDue += m_RateOverDistance.Evaluate(t, Random()) * Vector3.Distance(here, m_Last);
                    int n = (int)m_TimeDue + (int)m_DistanceDue;
                    m_TimeDue -= (int)m_TimeDue; m_DistanceDue -= (int)m_DistanceDue;
                    Emit(n);
                }
                m_Last = here; m_HasLast = true;
                if (!m_Loop && m_Time >= m_Duration) m_Emitting = false;
            }
            if (!m_Emitting && m_Particles.Count == 0) m_Playing = false;
        }

        void Spawn(EmitParams e)
        {
            if (m_Particles.Count >= m_MaxParticles) return;
            float t = Mathf.Clamp01(m_Time / m_Duration);
            Vector3 pos = Vector3.zero, dir = Vector3.forward;
            if (m_ShapeOn && m_ShapeType == ParticleSystemShapeType.Sphere) { dir = Direction(); pos = dir * m_Radius * Random(); }
            else if (m_ShapeOn)
            {
                // A cone along +Z: from a disc of the radius, leaning outward up to the angle at the rim.
                float around = Random() * 2f * Mathf.PI, reach = Mathf.Sqrt(Random()), lean = m_Angle * Mathf.Deg2Rad * reach;
                var d = new Vector3(Mathf.Cos(around), Mathf.Sin(around), 0f);
                pos = d * m_Radius * reach;
                dir = d * Mathf.Sin(lean) + Vector3.forward * Mathf.Cos(lean);
            }
            var v = dir * m_StartSpeed.Evaluate(t, Random());
            if (m_Space == ParticleSystemSimulationSpace.World) { pos = transform.TransformPoint(pos); v = transform.rotation * v; }
            float life = e.m_Lifetime ?? m_StartLifetime.Evaluate(t, Random());
            var p = new Particle
            {
                position = e.m_Position ?? pos, velocity = e.m_Velocity ?? v, startColor = e.m_Color ?? m_StartColor.Evaluate(Random()),
                rotation = m_StartRotation.Evaluate(t, Random()) * Mathf.Rad2Deg, startLifetime = life, remainingLifetime = life, randomSeed = Next(),
            };
            p.startSize = e.m_Size ?? m_StartSize.Evaluate(t, Random());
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
            public float startSize { get => startSize3D.x; set => startSize3D = new Vector3(value, value, value); }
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

        public struct MainModule
        {
            readonly ParticleSystem s;
            internal MainModule(ParticleSystem s) { this.s = s; }
            public float duration { get => s.m_Duration; set => s.m_Duration = Mathf.Max(0.05f, value); }
            public bool loop { get => s.m_Loop; set => s.m_Loop = value; }
            public bool playOnAwake { get => s.m_PlayOnAwake; set => s.m_PlayOnAwake = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => s.m_Space; set => s.m_Space = value; }
            public int maxParticles { get => s.m_MaxParticles; set => s.m_MaxParticles = Mathf.Max(0, value); }
            public ParticleSystemCullingMode cullingMode { get => s.m_Culling; set => s.m_Culling = value; }
            public MinMaxCurve startLifetime { get => s.m_StartLifetime; set => s.m_StartLifetime = value; }
            public MinMaxCurve startSpeed { get => s.m_StartSpeed; set => s.m_StartSpeed = value; }
            public MinMaxCurve startSize { get => s.m_StartSize; set => s.m_StartSize = value; }
            public MinMaxCurve startRotation { get => s.m_StartRotation; set => s.m_StartRotation = value; }
            public MinMaxGradient startColor { get => s.m_StartColor; set => s.m_StartColor = value; }
        }

        public struct EmissionModule
        {
            readonly ParticleSystem s;
            internal EmissionModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.m_EmissionOn; set => s.m_EmissionOn = value; }
            public MinMaxCurve rateOverTime { get => s.m_RateOverTime; set => s.m_RateOverTime = value; }
            public MinMaxCurve rateOverDistance { get => s.m_RateOverDistance; set => s.m_RateOverDistance = value; }
        }

        public struct ShapeModule
        {
            readonly ParticleSystem s;
            internal ShapeModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.m_ShapeOn; set => s.m_ShapeOn = value; }
            public ParticleSystemShapeType shapeType { get => s.m_ShapeType; set => s.m_ShapeType = value; }
            public float angle { get => s.m_Angle; set => s.m_Angle = value; }
            public float radius { get => s.m_Radius; set => s.m_Radius = value; }
        }

        public struct SizeOverLifetimeModule
        {
            readonly ParticleSystem s;
            internal SizeOverLifetimeModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.m_SizeOn; set => s.m_SizeOn = value; }
            public MinMaxCurve size { get => s.m_Size; set => s.m_Size = value; }
        }

        public struct ColorOverLifetimeModule
        {
            readonly ParticleSystem s;
            internal ColorOverLifetimeModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.m_ColorOn; set => s.m_ColorOn = value; }
            public MinMaxGradient color { get => s.m_Color; set => s.m_Color = value; }
        }

        public struct VelocityOverLifetimeModule
        {
            readonly ParticleSystem s;
            internal VelocityOverLifetimeModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.m_VelocityOn; set => s.m_VelocityOn = value; }
            public ParticleSystemSimulationSpace space { get => s.m_VelocitySpace; set => s.m_VelocitySpace = value; }
            public MinMaxCurve x { get => s.m_VelocityX; set => s.m_VelocityX = value; }
            public MinMaxCurve y { get => s.m_VelocityY; set => s.m_VelocityY = value; }
            public MinMaxCurve z { get => s.m_VelocityZ; set => s.m_VelocityZ = value; }
        }
    }
}
