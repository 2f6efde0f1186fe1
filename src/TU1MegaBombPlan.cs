using UnityEngine;

/// <summary>
/// The Mega Bomb as a pure function of time: sizes, heights and opacities of every piece, the
/// shapes of the column and both fireballs, the rings and each particle. The same time always gives
/// the same answer, so the effect is rebuilt from its elapsed time alone. Lengths are in the
/// prefab's local units (the bridge spawns it at scale 2, so the ground wave's 125 reaches the
/// core's 250 m blast radius).
///
/// Timeline: at 0 s the ignition flash, the blue dome, the lower fireball, the core column, the
/// four rays and the first pressure disks; from 0.2 s ten blue shockwaves; at 2.4 s the white
/// ground wave rises (its sound plays at 2.7 s) and runs out until 14 s; from 1.5 s the upper
/// fireball rises, capped from 7 s; from 12 s smoke; between 20 and 26.5 s everything fades, and
/// the last smoke is gone by 27.5 s. At and after the end nothing is visible.
/// </summary>
public static class TU1MegaBombPlan
{
    public const float End = 27.757235f;

    public struct Frame
    {
        public float BlueRadius, BlueHeight, BlueAlpha, GroundRadius, GroundHeight, GroundAlpha;
        public float CapRadius, CapHeight, CapY, CapAlpha, LowerAlpha, UpperAlpha, CoreAlpha;
        public float RayAlpha, RayAngle, RayLength, Fade, Flash;
        // Shapes read by ColumnPoint and BodyPoint.
        internal float Time, ColumnTop, ColumnRadius, LowerRadius, LowerY, UpperRadius, UpperY;
    }

    public struct Ring
    {
        public float Radius, Height, Y, Alpha;
    }

    public struct Particle
    {
        public Vector3 Position;
        public Color Color;
        public float Width, Height, Rotation;
    }

    /// <summary>
    /// Particle capacities of Gold_White_Sparks, Pink_Rising_Sparks, WhiteHot_Fire, AfterSmoke,
    /// Detached_Hot_Cloud, Wave_Spray, Ignition_Flare and Fireball_Halo.
    /// </summary>
    public static readonly int[] Capacities = { 220, 160, 240, 140, 90, 200, 12, 80 };

    /// <summary>
    /// Per particle system: first and last birth, shortest and longest life (s). Every life ends
    /// by 27.5 s.
    /// </summary>
    private static readonly float[] Timing =
    {
        0f, 1.5f, 1.5f, 3.5f,   1f, 14f, 3f, 6f,   0f, 19f, 1.5f, 3.5f,   12f, 21f, 4f, 6.5f,
        4f, 16f, 3f, 6f,   2.6f, 12f, 1.2f, 2.5f,   0f, .25f, .6f, 1.4f,   1.5f, 20f, 2f, 4f
    };

    public static Frame Sample(float time, float rayLifetime, float rayRotationDegreesPerSecond)
    {
        Frame f = new Frame();
        if (!(time >= 0f) || time >= End) return f;
        f.Time = time;
        f.Flash = 1f - Smooth(0f, .8f, time);
        f.Fade = 1f - Smooth(14f, 26f, time);
        f.BlueRadius = 4f + 86f * EaseOut(time / 4.5f);
        f.BlueHeight = f.BlueRadius * .45f;
        f.BlueAlpha = .5f * Window(time, 0f, .25f, 2.5f, 6.5f);
        float wave = EaseOut((time - 2.4f) / 11.6f);
        f.GroundRadius = 12f + 113f * wave;
        f.GroundHeight = 9f - 5f * wave;
        f.GroundAlpha = .9f * Window(time, 2.4f, 3f, 11f, 18f);
        f.LowerRadius = 5f + 27f * EaseOut(time / 7f);
        f.LowerY = f.LowerRadius * .3f;
        f.UpperRadius = 4f + 26f * Smooth(1.5f, 16f, time);
        f.UpperY = f.LowerY + 8f + 62f * Smooth(1.5f, 24f, time);
        f.ColumnTop = f.UpperY;
        f.ColumnRadius = 2.5f + 5.5f * Smooth(0f, 6f, time);
        f.LowerAlpha = Window(time, 0f, .6f, 20f, 25.5f);
        f.UpperAlpha = .9f * Window(time, 1.5f, 4f, 20.5f, 26f);
        // The core shows from the first frame, so the lights are on for the flash.
        f.CoreAlpha = 1f - Smooth(21f, 26.5f, time);
        f.CapRadius = f.UpperRadius * 1.3f + 6f;
        f.CapHeight = f.UpperRadius * .45f + 2f;
        f.CapY = f.UpperY + f.UpperRadius * .35f;
        f.CapAlpha = Window(time, 7f, 10f, 21f, 26f);
        // The rays fade in over 0.3 s and out from 45% of their lifetime to its end.
        float life = Mathf.Max(.1f, rayLifetime);
        f.RayAlpha = .55f * Window(time, 0f, .3f, life * .45f, life);
        f.RayAngle = rayRotationDegreesPerSecond * time;
        f.RayLength = 20f + 70f * EaseOut(time / life);
        return f;
    }

