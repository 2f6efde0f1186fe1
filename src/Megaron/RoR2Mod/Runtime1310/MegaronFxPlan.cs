/*
 * Loads the tuning values for shell and teleport effects from a JSON file and rejects files that
 * fail its checks. Data stays null until Load succeeds, and the effect code reads it directly.
 */
using System;
using System.IO;
using UnityEngine;

namespace Megaron.RoR2Mod.Runtime1310
{
    /// <summary>
    /// JsonUtility fills these public fields by name. A field missing from the file keeps its
    /// default, such as 0 or null, and the checks in Load catch the ones that must be set.
    /// </summary>
    [Serializable] internal sealed class MegaronFxData
    {
        public string version; public float shellCoreDiameter, shellHeadDiameter, shellHeadHaloScale,
            shellParticleSizeMin, shellParticleSizeMax, shellParticleLifetime,
            shellSmokeLifetime, shellEmissionPerMeter, shellHeadEmissionPerSecond,
            shellTraceLife, shellTraceWidth,
            teleportDelay, teleportFlashDuration, teleportArcDuration, teleportPulseRate,
            teleportBoltHeightMultiplier, teleportMainBoltWidth, teleportFlareScale,
            teleportBranchSpreadMin, teleportBranchSpreadMax;
        public int teleportBranchCount;
        public float[] teleportIntensityPulses;
    }
    internal static class MegaronFxPlan
    {
        internal static MegaronFxData Data;
        /// <summary>
        /// Throws if the file is missing or unreadable, or InvalidDataException if any check fails.
        /// The checks require: the exact version string in the code, a teleport delay of exactly 0,
        /// positive shell lifetimes and flash duration, 1 to 8 branches, and at least one intensity
        /// pulse. On a throw, Data may already hold the rejected values.
        /// </summary>
        internal static void Load(string root)
        {
            Data = JsonUtility.FromJson<MegaronFxData>(File.ReadAllText(
                Path.Combine(root, "megaron_fx.json")));
            if (Data == null || Data.version != "1.3.12" || Data.teleportDelay != 0 ||
                Data.shellParticleLifetime <= 0 || Data.shellSmokeLifetime <= 0 ||
                Data.teleportFlashDuration <= 0 ||
                Data.teleportBranchCount < 1 || Data.teleportBranchCount > 8 ||
                Data.teleportIntensityPulses == null || Data.teleportIntensityPulses.Length == 0)
                throw new InvalidDataException("Invalid Megaron 1.3.12 effect data. Teleport movement must be instant.");
        }
        /// <summary>
        /// The flash and arc durations added together, so it needs Data to be loaded.
        /// </summary>
        internal static float LightningLife { get { return Data.teleportFlashDuration + Data.teleportArcDuration; } }
        /// <summary>
        /// Forwards the seed and index unchanged to MegaronRules.LightningHash.
        /// </summary>
        internal static float Hash(uint seed, int index)
        {
            return MegaronRules.LightningHash(seed, index);
        }
    }
}
