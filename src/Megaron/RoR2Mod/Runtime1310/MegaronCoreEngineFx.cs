/*
 * Shows the rear engine core melting down, as a child of MegaronCoreCountdownFx. The effect is a
 * growing red sphere with a halo, smoke, spark bursts, twelve arcs to seat positions, three
 * spinning orbit rings and a point light. Begin stores the snapshot and the countdown owner, moves
 * itself to the engine socket through ResolveSocket and builds these pieces. Every LateUpdate it
 * places the socket again, reads Age from the owner, and derives urgency plus its square,
 * "accelerated", which scales size, brightness and emission. When the owner or either sphere is
 * gone it does nothing. It owns a smoke material and a sphere mesh copy, and destroys both in
 * OnDestroy.
 */
using RoR2;
using UnityEngine;
using UnityEngine.Rendering;

namespace Megaron.RoR2Mod.Runtime1310;

public sealed class MegaronCoreEngineFx : MonoBehaviour
{
    private MegaronCoreMessage snapshot;
    private MegaronCoreCountdownFx countdown;
    private float height;
    /// <summary>
    /// Carries the fractional part of the spark count between frames, so low emission rates still
    /// produce sparks over time.
    /// </summary>
    private float sparkBudget;
    private Mesh sphereMesh;
    private MeshRenderer core;
    private MeshRenderer halo;
    private Material smokeMaterial;
    private ParticleSystem smoke;
    private ParticleSystem sparks;
    private LineRenderer[] arcs;
    private LineRenderer[] orbits;
    private Light engineLight;
    /// <summary>
    /// Model origin and hull rotation are recomputed by ResolveSocket and then used by SourcePoint
    /// to turn model-space points into world points.
    /// </summary>
    private Vector3 modelOrigin;
    private Quaternion hullRotation;
    private readonly MaterialPropertyBlock tint = new();

