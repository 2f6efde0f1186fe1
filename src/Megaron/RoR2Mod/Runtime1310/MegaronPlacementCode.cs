namespace Megaron.RoR2Mod.Runtime1310
{
    /// <summary>
    /// Sent as a byte. InvalidPoint is 0, so a default placement never reads as a fit.
    /// </summary>
    internal enum MegaronPlacementCode : byte
    {
        InvalidPoint = 0, Fits, OutOfRange, NoGround, Blocked
    }
}
