namespace Megaron.RoR2Mod.Runtime1310 {
/// <summary>
/// The effective effects and engine levels (base volume × percent / 100) published by
/// MegaronConfig. Voices read them every frame, so a change reaches playing sounds at once.
/// </summary>
internal static class MegaronAudioLevels {
    private static float effects = 1f, engine = 1f;

    internal static void Set(float effectsLevel, float engineLevel) { effects = effectsLevel; engine = engineLevel; }

    internal static float Gain(bool engineCue) { return engineCue ? engine : effects; }
}
}