    /// <summary>
    /// v runs from the ground (0) to the upper fireball (1): a flared foot, a slim stem and a
    /// swelling neck, churning around its axis.
    /// </summary>
    public static Vector3 ColumnPoint(Frame f, float v, float theta)
    {
        float profile = 1f + 1.2f * (1f - Smooth(0f, .25f, v)) + .8f * Smooth(.75f, 1f, v);
        float r = f.ColumnRadius * profile * (1f + .08f * Mathf.Sin(theta * 5f + v * 11f - f.Time * 2.4f));
        return new Vector3(Mathf.Cos(theta) * r, v * f.ColumnTop, Mathf.Sin(theta) * r);
    }

    /// <summary>
    /// A squashed sphere from its bottom pole (v = 0) to its top (v = 1). The upper fireball has a
    /// flat underside and a tall crown, like a mushroom head.
    /// </summary>
    public static Vector3 BodyPoint(Frame f, float v, float theta, bool upper)
    {
        float polar = v * Mathf.PI, below = Mathf.Cos(polar);
        float radius = upper ? f.UpperRadius : f.LowerRadius;
        float squash = upper ? (below > 0f ? .35f : .6f) : .55f;
        float r = Mathf.Sin(polar) * radius * (1f + .06f * Mathf.Sin(theta * 3f + v * 7f + f.Time * (upper ? 1.3f : 1.9f)));
        return new Vector3(Mathf.Cos(theta) * r, (upper ? f.UpperY : f.LowerY) - below * radius * squash, Mathf.Sin(theta) * r);
    }

    /// <summary>
    /// Four warm disks leave the ground 0.45 s apart and spread for 3.2 s.
    /// </summary>
    public static Ring PressureDisk(int index, float time)
    {
        float age = time - index * .45f, p = age / 3.2f;
        if (!(age >= 0f) || p >= 1f) return new Ring();
        return new Ring { Radius = 3f + 72f * EaseOut(p), Height = .6f + 1.4f * p, Y = .3f + index * .15f,
            Alpha = .5f * Smooth(0f, .08f, age) * (1f - p) * (1f - p) };
    }

    /// <summary>
    /// Ten flat blue shockwaves, 0.6 s apart from 0.2 s, each spreading for 4 s.
    /// </summary>
    public static Ring BlueWave(int index, float time)
    {
        float age = time - .2f - index * .6f, p = age / 4f;
        if (!(age >= 0f) || p >= 1f) return new Ring();
        return new Ring { Radius = 6f + 104f * EaseOut(p), Height = .4f + .3f * p, Y = .15f + index * .04f,
            Alpha = .32f * Smooth(0f, .15f, age) * (1f - p) };
    }

    /// <summary>
    /// Pulses 0-3 ring the lower fireball and 4-7 the upper one: every 3 s, 0.75 s apart, each
    /// swells from just outside its body and fades with it.
    /// </summary>
    public static Ring BodyPulse(int index, float time)
    {
        Frame f = Sample(time, 1f, 0f);
        bool upper = index >= 4;
        float age = time - (index & 3) * .75f;
        if (!(age >= 0f)) return new Ring();
        float p = age / 3f - Mathf.Floor(age / 3f), radius = upper ? f.UpperRadius : f.LowerRadius;
        return new Ring { Radius = radius * (1.05f + .6f * p), Height = .8f + radius * .06f, Y = upper ? f.UpperY : f.LowerY,
            Alpha = .22f * Mathf.Sin(p * Mathf.PI) * (upper ? f.UpperAlpha : f.LowerAlpha) };
    }

    public static Color BodyPulseTint(float alpha)
    {
        return new Color(.3f, .5f, 1f, Mathf.Clamp01(alpha));
    }

    public static Color RayTint(float alpha)
    {
        return new Color(1f, .94f, .8f, Mathf.Clamp01(alpha));
    }

