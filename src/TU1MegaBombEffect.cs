/*
 * Plays a fixed-length explosion effect on a prefab by finding named children, hiding them, and
 * then setting every piece each frame from one time value. Awake caches transforms, renderers,
 * particle systems, lights and audio sources, swaps in generated meshes, and ends with Stop so
 * nothing shows before playback. Play resets the clock and poses time zero; Update advances the
 * clock, calls Animate, starts the second sound once and stops at TU1MegaBombPlan.End. Animate
 * samples TU1MegaBombPlan and writes scales, positions, tints, mesh vertices, particle arrays and
 * light levels, so the visible state depends only on elapsed time and the inspector fields.
 */
using UnityEngine;

[DisallowMultipleComponent]
public sealed class TU1MegaBombEffect : MonoBehaviour
{
    [Header("Playback")]
    public bool playOnStart = true;
    public bool destroyWhenComplete = false;
    /// <summary>
    /// Scales how many of each system's planned particles Animate samples; the count is clamped so
    /// at least one and never more than the planned capacity is used.
    /// </summary>
    [Range(0.1f, 1f)] public float particleDensity = 1f;
    /// <summary>
    /// Passed to SampleParticle on every frame, so the same seed and time give the same particle
    /// layout.
    /// </summary>
    public int particleSeed = 9137;

    [Header("Exactly four early translucent rays")]
    [Range(1f, 10f)] public float rayLifetime = 5.2f;
    [Range(-90f, 90f)] public float rayRotationDegreesPerSecond = 34f;
    [Range(0f, 1f)] public float rayOpacity = 1f;

    [Header("Faint blue pulses around both body sections")]
    [Range(0f, 2f)] public float blueDiskOpacity = 1f;
    [Range(0.2f, 3f)] public float blueDiskRadius = 1f;
    [Header("Audio")]
    [Range(0f, 1f)] public float effectsVolume = 1f;
    /// <summary>
    /// Seconds of elapsed effect time before the second clip starts; it plays at most once per
    /// Play.
    /// </summary>
    public float blastWallSoundDelay = 2.7f;

    Transform _outer, _inner, _collar, _streaks, _ground, _column, _rays;
    Transform[] _caps, _pressure, _blue;
    Renderer[] _capRenderers, _pressureRenderers, _blueRenderers;
    Transform[] _bodyPulses;
    Renderer[] _bodyPulseRenderers;
    Transform[] _bodies;
    Renderer[] _bodyRenderers;
    Mesh[] _bodyMeshes;
    /// <summary>
    /// Per-body vertex scratch arrays sized to each generated mesh, refilled and assigned every
    /// frame so no new arrays are made while playing.
    /// </summary>
    Vector3[][] _bodyPositions;
    Renderer _outerRenderer, _innerRenderer, _collarRenderer, _streakRenderer;
    Renderer _groundRenderer, _columnRenderer, _rayRenderer;
    ParticleSystem[] _systems;
    /// <summary>
    /// One buffer per particle system, sized to its full planned capacity, which is the most
    /// particles Animate can write into it.
    /// </summary>
    ParticleSystem.Particle[][] _buffers;
    Mesh _columnMesh, _rayMesh, _domeMesh;
    Vector3[] _columnPositions, _rayPositions;
    Light[] _lights;
    AudioSource _nuke, _wallSound;
    /// <summary>
    /// One block reused for every renderer; Appearance clears it before each use so one renderer's
    /// values do not carry over to the next.
    /// </summary>
    MaterialPropertyBlock _block;
    bool _playing, _wallPlayed;
    float _time;

    public float Elapsed => _time;
    public bool RaysVisible => _rayRenderer != null && _rayRenderer.enabled;
    public int LiveParticleCount
    {
        get
        {
            // Sums the current particle counts and is zero when the systems are not yet cached.
            int count = 0;
            if (_systems != null)
                foreach (var s in _systems)
                    if (s != null) count += s.particleCount;
            return count;
        }
    }

    Transform Child(string path) => transform.Find(path);
    static Renderer RendererOf(Transform t) => t != null ? t.GetComponent<Renderer>() : null;

