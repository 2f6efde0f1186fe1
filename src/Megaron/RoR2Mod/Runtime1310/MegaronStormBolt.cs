/*
 * Draws one lightning bolt as a jagged core line, a wider halo line, side branches, and a flare
 * and cloud sprite at its head. BeginFlight builds the renderers and fixes both ends; Follow may
 * swap in live positions, and Cancel starts the fade. Each frame Update advances the age and Draw
 * rebuilds every point from seeded hashes keyed by the current pulse.
 */
using System;
using UnityEngine;

namespace Megaron.RoR2Mod.Runtime1310
{
    /// <summary>
    /// One tracking lightning bolt. Its head runs from start() to end() over the flight life and
    /// then holds on the end until Cancel fades it out (or, if no Cancel comes, 3 s later). The
    /// jitter and the branches are redrawn from the id at each pulse, so every client draws the
    /// same bolt.
    /// </summary>
    public sealed class MegaronStormBolt : MonoBehaviour
    {
        /// <summary>
        /// Vertex counts of the core and halo lines and of each branch; the hash indices and the
        /// branch root range in Draw are built on them.
        /// </summary>
        private const int Points = 16, BranchPoints = 6;
        private Func<Vector3> start, end;
        private LineRenderer core, glowLine;
        private LineRenderer[] branches;
        private MeshRenderer flare, cloud;
        private float[] pulses;
        private uint seed;
        private float age, life, size, flareMeters, pulseRate, fade = 1f;
        private bool canceled;

        internal void BeginFlight(Vector3 start, Vector3 end, uint id, float size, Material glow, Material cloud, float life,
            float flareMeters, float boltWidth, int branchCount, float pulseRate, float[] intensityPulses, Material halo)
        {
            // The ends start as fixed positions captured from the arguments; Follow can replace
            // them later.
            this.start = () => start; this.end = () => end;
            // Life is kept at least 0.05 s so age / life in Draw never divides by zero.
            seed = id; this.size = size; this.life = Mathf.Max(.05f, life); this.flareMeters = flareMeters;
            this.pulseRate = pulseRate; pulses = intensityPulses;
            core = Line(glow, boltWidth, Points);
            glowLine = Line(halo, boltWidth * 2.6f, Points);
            branches = new LineRenderer[Mathf.Max(0, branchCount)];
            for (int i = 0; i < branches.Length; i++) branches[i] = Line(glow, boltWidth * .35f, BranchPoints);
            flare = MegaronFxSprites.Sprite(transform, "Bolt head flare", halo, Color.white);
            this.cloud = MegaronFxSprites.Sprite(transform, "Bolt head cloud", cloud, new Color(.75f, .6f, 1f, .35f));
            Draw();
        }

        private LineRenderer Line(Material material, float width, int count)
        {
            LineRenderer line = MegaronFx.Line(transform, width, Color.white, Color.white);
            line.sharedMaterial = material; line.positionCount = count; line.endWidth = width * .6f;
            return line;
        }

        internal void Follow(Func<Vector3> start, Func<Vector3> end)
        {
            this.start = start; this.end = end;
        }

        internal void Cancel()
        {
            canceled = true;
        }

        private void Update()
        {
            // Before BeginFlight sets the ends, Draw would call a null delegate, so nothing runs.
            if (start == null) return;
            age += Time.deltaTime;
            if (age > life + 3f) canceled = true;
            // Once canceled, fade drops by 1 every 0.25 s, so the bolt dims and is destroyed a
            // quarter second later.
            if (canceled) fade -= Time.deltaTime / .25f;
            if (fade <= 0f) Destroy(gameObject);
            else Draw();
        }

        private float Hash(int index)
        {
            // The shared plan hash shifted down by 0.5 so offsets go to both sides; the branch
            // code adds the 0.5 back where it needs the unshifted value.
            return MegaronFxPlan.Hash(seed, index) - .5f;
        }

        private void Draw()
        {
            Vector3 a = start(), head = Vector3.Lerp(a, end(), Mathf.Clamp01(age / life));
            // Every hash index below includes the pulse number, so the shape holds for one pulse
            // and changes at the next; at pulseRate 10 and age 0.34 the pulse is 3 and pulses[3 %
            // length] sets the brightness.
            int pulse = Mathf.FloorToInt(age * pulseRate);
            float flash = pulses[pulse % pulses.Length] * fade;
            Vector3 path = head - a;
            float length = path.magnitude;
            Vector3 forward = length > .001f ? path / length : Vector3.up;
            // When the bolt is nearly vertical the cross with up is too short, so right is used
            // instead; lift then completes the frame.
            Vector3 side = Vector3.Cross(forward, Vector3.up);
            if (side.sqrMagnitude < .01f) side = Vector3.Cross(forward, Vector3.right);
            side = side.normalized;
            Vector3 lift = Vector3.Cross(side, forward);
            // The zigzag grows with the bolt's length, within 0.2 to 4 m, and vanishes at both ends.
            float amp = Mathf.Clamp(length * .05f, .2f, 4f);
            for (int i = 0; i < Points; i++)
            {
                float t = i / (Points - 1f);
                // Side and lift use different hash indices, so the two offsets do not move
                // together.
                Vector3 p = Vector3.Lerp(a, head, t) + (side * Hash(pulse * 97 + i) + lift * Hash(pulse * 89 + i + 40)) *
                    (amp * 2f * Mathf.Sin(t * Mathf.PI));
                core.SetPosition(i, p); glowLine.SetPosition(i, p);
            }
            for (int b = 0; b < branches.Length; b++)
            {
                // The root is index 2 plus the unshifted hash times 12, keeping it off the bolt's
                // first points; an unshifted hash of 0.5 roots the branch at point 8.
                Vector3 root = core.GetPosition(2 + (int)((Hash(pulse * 53 + b * 7) + .5f) * (Points - 4)));
                Vector3 way = (forward * .6f + side * Hash(pulse * 61 + b * 11) * 2f + lift * Hash(pulse * 67 + b * 13) * 2f).normalized;
                // Reach runs from 1.5 to 3.5 times amp as the unshifted hash goes from 0 to 1.
                float reach = amp * (1.5f + 2f * (Hash(pulse * 71 + b * 17) + .5f));
                for (int i = 0; i < BranchPoints; i++)
                {
                    float t = i / (BranchPoints - 1f);
                    // The first point has no kink, so each branch meets the core exactly.
                    Vector3 kink = i == 0 ? Vector3.zero : (side * Hash(pulse * 79 + b * 19 + i) + lift * Hash(pulse * 83 + b * 23 + i)) * amp * .5f;
                    branches[b].SetPosition(i, root + way * reach * t + kink);
                }
                MegaronFx.Tint(branches[b], new Color(.85f * flash, .75f * flash, flash, .8f * fade));
            }
            MegaronFx.Tint(core, new Color(1.5f * flash, 1.5f * flash, 1.5f * flash, fade));
            MegaronFx.Tint(glowLine, new Color(.69f, .43f, 1f, Mathf.Clamp01(.5f * flash)));
            flare.transform.position = cloud.transform.position = head;
            flare.transform.localScale = Vector3.one * flareMeters * (.8f + .4f * flash);
            cloud.transform.localScale = Vector3.one * size * .4f * (.8f + .2f * flash);
            MegaronFxSprites.Face(flare, pulse * 47f);
            MegaronFxSprites.Face(cloud, -age * 90f);
            MegaronFx.Tint(flare, new Color(flash, flash, flash, fade));
            MegaronFx.Tint(cloud, new Color(.75f, .6f, 1f, .35f * fade));
        }
    }
}
