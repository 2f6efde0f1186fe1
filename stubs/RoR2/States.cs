// Stand-in for the game (RoR2, EntityStates, RoR2.Skills): entity states, state machines, skills and the skill locator.
using System;
using System.Linq;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace EntityStates
{
    public enum InterruptPriority { Any, Skill, PrioritySkill, Death }

    public struct SerializableEntityStateType
    {
        public Type stateType;
        public SerializableEntityStateType(Type stateType) { this.stateType = stateType; }
        internal EntityState Create() => stateType != null ? (EntityState)Activator.CreateInstance(stateType) : null;
    }

    public class EntityState
    {
        public EntityStateMachine outer;
        public float fixedAge;
        public GameObject gameObject => outer.gameObject;
        protected Transform transform => outer.transform;
        protected CharacterBody characterBody => outer.characterBody;
        protected InputBankTest inputBank => characterBody ? characterBody.inputBank : null;
        protected CharacterMotor characterMotor => characterBody ? characterBody.characterMotor : null;
        protected SkillLocator skillLocator => characterBody ? characterBody.skillLocator : null;
        // Every body runs in this process: the server owns what no local client owns.
        protected bool isAuthority => characterBody ? characterBody.hasEffectiveAuthority : NetworkServer.active;

        public virtual void OnEnter() { }
        public virtual void OnExit() { }
        public virtual void FixedUpdate() => fixedAge += Time.fixedDeltaTime;
        // The base state carries no data of its own on the wire.
        public virtual void OnSerialize(NetworkWriter writer) { }
        public virtual void OnDeserialize(NetworkReader reader) { }
        public virtual InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Any;
        protected Ray GetAimRay() => inputBank ? inputBank.GetAimRay() : new Ray(transform.position, transform.forward);
    }

    /// <summary>
    /// Empty here, while the game's BaseState copies the body's damage, attack speed, crit and move
    /// speed stats into fields on entering.
    /// </summary>
    public class BaseState : EntityState { }
    /// <summary>
    /// Empty here, while the game's BaseSkillState keeps the skill slot that activated it.
    /// </summary>
    public class BaseSkillState : BaseState { }
    public class Idle : EntityState { }

    // Moves the body from its input bank and uses the skill slots whose buttons are held (or freshly pressed for mustKeyPress skills).
    public class GenericCharacterMain : BaseState
    {
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // Only movement and the four skills act here, and jump and sprint input are ignored,
            // while the game's main state also jumps and sprints.
            if (!isAuthority || !inputBank) return;
            if (characterMotor) characterMotor.moveDirection = inputBank.moveVector;
            var skills = skillLocator;
            if (!skills) return;
            Use(skills.primary, inputBank.skill1);
            Use(skills.secondary, inputBank.skill2);
            Use(skills.utility, inputBank.skill3);
            Use(skills.special, inputBank.skill4);
        }

        static void Use(GenericSkill skill, InputBankTest.ButtonState button)
        {
            if (skill && skill.skillDef && (skill.skillDef.mustKeyPress ? button.justPressed : button.down)) skill.ExecuteIfReady();
        }
    }

    // Stops the body and removes it from the world a moment later (on the server).
    public class GenericCharacterDeath : BaseState
    {
        const float bodyRemovalTime = 2f;

        public override void OnEnter()
        {
            base.OnEnter();
            if (characterMotor) { characterMotor.moveDirection = Vector3.zero; characterMotor.velocity = Vector3.zero; }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (NetworkServer.active && fixedAge >= bodyRemovalTime) NetworkServer.Destroy(gameObject);
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Death;
    }
}

namespace RoR2
{
    using EntityStates;

    // Runs one state at a time; a next state set during a step takes over at the machine's next fixed step.
    public class EntityStateMachine : MonoBehaviour
    {
        public string customName;
        public SerializableEntityStateType initialStateType, mainStateType;
        public EntityState state { get; private set; }
        EntityState nextState;
        internal CharacterBody characterBody;

        void Awake() => characterBody = GetComponent<CharacterBody>();

        void Start()
        {
            if (state == null) SetState(nextState ?? initialStateType.Create() ?? new Idle());
        }

        void FixedUpdate()
        {
            if (nextState != null) SetState(nextState);
            state?.FixedUpdate();
        }

        void OnDestroy() { state?.OnExit(); state = null; }

        public void SetState(EntityState newState)
        {
            nextState = null;
            newState.outer = this;
            state?.OnExit();
            state = newState;
            state.OnEnter();
        }

        public void SetNextState(EntityState newState) { newState.outer = this; nextState = newState; }
        public void SetNextStateToMain() => SetNextState(mainStateType.Create() ?? new Idle());
        public bool HasPendingState() => nextState != null;
        public bool CanInterruptState(InterruptPriority priority) { var current = nextState ?? state; return current == null || current.GetMinimumInterruptPriority() <= priority; }

        public bool SetInterruptState(EntityState newState, InterruptPriority priority)
        {
            if (!CanInterruptState(priority)) return false;
            SetNextState(newState);
            return true;
        }