    void Awake()
    {
        // Paths are relative to this object; a missing child gives null, and the per-frame code
        // skips null transforms and renderers.
        _outer = Child("Subtype5_A/BLAST_WALL_Outer");
        _inner = Child("Subtype5_B/BLAST_WALL_Inner");
        _collar = Child("Subtype5_A/BLAST_COLLAR");
        _streaks = Child("Subtype5_A/STREAKS");
        _ground = Child("Subtype5_A/Continuous_White_Wave");
        _column = Child("Subtype2/Reconstructed_FlameColumn");
        _rays = Child("Four_Rotating_Rays");
        _caps = new Transform[3]; _capRenderers = new Renderer[3];
        for (int i = 0; i < 3; i++)
        {
            _caps[i] = Child("Subtype2/Late_Expanding_Cap_" + i);
            _capRenderers[i] = RendererOf(_caps[i]);
        }
        _pressure = new Transform[4]; _pressureRenderers = new Renderer[4];
        for (int i = 0; i < 4; i++)
        {
            _pressure[i] = Child("Subtype2/Anchored_Pulse_Disk_" + i);
            _pressureRenderers[i] = RendererOf(_pressure[i]);
        }
        _blue = new Transform[10]; _blueRenderers = new Renderer[10];
        for (int i = 0; i < 10; i++)
        {
            _blue[i] = Child("Subtype5_A/Flat_Blue_Shockwave_" + i);
            _blueRenderers[i] = RendererOf(_blue[i]);
        }
        _bodyPulses = new Transform[8]; _bodyPulseRenderers = new Renderer[8];
        for (int i = 0; i < 8; i++)
        {
            _bodyPulses[i] = Child("Subtype2/Blue_Body_Pulse_" + i);
            _bodyPulseRenderers[i] = RendererOf(_bodyPulses[i]);
        }
        _bodies = new Transform[2]; _bodyRenderers = new Renderer[2];
        _bodyMeshes = new Mesh[2]; _bodyPositions = new Vector3[2][];
        for (int i = 0; i < 2; i++)
        {
            _bodies[i] = Child("Subtype2/" + (i == 0 ? "Lower_Fireball" : "Upper_Fireball"));
            _bodyRenderers[i] = RendererOf(_bodies[i]);
            if (_bodies[i] != null)
            {
                // The flag picks the upper body. These generated meshes replace the shared meshes
                // and are destroyed in OnDestroy.
                _bodyMeshes[i] = TU1MegaBombGeometry.Body(i == 1);
                _bodies[i].GetComponent<MeshFilter>().sharedMesh = _bodyMeshes[i];
                _bodyPositions[i] = new Vector3[_bodyMeshes[i].vertexCount];
            }
        }
        if (_outer != null)
        {
            _domeMesh = TU1MegaBombGeometry.Dome();
            _outer.GetComponent<MeshFilter>().sharedMesh = _domeMesh;
        }
        _outerRenderer = RendererOf(_outer); _innerRenderer = RendererOf(_inner);
        _collarRenderer = RendererOf(_collar); _streakRenderer = RendererOf(_streaks);
        _groundRenderer = RendererOf(_ground); _columnRenderer = RendererOf(_column);
        _rayRenderer = RendererOf(_rays);
        if (_column != null) { _columnMesh = TU1MegaBombGeometry.Column(); _column.GetComponent<MeshFilter>().sharedMesh = _columnMesh; _columnPositions = new Vector3[_columnMesh.vertexCount]; }
        if (_rays != null) { _rayMesh = TU1MegaBombGeometry.Rays(); _rays.GetComponent<MeshFilter>().sharedMesh = _rayMesh; _rayPositions = new Vector3[_rayMesh.vertexCount]; }
        // The index of each name must match the index used for TU1MegaBombPlan.Capacities and
        // SampleParticle.
        _systems = new ParticleSystem[8]; _buffers = new ParticleSystem.Particle[8][];
        string[] names = { "Particles/Gold_White_Sparks", "Particles/Pink_Rising_Sparks", "Particles/WhiteHot_Fire", "Particles/AfterSmoke",
            "Particles/Detached_Hot_Cloud", "Particles/Wave_Spray", "Particles/Ignition_Flare", "Particles/Fireball_Halo" };
        for (int i = 0; i < 8; i++)
        {
            var child = Child(names[i]); _systems[i] = child != null ? child.GetComponent<ParticleSystem>() : null;
            _buffers[i] = new ParticleSystem.Particle[TU1MegaBombPlan.Capacities[i]];
        }
        // The true argument also collects lights on inactive children; the light at index 0 gets a
        // larger base intensity in Animate.
        _lights = GetComponentsInChildren<Light>(true); _block = new MaterialPropertyBlock();
        var nukeTransform = Child("OriginalAudio_nuke.wav");
        var wallTransform = Child("OriginalAudio_BLAST_WALL.wav");
        _nuke = nukeTransform != null ? nukeTransform.GetComponent<AudioSource>() : null;
        _wallSound = wallTransform != null ? wallTransform.GetComponent<AudioSource>() : null;
        // Hides every renderer and light and clears particles until Play is called.
        Stop();
    }

