/*
 * Registers this mod's settings page with Risk Of Options. Each option binds to an existing config
 * entry, either as a checkbox, a slider with its own range and format, an integer slider or a key
 * bind. All calls use the same mod id and display name. The icon is set in a separate call.
 */
using BepInEx.Configuration; using RiskOfOptions; using RiskOfOptions.Options; using RiskOfOptions.OptionConfigs;
namespace Megaron.RoR2Mod.Runtime1310 {
internal static class MegaronOptions {
    internal const string RiskOfOptionsGuid = "com.rune580.riskofoptions";
    internal static void Register() {
        // The description notes which settings are local and which the host controls.
        ModSettingsManager.SetModDescription("Radar, sound and camera zoom settings apply locally. Void pursuit settings are controlled by the host.", "com.cysalia.tankuniversal.megaron", "Tank Universal Megaron");
        ModSettingsManager.AddOption(new CheckBoxOption(MegaronConfig.RecordedMegaBomb), "com.cysalia.tankuniversal.megaron", "Tank Universal Megaron");
        ModSettingsManager.AddOption(new CheckBoxOption(MegaronConfig.TankSteering), "com.cysalia.tankuniversal.megaron", "Tank Universal Megaron");
        // Turn rate runs from 10 to 360 deg/s and is shown with no decimals.
        ModSettingsManager.AddOption(new SliderOption(MegaronConfig.TankTurnRate, new SliderConfig { min = 10, max = 360, FormatString = "{0:0} deg/s" }), "com.cysalia.tankuniversal.megaron", "Tank Universal Megaron");
        // Tilt runs from 0 to 2.5 times and is shown with one decimal.
        ModSettingsManager.AddOption(new SliderOption(MegaronConfig.SlopeTilt, new SliderConfig { min = 0, max = 2.5f, FormatString = "{0:0.0}x" }), "com.cysalia.tankuniversal.megaron", "Tank Universal Megaron");
        ModSettingsManager.AddOption(new CheckBoxOption(MegaronConfig.RadarEnabled), "com.cysalia.tankuniversal.megaron", "Tank Universal Megaron");
        // restartRequired marks this checkbox as needing a restart before a change applies.
        ModSettingsManager.AddOption(new CheckBoxOption(MegaronConfig.PassengerEnabled, new CheckBoxConfig { restartRequired = true }), "com.cysalia.tankuniversal.megaron", "Tank Universal Megaron");
        ModSettingsManager.AddOption(new CheckBoxOption(MegaronConfig.VoidEnabled), "com.cysalia.tankuniversal.megaron", "Tank Universal Megaron");
        // Void delay runs from 5 to 180 s, and interval from 15 to 300 s.
        ModSettingsManager.AddOption(new SliderOption(MegaronConfig.VoidDelay, new SliderConfig { min = 5, max = 180, FormatString = "{0:0} s" }), "com.cysalia.tankuniversal.megaron", "Tank Universal Megaron");
        ModSettingsManager.AddOption(new SliderOption(MegaronConfig.VoidInterval, new SliderConfig { min = 15, max = 300, FormatString = "{0:0} s" }), "com.cysalia.tankuniversal.megaron", "Tank Universal Megaron");
        // Chance is shown as a whole percent from 0 to 100.
        ModSettingsManager.AddOption(new SliderOption(MegaronConfig.VoidChance, new SliderConfig { min = 0, max = 100, FormatString = "{0:0}%" }), "com.cysalia.tankuniversal.megaron", "Tank Universal Megaron");
        // The void cap is a whole number from 1 to 24.
        ModSettingsManager.AddOption(new IntSliderOption(MegaronConfig.VoidCap, new IntSliderConfig { min = 1, max = 24 }), "com.cysalia.tankuniversal.megaron", "Tank Universal Megaron");
        // All five volume settings share the 0 to 200% slider built in Volume.
        Volume(MegaronConfig.EffectsPercent); Volume(MegaronConfig.EnginePercent); Volume(MegaronConfig.WhistlePercent);
        Volume(MegaronConfig.LightningPercent); Volume(MegaronConfig.CorePercent);
        ModSettingsManager.AddOption(new KeyBindOption(MegaronConfig.TeleportMapKey), "com.cysalia.tankuniversal.megaron", "Tank Universal Megaron");
        ModSettingsManager.AddOption(new KeyBindOption(MegaronConfig.LaserKey), "com.cysalia.tankuniversal.megaron", "Tank Universal Megaron");
        // Laser charge runs from 0.25 to 10 s, and cooldown from 5 to 300 s.
        ModSettingsManager.AddOption(new SliderOption(MegaronConfig.LaserCharge, new SliderConfig { min = 0.25f, max = 10, FormatString = "{0:0.0} s" }), "com.cysalia.tankuniversal.megaron", "Tank Universal Megaron");
        ModSettingsManager.AddOption(new SliderOption(MegaronConfig.LaserCooldown, new SliderConfig { min = 5, max = 300, FormatString = "{0:0} s" }), "com.cysalia.tankuniversal.megaron", "Tank Universal Megaron");
        // Camera distance runs from 20 to 160 m, and height from 0 to 30 m.
        ModSettingsManager.AddOption(new SliderOption(MegaronConfig.CameraDistance, new SliderConfig { min = 20, max = 160, FormatString = "{0:0} m" }), "com.cysalia.tankuniversal.megaron", "Tank Universal Megaron");
        ModSettingsManager.AddOption(new SliderOption(MegaronConfig.CameraHeight, new SliderConfig { min = 0, max = 30, FormatString = "{0:0} m" }), "com.cysalia.tankuniversal.megaron", "Tank Universal Megaron");
    }
    /// <summary>
    /// Adds one percentage slider from 0 to 200 for the given float entry.
    /// </summary>
    static void Volume(ConfigEntry<float> setting) { ModSettingsManager.AddOption(new SliderOption(setting, new SliderConfig { min = 0, max = 200, FormatString = "{0:0}%" }), "com.cysalia.tankuniversal.megaron", "Tank Universal Megaron"); }
    /// <summary>
    /// Uses the same mod id and name as Register, so the icon is attached to the same settings
    /// page.
    /// </summary>
    internal static void SetIcon() { ModSettingsManager.SetModIcon(MegaronAssets.Icon, "com.cysalia.tankuniversal.megaron", "Tank Universal Megaron"); }
}
}