    internal void Begin(MegaronCoreMessage message, MegaronCoreCountdownFx owner)
    {
        snapshot = message;
        countdown = owner;
        height = 19.664848f * message.Scale;
        ResolveSocket();
        MegaronFx.Prepare();
        MegaronFxSprites.Ensure();
        core = Sphere("Charging red engine energy sphere");
        halo = Sphere("Engine sphere outer glow");
        smokeMaterial = MegaronFxMaterials.Create("Rear engine meltdown smoke", MegaronFxSprites.Cloud.mainTexture, (int)RenderQueue.Transparent + 40, false);
        smoke = MegaronCoreParticles.Smoke(transform, smokeMaterial, 1.5f);
        var shape = smoke.shape;
        shape.radius = height * 0.12f;
        var main = smoke.main;
        main.startColor = new ParticleSystem.MinMaxGradient(new Color(0.22f, 0.17f, 0.20f, 0.7f));
        main.startSize = height * 0.16f;
        var emission = smoke.emission;
        emission.enabled = true;
        // A single opening puff of 16 smoke particles, whose seed is offset from the core seed.
        MegaronCoreParticles.Burst(smoke, 16, transform.position, height * 0.12f, 2f,
            new Color(0.35f, 0.27f, 0.30f, 0.65f), 4f, message.Core + 10);
        sparks = MegaronCoreParticles.Smoke(transform, MegaronFxSprites.Core, 0.2f);
        var noEmission = sparks.emission;
        // Continuous emission is off, so sparks appear only through the budgeted bursts in
        // LateUpdate.
        noEmission.enabled = false;
        var sparkMain = sparks.main;
        sparkMain.maxParticles = 768;
        var size = sparks.sizeOverLifetime;
        size.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 1f, 1f, 0f));
        arcs = new LineRenderer[12];
        for (int i = 0; i < arcs.Length; i++)
        {
            arcs[i] = MegaronFx.Line(transform, 0.12f, Color.white, new Color(1f, 0.03f, 0.15f));
            arcs[i].positionCount = 15;
        }
        orbits = new LineRenderer[3];
        for (int i = 0; i < orbits.Length; i++)
        {
            orbits[i] = MegaronFx.Line(transform, 0.10f, Color.white, new Color(1f, 0.02f, 0.1f));
            orbits[i].loop = true;
            orbits[i].positionCount = 65;
        }
        engineLight = gameObject.AddComponent<Light>();
        engineLight.type = LightType.Point;
        engineLight.color = new Color(1f, 0.015f, 0.035f);
        engineLight.shadows = LightShadows.None;
    }

    /// <summary>
    /// Uses the same hover formula as the countdown wreck, so the socket lines up with where that
    /// wreck is placed. If the owner body is found dead, the socket follows the EngineCore
    /// transform on the live model instead, when that transform exists.
    /// </summary>
    private void ResolveSocket()
    {
        hullRotation = Quaternion.Euler(snapshot.HullAngles);
        float upright = Mathf.Max(0.55f, (hullRotation * Vector3.up).y);
        float hover = Mathf.Min(34.456997f * snapshot.Scale * 0.2f, height * 0.25f);
        // Multiplying hover by (1/upright − 1) here gives the same drop the countdown applies to
        // the wreck.
        modelOrigin = snapshot.Position - Vector3.up * (height * 0.5f + hover * (1f / upright - 1f));
        transform.SetPositionAndRotation(SourcePoint(MegaronFeatures.Data.engineSocket), hullRotation);
        CharacterBody owner = MegaronCoreFx.Body(snapshot.Owner);
        if (!owner || !owner.healthComponent || owner.healthComponent.alive)
        {
            return;
        }
        ModelLocator locator = owner.GetComponent<ModelLocator>();
        Transform modelSocket = locator && locator.modelTransform ? MegaronVisualRig.Find(locator.modelTransform, "EngineCore") : null;
        if (modelSocket)
        {
            transform.position = modelSocket.position;
        }
    }

    /// <summary>
    /// The model-space point is raised by a fixed offset, scaled by the snapshot scale, rotated
    /// into the hull frame, then moved to the model origin.
    /// </summary>
    private Vector3 SourcePoint(Vector3 point) => modelOrigin + hullRotation * ((point + Vector3.up * 1.0986654f) * snapshot.Scale);

    private MeshRenderer Sphere(string name)
    {
        GameObject source = GameObject.CreatePrimitive(PrimitiveType.Sphere);
        source.name = name;
        source.transform.SetParent(transform, false);
        Collider collider = source.GetComponent<Collider>();
        if (collider)
        {
            collider.enabled = false;
            // The collider is disabled first because Destroy happens only at the end of the frame.
            Destroy(collider);
        }
        MeshFilter filter = source.GetComponent<MeshFilter>();
        // The first call copies the primitive's mesh and fills its vertex colours with white, and
        // both spheres then share that copy. The shared built-in mesh is never changed.
        if (!sphereMesh)
        {
            sphereMesh = Instantiate(filter.sharedMesh);
            Color[] colors = new Color[sphereMesh.vertexCount];
            for (int i = 0; i < colors.Length; i++)
            {
                colors[i] = Color.white;
            }
            sphereMesh.colors = colors;
        }
        filter.sharedMesh = sphereMesh;
        MeshRenderer renderer = source.GetComponent<MeshRenderer>();
        renderer.sharedMaterial = MegaronFx.Glow;
        renderer.shadowCastingMode = ShadowCastingMode.Off;
        renderer.receiveShadows = false;
        return renderer;
    }

    private void Colorize(Renderer renderer, Color color)
    {
        // One property block is reused: the same colour is written under three property names, so
        // the glow shader gets it under whichever name it reads, without making per-renderer
        // materials.
        tint.SetColor("_Color", color);
        tint.SetColor("_TintColor", color);
        tint.SetColor("_EmColor", color);
        renderer.SetPropertyBlock(tint);
    }

    private void LateUpdate()
    {
        if (!countdown || !core || !halo)
        {
            return;
        }
        ResolveSocket();
        float age = countdown.Age;
        // At urgency 0.5, accelerated is 0.25. With pulse 1, diameter = height × 0.465 × 1.03 ≈
        // 0.479 × height, which is about 9.42 at scale 1.
        float urgency = Mathf.Clamp01(age / MegaronCoreRules.Countdown);
        float pulse = 0.5f + 0.5f * Mathf.Sin(age * (4f + urgency * 18f));
        float accelerated = urgency * urgency;
        float diameter = height * (0.18f + 0.57f * urgency) * (1f + accelerated * pulse * 0.12f);
        // The center is lifted along the hull's up axis by half the diameter plus a gap, so the
        // growing sphere rises from the socket instead of swallowing it.
        Vector3 center = transform.position + transform.up * (height * 0.12f + diameter * 0.5f);
        core.transform.position = halo.transform.position = center;
        core.transform.localScale = Vector3.one * diameter;
        halo.transform.localScale = Vector3.one * diameter * (1.25f + accelerated * pulse * 0.18f);
        // Values above 1 make HDR colours, so the core blows out brighter as accelerated rises.
        float intensity = (1.8f + accelerated * 16f) * (1f + accelerated * pulse * 0.7f);
        Colorize(core, new Color(intensity, intensity * (0.012f + 0.07f * accelerated * pulse), intensity * 0.045f, 0.95f));
        Colorize(halo, new Color(intensity * 0.65f, 0.01f, 0.12f, 0.065f + accelerated * 0.13f));
        engineLight.range = height * (3f + urgency * 5f);
        engineLight.intensity = 1.5f + accelerated * 30f * (0.35f + pulse);
        if (smoke)
        {
            var emission = smoke.emission;
            emission.rateOverTime = 25f + accelerated * 85f;
        }
        // At urgency 0 and 60 fps the budget grows by about 0.33 per frame, so roughly every third
        // frame emits one spark and the remainder carries over.
        sparkBudget += Time.deltaTime * (20f + accelerated * 160f);
        int count = (int)sparkBudget;
        sparkBudget -= count;
        if (sparks && count > 0)
        {
            MegaronCoreParticles.Burst(sparks, count, center, height * 0.025f, height * (0.2f + urgency * 0.6f), new Color(2f, accelerated * 0.6f, .2f), .4f + urgency * .5f, snapshot.Core + (uint)(age * 100f));
        }
        for (int index = 0; index < arcs.Length; index++)
        {
            // Index modulo 4 sends three of the twelve arcs to each of the first four seat
            // positions, so seatPositions needs at least four entries.
            Vector3 seat = MegaronFeatures.Data.seatPositions[index % 4];
            Vector3 end = SourcePoint(seat) + transform.up * height * 0.04f;
            for (int point = 0; point < 15; point++)
            {
                float amount = point / 14f;
                // The jitter seed moves faster as urgency grows. The sine envelope holds both arc
                // ends at the sphere center and the seat.
                Vector3 displacement = MegaronCoreParticles.Direction(snapshot.Core + (uint)(age * (12f + urgency * 24f)), index * 15 + point) * height * (0.025f + accelerated * 0.10f) * Mathf.Sin(amount * Mathf.PI);
                arcs[index].SetPosition(point, Vector3.Lerp(center, end, amount) + displacement);
            }
            float width = height * (0.006f + accelerated * 0.026f) * (1f + pulse * 0.3f);
            arcs[index].startWidth = arcs[index].endWidth = width;
            arcs[index].startColor = arcs[index].endColor = new Color(1f + accelerated * 3f, .1f + accelerated * .3f, .3f + accelerated * .8f, .5f + accelerated * .5f);
        }
        for (int index = 0; index < orbits.Length; index++)
        {
            // Each ring has a fixed tilt and roll from its index and spins about its own axis as
            // age grows, faster at higher urgency.
            Quaternion plane = hullRotation * Quaternion.Euler(35 + index * 50, age * (20f + urgency * 90f), index * 60);
            for (int point = 0; point < 65; point++)
            {
                float angle = point * Mathf.PI / 32f;
                // 65 points stepping π/32 close the circle at 2π. The radius of 0.58 × diameter
                // keeps the rings just outside the sphere's 0.5 × diameter surface.
                orbits[index].SetPosition(point, center + plane * (new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * diameter * .58f));
            }
            orbits[index].startWidth = orbits[index].endWidth = 0.06f + accelerated * 0.2f;
            orbits[index].startColor = orbits[index].endColor = new Color(2f + accelerated * 6f, .03f, .15f, .4f + accelerated * .5f);
        }
    }

    private void OnDestroy()
    {
        if (smokeMaterial)
        {
            Destroy(smokeMaterial);
        }
        if (sphereMesh)
        {
            Destroy(sphereMesh);
        }
    }
}
