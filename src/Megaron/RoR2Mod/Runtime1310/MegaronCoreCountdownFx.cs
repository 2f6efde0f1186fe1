/*
 * Runs the countdown effect for a meltdown core floating above a given position. Begin copies the
 * message into a snapshot and starts a looping alarm if the countdown has not yet run out. It then
 * creates a child MegaronCoreEngineFx and builds smoke, spark particles, nine arc lines, a red
 * point light and a wreck model. Each frame, Update advances Age and scales light, smoke, sparks
 * and arcs by an urgency value that rises from 0 to 1 over MegaronCoreRules.Countdown. After that
 * it releases the alarm, passes the snapshot to MegaronCoreFx.PlayVoice every frame, and destroys
 * itself once the voice time plus six seconds has also passed.
 */
using RoR2;
using UnityEngine;
using UnityEngine.Rendering;

namespace Megaron.RoR2Mod.Runtime1310;

public sealed class MegaronCoreCountdownFx : MonoBehaviour
{
    private MegaronCoreMessage snapshot;
    private float height;
    private Transform wreck;
    private Material smokeMaterial;
    private ParticleSystem smoke;
    private ParticleSystem sparks;
    private MegaronAudioVoice alarm;
    private LineRenderer[] arcs;
    private Light coreLight;
    /// <summary>
    /// Seconds since the countdown began; the child MegaronCoreEngineFx reads it every LateUpdate,
    /// so this is the one clock both effects follow.
    /// </summary>
    internal float Age { get; private set; }

