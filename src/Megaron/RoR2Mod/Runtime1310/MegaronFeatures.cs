/*
 * Loads the feature plan from megaron_features.json and uses it to place named marker transforms
 * on a model. Load checks the fixed counts and values that later code indexes on. AddMarkers
 * builds the engine, spike and seat children, and Spikes finds the three spike markers again by
 * name. Load must run before AddMarkers and before MegaronConfig.Initialize, both of which read
 * Data.
 */
using System;
using System.IO;
using UnityEngine;

namespace Megaron.RoR2Mod.Runtime1310
{
    [Serializable]
    internal sealed class MegaronFeatureData
    {
        public string version;
        public float antiAirRange, antiAirCharge, antiAirCooldown, antiAirDamageCoefficient, antiAirBlastRadius;
        public float radarRange, radarDiameter, radarTankMarker;
        public float engineWarmup, antiAirFlightSeconds, antiAirFlareMeters, bodySizeMultiplier;
        public Vector3[] spikeTips; public Vector3[] seatPositions; public Vector3 engineSocket; public float[] seatYaw;
    }
    internal static class MegaronFeatures
    {
        internal static MegaronFeatureData Data;
        internal static void Load(string root)
        {
            Data = JsonUtility.FromJson<MegaronFeatureData>(File.ReadAllText(Path.Combine(root, "megaron_features.json")));
            // Requires exactly three spike tips and four seat positions and yaws, because
            // AddMarkers indexes those counts without checks. It also requires a 200 m anti-air
            // range, a 250 m radar range, positive timings and size, and an engine socket with a
            // positive finite y and a negative z.
            if (Data == null || Data.version != "1.3.12" || Data.spikeTips == null || Data.spikeTips.Length != 3
                || Data.seatPositions == null || Data.seatPositions.Length != 4 || Data.seatYaw == null || Data.seatYaw.Length != 4
                || Data.antiAirRange != 200f || Data.radarRange != 250f || Data.antiAirCharge <= 0f
                || Data.engineWarmup <= 0f || Data.antiAirFlightSeconds <= 0f || Data.bodySizeMultiplier <= 0f || !MegaronRules.Finite(Data.engineSocket.y) || Data.engineSocket.y <= 0f || Data.engineSocket.z >= 0f)
                throw new InvalidDataException("Invalid Megaron feature plan.");
        }
        internal static void AddMarkers(Transform model)
        {
            var ground = MegaronVisualRig.Find(model, "GroundOffset");
            MegaronAssets.Child(ground, "EngineCore", Data.engineSocket);
            var gun = MegaronVisualRig.Find(model, "GunRecoil");
            // Each spike is placed in GroundOffset's local space, then moved under GunRecoil while
            // keeping its world position, so it follows the gun afterwards.
            for (int i = 0; i < 3; i++) MegaronAssets.Child(ground, "StormSpike" + i, Data.spikeTips[i]).SetParent(gun, true);
            // Seats stay under GroundOffset, each turned about the vertical axis by its yaw.
            for (int i = 0; i < 4; i++) MegaronAssets.Child(ground, "PassengerSeat" + i, Data.seatPositions[i]).localRotation = Quaternion.Euler(0f, Data.seatYaw[i], 0f);
        }
        /// <summary>
        /// Relies on the names that AddMarkers gave the spikes.
        /// </summary>
        internal static Transform[] Spikes(Transform model)
        {
            var result = new Transform[3];
            for (int i = 0; i < 3; i++) result[i] = MegaronVisualRig.Find(model, "StormSpike" + i);
            return result;
        }
    }
}
