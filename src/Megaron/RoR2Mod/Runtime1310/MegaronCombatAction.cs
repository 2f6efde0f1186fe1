/*
 * Lists the combat actions a MegaronCombatSkillDef can carry.
 */
namespace Megaron.RoR2Mod.Runtime1310
{
    internal enum MegaronCombatAction
    {
        None, Single, Triple, Storm, Laser
    }
}
