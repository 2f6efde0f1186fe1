/*
 * Scales a body's stats from two buff counts. Capture stores the original base and per-level
 * values once, so each change multiplies the originals and never the already-scaled stats. On the
 * server, ServerApply writes the progress from MegaronEliteGrowth.For into the buffs; every
 * instance then derives stats from the buff counts it sees. Restore zeroes the buffs on the server
 * and reapplies the zero-unit stats.
 */
using RoR2;
using UnityEngine;

namespace Megaron.RoR2Mod.Runtime1310
{
    /// <summary>
    /// An order of -600 makes this FixedUpdate run before scripts at the default order.
    /// </summary>
    [DefaultExecutionOrder(-600)]
    public sealed class MegaronEliteBody : UnityEngine.MonoBehaviour
    {
        CharacterBody body; bool captured;
        float health, levelHealth, damage, levelDamage, speed, levelSpeed, crit;
        /// <summary>
        /// -1 never matches a real count, so the first ApplyStats always writes.
        /// </summary>
        int appliedUnits = -1, appliedCritUnits = -1;
        void Capture()
        {
            if (captured) return;
            body = GetComponent<CharacterBody>(); if (!body) return;
            health = body.baseMaxHealth; levelHealth = body.levelMaxHealth;
            damage = body.baseDamage; levelDamage = body.levelDamage;
            speed = body.baseMoveSpeed; levelSpeed = body.levelMoveSpeed; crit = body.baseCrit;
            captured = true;
        }
        void FixedUpdate()
        {
            Capture();
            if (!body || !MegaronEliteGrowth.GrowthBuff || !MegaronEliteGrowth.PowerBuff || !body.healthComponent || !body.healthComponent.alive) return;
            if (UnityEngine.Networking.NetworkServer.active) ServerApply(MegaronEliteGrowth.For(body.master));
            ApplyStats(body.GetBuffCount(MegaronEliteGrowth.PowerBuff.buffIndex), body.GetBuffCount(MegaronEliteGrowth.GrowthBuff.buffIndex));
        }
        internal void ServerApply(MegaronEliteGrowth.Progress state)
        {
            Capture();
            if (!UnityEngine.Networking.NetworkServer.active || !body || !body.healthComponent || !body.healthComponent.alive || !MegaronEliteGrowth.GrowthBuff || !MegaronEliteGrowth.PowerBuff) return;
            // A null state counts as zero. PowerBuff carries Units and GrowthBuff carries
            // CritUnits.
            int units = state == null ? 0 : state.Units, critUnits = state == null ? 0 : state.CritUnits;
            if (body.GetBuffCount(MegaronEliteGrowth.PowerBuff.buffIndex) != units) body.SetBuffCount(MegaronEliteGrowth.PowerBuff.buffIndex, units);
            if (body.GetBuffCount(MegaronEliteGrowth.GrowthBuff.buffIndex) != critUnits) body.SetBuffCount(MegaronEliteGrowth.GrowthBuff.buffIndex, critUnits);
            ApplyStats(units, critUnits);
        }
        void ApplyStats(int units, int critUnits)
        {
            // Skips work when the counts haven't changed, and before Capture has found a body.
            if (!captured || (units == appliedUnits && critUnits == appliedCritUnits)) return;
            float multiplier = MegaronEliteRules.Multiplier(units);
            body.baseMaxHealth = health * multiplier; body.levelMaxHealth = levelHealth * multiplier;
            body.baseDamage = damage * multiplier; body.levelDamage = levelDamage * multiplier;
            body.baseMoveSpeed = speed * multiplier; body.levelMoveSpeed = levelSpeed * multiplier;
            // Crit is added rather than multiplied.
            body.baseCrit = crit + MegaronEliteRules.CritPoints(critUnits);
            // MarkAllStatsDirty is called so the new base values are used when stats are next
            // recalculated.
            appliedUnits = units; appliedCritUnits = critUnits; body.MarkAllStatsDirty();
        }
        internal void Restore()
        {
            Capture();
            if (!body || !captured) return;
            if (UnityEngine.Networking.NetworkServer.active)
            {
                if (MegaronEliteGrowth.GrowthBuff) body.SetBuffCount(MegaronEliteGrowth.GrowthBuff.buffIndex, 0);
                if (MegaronEliteGrowth.PowerBuff) body.SetBuffCount(MegaronEliteGrowth.PowerBuff.buffIndex, 0);
            }
            ApplyStats(0, 0);
        }
    }
}
