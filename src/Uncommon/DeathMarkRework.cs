/*
 * Reworks the Death Mark item through IL hooks that Init installs once, after storing the
 * duration, build-up time and damage multiplier that the injected delegates read on every call.
 * Hits now feed a per-victim DeathMarkBehavior, and hard crowd-control damage types apply the mark
 * at once. The game's own Death Mark proc is made to return immediately. Stuns through
 * SetStateOnHurt, and a stun roll against victims that lack that component, add the DeathMark buff
 * directly. The multiplier in HealthComponent.TakeDamageProcess is rewritten, and the item text is
 * replaced to match.
 */
using Mono.Cecil.Cil;
using MonoMod.Cil;
using R2API;
using RoR2;
using System;
using UnityEngine;

namespace VanillaItemTweaks.Uncommon
{
    public static class DeathMarkRework
    {
        private static Log _logger = new Log("DeathMarkRework");
        /// <summary>
        /// Seconds of DeathMark per stack: each buff lasts this times the attacker's item count, so
        /// 7 with 2 stacks gives 14 seconds.
        /// </summary>
        public static float _duration;
        public static float _slowBuildUpDuration;
        /// <summary>
        /// Written into the float constant that TakeDamageProcess multiplies by, and shown in the
        /// text as (value − 1) × 100 percent, so 1.25 reads as 25%.
        /// </summary>
        public static float _damageMultiplier;

