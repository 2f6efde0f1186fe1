namespace Megaron.RoR2Mod.Runtime1310
{
    /// <summary>
    /// Sent as a byte; receivers drop anything above Cancel (4).
    /// </summary>
    internal enum MegaronCoreKind : byte
    {
        Warning, Countdown, Voice, Explosion, Cancel
    }
}
