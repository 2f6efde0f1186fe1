/*
 * Marks the core's blast sphere in the world and draws escape routes for local players. Begin
 * records the center and age and creates one shared material. It builds nine looped rings: two
 * vertical great circles at MegaronCoreRules.Radius, and seven horizontal rings at fixed fractions
 * of that radius, sized by HorizontalRadius. Update pulses the ring colour and draws a green line
 * from each living local player whose EscapeDistance is above zero toward ExitPoint. Those lines
 * come from a pool that grows as needed, and unused ones are disabled. Synchronize only moves Age
 * forward, and the object destroys itself two seconds after BlastAt.
 */
using System.Collections.Generic;
using RoR2;
using UnityEngine;
using UnityEngine.Rendering;

namespace Megaron.RoR2Mod.Runtime1310;

public sealed class MegaronCoreDangerZone : MonoBehaviour
{
    private Material material;
    private LineRenderer[] boundary;
    private readonly List<LineRenderer> exits = new();
    internal Vector3 Center { get; private set; }
    internal float Age { get; private set; }
    /// <summary>
    /// The blast time is the countdown plus the voice length, the same total the countdown effect
    /// uses before its last six seconds.
    /// </summary>
    internal float BlastAt => MegaronCoreRules.Countdown + MegaronCorePlan.Data.voiceSeconds;

    internal void Begin(MegaronCoreMessage message)
    {
        Center = message.Position;
        Age = message.Age;
        transform.position = Center;
        try
        {
            material = MegaronFxMaterials.Create("Megaron 250 m core danger boundary", Texture2D.whiteTexture, (int)RenderQueue.Transparent + 100, true);
            if (material.HasProperty("_ZTest"))
            {
                // In Unity's CompareFunction, 8 is Always, so the rings draw through terrain and
                // walls.
                material.SetFloat("_ZTest", 8f);
            }
            boundary = new LineRenderer[9];
            for (int outer = 0; outer < boundary.Length; outer++)
            {
                LineRenderer ring = Line("Core danger sphere " + outer, 2f);
                ring.loop = true;
                ring.positionCount = 129;
                boundary[outer] = ring;
                // Rings 0 and 1 are full-radius vertical circles. Rings 2 to 8 take the seven
                // listed levels in order; for example, ring 5 uses level 0, which is the equator.
                float planarLevel = outer < 2 ? 0f : (new[] { -0.8f, -0.5f, -0.25f, 0f, .25f, .5f, .8f })[outer - 2] * MegaronCoreRules.Radius;
                float planar = MegaronCoreRules.HorizontalRadius(planarLevel);
                for (int point = 0; point <= 128; point++)
                {
                    // 129 points stepping π/64 end at 2π, so point 128 lands back on point 0; the
                    // loop flag closes the line as well.
                    float angle = point * Mathf.PI / 64f;
                    Vector3 local = outer switch
                    {
                        0 => new Vector3(Mathf.Cos(angle), Mathf.Sin(angle), 0f) * MegaronCoreRules.Radius,
                        1 => new Vector3(0f, Mathf.Sin(angle), Mathf.Cos(angle)) * MegaronCoreRules.Radius,
                        _ => new Vector3(Mathf.Cos(angle) * planar, planarLevel, Mathf.Sin(angle) * planar),
                    };
                    // The lines use world space, so Center is added to every point instead of
                    // relying on this object's transform.
                    ring.SetPosition(point, Center + local);
                }
            }
        }
        catch (System.Exception ex)
        {
            MegaronPlugin.Log.LogError($"Megaron world danger boundary failed; evacuation HUD remains active: {ex}");
        }
    }

    internal void Synchronize(float age)
    {
        Age = Mathf.Max(Age, age);
    }

    internal float EscapeDistance(Vector3 point)
    {
        Vector3 offset = point - Center;
        // The result is positive while the point is inside the danger zone; Update treats zero or
        // less as already out.
        return MegaronCoreRules.DistanceToSafety(offset.x, offset.y, offset.z);
    }

    internal Vector3 ExitPoint(Vector3 point)
    {
        Vector3 direction = point - Center;
        // The exit point always lies 252 units from Center, in the player's direction. If the
        // player is almost exactly at the center, that direction is undefined, so forward is used
        // instead.
        return Center + (direction.sqrMagnitude > 0.0001f ? direction.normalized : Vector3.forward) * 252f;
    }

    private LineRenderer Line(string name, float width)
    {
        GameObject source = new(name);
        source.transform.SetParent(transform, false);
        LineRenderer renderer = source.AddComponent<LineRenderer>();
        renderer.sharedMaterial = material;
        renderer.useWorldSpace = true;
        renderer.startWidth = renderer.endWidth = width;
        renderer.shadowCastingMode = ShadowCastingMode.Off;
        renderer.receiveShadows = false;
        renderer.numCapVertices = 2;
        return renderer;
    }

    private void Update()
    {
        Age += Time.deltaTime;
        // After 45 seconds of Age the rings pulse more than twice as fast (9 instead of 4 rad/s).
        float intensity = 0.65f + 0.35f * Mathf.Sin(Time.time * (Age > 45f ? 9f : 4f));
        if (boundary != null)
        {
            foreach (LineRenderer ring in boundary)
            {
                if (ring)
                {
                    ring.startColor = ring.endColor = new Color(1f, 0.12f, 0.04f, intensity);
                }
            }
        }
        // Counts the pooled route lines handed out this frame; a new one is created only when
        // every existing line is already in use.
        int used = 0;
        if (material)
        {
            foreach (LocalUser user in LocalUserManager.readOnlyLocalUsersList)
            {
                CharacterBody body = user.cachedBody;
                // Players who are missing, dead or already outside the zone get no route.
                if (!body || !body.healthComponent || !body.healthComponent.alive || EscapeDistance(body.corePosition) <= 0f)
                {
                    continue;
                }
                if (used == exits.Count)
                {
                    LineRenderer added = Line("Local route out of the core blast", 1.3f);
                    added.positionCount = 2;
                    exits.Add(added);
                }
                LineRenderer renderer = exits[used++];
                renderer.enabled = true;
                renderer.startColor = renderer.endColor = new Color(0.2f, 1f, 0.65f, 0.85f);
                // Both ends are raised by one unit so the route line sits above the player's core
                // position.
                renderer.SetPosition(0, body.corePosition + Vector3.up);
                renderer.SetPosition(1, ExitPoint(body.corePosition) + Vector3.up);
            }
        }
        // Lines left over from frames with more players in danger are hidden, not destroyed, so
        // they can be reused later.
        for (int index = used; index < exits.Count; index++)
        {
            if (exits[index])
            {
                exits[index].enabled = false;
            }
        }
        if (Age > BlastAt + 2f)
        {
            Destroy(gameObject);
        }
    }

    private void OnDestroy()
    {
        // One material is shared by every ring and route line, so it is destroyed only once, here.
        if (material)
        {
            Destroy(material);
        }
    }
}