        internal static EntityStateMachine FindByCustomName(GameObject go, string name) =>
            go.GetComponents<EntityStateMachine>().FirstOrDefault(m => m.customName == name);
    }

    // State machines whose states would be sent to other players; in this one-process world nothing is sent.
    public class NetworkStateMachine : MonoBehaviour
    {
        public EntityStateMachine[] stateMachines = Array.Empty<EntityStateMachine>();
    }

    public class SkillLocator : MonoBehaviour
    {
        public GenericSkill primary, secondary, utility, special;
        public PassiveSkill passiveSkill;

        public struct PassiveSkill
        {
            public bool enabled;
            public Sprite icon;
            public string skillNameToken, skillDescriptionToken;
        }
    }

    // One skill slot: its SkillDef comes from the first variant of its family; stock regrows one recharge at a time.
    public class GenericSkill : MonoBehaviour
    {
        public string skillName;
        public bool hideInCharacterSelect;
        SkillFamily _skillFamily, assignedFamily;
        SkillDef assigned;
        public int stock, maxStock;
        public float rechargeStopwatch;

        public SkillFamily skillFamily => _skillFamily;
        public SkillDef skillDef { get { Sync(); return assigned; } }
        public CharacterBody characterBody => GetComponent<CharacterBody>();
        public EntityStateMachine stateMachine => skillDef ? EntityStateMachine.FindByCustomName(gameObject, skillDef.activationStateMachineName) : null;

        void Awake() => Sync();

        void Sync()
        {
            if (ReferenceEquals(assignedFamily, _skillFamily)) return;
            assignedFamily = _skillFamily;
            // Always the family's first variant, while the game picks the variant from the
            // player's loadout.
            assigned = _skillFamily && _skillFamily.variants != null && _skillFamily.variants.Length > 0 ? _skillFamily.variants[0].skillDef : null;
            maxStock = assigned ? assigned.baseMaxStock : 0;
            stock = assigned && assigned.fullRestockOnAssign ? maxStock : 0;
            rechargeStopwatch = 0f;
        }

        void FixedUpdate()
        {
            var def = skillDef;
            if (!def || stock >= maxStock) { rechargeStopwatch = 0f; return; }
            rechargeStopwatch += Time.fixedDeltaTime;
            // The interval is the bare baseRechargeInterval here, while the game scales recharge
            // by the body's cooldown reductions.
            if (rechargeStopwatch < def.baseRechargeInterval) return;
            rechargeStopwatch -= def.baseRechargeInterval;
            stock = Math.Min(maxStock, stock + Math.Max(1, def.rechargeStock));
        }

        public bool ExecuteIfReady()
        {
            var def = skillDef;
            if (!def || !def.CanExecute(this)) return false;
            def.OnExecute(this);
            return true;
        }

        public void AddOneStock() => stock = Math.Min(maxStock, stock + 1);
        public void DeductStock(int count) => stock = Math.Max(0, stock - count);
    }
}

namespace RoR2.Skills
{
    using EntityStates;

    public class SkillDef : ScriptableObject
    {
        public string skillName, skillNameToken, skillDescriptionToken;
        public Sprite icon;
        public SerializableEntityStateType activationState;
        public string activationStateMachineName = "Weapon";
        public int baseMaxStock = 1, rechargeStock = 1, requiredStock = 1, stockToConsume = 1;
        public float baseRechargeInterval = 1f;
        /// <summary>
        /// Only fullRestockOnAssign, resetCooldownTimerOnUse and mustKeyPress act here, while in
        /// the game beginSkillCooldownOnSkillEnd holds the recharge until the state ends and the
        /// sprint flags stop sprinting or let sprinting cancel the skill.
        /// </summary>
        public bool beginSkillCooldownOnSkillEnd, fullRestockOnAssign = true, resetCooldownTimerOnUse, mustKeyPress, isCombatSkill,
            cancelSprintingOnActivation = true, canceledFromSprinting;
        public InterruptPriority interruptPriority = InterruptPriority.Any;

        public virtual bool IsReady(GenericSkill skillSlot) => skillSlot.stock >= requiredStock;

        public virtual bool CanExecute(GenericSkill skillSlot)
        {
            var machine = skillSlot.stateMachine;
            return IsReady(skillSlot) && machine && !machine.HasPendingState() && machine.CanInterruptState(interruptPriority);
        }

        public virtual void OnExecute(GenericSkill skillSlot)
        {
            skillSlot.stateMachine.SetInterruptState(InstantiateNextState(skillSlot), interruptPriority);
            skillSlot.DeductStock(stockToConsume);
            if (resetCooldownTimerOnUse) skillSlot.rechargeStopwatch = 0f;
        }

        public virtual EntityState InstantiateNextState(GenericSkill skillSlot) => activationState.Create();
    }

    public class SkillFamily : ScriptableObject
    {
        public Variant[] variants = Array.Empty<Variant>();

        public struct Variant
        {
            public SkillDef skillDef;
            public ViewablesCatalog.Node viewableNode;
        }
    }
}
