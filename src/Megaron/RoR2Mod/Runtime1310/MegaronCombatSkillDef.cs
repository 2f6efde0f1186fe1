using RoR2;
using RoR2.Skills;

namespace Megaron.RoR2Mod.Runtime1310
{
    /// <summary>
    /// A combat skill executes only when the server will accept its cast: without a cast token the
    /// request is dropped and the stock would be lost. Map and targeting clicks never fire it.
    /// </summary>
    internal sealed class MegaronCombatSkillDef : SkillDef
    {
        internal MegaronCombatAction Action;

        public override bool CanExecute(GenericSkill skillSlot)
        {
            CharacterBody body = skillSlot ? skillSlot.characterBody : null;
            MegaronTeleportMap map = body ? body.GetComponent<MegaronTeleportMap>() : null;
            return MegaronSkillRuntime.Ready(body) && (!map || !map.BlockCombat) && base.CanExecute(skillSlot);
        }
    }
}
