using System;

namespace Megaron.RoR2Mod.Runtime1310
{
    /// <summary>
    /// One clock step can raise several events at once, so each is its own bit.
    /// </summary>
    [Flags]
    internal enum MegaronCoreEvents
    {
        None = 0, Voice = 1, Blast = 2, Complete = 4
    }
}
