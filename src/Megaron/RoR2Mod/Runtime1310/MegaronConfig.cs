/*
 * Loads the mod's tuning from megaron_settings.json, binds every BepInEx config entry, and keeps
 * the list of open chests the radar shows. MegaronConfig.Initialize reads the JSON and rejects a
 * file whose version or shell counts differ. It then binds each entry, using the JSON or
 * feature-plan value as the default, and rewrites a few specific stored values. It reads
 * MegaronFeatures.Data, so MegaronFeatures.Load must run first. Camera and audio entries push
 * changes through event handlers, while cue gains and body dimensions are recomputed from the
 * current entry values on each read.
 */
namespace Megaron.RoR2Mod.Runtime1310 {
    using BepInEx.Configuration;
    using R2API.Networking;
    using R2API.Networking.Interfaces;
    using RoR2;
    using System;
    using System.Collections.Generic;
    using UnityEngine;

    /// <summary>
    /// Holds one shared contact list that Refresh rebuilds from scratch. Readers see it through
    /// Contacts, and it stays as last filled until the next Refresh or Clear.
    /// </summary>
    internal static class MegaronChestRadar {
        private static readonly List<MegaronChestContact> contacts = new List<MegaronChestContact>();
        internal static System.Collections.Generic.IReadOnlyList<MegaronChestContact> Contacts => contacts;
        internal static void Clear() => contacts.Clear();
        /// <summary>
        /// A chest counts only when it exists and is active, when the isChestOpened value returned
        /// by MegaronApi.Get is not a true bool, and when it has no PurchaseInteraction or that
        /// component is still available. A result that is not a bool is treated as not opened.
        /// </summary>
        internal static bool Available(ChestBehavior chest) {
            if (!chest || !chest.isActiveAndEnabled) return false;
            object o = MegaronApi.Get(chest, "isChestOpened");
            if (o is bool open && open) return false;
            PurchaseInteraction p = chest.GetComponent<PurchaseInteraction>();
            return !p || p.available;
        }
        /// <summary>
        /// Clears first so that opened or destroyed chests drop out. Each pass scans every
        /// ChestBehavior in the scene, so its cost grows with the chest count.
        /// </summary>
        internal static void Refresh() {
            contacts.Clear();
            foreach (ChestBehavior chest in UnityEngine.Object.FindObjectsOfType<ChestBehavior>())
                if (Available(chest)) contacts.Add(new MegaronChestContact { Chest = chest, Legendary = Legendary(chest) });
        }
        /// <summary>
        /// Uses two tests. The first matches the chest name plus its display token,
        /// case-insensitively, against three substrings. The second accepts a drop table whose
        /// tier3Weight is positive while every other listed weight is zero, absent or not a float.
        /// For example, tier3Weight 1 with tier1Weight 0.5 returns false.
        /// </summary>
        internal static bool Legendary(ChestBehavior chest) {
            PurchaseInteraction p = chest.GetComponent<PurchaseInteraction>();
            // Without a PurchaseInteraction, only the object name is searched.
            string identity = p ? $"{chest.name} {p.displayNameToken}" : chest.name;
            if (identity.IndexOf("GoldChest", StringComparison.OrdinalIgnoreCase) >= 0 ||
                identity.IndexOf("LegendaryChest", StringComparison.OrdinalIgnoreCase) >= 0 ||
                identity.IndexOf("Chest3", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            PickupDropTable table = chest.dropTable;
            if (!table) return false;
            object weight = MegaronApi.Get(table, "tier3Weight");
            // A missing, non-float or non-positive tier3 weight ends the table test as not
            // legendary.
            if (!(weight is float f) || f <= 0f) return false;
            foreach (string field in new[] { "tier1Weight", "tier2Weight", "bossWeight", "lunarEquipmentWeight",
                "lunarItemWeight", "lunarCombinedWeight", "equipmentWeight", "voidTier1Weight", "voidTier2Weight", "voidTier3Weight", "voidBossWeight" }) {
                weight = MegaronApi.Get(table, field);
                if (weight is float other && other > 0f) return false;
            }
            return true;
        }
    }

    /// <summary>
    /// Field names must match the keys in megaron_settings.json, because JsonUtility maps public
    /// fields by name. Keys absent from the file leave their field at zero or null.
    /// </summary>
    [Serializable]
    internal sealed class MegaronSettings {
        public string version;
        public float baseHealth;
        public float baseArmor;
        public float baseDamage;
        public float shellDamageCoefficient;
        public int shellsPerTrigger;
        public int primaryShellsPerTrigger;
        public float singleShotCooldown;
        public float shellInterval;
        public float cannonCooldown;
        public float shellSpeed;
        public float shellGravity;
        public float shellLifetime;
        public float explosionRadius;
        public float targetHeightMeters;
        public float sourceToMeters;
        public float moveSpeed;
        public float teleportRange;
        public float teleportCooldown;
        public float teleportWindup;
        public float effectsVolume;
        public float engineVolume;
    }

    /// <summary>
    /// The static entries stay null until Initialize runs, and every property below dereferences
    /// them.
    /// </summary>
    internal static class MegaronConfig {
        internal static MegaronSettings Settings;
        internal static ConfigEntry<float> Health, Armor, Damage, Scale, MoveSpeed;
        internal static ConfigEntry<float> ShellSpeed, ShellGravity, ShellInterval, CannonCooldown, SingleCooldown;
        internal static ConfigEntry<float> ExplosionRadius;
        internal static ConfigEntry<float> TeleportRange, TeleportCooldown;
        internal static ConfigEntry<float> EffectsVolume, EngineVolume;
        internal static ConfigEntry<float> StormCharge, StormCooldown, StormCoefficient, StormBlastRadius, RadarTankMarker;
        internal static ConfigEntry<float> SizeMultiplier;
        internal static ConfigEntry<float> EffectsPercent, EnginePercent, WhistlePercent, LightningPercent;
        internal static ConfigEntry<float> CameraDistance, CameraHeight, CorePercent;
        internal static ConfigEntry<float> VoidDelay, VoidInterval, VoidChance, LaserCharge, LaserCooldown;
        internal static ConfigEntry<int> VoidCap;
        internal static ConfigEntry<bool> VoidEnabled, TankSteering, RecordedMegaBomb;
        internal static ConfigEntry<float> TankTurnRate;
        internal static ConfigEntry<float> SlopeTilt;
        internal static ConfigEntry<bool> ClearAntiAir, RadarEnabled, PassengerEnabled;
        internal static ConfigEntry<KeyboardShortcut> TeleportMapKey, LaserKey;

        /// <summary>
        /// Throws if the settings file cannot be read.
        /// </summary>
        internal static void Initialize(ConfigFile config, string root) {
            string path = System.IO.Path.Combine(root, "megaron_settings.json");
            Settings = UnityEngine.JsonUtility.FromJson<MegaronSettings>(System.IO.File.ReadAllText(path));
            // Any other version string or shell count stops initialization with
            // InvalidDataException before any entry is bound.
            if (Settings == null || Settings.version != "1.3.12" ||
                Settings.shellsPerTrigger != 3 || Settings.primaryShellsPerTrigger != 1)
                throw new System.IO.InvalidDataException("Expected Megaron 1.3.12 settings: one M1 shell and three M2 shells.");
            Health = Bind(config, "Stats", "BaseHealth", Settings.baseHealth, 1, 1000000, "Level-one health. Requested default: 7500.");
            Armor = Bind(config, "Stats", "BaseArmor", Settings.baseArmor, 0, 10000, "Requested default: 350 armor.");
            // A stored armor of exactly 500 is reset to the JSON default; any other saved value is
            // kept.
            if (Mathf.Approximately(Armor.Value, 500f)) Armor.Value = Settings.baseArmor;
            Damage = Bind(config, "Stats", "BaseDamagePerShell", Settings.baseDamage, 1, 100000, "One shell is 100% of base damage. Default: 750; three hits total 2250 before mitigation.");
            Scale = Bind(config, "Body", "SourceToMeters", Settings.sourceToMeters, .05f, 2f,
                "Uniform size. Default interprets the supplied 38 ft chart as overall height (11.5824 m).");
            SizeMultiplier = Bind(config, "Body", "SizeMultiplier", MegaronFeatures.Data.bodySizeMultiplier, .5f, 2f,
                "Tank size relative to the original chart calibration. Default 1.1132 is 10% larger than 1.3.2; hull, grounding, interactions, seats and barrel-derived shells scale together.");
            // MegaronBodySize.Migrate receives the saved value and the feature-plan default, and
            // its result replaces the saved value.
            SizeMultiplier.Value = MegaronBodySize.Migrate(SizeMultiplier.Value, MegaronFeatures.Data.bodySizeMultiplier);
            VoidEnabled = config.Bind("Void pursuit", "Enabled", true, "Host setting: additive Reaver/Jailer/Devastator patrols on every combat stage while a living player Megaron is present. Leaves other spawn pools and boss progression untouched.");
            VoidDelay = Bind(config, "Void pursuit", "Opening delay (s)", 15f, 5f, 180f, "Host: delay before the guaranteed opening patrol. Available species require normal valid placement and enabled expansions.");
            VoidInterval = Bind(config, "Void pursuit", "Patrol interval (s)", 60f, 15f, 300f, "Host: time between additional patrol rolls; each successful roll queues one of each available species.");
            VoidChance = Bind(config, "Void pursuit", "Patrol chance (%)", 75f, 0f, 100f, "Host: chance per additional patrol roll. Does not affect the guaranteed opening patrol.");
            // Bound directly because the private Bind helper handles only floats; BepInEx enforces
            // the integer range of 1 to 24.
            VoidCap = config.Bind("Void pursuit", "Maximum living hunters", 6, new ConfigDescription("Host: cap across this mod's patrols and all Megarons, not a cap on other mods' enemies. Normal native team limits also apply.", new AcceptableValueRange<int>(1, 24)));
            MoveSpeed = Bind(config, "Body", "MoveSpeed", Settings.moveSpeed, 1, 40, "Provisional driving speed; original-game speed has not been measured.");
            RecordedMegaBomb = config.Bind("Visuals", "Recorded Tank Universal Mega Bomb", true, "Play the Mega Bomb exactly as recorded from Tank Universal (blast wall, flare, dome, light rays and every particle). Off = the previous Mega Bomb effect.");
            TankSteering = config.Bind("Tank handling", "Tank Universal steering", true, "Tanks turn toward where you steer and only drive along their hull (forward or reverse), like Tank Universal. Off restores the old Risk of Rain 2 sliding movement.");
            TankTurnRate = Bind(config, "Tank handling", "Hull turn rate", 70, 10, 360, "Degrees per second the hull turns while steering. Previous builds used 70.");
            SlopeTilt = Bind(config, "Tank handling", "Slope tilt strength", 1f, 0f, 2.5f,
                "How strongly tanks tilt with hills, measured under the four hull corners. 1 = true slope, 2.5 = Tank Universal's exaggerated tilt, 0 = always level.");
            ShellSpeed = Bind(config, "Cannon", "ShellSpeed", Settings.shellSpeed, 20, 1000, "Fast physical shell, not hitscan. Provisional default 180 m/s.");
            ShellGravity = config.Bind("Cannon", "Gravity", 0f, "Legacy setting retained for existing profiles. Megaron heavy shells always fly straight with zero gravity.");
            // Forced to zero on every load, so a value edited in the file is overwritten each
            // time.
            ShellGravity.Value = 0f;
            ShellInterval = Bind(config, "Cannon", "RoundSpacing", Settings.shellInterval, 0, 1, "Fixed spacing within each three-round volley. Default .50 s; 0 fires all three together. Attack speed does not compress this mechanical cadence.");
            // Saved spacings of exactly .12 or .3 seconds are replaced by the JSON default; any
            // other value from 0 to 1 is kept.
            if (Mathf.Approximately(ShellInterval.Value, .12f) || Mathf.Approximately(ShellInterval.Value, .3f)) ShellInterval.Value = Settings.shellInterval;
            CannonCooldown = Bind(config, "Cannon", "Cooldown", Settings.cannonCooldown, .5f, 30f, "Provisional cooldown between volleys.");
            SingleCooldown = Bind(config, "Cannon", "SingleShotCooldown", Settings.singleShotCooldown, .1f, 30f, "M1 cooldown. M2 retains its separate three-shell volley cooldown.");
            StormCharge = Bind(config, "AntiAir", "ChargeSeconds", MegaronFeatures.Data.antiAirCharge, .2f, 12f, "Charge all three red turret spikes before firing.");
            StormCooldown = Bind(config, "AntiAir", "Cooldown", MegaronFeatures.Data.antiAirCooldown, 1, 180, "R attack cooldown; provisional tuning.");
            StormCoefficient = Bind(config, "AntiAir", "DamageCoefficient", MegaronFeatures.Data.antiAirDamageCoefficient, .01f, 100f,
                "Damage per enemy per cast. Default 1 = 750 at level one. Overlapping blast zones do not multiply hits.");
            StormBlastRadius = Bind(config, "AntiAir", "BlastRadius", MegaronFeatures.Data.antiAirBlastRadius, .5f, 50f, "Explosion radius around each struck enemy, clipped to the 200 m attack boundary.");
            LaserKey = config.Bind("Mega laser", "Key", new KeyboardShortcut(KeyCode.V),
                "Extra gun laser: charges, fires a straight beam and detonates a Mega Bomb at impact. M1/M2/Shift/R remain unchanged.");
            LaserCharge = Bind(config, "Mega laser", "Charge (s)", 2.5f, .25f, 10f,
                "Charge duration before the laser fires from the barrel. Host validates the charge and performs damage.");
            LaserCooldown = Bind(config, "Mega laser", "Cooldown (s)", 90f, 5f, 300f,
                "Native cooldown of the extra V ability; cooldown items and recharge resets remain supported. Its impact deals 50,000% damage to enemies within 250 m. Core self-destruction keeps its existing friendly damage rules.");
            ClearAntiAir = config.Bind("AntiAir", "UseClearHit4", true, "Use the clear supplied hit4.wav for Storm Array only. False restores the earlier echo reference. This new setting supersedes UseSuppliedEcho.");
            RadarEnabled = config.Bind("Radar", "Enabled", true, "250 m radar on local HUDs while a Megaron is present. Yellow chests; orange legendary chests.");
            RadarTankMarker = Bind(config, "Radar", "TankMarkerPixels", MegaronFeatures.Data.radarTankMarker, 12f, 80f,
                "Megaron marker diameter. Default 36 pixels, 20% larger than 0.4.");
            TeleportMapKey = config.Bind("Teleport", "MapKey", new KeyboardShortcut(KeyCode.T),
                "Open the 500 m teleport map. Scroll to zoom, right-drag to pan, click ground then confirm. Shift separately uses two-press ground-circle targeting.");
            PassengerEnabled = config.Bind("Passengers", "Enabled", true, "Four invisible upper-deck boarding points, interaction seats and solid articulated hull/flap/turret surfaces. Enable on the host and rider clients; restart after changing. Multiplayer testing is required.");
            ExplosionRadius = Bind(config, "Cannon", "ExplosionRadius", Settings.explosionRadius, .5f, 60f, "Full damage inside the radius, with terrain occlusion and one hit per enemy per shell.");
            TeleportRange = Bind(config, "Teleport", "Range", Settings.teleportRange, 20f, 1000f,
                "Shift and destination-map range in meters. Default 500. Hull/track overhang is allowed; only the physical motor capsule needs clearance.");
            // A saved range of 160 m is raised to 500 m, whatever the JSON default is.
            if (Mathf.Approximately(TeleportRange.Value, 160f)) TeleportRange.Value = 500f;
            TeleportCooldown = Bind(config, "Teleport", "Cooldown", Settings.teleportCooldown, 1, 120, "Provisional teleport cooldown.");
            EffectsVolume = Bind(config, "Audio", "EffectsVolume", Settings.effectsVolume, 0, 1, "Volume of supplied game effects and the supplied shell whistle.");
            EngineVolume = Bind(config, "Audio", "IdleEngineVolume", Settings.engineVolume, 0, 1,
                "Engine and yaw volume. TONE warms into churn; movement uses tankengine.wav and turning uses TANK_YAW.wav.");
            EffectsPercent = Bind(config, "Audio", "Effects volume (%)", 100, 0, 200, "Local effects volume relative to the configured recording level. Changes immediately.");
            EnginePercent = Bind(config, "Audio", "Engine volume (%)", 130, 0, 200,
                "Local engine/yaw volume. Default 130% is 30% louder than 0.5.2; changes existing loops immediately.");
            WhistlePercent = Bind(config, "Audio", "Shell whistle volume (%)", 100, 0, 200, "Additional shell whistle gain. Its lifetime still follows the shell.");
            LightningPercent = Bind(config, "Audio", "Storm lightning volume (%)", 100, 0, 200, "Additional Storm Array clear-hit4/echo gain; does not change teleport or cannon sounds.");
            CorePercent = Bind(config, "Audio", "Core alarm and explosion volume (%)", 100f, 0f, 200f,
                "Local volume of the map-wide critical alarm, detonate voice and core explosion.");
            CameraDistance = Bind(config, "Camera", "Distance (m)", 68f, 20f, 160f, "Local camera orbit distance. Increase this to zoom farther out; world obstructions can still bring the camera closer. Applies immediately.");
            CameraHeight = Bind(config, "Camera", "Height (m)", 4f, 0f, 30f,
                "Camera height above the turret, Tank Universal style low chase view behind the turret. Previous builds used 18.");
            // Camera changes call RefreshCameraZoom at once, and changes to the audio bases or
            // percents recompute the two published levels. The whistle, lightning and core
            // percents are not hooked, because CueGain reads them on each call.
            CameraHeight.SettingChanged += (_, __) => MegaronApi.RefreshCameraZoom();
            CameraDistance.SettingChanged += (_, __) => MegaronApi.RefreshCameraZoom();
            EffectsVolume.SettingChanged += (_, __) => PublishAudio();
            EngineVolume.SettingChanged += (_, __) => PublishAudio();
            EffectsPercent.SettingChanged += (_, __) => PublishAudio();
            EnginePercent.SettingChanged += (_, __) => PublishAudio();
            // Publishes the starting levels, since the handlers fire only on later changes.
            PublishAudio();
        }

        /// <summary>
        /// Validates the range and the default before binding, so a bad JSON value throws instead
        /// of being clamped. For example, BaseArmor 350 within 0 to 10000 binds, while NaN or 20000
        /// throws with the key in the message. AcceptableValueRange then bounds later edits.
        /// </summary>
        private static ConfigEntry<float> Bind(ConfigFile c, string section, string key, float value, float min, float max, string help) {
            if (float.IsNaN(min) || float.IsInfinity(min) || float.IsNaN(max) ||
                float.IsInfinity(max) || min >= max) throw new System.IO.InvalidDataException("Invalid setting range: " + key);
            if (float.IsNaN(value) || float.IsInfinity(value) || value < min || value > max)
                throw new System.IO.InvalidDataException("Invalid default: " + key);
            return c.Bind(section, key, value, new ConfigDescription(help, new AcceptableValueRange<float>(min, max)));
        }

        /// <summary>
        /// Multiplies each base volume by its percent. For example, EngineVolume .5 with
        /// EnginePercent 130 gives .5 × 130 × .01 = .65.
        /// </summary>
        private static void PublishAudio() =>
            MegaronAudioLevels.Set(EffectsVolume.Value * EffectsPercent.Value * .01f,
                EngineVolume.Value * EnginePercent.Value * .01f);

        /// <summary>
        /// Any cue name starting with Core uses the core percent, checked ordinally and
        /// case-sensitively. ShellWhistle, AntiAirDry and AntiAirEcho have their own percents, and
        /// every other cue gets 1. For example, CorePercent 150 gives 1.5 for a cue named
        /// CoreAlarm.
        /// </summary>
        internal static float CueGain(string cue) => cue.StartsWith("Core", StringComparison.Ordinal) ? CorePercent.Value * .01f :
            cue == "ShellWhistle" ? WhistlePercent.Value * .01f :
            cue == "AntiAirDry" || cue == "AntiAirEcho" ? LightningPercent.Value * .01f : 1f;

        /// <summary>
        /// Both factors scale every dimension below, so Scale .3 with SizeMultiplier 1.1 gives .33.
        /// </summary>
        internal static float EffectiveScale => Scale.Value * SizeMultiplier.Value;

        /// <summary>
        /// Each constant is multiplied by EffectiveScale, so at .33 Height is about 6.49 m.
        /// </summary>
        internal static float Height => 19.664848f * EffectiveScale;
        internal static float Width => 34.456997f * EffectiveScale;
        internal static float Length => 39.87025f * EffectiveScale;
        /// <summary>
        /// Scaled by the same factor as the dimensions, with no vertical component.
        /// </summary>
        internal static Vector3 FootprintOffset =>
            new Vector3(-.29288006f,
                0f,
                -.6235428f) * EffectiveScale;

        /// <summary>
        /// Width and Height scale by the same factor, so Height × .25 is the smaller term at any
        /// positive scale. At scale 1 it is about 4.92, against 6.89 for Width × .2.
        /// </summary>
        internal static float MotorRadius => Mathf.Min(Width * .2f, Height * .25f);
        /// <summary>
        /// Half the diagonal of Width and Length, plus 6. At scale 1 the diagonal is about 52.70,
        /// so the reach is about 32.35.
        /// </summary>
        internal static float InteractionReach => Mathf.Sqrt(Width * Width + Length * Length) * .5f + 6f;
    }
}
