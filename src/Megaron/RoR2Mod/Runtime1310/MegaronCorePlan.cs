/*
 * Holds the meltdown's fixed numbers and timing. MegaronCorePlan.Load reads megaron_core.json and
 * throws unless it matches the constants in MegaronCoreRules and the expected asset counts.
 * MegaronCoreRules maps health to warning tiers and computes damage and blast geometry around the
 * core at the origin. MegaronCoreClock turns elapsed time into one-shot Voice, Blast and Complete
 * events.
 */
using System;
using System.IO;
using RoR2;
using UnityEngine;

namespace Megaron.RoR2Mod.Runtime1310
{
    [Serializable] internal sealed class MegaronCoreData
    {
        public string version, bombSourceSha256;
        public float lowHealthFraction, lowClearFraction, criticalHealthFraction, criticalClearFraction;
        public float countdownSeconds, voiceSeconds, aftermathSeconds, damageCoefficient, blastRadius;
        public int bombVertexCount, bombSurfaceCount;
    }
    internal static class MegaronCorePlan
    {
        internal static MegaronCoreData Data;
        internal static void Load(string root)
        {
            // Data is set before it is checked, so after a throw it still holds the rejected
            // object.
            Data = JsonUtility.FromJson<MegaronCoreData>(File.ReadAllText(Path.Combine(root, "megaron_core.json")));
            // Exact float comparisons work because JsonUtility parses each value to the same float
            // as the literal.
            if (Data == null || Data.version != "1.3.12" || Data.countdownSeconds != MegaronCoreRules.Countdown ||
                Data.damageCoefficient != MegaronCoreRules.DamageCoefficient || Data.blastRadius != MegaronCoreRules.Radius ||
                Data.lowHealthFraction != .2F || Data.lowClearFraction != .2F ||
                Data.criticalHealthFraction != .1F || Data.criticalClearFraction != .1F ||
                Data.aftermathSeconds != MegaronCoreRules.Aftermath || Data.voiceSeconds <= 0F || Data.voiceSeconds > 10F ||
                Data.bombVertexCount != 1126 || Data.bombSurfaceCount != 8)
                throw new InvalidDataException("Invalid Megaron meltdown plan.");
        }
    }
    internal static class MegaronCoreRules
    {
        internal const float Countdown = 50F, DamageCoefficient = 500F, Radius = 250F, Aftermath = 3F;
        internal static MegaronCoreWarning Warning(MegaronCoreWarning previous, float fraction)
        {
            // A non-finite fraction keeps the previous tier. Any finite fraction is mapped
            // directly; for example, 0.15 gives Smoke, 0.1 gives Critical and 0.5 gives Healthy.
            if (float.IsNaN(fraction) || float.IsInfinity(fraction)) return previous;
            if (fraction <= .1F) return MegaronCoreWarning.Critical;
            if (fraction <= .2F) return MegaronCoreWarning.Smoke;
            return MegaronCoreWarning.Healthy;
        }
        internal static float Damage(float value)
        {
            if (float.IsNaN(value) || float.IsInfinity(value) || value < 0F) return 0F;
            // Multiplies in double and caps at float.MaxValue / 1024. For example, 12 gives 6000,
            // and negative or non-finite input gives 0.
            return (float) Math.Min(float.MaxValue / 1024.0, value * (double) DamageCoefficient);
        }
        /// <summary>
        /// Compares squared distance from the origin with 250², so no square root is needed.
        /// </summary>
        internal static bool InBlast(float x, float y, float z) { return x * x + y * y + z * z <= Radius * Radius; }
        /// <summary>
        /// Returns how far a point inside the blast still is from its edge, plus 0.1. For example,
        /// a distance of 200 gives 50.1, and the centre gives 250.1. The result is never below 0.1
        /// inside, is 0 outside, and is NaN for non-finite input.
        /// </summary>
        internal static float DistanceToSafety(float x, float y, float z)
        {
            if (float.IsNaN(x) || float.IsNaN(y) || float.IsNaN(z) || float.IsInfinity(x) || float.IsInfinity(y) || float.IsInfinity(z)) return float.NaN;
            if (!InBlast(x, y, z)) return 0F;
            double distance = Math.Sqrt(x * (double) x + y * (double) y + z * (double) z);
            return (float) Math.Max(.1, Radius - distance + .1);
        }
        internal static float HorizontalRadius(float height)
        {
            // The radius of the sphere's cross-section at a given height. Height 150 gives √(62500
            // − 22500) = 200, and any |height| ≥ 250 gives 0.
            return (float) Math.Sqrt(Math.Max(0, Radius * (double) Radius - height * (double) height));
        }
    }
    internal sealed class MegaronCoreClock
    {
        internal readonly float BlastAt, CompleteAt;
        internal float Age { get; private set; }
        internal bool VoiceSent { get; private set; }
        internal bool BlastSent { get; private set; }
        internal bool Complete { get; private set; }
        internal MegaronCoreClock(float voiceSeconds)
        {
            if (float.IsNaN(voiceSeconds) || float.IsInfinity(voiceSeconds) || voiceSeconds <= 0F || voiceSeconds > 10F) throw new ArgumentOutOfRangeException("voiceSeconds");
            // For example, voiceSeconds 4 gives BlastAt 54 and CompleteAt 57.
            BlastAt = MegaronCoreRules.Countdown + voiceSeconds;
            CompleteAt = BlastAt + MegaronCoreRules.Aftermath;
        }
        internal MegaronCoreEvents Advance(float dt)
        {
            // Returns None after completion and for a negative or non-finite dt, without advancing
            // Age.
            if (Complete || float.IsNaN(dt) || float.IsInfinity(dt) || dt < 0F) return MegaronCoreEvents.None;
            Age += dt;
            MegaronCoreEvents output = MegaronCoreEvents.None;
            // Each flag fires only once. A single large dt can return several flags together, and
            // the 0.0001 tolerance absorbs rounding as many small steps are added up.
            if (!VoiceSent && Age + .0001F >= MegaronCoreRules.Countdown) { VoiceSent = true; output |= MegaronCoreEvents.Voice; }
            if (!BlastSent && Age + .0001F >= BlastAt) { BlastSent = true; output |= MegaronCoreEvents.Blast; }
            if (!Complete && Age + .0001F >= CompleteAt) { Complete = true; output |= MegaronCoreEvents.Complete; }
            return output;
        }
    }
}
