namespace Megaron.RoR2Mod.Runtime1310
{
    /// <summary>
    /// Sent as a byte and used as an index into per-kind counters, so the values stay 0..4.
    /// </summary>
    internal enum MegaronCastKind : byte
    {
        Primary, Secondary, Teleport, Storm, MegaLaser
    }
}