    internal void Begin(MegaronCoreMessage message)
    {
        snapshot = message;
        Age = message.Age;
        // Height scales with the message: at Scale 1 it is about 19.66, which puts the effect
        // about 12.78 above the message position (0.65 × height).
        height = message.Scale * 19.664848f;
        transform.position = message.Position + Vector3.up * height * 0.65f;
        // A message that arrives with Age already past the countdown starts no alarm, so a late
        // arrival goes straight to the voice stage.
        if (Age < MegaronCoreRules.Countdown)
        {
            alarm = MegaronAudio.Play("CoreAlarm", transform.position, true, transform, 1f, true, 1f, 0f);
        }
        try
        {
            GameObject engine = new("Rear engine core meltdown");
            // Making it a child means the engine effect is destroyed together with this countdown
            // object.
            engine.transform.SetParent(transform, false);
            engine.AddComponent<MegaronCoreEngineFx>().Begin(message, this);
        }
        catch (System.Exception ex)
        {
            MegaronPlugin.Log.LogError($"Rear engine core effects failed; countdown continues: {ex}");
        }
        MegaronFx.Prepare();
        MegaronFxSprites.Ensure();
        // This component creates and owns the smoke material and destroys it in OnDestroy.
        smokeMaterial = MegaronFxMaterials.Create("Unstable core smoke", MegaronFxSprites.Cloud.mainTexture, (int)RenderQueue.Transparent + 40, false);
        smoke = MegaronCoreParticles.Smoke(transform, smokeMaterial, 2f);
        var emission = smoke.emission;
        emission.rateOverTime = 60f;
        // Sparks reuse the smoke particle setup but get zero continuous emission, so their
        // particles come only from the Burst calls in Update.
        sparks = MegaronCoreParticles.Smoke(transform, MegaronFxSprites.Core, 0.3f);
        var noEmission = sparks.emission;
        noEmission.rateOverTime = 0f;
        var main = sparks.main;
        main.maxParticles = 384;
        var size = sparks.sizeOverLifetime;
        size.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 1f, 1f, 0f));
        arcs = new LineRenderer[9];
        for (int i = 0; i < arcs.Length; i++)
        {
            arcs[i] = MegaronFx.Line(transform, 0.15f, new Color(1f, 0.12f, 0.3f, 0.85f), Color.white);
            // The 13 points must match the loop in Update, which divides by 12 so the last point
            // reaches the arc end.
            arcs[i].positionCount = 13;
        }
        coreLight = gameObject.AddComponent<Light>();
        coreLight.type = LightType.Point;
        coreLight.shadows = LightShadows.None;
        coreLight.color = new Color(1f, 0.05f, 0.15f);
        coreLight.range = height * 5f;
        EnsureWreck();
    }

    internal void Synchronize(float age)
    {
        // Taking the maximum lets a late or repeated sync move Age forward but never back.
        Age = Mathf.Max(Age, age);
        if (Age >= MegaronCoreRules.Countdown &&
            alarm)
        {
            alarm.Release();
            alarm = null;
        }
    }

    /// <summary>
    /// If the owner body exists and is dead, any wreck is removed and none is made. Otherwise one
    /// wreck is created once, including when the owner body can no longer be found.
    /// </summary>
    private void EnsureWreck()
    {
        CharacterBody owner = MegaronCoreFx.Body(snapshot.Owner);
        if (owner && owner.healthComponent && !owner.healthComponent.alive)
        {
            if (wreck)
            {
                // Destroy runs only at the end of the frame, so the wreck is deactivated first to
                // hide it at once.
                wreck.gameObject.SetActive(false);
                Destroy(wreck.gameObject);
                wreck = null;
            }
            return;
        }
        if (wreck)
        {
            return;
        }
        GameObject source = Instantiate(MegaronAssets.Model);
        source.name = "Megaron abandoned meltdown wreck";
        wreck = source.transform;
        wreck.SetParent(transform, true);
        Quaternion rotation = Quaternion.Euler(snapshot.HullAngles);
        // Clamping to 0.55 limits how high a tilted hull is lifted. An upright hull (y = 1) gives
        // no lift. At scale 1 with y = 0.55, hover = min(6.89, 4.92) × (1/0.55 − 1) ≈ 4.02.
        float upright = Mathf.Max(0.55f, (rotation * Vector3.up).y);
        float hover = Mathf.Min(34.456997f * snapshot.Scale * 0.2f, height * 0.25f) * (1f / upright - 1f);
        wreck.SetPositionAndRotation(snapshot.Position - Vector3.up * (height * 0.5f + hover), rotation);
        wreck.localScale = Vector3.one * snapshot.Scale;
        Transform yaw = MegaronVisualRig.Find(wreck, "TurretYaw");
        if (yaw)
        {
            yaw.localRotation = Quaternion.Euler(0f, snapshot.TurretYaw, 0f);
        }
        Transform pitch = MegaronVisualRig.Find(wreck, "GunPitch");
        if (pitch)
        {
            pitch.localRotation = Quaternion.Euler(snapshot.GunPitch, 0f, 0f);
        }
        // The wreck is activated only after its pose, scale, turret yaw and gun pitch have been
        // set.
        source.SetActive(true);
    }

    private void Update()
    {
        Age += Time.deltaTime;
        // Called every frame so the wreck is removed as soon as the owner's health component
        // reports it dead.
        EnsureWreck();
        if (Age >= MegaronCoreRules.Countdown)
        {
            if (alarm)
            {
                alarm.Release();
                alarm = null;
            }
            // The snapshot age is refreshed before each PlayVoice call, so that call sees how far
            // past the countdown the effect is.
            snapshot.Age = Age;
            MegaronCoreFx.PlayVoice(snapshot);
        }
        float urgency = Mathf.Clamp01(Age / MegaronCoreRules.Countdown);
        // Halfway through the countdown urgency is 0.5, so the pulse runs at 4 + 6 = 10 rad/s and
        // the light swings between 1 and 5.
        float pulse = 0.5f + 0.5f * Mathf.Sin(Age * (4f + urgency * 12f));
        if (coreLight)
        {
            coreLight.intensity = 1f + urgency * 8f * pulse;
        }
        if (smoke)
        {
            var emission = smoke.emission;
            emission.rateOverTime = 40f + urgency * 70f;
        }
        if (sparks && Time.deltaTime > 0f)
        {
            // At least one spark is emitted per frame. At 60 fps with urgency 1, 70 × 1/60 ≈ 1.17
            // rounds to 1. Frames with zero deltaTime emit none.
            int count = Mathf.Max(1, Mathf.RoundToInt((10f + urgency * 60f) * Time.deltaTime));
            // Adding Age × 100 to the core seed gives a new burst seed every hundredth of a
            // second.
            MegaronCoreParticles.Burst(sparks, count, transform.position, height * 0.025f, height * (0.4f + urgency), new Color(1f, 0.4f, 0.6f), 0.4f + urgency * 0.5f, snapshot.Core + (uint)(Age * 100f));
        }
        if (arcs != null)
        {
            for (int outer = 0; outer < arcs.Length; outer++)
            {
                Vector3 bearing = MegaronCoreParticles.Direction(snapshot.Core, outer);
                // Each arc's bearing comes from the core seed and arc index, so it stays fixed.
                // Its vertical part is made positive and halved, so arcs fan outward and upward.
                bearing.y = Mathf.Abs(bearing.y) * 0.5f;
                Vector3 end = transform.position + bearing * height * (0.5f + urgency);
                for (int point = 0; point < 13; point++)
                {
                    float amount = point / 12f;
                    // The sine envelope is 0 at point 0 and point 12, so the ends stay put while
                    // the middle jitters. The seed changes every 1/14 s of Age.
                    Vector3 displacement = MegaronCoreParticles.Direction(snapshot.Core + (uint)(Age * 14f), outer * 13 + point) * height * 0.1f * Mathf.Sin(amount * Mathf.PI);
                    arcs[outer].SetPosition(point, Vector3.Lerp(transform.position, end, amount) + displacement);
                }
                arcs[outer].startWidth = arcs[outer].endWidth = 0.08f + urgency * 0.32f;
                arcs[outer].startColor = new Color(1f, 0.1f + urgency * 0.6f, 0.25f + urgency * 0.65f, 0.4f + urgency * 0.6f);
            }
        }
        // The object lives until the countdown, the voice length and six more seconds have passed.
        if (Age > MegaronCoreRules.Countdown + MegaronCorePlan.Data.voiceSeconds + 6f)
        {
            Destroy(gameObject);
        }
    }

    private void OnDestroy()
    {
        // The alarm is released here too, in case the object is destroyed before the countdown
        // ends.
        if (alarm)
        {
            alarm.Release();
        }
        if (smokeMaterial)
        {
            Destroy(smokeMaterial);
        }
    }
}