    /// <summary>
    /// The _playing check keeps Start from restarting an effect that was already played after being
    /// added.
    /// </summary>
    void Start() { if (playOnStart && !_playing) Play(); }

    public void Play()
    {
        // Stopping first makes a restart clear old particles and sounds; resetting _wallPlayed
        // lets the second clip play again.
        Stop(); _playing = true; _time = 0f; _wallPlayed = false;
        foreach (var s in _systems) if (s != null) s.Play(false);
        if (_nuke != null) { _nuke.volume = effectsVolume; _nuke.Play(); }
        // Poses time zero at once so the first rendered frame is already set up.
        Animate(0f);
    }

    public void Stop()
    {
        _playing = false;
        // StopEmittingAndClear removes existing particles as well as stopping emission.
        if (_systems != null) foreach (var s in _systems) if (s != null) s.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
        if (_nuke != null) _nuke.Stop();
        if (_wallSound != null) _wallSound.Stop();
        if (_lights != null) foreach (var l in _lights) if (l != null) l.enabled = false;
        var renderers = new[] { _capRenderers, _pressureRenderers, _blueRenderers, _bodyRenderers, _bodyPulseRenderers };
        foreach (var collection in renderers)
            if (collection != null)
                foreach (var r in collection) if (r != null) r.enabled = false;
        foreach (var r in new[] { _outerRenderer, _innerRenderer, _collarRenderer, _streakRenderer, _groundRenderer, _columnRenderer, _rayRenderer })
            if (r != null) r.enabled = false;
    }

    void Update()
    {
        if (!_playing) return;
        // The clock uses scaled frame time, so the effect follows Time.timeScale.
        _time += Time.deltaTime;
        Animate(_time);
        if (!_wallPlayed && _time >= blastWallSoundDelay)
        {
            _wallPlayed = true;
            if (_wallSound != null) { _wallSound.volume = effectsVolume; _wallSound.Play(); }
        }
        // At the plan's end everything is hidden, and the object is removed only when
        // destroyWhenComplete is set.
        if (_time >= TU1MegaBombPlan.End)
        {
            Stop();
            if (destroyWhenComplete) Object.Destroy(gameObject);
        }
    }