    /// <summary>
    /// Birth, life and direction come from the seed, system and index; position, colour and size
    /// follow from the particle's age. Outside its life a particle has alpha 0.
    /// </summary>
    public static Particle SampleParticle(int system, int index, float time, int seed)
    {
        if (system < 0 || system >= Capacities.Length || !(time < End)) return new Particle();
        float birth = Mathf.Lerp(Timing[system * 4], Timing[system * 4 + 1], Draw(seed, system, index, 0));
        float life = Mathf.Lerp(Timing[system * 4 + 2], Timing[system * 4 + 3], Draw(seed, system, index, 1));
        float age = time - birth;
        if (!(age >= 0f) || age >= life) return new Particle();
        float p = age / life, swell = Mathf.Sin(p * Mathf.PI), angle = Draw(seed, system, index, 2) * Mathf.PI * 2f;
        float b = Draw(seed, system, index, 3), c = Draw(seed, system, index, 4);
        Vector3 outward = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
        Particle q = new Particle { Rotation = Draw(seed, system, index, 5) * 360f };
        float size;
        switch (system)
        {
            case 0: // gold-white sparks thrown out and falling back
                float speed = 25f + 45f * c;
                q.Position = outward * speed * age + Vector3.up * Mathf.Max(.2f, 2f + speed * .6f * b * age - 4.9f * age * age);
                q.Color = new Color(1f, .8f + .2f * b, .45f + .5f * b, .9f * (1f - p) * (1f - p));
                size = .5f + .6f * c; q.Width = size; q.Height = size * 3f;
                break;
            case 1: // pink sparks rising and swaying beside the column
                q.Position = outward * (3f + 6f * b) + Vector3.up * (2f + (8f + 10f * c) * age)
                    + new Vector3(Mathf.Sin(age * 3f + angle), 0f, Mathf.Cos(age * 2.3f + angle)) * 1.5f;
                q.Color = new Color(1f, .45f + .2f * b, .75f, .8f * Smooth(0f, .1f, age) * (1f - p));
                size = .35f + .35f * c; q.Width = size; q.Height = size * 2.5f;
                break;
            case 2: // white-hot fire inside the column, turning orange with the lower body
            {
                Frame f = Sample(time, 1f, 0f);
                float burst = Smooth(17f, 22f, time);
                q.Position = Vector3.Scale(ColumnPoint(f, Mathf.Min(1f, b * .9f + .1f * p), angle), new Vector3(.6f + .3f * c, 1f, .6f + .3f * c));
                q.Color = new Color(1f, 1f - .55f * burst, .9f - .75f * burst, .55f * swell);
                q.Width = q.Height = (4f + 6f * c) * (1f + .5f * p);
                break;
            }
            case 3: // after-smoke drifting up and out
                q.Position = outward * (10f + 30f * b + 6f * age) + Vector3.up * (8f + 45f * c + 3f * age);
                q.Color = new Color(.36f, .34f, .33f, .35f * swell);
                q.Width = q.Height = (12f + 10f * c) * (1f + .8f * p);
                break;
            case 4: // hot clouds breaking off the upper fireball
            {
                Frame f = Sample(birth, 1f, 0f);
                q.Position = outward * (f.UpperRadius * .9f + (4f + 4f * c) * age) + Vector3.up * (f.UpperY + 2f * age);
                q.Color = new Color(1f, .6f + .25f * b, .3f + .2f * b, .45f * swell);
                q.Width = q.Height = (7f + 6f * c) * (1f + .6f * p);
                break;
            }
            case 5: // spray thrown up at the front of the ground wave
            {
                Frame f = Sample(time, 1f, 0f);
                q.Position = outward * f.GroundRadius * (.97f + .05f * b) + Vector3.up * f.GroundHeight * (.5f + 1.5f * c) * swell;
                q.Color = new Color(1f, 1f, .97f, .6f * swell * f.GroundAlpha / .9f);
                size = 2f + 2f * c; q.Width = size; q.Height = size * 1.6f;
                break;
            }
            case 6: // the ignition flare at the centre
                q.Position = Vector3.up * (4f + 6f * b * age);
                q.Color = new Color(1f, .97f, .9f, (1f - p) * (1f - p));
                q.Width = q.Height = (30f + 30f * c) * (.6f + .8f * p);
                break;
            default: // glow on the upper fireball's surface
            {
                Frame f = Sample(time, 1f, 0f);
                q.Position = BodyPoint(f, .3f + .5f * b, angle, true);
                q.Color = new Color(1f, .72f, .42f, .28f * swell * f.UpperAlpha);
                q.Width = q.Height = 8f + 6f * c;
                break;
            }
        }
        return q;
    }

    /// <summary>
    /// A value in [0, 1) that depends only on step and salt.
    /// </summary>
    public static float Noise(int step, int salt)
    {
        return Hash((uint)salt, (uint)step);
    }

    /// <summary>
    /// Smoothstep: 0 at or below edge0, 1 at or above edge1.
    /// </summary>
    public static float Smooth(float edge0, float edge1, float x)
    {
        if (edge1 == edge0) return x < edge0 ? 0f : 1f;
        float t = Mathf.Clamp01((x - edge0) / (edge1 - edge0));
        return t * t * (3f - 2f * t);
    }

    private static float Window(float time, float inStart, float inEnd, float outStart, float outEnd)
    {
        return Smooth(inStart, inEnd, time) * (1f - Smooth(outStart, outEnd, time));
    }

    private static float EaseOut(float x)
    {
        x = 1f - Mathf.Clamp01(x);
        return 1f - x * x * x;
    }

    private static float Draw(int seed, int system, int index, int draw)
    {
        return Hash((uint)seed, (uint)((system * 4096 + index) * 8 + draw));
    }

    /// <summary>
    /// Integer mixing only, so every machine draws the same particles. The top 24 bits fill a
    /// float mantissa exactly, which keeps the result in [0, 1).
    /// </summary>
    internal static float Hash(uint a, uint b)
    {
        unchecked
        {
            uint h = Mix(a ^ Mix(b + 0x9E3779B9u));
            return (h >> 8) * (1f / 16777216f);
        }
    }

    private static uint Mix(uint x)
    {
        unchecked
        {
            x ^= x >> 16; x *= 0x7FEB352Du;
            x ^= x >> 15; x *= 0x846CA68Bu;
            return x ^ (x >> 16);
        }
    }
}
