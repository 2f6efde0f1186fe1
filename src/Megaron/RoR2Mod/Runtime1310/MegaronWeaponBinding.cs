using System.Linq;
using EntityStates;
using RoR2;
using UnityEngine;

namespace Megaron.RoR2Mod.Runtime1310
{
    /// <summary>
    /// Every Megaron skill activates on its own "MegaronWeapon" machine, so the donor's weapon
    /// machine never holds a Megaron state.
    /// </summary>
    internal static class MegaronWeaponBinding
    {
        internal static void Configure(GameObject body)
        {
            var machine = body.AddComponent<EntityStateMachine>();
            machine.customName = "MegaronWeapon";
            machine.mainStateType = new SerializableEntityStateType(typeof(Idle));
            machine.initialStateType = machine.mainStateType;
            // Networked with the other machines, and sent back to Idle on death so that a cast in
            // progress ends with the body.
            var network = body.GetComponent<NetworkStateMachine>();
            if (network)
                MegaronApi.Set(network, "stateMachines",
                    ((MegaronApi.Get(network, "stateMachines") as EntityStateMachine[]) ?? new EntityStateMachine[0]).Append(machine).ToArray());
            var death = body.GetComponent<CharacterDeathBehavior>();
            if (death)
                death.idleStateMachine = (death.idleStateMachine ?? new EntityStateMachine[0]).Append(machine).ToArray();
        }
    }
}