    void Animate(float time)
    {
        TU1MegaBombPlan.Frame f = TU1MegaBombPlan.Sample(time, rayLifetime, rayRotationDegreesPerSecond);
        Scale(_outer, f.BlueRadius, f.BlueHeight, f.BlueRadius);
        // The inner wall is derived from the outer sizes: radius times 0.88/0.918, about 0.959,
        // and height times 0.85/0.413, about 2.058.
        Scale(_inner, f.BlueRadius * 0.88f / 0.918f, f.BlueHeight * 0.85f / 0.413f, f.BlueRadius * 0.88f / 0.918f);
        Appearance(_outerRenderer, new Color(0.035f, 0.12f, 1f, f.BlueAlpha), new Vector2(0f, -time * 0.9f));
        Appearance(_innerRenderer, new Color(0.06f, 0.07f, 1f, 0f), new Vector2(time * 0.1f, -time * 0.7f));
        Scale(_ground, f.GroundRadius, f.GroundHeight, f.GroundRadius);
        Appearance(_groundRenderer, new Color(1.1f, 1.1f, 1.02f, f.GroundAlpha), new Vector2(-time * 0.18f, -time * 0.8f));
        Scale(_collar, f.GroundRadius * 0.98f, f.GroundHeight * 1.5f, f.GroundRadius * 0.98f);
        Appearance(_collarRenderer, new Color(1f, 0.85f, 0.9f, f.GroundAlpha * 0.12f), new Vector2(0f, -time));
        Scale(_streaks, f.CapRadius, f.CapHeight * 0.1f, f.CapRadius);
        if (_streaks != null) _streaks.localPosition = new Vector3(0f, f.CapY, 0f);
        Appearance(_streakRenderer, new Color(1f, 1f, 0.9f, f.CapAlpha * 0.015f), new Vector2(0f, -time));
        for (int i = 0; i < 3; i++)
        {
            // The three caps widen by 0.9, 0.955 and 1.01 of the cap radius, rise by 0.1 each, and
            // get alpha factors of 0.26, 0.21 and 0.16.
            float radius = f.CapRadius * (0.9f + i * 0.055f);
            Scale(_caps[i], radius, f.CapHeight, radius);
            if (_caps[i] != null) _caps[i].localPosition = new Vector3(0f, f.CapY + i * 0.1f, 0f);
            Appearance(_capRenderers[i], new Color(1.05f, 1.05f, 0.98f, f.CapAlpha * (0.26f - i * 0.05f)), new Vector2(0f, -time * 0.7f));
        }
        for (int i = 0; i < 4; i++)
        {
            var ring = TU1MegaBombPlan.PressureDisk(i, time);
            Scale(_pressure[i], ring.Radius, ring.Height, ring.Radius);
            if (_pressure[i] != null) _pressure[i].localPosition = new Vector3(0f, ring.Y, 0f);
            Appearance(_pressureRenderers[i], new Color(1f, .85f + i * .04f, .55f + i * .12f, ring.Alpha), new Vector2(-time * 0.24f, 0f));
        }
        for (int i = 0; i < 10; i++)
        {
            var ring = TU1MegaBombPlan.BlueWave(i, time);
            Scale(_blue[i], ring.Radius, ring.Height, ring.Radius);
            if (_blue[i] != null) _blue[i].localPosition = new Vector3(0f, ring.Y, 0f);
            Appearance(_blueRenderers[i], new Color(.1f, .24f, 1f, ring.Alpha), new Vector2(time * .17f, 0f));
        }
        for (int i = 0; i < 8; i++)
        {
            var ring = TU1MegaBombPlan.BodyPulse(i, time);
            // blueDiskRadius widens only the horizontal axes; the height stays as sampled.
            Scale(_bodyPulses[i], ring.Radius * blueDiskRadius, ring.Height, ring.Radius * blueDiskRadius);
            if (_bodyPulses[i] != null) _bodyPulses[i].localPosition = new Vector3(0f, ring.Y, 0f);
            Appearance(_bodyPulseRenderers[i], TU1MegaBombPlan.BodyPulseTint(ring.Alpha * blueDiskOpacity), Vector2.zero);
        }
        for (int body = 0; body < 2; body++)
        {
            if (_bodyMeshes[body] != null)
            {
                TU1MegaBombGeometry.WriteBody(f, _bodyPositions[body], body == 1);
                // Bounds must be recomputed after the vertices change, or culling would use the
                // old shape.
                _bodyMeshes[body].vertices = _bodyPositions[body];
                _bodyMeshes[body].RecalculateNormals(); _bodyMeshes[body].RecalculateBounds();
                float burst = TU1MegaBombPlan.Smooth(17f, 22f, time);
                // Only the lower body shifts colour; when burst is 1 its tint is green 0.25 and
                // blue 0.16.
                Color tint = body == 0 ? new Color(1f, 1f - burst * .75f, .94f - burst * .78f, f.LowerAlpha)
                    : new Color(1f, 1f, .95f, f.UpperAlpha);
                Appearance(_bodyRenderers[body], tint, new Vector2(0f, -time * .46f));
            }
        }
        if (_columnMesh != null)
        {
            TU1MegaBombGeometry.WriteColumn(f, _columnPositions);
            _columnMesh.vertices = _columnPositions; _columnMesh.RecalculateNormals(); _columnMesh.RecalculateBounds();
        }
        // The column fades toward orange from 17 to 20 and darkens from 22 to 25; with both at 1,
        // green is 0.7 × 0.15 = 0.105 and blue is 0.22 × 0.4 = 0.088.
        float burstIn = TU1MegaBombPlan.Smooth(17f, 20f, time), burstOut = TU1MegaBombPlan.Smooth(22f, 25f, time);
        Appearance(_columnRenderer, new Color(1f, Mathf.Lerp(1f, .7f, burstIn) * (1f - burstOut * .85f),
            Mathf.Lerp(.94f, .22f, burstIn) * (1f - burstOut * .6f), f.CoreAlpha), new Vector2(0f, -time * .38f));
        if (_rayMesh != null)
        {
            TU1MegaBombGeometry.WriteRays(f, _rayPositions);
            // The ray mesh recomputes bounds only, not normals.
            _rayMesh.vertices = _rayPositions; _rayMesh.RecalculateBounds();
        }
        Appearance(_rayRenderer, TU1MegaBombPlan.RayTint(f.RayAlpha * rayOpacity), Vector2.zero);
        for (int si = 0; si < _systems.Length; si++)
        {
            var system = _systems[si]; if (system == null) continue;
            // For example, a capacity of 400 with density 0.5 rounds to 200; a very low density
            // still keeps one particle.
            int capacity = Mathf.Clamp(Mathf.RoundToInt(TU1MegaBombPlan.Capacities[si] * particleDensity), 1, TU1MegaBombPlan.Capacities[si]);
            int live = 0;
            for (int pi = 0; pi < capacity; pi++)
            {
                var particle = TU1MegaBombPlan.SampleParticle(si, pi, time, particleSeed);
                // Near-transparent particles are skipped and live packs the kept ones at the front
                // of the buffer.
                if (particle.Color.a < 0.002f) continue;
                // Zero velocity and a 60 second lifetime keep the system from moving or expiring
                // particles, since every position is written again each frame.
                _buffers[si][live++] = new ParticleSystem.Particle
                {
                    position = particle.Position, velocity = Vector3.zero, startColor = particle.Color,
                    startSize3D = new Vector3(particle.Width, particle.Height, particle.Width), rotation = particle.Rotation,
                    startLifetime = 60f, remainingLifetime = 60f, randomSeed = (uint)(pi + 1)
                };
            }
            // Only the first live entries are handed to the system, so stale entries past them are
            // ignored.
            system.SetParticles(_buffers[si], live);
        }
        for (int i = 0; i < _lights.Length; i++)
        {
            var light = _lights[i]; if (light == null) continue;
            // Lights stay on while either the core column or the lower body is visible.
            light.enabled = f.CoreAlpha > .01f || f.LowerAlpha > .01f;
            light.range = 128f;
            // The noise index steps eight times per second, so the flicker factor changes in
            // eighth-second steps.
            light.intensity = (f.Fade * (i == 0 ? 3.5f : 2f) + f.Flash * 8f) * (.8f + .2f * TU1MegaBombPlan.Noise((int)(time * 8f), 19));
        }
        // Volume is set again each frame so changes to effectsVolume after Play take effect.
        if (_nuke != null)
            _nuke.volume = effectsVolume;
        if (_wallSound != null)
            _wallSound.volume = effectsVolume;
    }

    void Appearance(Renderer r, Color tint, Vector2 scroll)
    {
        if (r == null) return;
        // A tint with alpha of 0.0001 or less disables the renderer, which hides any part whose
        // sampled alpha is zero.
        r.enabled = tint.a > .0001f;
        _block.Clear(); _block.SetColor("_TintColor", tint);
        _block.SetVector("_UvScroll", new Vector4(scroll.x, scroll.y, 0f, 0f));
        r.SetPropertyBlock(_block);
    }

    static void Scale(Transform t, float x, float y, float z)
    {
        if (t != null) t.localScale = new Vector3(x, y, z);
    }

    /// <summary>
    /// Disabling the component halts sound, lights and particles and hides every part.
    /// </summary>
    void OnDisable() => Stop();

    void OnDestroy()
    {
        // Frees the meshes generated in Awake, which this component owns.
        if (_domeMesh != null) Object.Destroy(_domeMesh);
        if (_columnMesh != null) Object.Destroy(_columnMesh);
        if (_rayMesh != null) Object.Destroy(_rayMesh);
        if (_bodyMeshes != null)
            foreach (var mesh in _bodyMeshes)
                if (mesh != null) Object.Destroy(mesh);
    }
}
