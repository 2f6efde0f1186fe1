/*
 * Tracks per-master growth for attackers carrying MegaronEliteBody, on the server only. Damage
 * events from GlobalEventManager and kills bound through MegaronDeathSubscription both go through
 * Award, which adds to the attacker master's Units and CritUnits and pushes the totals to that
 * master's current elite body. FixedUpdate pushes every entry again each tick. The dictionary
 * belongs to a single Run: EnsureRun empties it when Run.instance changes, and run teardown or
 * component destruction clears it and calls Restore on every elite body. MegaronEliteRules holds
 * the award sizes, a saturating add and the conversions from units to multiplier and crit points.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace Megaron.RoR2Mod.Runtime1310
{
    public sealed class MegaronEliteGrowth : MonoBehaviour
    {
        /// <summary>
        /// Both buff defs stay null until their Create method runs, which also stores the result
        /// here.
        /// </summary>
        internal static BuffDef GrowthBuff;
        internal static BuffDef PowerBuff;

        private MegaronDeathSubscription deathSubscription;
        /// <summary>
        /// The last Awake overwrites this, and the static For reads through it.
        /// </summary>
        private static MegaronEliteGrowth instance;
        private readonly Dictionary<CharacterMaster, Progress> progress = new Dictionary<CharacterMaster, Progress>();
        private Run activeRun;

        internal static BuffDef CreateGrowthBuff()
        {
            var buff = ScriptableObject.CreateInstance<BuffDef>();
            buff.name = "MegaronGorgonsEliteGrowth";
            buff.canStack = true;
            buff.isDebuff = false;
            buff.isHidden = false;
            buff.iconSprite = MegaronAssets.Icon;
            buff.buffColor = new Color(0.95f, 0.15f, 0.4f);
            GrowthBuff = buff;
            return buff;
        }

        internal static BuffDef CreatePowerBuff()
        {
            var buff = ScriptableObject.CreateInstance<BuffDef>();
            buff.name = "MegaronGorgonsElitePower";
            buff.canStack = true;
            buff.isDebuff = false;
            // Hidden, so the power stacks do not show in the buff bar, unlike the growth buff.
            buff.isHidden = true;
            buff.iconSprite = MegaronAssets.Icon;
            PowerBuff = buff;
            return buff;
        }

        private void Awake()
        {
            instance = this;
            GlobalEventManager.onServerDamageDealt += OnDamage;
            deathSubscription = MegaronDeathSubscription.Bind(OnKill);
            Run.onRunDestroyGlobal += OnRunDestroyed;
        }
        private void OnDamage(DamageReport report)
        {
            // NaN, infinite, zero or negative damage and rejected hits earn nothing, so blocked
            // hits never grow an elite.
            if (report == null || float.IsNaN(report.damageDealt) || float.IsInfinity(report.damageDealt) || report.damageDealt <= 0f
                || report.damageInfo == null || report.damageInfo.rejected) return;
            Award(report, MegaronEliteRules.HitUnits, MegaronEliteRules.HitCritUnits);
        }
        private void OnKill(DamageReport report)
        {
            Award(report, MegaronEliteRules.KillUnits, MegaronEliteRules.KillCritUnits);
        }
        private void Award(DamageReport report, int units, int critUnits)
        {
            if (!NetworkServer.active || !Run.instance || report == null || !report.victimBody) return;
            EnsureRun();
            // Awards are keyed by master: the report's master is used first, then the attacker
            // body's master, and an attacker with no master is ignored.
            var attacker = report.attackerMaster ? report.attackerMaster : report.attackerBody ? report.attackerBody.master : null;
            if (!attacker) return;
            var attackerBody = report.attackerBody ? report.attackerBody : attacker.GetBody();
            var playerBody = attacker.GetBody();
            // Qualifies when either the reporting body or the master's current body has
            // MegaronEliteBody, since the two can differ.
            if ((!attackerBody || !attackerBody.GetComponent<MegaronEliteBody>())
                && (!playerBody || !playerBody.GetComponent<MegaronEliteBody>())) return;
            // Self-hits, same-team hits and hits on TeamIndex.None or Neutral victims are not
            // counted.
            if (report.victimMaster == attacker || report.victimBody == attackerBody
                || report.victimTeamIndex == report.attackerTeamIndex
                || report.victimTeamIndex == TeamIndex.None || report.victimTeamIndex == TeamIndex.Neutral) return;
            if (!progress.TryGetValue(attacker, out var data)) progress.Add(attacker, data = new Progress());
            // Saturating adds, so repeated awards stop at int.MaxValue instead of wrapping.
            data.Units = MegaronEliteRules.Add(data.Units, units);
            data.CritUnits = MegaronEliteRules.Add(data.CritUnits, critUnits);
            // Only the master's current body receives the totals, even when the qualifying body
            // was the reporting one.
            if (playerBody)
            {
                var elite = playerBody.GetComponent<MegaronEliteBody>();
                if (elite) elite.ServerApply(data);
            }
        }
        private void EnsureRun()
        {
            // A reference comparison, so a new Run discards all progress from the previous one.
            if (activeRun == Run.instance) return;
            progress.Clear();
            activeRun = Run.instance;
        }
        internal static Progress For(CharacterMaster master)
        {
            // Returns null off the server, with no run, for a missing master, or for a master that
            // has no awards yet.
            if (!instance || !NetworkServer.active || !Run.instance || !master) return null;
            instance.EnsureRun();
            return instance.progress.TryGetValue(master, out var data) ? data : null;
        }
        void FixedUpdate()
        {
            Step(Time.fixedDeltaTime);
        }
        internal void Step(float dt)
        {
            if (!NetworkServer.active) return;
            // With no run, entries are cleared once and elite bodies are restored, after which
            // Step does nothing.
            if (!Run.instance) { if (progress.Count > 0) ClearRun(); return; }
            EnsureRun();
            if (float.IsNaN(dt) || float.IsInfinity(dt) || dt <= 0f) return;
            // Iterates a snapshot because destroyed masters are removed during the loop.
            foreach (var item in progress.ToArray())
            {
                if (!item.Key) { progress.Remove(item.Key); continue; }
                Progress data = item.Value;
                var body = item.Key.GetBody();
                var elite = body ? body.GetComponent<MegaronEliteBody>() : null;
                if (elite) elite.ServerApply(data);
            }
        }

        private void OnRunDestroyed(Run run)
        {
            if (activeRun == run) ClearRun();
        }

        private void ClearRun()
        {
            progress.Clear();
            activeRun = null;
            // Restores every elite body in the scene, including ones that never received an award.
            foreach (var body in CharacterBody.readOnlyInstancesList.ToArray())
            {
                if (!body) continue;
                var elite = body.GetComponent<MegaronEliteBody>();
                if (elite) elite.Restore();
            }
        }

        private void OnDestroy()
        {
            GlobalEventManager.onServerDamageDealt -= OnDamage;
            deathSubscription?.Dispose(); deathSubscription = null;
            Run.onRunDestroyGlobal -= OnRunDestroyed;
            ClearRun();
            // A newer instance registered by a later Awake is left in place.
            if (instance == this) instance = null;
        }

        internal sealed class Progress
        {
            internal int Units;
            internal int CritUnits;
        }
    }

    internal static class MegaronEliteRules
    {
        internal const int HitUnits = 4;
        internal const int KillUnits = 5;
        internal const int HitCritUnits = 1;
        internal const int KillCritUnits = 2;
        internal static int Add(int units, int earned)
        {
            // Negative stored units count as 0. For example, 2147483646 plus 4 is computed as a
            // long and clamped to int.MaxValue, while earned of 0 or less returns units unchanged.
            return earned <= 0 ? units : (int)System.Math.Min(int.MaxValue, (long)System.Math.Max(0, units) + earned);
        }
        internal static float Multiplier(int units)
        {
            // Each unit adds 0.01%: 500 units, which is 100 kills at 5 units each, gives 1.05.
            return 1f + System.Math.Max(0, units) * 0.0001f;
        }
        internal static float CritPoints(int units)
        {
            // Each unit is a tenth of a point, so 20 units give 2 crit points.
            return System.Math.Max(0, units) * 0.1f;
        }
    }
}
