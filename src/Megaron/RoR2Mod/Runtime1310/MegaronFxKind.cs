namespace Megaron.RoR2Mod.Runtime1310
{
    /// <summary>
    /// Sent as a byte and part of the duplicate key, so new kinds go at the end.
    /// </summary>
    internal enum MegaronFxKind : byte
    {
        ShellFire, Impact, Expire, Teleport, TeleportRejected,
        StormCharge, StormStop, StormDetonate, StormDischarge, StormLaunch, StormImpact, StormCancel,
        LaserCharge, LaserStop, LaserFire, MegaLaserDetonate
    }
}
