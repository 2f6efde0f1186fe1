// Stand-in for the game (RoR2): bodies, stats, buffs, health, damage, deaths, blasts and the input bank.
using System;
using System.Collections.Generic;
using System.Linq;
using EntityStates;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    /// <summary>
    /// There is no Lunar team here, so Void is 3; in the game, Lunar sits between Monster and Void,
    /// which puts Void at 4.
    /// </summary>
    public enum TeamIndex : sbyte { None = -1, Neutral, Player, Monster, Void }
    public enum DamageColorIndex { Default, Bleed }
    public enum AttackerFiltering { Default, NeverHitSelf }

    public class TeamComponent : MonoBehaviour
    {
        public TeamIndex teamIndex = TeamIndex.None;
    }

    // Each stat is its base value + its per-level value × (level − 1), recalculated at the next fixed step after MarkAllStatsDirty (or a buff change).
    public class CharacterBody : MonoBehaviour
    {
        static readonly List<CharacterBody> instances = new List<CharacterBody>();
        /// <summary>
        /// Every crit roll draws from this one generator, seeded with 1 and reseeded on reset, so
        /// the rolls repeat from run to run; the game's crit rolls are not seeded this way.
        /// </summary>
        static System.Random critRolls = new System.Random(1);
        public static IReadOnlyList<CharacterBody> readOnlyInstancesList => instances;
        static CharacterBody() => StandInLoop.Resetting += () => { instances.Clear(); critRolls = new System.Random(1); };

        [Flags] public enum BodyFlags { None = 0, IgnoreFallDamage = 1, Mechanical = 2 }

        public string baseNameToken, subtitleNameToken;
        public Color bodyColor = Color.white;
        public Texture portraitIcon;
        public GameObject preferredPodPrefab;
        public BodyFlags bodyFlags;
        public Transform aimOriginTransform, overrideCoreTransform;
        public float baseMaxHealth, levelMaxHealth, baseRegen, levelRegen, baseMoveSpeed, levelMoveSpeed, baseDamage, levelDamage,
            baseAttackSpeed = 1f, levelAttackSpeed, baseCrit, levelCrit, baseArmor, baseJumpPower;
        public int baseJumpCount = 1;
        public float level = 1f; // host: the body's level (stats follow at the next recalculation)
        public float maxHealth { get; private set; }
        public float regen { get; private set; }
        public float moveSpeed { get; private set; }
        public float damage { get; private set; }
        public float crit { get; private set; }
        public float armor { get; private set; }
        public CharacterMaster master { get; internal set; }

        int[] buffs = Array.Empty<int>();
        List<TimedBuff> timedBuffs;
        bool statsDirty, statsReady;
        sealed class TimedBuff { public BuffIndex index; public float timer; }

        HealthComponent health; TeamComponent team; InputBankTest input; CharacterMotor motor; SkillLocator skills; ModelLocator models; NetworkIdentity identity;
        public HealthComponent healthComponent => health ? health : health = GetComponent<HealthComponent>();
        public TeamComponent teamComponent => team ? team : team = GetComponent<TeamComponent>();
        public InputBankTest inputBank => input ? input : input = GetComponent<InputBankTest>();
        public CharacterMotor characterMotor => motor ? motor : motor = GetComponent<CharacterMotor>();
        public SkillLocator skillLocator => skills ? skills : skills = GetComponent<SkillLocator>();
        public ModelLocator modelLocator => models ? models : models = GetComponent<ModelLocator>();
        public HurtBoxGroup hurtBoxGroup => modelLocator && modelLocator.modelTransform ? modelLocator.modelTransform.GetComponent<HurtBoxGroup>() : null;
        public Vector3 corePosition => overrideCoreTransform ? overrideCoreTransform.position : transform.position;
        public bool isPlayerControlled => master && master.playerCharacterMasterController;
        public bool hasEffectiveAuthority
        {
            get { if (!identity) identity = GetComponent<NetworkIdentity>(); return NetworkServer.active || identity && identity.hasAuthority; }
        }

        void Awake()
        {
            buffs = new int[BuffCatalog.buffCount];
            timedBuffs = new List<TimedBuff>();
            RecalculateStats();
        }

        void OnEnable() => instances.Add(this);
        void OnDisable() => instances.Remove(this);

        void FixedUpdate()
        {
            for (int i = timedBuffs.Count - 1; i >= 0; i--)
            {
                var timed = timedBuffs[i];
                if ((timed.timer -= Time.fixedDeltaTime) > 0f) continue;
                timedBuffs.RemoveAt(i);
                SetBuffCount(timed.index, GetBuffCount(timed.index) - 1);
            }
            if (statsDirty) RecalculateStats();
        }

        public void MarkAllStatsDirty() => statsDirty = true;

        // A rise in maximum health is added to current health, as a level-up heals; health never exceeds the maximum.
        public void RecalculateStats()
        {
            statsDirty = false;
            float levels = level - 1f, previousMax = maxHealth;
            maxHealth = baseMaxHealth + levelMaxHealth * levels;
            regen = baseRegen + levelRegen * levels;
            moveSpeed = baseMoveSpeed + levelMoveSpeed * levels;
            damage = baseDamage + levelDamage * levels;
            crit = baseCrit + levelCrit * levels;
            // No buff or item feeds any stat here; a buff change only triggers the recalculation.
            // In the game, items and buffs change these values when stats are recalculated.
            armor = baseArmor;
            var hc = healthComponent;
            if (!hc) return;
            if (!statsReady) hc.health = maxHealth;
            else if (hc.alive && maxHealth > previousMax) hc.health += maxHealth - previousMax;
            hc.health = Mathf.Min(hc.health, maxHealth);
            statsReady = true;
        }

        public bool RollCrit() => crit > 0f && critRolls.NextDouble() * 100.0 < crit;

        public int GetBuffCount(BuffIndex buffType) => buffType >= 0 && (int)buffType < buffs.Length ? buffs[(int)buffType] : 0;
        public bool HasBuff(BuffDef buffDef) => buffDef && GetBuffCount(buffDef.buffIndex) > 0;

        public void SetBuffCount(BuffIndex buffType, int newCount)
        {
            if (buffType < 0 || (int)buffType >= BuffCatalog.buffCount) return;
            if ((int)buffType >= buffs.Length) Array.Resize(ref buffs, BuffCatalog.buffCount);
            newCount = Math.Max(0, newCount);
            if (buffs[(int)buffType] == newCount) return;
            buffs[(int)buffType] = newCount;
            statsDirty = true;
        }

        // A buff that cannot stack gets its timer refreshed instead of a second stack.
        public void AddTimedBuff(BuffDef buffDef, float duration)
        {
            if (!buffDef || buffDef.buffIndex < 0) return;
            var running = timedBuffs.FirstOrDefault(t => t.index == buffDef.buffIndex);
            if (!buffDef.canStack && HasBuff(buffDef))
            {
                if (running != null) running.timer = Math.Max(running.timer, duration);
                return;
            }
            SetBuffCount(buffDef.buffIndex, GetBuffCount(buffDef.buffIndex) + 1);
            timedBuffs.Add(new TimedBuff { index = buffDef.buffIndex, timer = duration });
        }
    }

    public class HealthComponent : MonoBehaviour
    {
        public float health;
        CharacterBody owner;
        public CharacterBody body => owner ? owner : owner = GetComponent<CharacterBody>();
        public float fullHealth => body ? body.maxHealth : 0f;
        public float combinedHealthFraction => fullHealth > 0f ? health / fullHealth : 0f;
        public bool alive => health > 0f;

        void FixedUpdate()
        {
            if (NetworkServer.active && alive && body && body.regen > 0f) health = Mathf.Min(fullHealth, health + body.regen * Time.fixedDeltaTime);
        }

        public float Heal(float amount)
        {
            if (!NetworkServer.active || !alive || !(amount > 0f)) return 0f;
            float before = health;
            health = Mathf.Min(fullHealth, health + amount);
            return health - before;
        }

        // Server only. Immune bodies reject the hit; a crit doubles it; armor scales it by 100/(100+armor)
        // (negative armor by 2 − 100/(100−armor)). Reaching zero health reports the death and starts the death state.
        public void TakeDamage(DamageInfo damageInfo)
        {
            if (!NetworkServer.active || damageInfo == null || !alive) return;
            if (body && body.HasBuff(RoR2Content.Buffs.Immune)) { damageInfo.rejected = true; return; }
            float armor = body ? body.armor : 0f;
            float dealt = damageInfo.damage * (damageInfo.crit ? 2f : 1f) * (armor >= 0f ? 100f / (100f + armor) : 2f - 100f / (100f - armor));
            if (!(dealt > 0f)) dealt = 0f;
            health = Mathf.Max(0f, health - dealt);
            var report = new DamageReport(damageInfo, this, dealt);
            GlobalEventManager.ServerDamageDealt(report);
            if (alive) return;
            GlobalEventManager.ServerCharacterDeath(report);
            var death = GetComponent<CharacterDeathBehavior>();
            if (death) death.OnDeath();
        }
    }

    public class DamageInfo
    {
        public GameObject attacker, inflictor;
        public float damage, procCoefficient = 1f;
        public Vector3 position;
        public bool crit, rejected;
        public DamageColorIndex damageColorIndex;
    }

    public class DamageReport
    {
        public readonly DamageInfo damageInfo;
        public readonly HealthComponent victim;
        public readonly CharacterBody victimBody, attackerBody;
        public readonly CharacterMaster victimMaster, attackerMaster;
        public readonly GameObject attacker;
        public readonly TeamIndex victimTeamIndex, attackerTeamIndex;
        public readonly float damageDealt;

        public DamageReport(DamageInfo damageInfo, HealthComponent victim, float damageDealt)
        {
            this.damageInfo = damageInfo;
            this.victim = victim;
            this.damageDealt = damageDealt;
            victimBody = victim ? victim.body : null;
            victimMaster = victimBody ? victimBody.master : null;
            victimTeamIndex = Team(victimBody);
            attacker = damageInfo.attacker;
            attackerBody = attacker ? attacker.GetComponent<CharacterBody>() : null;
            attackerMaster = attackerBody ? attackerBody.master : null;
            attackerTeamIndex = Team(attackerBody);
        }

        static TeamIndex Team(CharacterBody body) => body && body.teamComponent ? body.teamComponent.teamIndex : TeamIndex.None;
    }

    public class GlobalEventManager : MonoBehaviour
    {
        public static GlobalEventManager instance { get; private set; }
        public static event Action<DamageReport> onServerDamageDealt, onCharacterDeathGlobal;
        static GlobalEventManager() => StandInLoop.Resetting += () => { onServerDamageDealt = onCharacterDeathGlobal = null; };

        void Awake() => instance = this;
        void OnDestroy() { if (instance == this) instance = null; }

        // The game's item procs on a hit; there are no items here.
        public void OnHitEnemy(DamageInfo damageInfo, GameObject victim) { }
        public void OnHitAll(DamageInfo damageInfo, GameObject hitObject) { }

        internal static void ServerDamageDealt(DamageReport report) => onServerDamageDealt?.Invoke(report);
        internal static void ServerCharacterDeath(DamageReport report) => onCharacterDeathGlobal?.Invoke(report);
    }

    // Hits each living body not on teamIndex whose hurtboxes (or centre) reach within radius, once, for the full damage.
    public class BlastAttack
    {
        public enum FalloffModel { None }

        public GameObject attacker, inflictor;
        public Vector3 position, bonusForce;
        /// <summary>
        /// baseForce and bonusForce push no one and falloffModel is never read, unlike the game's
        /// blast, which pushes the bodies it hits.
        /// </summary>
        public float radius, baseDamage, baseForce, procCoefficient = 1f;
        public TeamIndex teamIndex;
        public bool crit;
        public FalloffModel falloffModel;
        public AttackerFiltering attackerFiltering;

        public void Fire()
        {
            foreach (var body in CharacterBody.readOnlyInstancesList.ToArray())
            {
                var health = body ? body.healthComponent : null;
                if (!health || !health.alive || attackerFiltering == AttackerFiltering.NeverHitSelf && attacker && body.gameObject == attacker) continue;
                if (body.teamComponent && body.teamComponent.teamIndex == teamIndex && teamIndex != TeamIndex.None || Reach(body) > radius) continue;
                var info = new DamageInfo { attacker = attacker, inflictor = inflictor, damage = baseDamage, crit = crit, position = body.corePosition, procCoefficient = procCoefficient };
                health.TakeDamage(info);
                if (info.rejected || !GlobalEventManager.instance) continue;
                GlobalEventManager.instance.OnHitEnemy(info, body.gameObject);
                GlobalEventManager.instance.OnHitAll(info, body.gameObject);
            }
        }

        float Reach(CharacterBody body)
        {
            float best = Vector3.Distance(body.corePosition, position);
            var group = body.hurtBoxGroup;
            if (group && group.hurtBoxes != null)
                foreach (var box in group.hurtBoxes)
                {
                    var c = box ? box.collider : null;
                    if (c && c.enabled) best = Mathf.Min(best, Vector3.Distance(c.Closest(position), position));
                }
            return best;
        }
    }

    // On death: the death state machine gets deathState and each idle machine goes idle.
    public class CharacterDeathBehavior : MonoBehaviour
    {
        public EntityStateMachine deathStateMachine;
        public SerializableEntityStateType deathState;
        public EntityStateMachine[] idleStateMachine = Array.Empty<EntityStateMachine>();

        public void OnDeath()
        {
            if (deathStateMachine) deathStateMachine.SetNextState(deathState.Create() ?? new GenericCharacterDeath());
            foreach (var machine in idleStateMachine) if (machine) machine.SetNextState(new Idle());
        }
    }

    public class HurtBox : MonoBehaviour
    {
        public HealthComponent healthComponent;
        public HurtBoxGroup hurtBoxGroup;
        public short indexInGroup;
        public bool isBullseye;
        public Collider collider => GetComponent<Collider>();
    }

    public class HurtBoxGroup : MonoBehaviour
    {
        public HurtBox[] hurtBoxes = Array.Empty<HurtBox>();
        public HurtBox mainHurtBox;
        public int bullseyeCount;
    }

    public class InputBankTest : MonoBehaviour
    {
        public ButtonState skill1, skill2, skill3, skill4, interact, jump, sprint;
        public Vector3 moveVector, aimDirection = Vector3.forward;

        public Ray GetAimRay()
        {
            var body = GetComponent<CharacterBody>();
            return new Ray(body && body.aimOriginTransform ? body.aimOriginTransform.position : transform.position, aimDirection);
        }

        public struct ButtonState
        {
            public bool down;
            bool wasDown;
            public bool justPressed => down && !wasDown;
            public void PushState(bool newState) { wasDown = down; down = newState; }
        }
    }
}
