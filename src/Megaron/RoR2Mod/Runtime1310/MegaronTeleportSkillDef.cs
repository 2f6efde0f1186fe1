using EntityStates;
using RoR2;
using RoR2.Skills;

namespace Megaron.RoR2Mod.Runtime1310
{
    /// <summary>
    /// Two-press teleport. A press without a target only starts ground targeting on the map, so no
    /// stock is used. The confirming press (the second Shift, or the map's confirm) is the teleport
    /// itself, so it is the one press that combat blocking lets through.
    /// </summary>
    internal sealed class MegaronTeleportSkillDef : SkillDef
    {
        private static MegaronTeleportMap Map(GenericSkill slot) =>
            slot.characterBody ? slot.characterBody.GetComponent<MegaronTeleportMap>() : null;

        public override bool CanExecute(GenericSkill skillSlot)
        {
            MegaronTeleportMap map = Map(skillSlot);
            return MegaronSkillRuntime.Ready(skillSlot.characterBody) && (!map || !map.BlockCombat || map.Confirming) && base.CanExecute(skillSlot);
        }

        public override void OnExecute(GenericSkill skillSlot)
        {
            MegaronTeleportMap map = Map(skillSlot);
            if (map && !map.Confirming) { map.BeginTargeting(); return; }
            base.OnExecute(skillSlot);
        }

        /// <summary>
        /// Taking the destination ends targeting. Without a map the state goes out without one and
        /// the server refuses it, which gives the stock back.
        /// </summary>
        public override EntityState InstantiateNextState(GenericSkill skillSlot)
        {
            EntityState state = base.InstantiateNextState(skillSlot);
            MegaronTeleportMap map = Map(skillSlot);
            if (state is MegaronLiveTeleportState teleport && map) teleport.HasDestination = map.TakeDestination(out teleport.Destination);
            return state;
        }
    }
}
