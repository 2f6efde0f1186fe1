namespace Megaron.RoR2Mod.Runtime1310
{
    /// <summary>
    /// Sent as a byte (0..2). Healthy is 0, the default of a fresh monitor.
    /// </summary>
    internal enum MegaronCoreWarning : byte
    {
        Healthy, Smoke, Critical
    }
}