        public static void Init(float duration, float slowBuildUpDuration, float damageMultiplier)
        {
            _duration = duration;
            _slowBuildUpDuration = slowBuildUpDuration;
            _damageMultiplier = damageMultiplier;

            try
            {
                // Inserts code just before the first ldstr in the method. Arg 1 is the
                // DamageReport, since arg 0 is the SetStateOnHurt instance. The delegate consumes
                // exactly what is pushed, so the stack is unchanged for the original code.
                IL.RoR2.SetStateOnHurt.OnTakeDamageServer += (il) =>
                {
                    ILCursor c = new ILCursor(il);
                    // 0x01ECB 289   - IL_05C9: ldstr RoR2.DLC2Content/Buffs, GetBuff
                    if (!(c.TryGotoNext(x => x.MatchLdstr(out _)
                    )))
                    {
                        _logger.LogInstrNotFound(il);
                        return;
                    }

                    c.Emit(OpCodes.Ldarg_1); // DamageReport dmgRep
                    c.EmitDelegate<Action<DamageReport>>((dmgRep) =>
                    {
                        int deathMarkCount = dmgRep.attackerMaster.inventory.GetItemCountEffective(RoR2Content.Items.DeathMark);
                        if (deathMarkCount > 0)
                        {
                            dmgRep.victimBody.AddTimedBuff(RoR2Content.Buffs.DeathMark, _duration * deathMarkCount);
                        }
                    });
                };

                IL.RoR2.GlobalEventManager.ProcessHitEnemy += (il) =>
                {
                    ILCursor c = new ILCursor(il);

                    // 0x01129 240   - IL_03D0: callvirt instance class RoR2.Inventory RoR2.CharacterMaster::get_inventory()
                    if (!(c.TryGotoNext(x => x.MatchCallOrCallvirt<RoR2.CharacterMaster>("get_inventory"),
                        x => x.MatchStloc(out _)
                    )))
                    {
                        _logger.LogInstrNotFound(il);
                        return;
                    }
                    // The cursor sits before the get_inventory call, so the attacker's
                    // CharacterMaster is already on the stack. The delegate takes it along with
                    // the DamageInfo and victim object, and returns the same master for
                    // get_inventory.
                    c.Emit(OpCodes.Ldarg_1);
                    c.Emit(OpCodes.Ldarg_2);
                    c.EmitDelegate<Func<CharacterMaster, DamageInfo, GameObject, CharacterMaster>>((master, dmgInfo, obj) =>
                    {
                        Inventory inventory = master.inventory;
                        int stunChanceOnHitCount = inventory.GetItemCountEffective(RoR2Content.Items.StunChanceOnHit);
                        int deathMarkCount = inventory.GetItemCountEffective(RoR2Content.Items.DeathMark);

                        // Only victims without a SetStateOnHurt component roll here. The chance is
                        // the stun base percent times the item count times the proc coefficient,
                        // passed through the hyperbolic conversion before the roll.
                        if (deathMarkCount > 0 && stunChanceOnHitCount > 0
                            && obj.GetComponent<SetStateOnHurt>() == null
                            && Util.CheckRoll(Util.ConvertAmplificationPercentageIntoReductionPercentage(SetStateOnHurt.stunChanceOnHitBaseChancePercent * stunChanceOnHitCount * dmgInfo.procCoefficient), master))
                        {
                            EffectManager.SimpleImpactEffect(LegacyResourcesAPI.Load<GameObject>("Prefabs/Effects/ImpactEffects/ImpactStunGrenade"), dmgInfo.position, -dmgInfo.force, transmit: true);
                            obj.GetComponent<CharacterBody>().AddTimedBuff(RoR2Content.Buffs.DeathMark, _duration * deathMarkCount);
                        }

                        return master;
                    });

                    // If this second match fails, the injection above stays in place and only the
                    // build-up logic is left out.
                    if (!(c.TryGotoNext(x => x.MatchLdloc(out _),
                        x => x.MatchLdsfld("RoR2.DLC2Content/Buffs", "EliteBeadCorruption"),
                        x => x.MatchCallOrCallvirt("RoR2.CharacterBody", "HasBuff"),
                        x => x.MatchBrfalse(out _)
                    )))
                    {
                        _logger.LogInstrNotFound(il);
                        return;
                    }

                    // Stepping past the ldloc puts the new code between loading the body and the
                    // EliteBeadCorruption check. The two pushed args are consumed before that body
                    // is used.
                    c.Index += 1;
                    c.Emit(OpCodes.Ldarg_1); // DamageInfo dmgInfo
                    c.Emit(OpCodes.Ldarg_2); // GameObject obj
                    c.EmitDelegate<Action<DamageInfo, GameObject>>((dmgInfo, obj) =>
                    {
                        int deathMarkCount = dmgInfo.attacker.GetComponent<CharacterBody>().inventory.GetItemCountEffective(RoR2Content.Items.DeathMark);
                        if (deathMarkCount <= 0)
                        {
                            return;
                        }
                        // There is one DeathMarkBehavior per victim. The build-up time is set only
                        // when the component is first added, while the count is refreshed on every
                        // hit that reaches here.
                        DeathMarkBehavior behavior = obj.GetComponent<DeathMarkBehavior>();
                        if (!behavior)
                        {
                            behavior = obj.AddComponent<DeathMarkBehavior>();
                            behavior.SetBuildUpSeconds(_slowBuildUpDuration);
                        }
                        behavior.TryUpdateCount(deathMarkCount);
                        if (IsHardCCDamageType(dmgInfo))
                        {
                            behavior.ApplyMark();
                        }
                    });
                };

                IL.RoR2.GlobalEventManager.ProcDeathMark += (il) =>
                {
                    ILCursor c = new ILCursor(il);
                    // A ret at the very start makes the method exit at once, so none of its
                    // original body runs.
                    c.Emit(OpCodes.Ret);
                };

                IL.RoR2.HealthComponent.TakeDamageProcess += (il) =>
                {
                    ILCursor c = new ILCursor(il);
                    //  0x04A83 430   - IL_0B12: ldloc.0
                    //  0x04A84 431   - IL_0B13: ldc.r4 1.5
                    //  0x04A89 432   - IL_0B18: mul
                    //  0x04A8A 433   - IL_0B19: stloc.0
                    if (!(c.TryGotoNext(x => x.MatchLdloc(out _),
                        x => x.MatchLdcR4(1.5f),
                        x => x.MatchMul(),
                        x => x.MatchStloc(out _)
                    )))
                    {
                        _logger.LogInstrNotFound(il);
                        return;
                    }
                    //  0x04C67 455   - IL_0CF6: ldloc.0
                    //  0x04C68 456   - IL_0CF7: ldc.r4 1.5
                    //  0x04C6D 457   - IL_0CFC: mul
                    //  0x04C6E 458   - IL_0CFD: stloc.0
                    if (!(c.TryGotoNext(x => x.MatchLdloc(out _),
                        x => x.MatchLdcR4(1.5f),
                        x => x.MatchMul(),
                        x => x.MatchStloc(out _)
                    )))
                    {
                        _logger.LogInstrNotFound(il);
                        return;
                    }

                    // The first match is skipped and only the second occurrence is changed.
                    // Stepping one instruction puts the cursor on its ldc.r4, so that operand
                    // becomes _damageMultiplier.
                    c.Index += 1;
                    c.Next.Operand = _damageMultiplier;
                };

                // Runs after the fields are set, so the text shows the configured values.
                ReplaceText();
                _logger.LogInfo($"Added Death Mark Rework");
            }
            catch (Exception ex)
            {
                // An exception here is only logged, and hooks registered before it stay active.
                VanillaItemTweaks.logger.LogError(ex.Message + " - " + ex.StackTrace);
            }
        }

        private static bool IsHardCCDamageType(DamageInfo dmgInfo)
        {
            // True when any of the five listed flags is set in the damage type; for example, a
            // Freeze2s hit qualifies.
            return (dmgInfo.damageType & (DamageType.Stun1s | DamageType.Nullify | DamageType.Freeze2s | DamageType.Shock5s | DamageType.CrippleOnHit)) > DamageTypeCombo.Generic;
        }

        private static void ReplaceText()
        {
            LanguageAPI.Add("ITEM_DEATHMARK_PICKUP", $"Movement-impaired enemies are <style=cIsDamage>marked for death</style>.");
            LanguageAPI.Add("ITEM_DEATHMARK_DESC", $"Slowing enemies for {_slowBuildUpDuration} seconds <style=cIsDamage>applies Death Mark</style>, increasing damage taken by <style=cIsDamage>{(_damageMultiplier - 1f) * 100f}%</style> from all sources for <style=cIsUtility>{_duration}</style> <style=cStack>(+{_duration} per stack)</style> seconds. Stuns apply Death Mark instantly.");
        }
    }
}
