/*
 * Reworks Ignition Tank into a jump-triggered burn. One IL hook keeps the item count in the burn
 * upgrade check only when the victim already has the StrongerBurn buff, and uses 0 otherwise.
 * Another hook, placed in the jump code after its condition passes, calls ProcIgniteOnJump for any
 * jumper holding tanks. ProcIgniteOnJump borrows the game's shared ignite-on-kill sphere search
 * and hurt box buffer to find nearby enemies. It then converts each victim's existing Burn and
 * Helfire stacks into StrongerBurn through UpgradeExistingBurns, and inflicts a new StrongerBurn.
 * Damage scales as 1 + 3 per tank throughout.
 */
using BepInEx.Configuration;
using EntityStates;
using Mono.Cecil.Cil;
using MonoMod.Cil;
using RoR2;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using System.Collections;
using R2API;
namespace VanillaItemTweaks.Uncommon
{
    internal class IgnitionTankRework
    {
        private static readonly Log _logger = new Log("IgnitionTankRework");

        public static void Init()
        {
            try
            {
                IL.RoR2.StrengthenBurnUtils.CheckDotForUpgrade += (il) =>
                {
                    ILCursor c = new ILCursor(il);
                    // This matches a local load followed by a zero constant. Index++ places the
                    // cursor after the load, so the loaded value passes through ItemCountIfBurning
                    // before the comparison.
                    c.TryGotoNext(x => x.MatchLdloc(out _),
                        x => x.MatchLdcI4(0));

                    c.Index++;
                    // Argument 1 is the by-ref InflictDotInfo, matching the ref parameter of the
                    // delegate.
                    c.Emit(OpCodes.Ldarg_1);
                    c.EmitDelegate<ItemCountIfBurningDel>(ItemCountIfBurning);
                    
                };

                IL.EntityStates.GenericCharacterMain.ProcessJump_bool += (il) =>
                {
                    ILCursor c = new ILCursor(il);
                    c.TryGotoNext(x => x.MatchAnd(),
                        x => x.MatchBrfalse(out _));
                    // The cursor lands after the and and the brfalse, so the delegate runs only
                    // when the combined jump condition is true. Argument 0 is the
                    // GenericCharacterMain state.
                    c.Index += 2;
                    c.Emit(OpCodes.Ldarg_0);
                    c.EmitDelegate<Action<GenericCharacterMain>>((GenericCharacterMain gcm) => {

                        int ignitionTankCount = gcm.characterBody.inventory.GetItemCountEffective(DLC1Content.Items.StrengthenBurn);

                        if (ignitionTankCount > 0)
                        {
                            IgnitionTankRework.ProcIgniteOnJump(gcm.characterBody, ignitionTankCount);
                        }
                    });
                };
                UpdateText();
                _logger.LogInfo("Added Ignition Tank Rework");
            }
            catch (Exception ex)
            {
                VanillaItemTweaks.logger.LogError(ex.Message + " - " + ex.StackTrace);
            }

        }

        // change the item count if we dont have stacks of strongerburn
        private delegate int ItemCountIfBurningDel(int itemCount, ref InflictDotInfo dotInfo);
        private static int ItemCountIfBurning(int itemCount, ref InflictDotInfo dotInfo)
        {
            // For example, with 2 tanks and a victim without the StrongerBurn buff, the check
            // receives 0.
            return dotInfo.victimObject.GetComponent<CharacterBody>().HasBuff(DLC1Content.Buffs.StrongerBurn) ? itemCount : 0;
        }

        // burn that which is released into the sky
        private static void ProcIgniteOnJump(CharacterBody attackerBody, int ignitionTankCount)
        {
            // The search radius grows with the jumper's size. A body radius of 1 gives 13.
            float sphereRadius = 12f + attackerBody.radius;
            Vector3 corePosition = attackerBody.corePosition;
            // The search object and hurt box buffer are static fields shared with
            // GlobalEventManager. Every parameter is set here, candidates are cleared after
            // copying, and the buffer is cleared at the end, so no state from earlier searches
            // carries over.
            GlobalEventManager.igniteOnKillSphereSearch.origin = corePosition;
            GlobalEventManager.igniteOnKillSphereSearch.mask = LayerIndex.entityPrecise.mask;
            GlobalEventManager.igniteOnKillSphereSearch.radius = sphereRadius;
            GlobalEventManager.igniteOnKillSphereSearch.RefreshCandidates();
            // Only hurt boxes on teams the attacker's team is not protected from are kept, with
            // one entry per entity, ordered nearest first.
            GlobalEventManager.igniteOnKillSphereSearch.FilterCandidatesByHurtBoxTeam(TeamMask.GetUnprotectedTeams(attackerBody.teamComponent.teamIndex));
            GlobalEventManager.igniteOnKillSphereSearch.FilterCandidatesByDistinctHurtBoxEntities();
            GlobalEventManager.igniteOnKillSphereSearch.OrderCandidatesByDistance();
            GlobalEventManager.igniteOnKillSphereSearch.GetHurtBoxes(GlobalEventManager.igniteOnKillHurtBoxBuffer);
            GlobalEventManager.igniteOnKillSphereSearch.ClearCandidates();
            // Each victim's total burn damage is 0.75 × damage × (1 + 3 × tanks). With damage 12
            // and one tank, that is 9 × 4 = 36.
            float sharedBaseDamage = 0.75f * attackerBody.damage;
            // The explosion effect is scaled to the search radius.
            EffectManager.SpawnEffect(GlobalEventManager.CommonAssets.igniteOnKillExplosionEffectPrefab, new EffectData
            {
                origin = corePosition,
                scale = sphereRadius,
                rotation = Quaternion.identity
            }, true);
            for (int i = 0; i < GlobalEventManager.igniteOnKillHurtBoxBuffer.Count; i++)
            {
                HurtBox hurtBox = GlobalEventManager.igniteOnKillHurtBoxBuffer[i];
                // Hurt boxes without a health component are skipped.
                if (hurtBox.healthComponent)
                {
                    GameObject victimObject = hurtBox.healthComponent.gameObject;
                    // Existing burns are converted before the new StrongerBurn is inflicted, so
                    // the new stack is not among those being converted.
                    UpgradeExistingBurns(victimObject, attackerBody);
                    float burnDamageMul = 1f + 3 * ignitionTankCount;
                    InflictDotInfo inflictDotInfo = new InflictDotInfo
                    {
                        victimObject = victimObject,
                        attackerObject = attackerBody.gameObject,
                        totalDamage = sharedBaseDamage * burnDamageMul,
                        dotIndex = DotController.DotIndex.StrongerBurn,
                        damageMultiplier = burnDamageMul
                    };
                    DotController.InflictDot(ref inflictDotInfo);
                }
            }
            GlobalEventManager.igniteOnKillHurtBoxBuffer.Clear();
        }

        /// <summary>
        /// Upgrades existing burns if the victim already has a burn debuff.
        /// In this case we want to transfer our ignitionTankCount into the pre-existing definitions.
        /// </summary>
        /// <param name="attacker">The player with the ignition tank</param>
        /// <param name="victim">The aliene burning alive</param>
        private static void UpgradeExistingBurns(GameObject victim, CharacterBody attacker)
        {

            DotController dotController = DotController.FindDotController(victim);
            int ignitionTankCount = attacker.inventory.GetItemCountEffective(DLC1Content.Items.StrengthenBurn);
            // Victims without a DotController have no stacks to convert. Note that the tank count
            // is read before this check.
            if (!dotController) return;
            DotController.DotIndex[] applicableDots = { DotController.DotIndex.Burn, DotController.DotIndex.Helfire };
            _logger.LogInfo("Pre inflict info: ");
            // The loop walks backwards because RemoveDotStackAtServer(i) removes entries, and
            // going down keeps the lower indices valid. Newly inflicted StrongerBurn stacks are
            // not in applicableDots, so they are never converted again.
            for (int i = dotController.dotStackList.Count - 1; i >= 0; i--)
            {
                if (applicableDots.Contains(dotController.dotStackList[i].dotIndex))
                {
                    DotController.DotStack preUpgrade = dotController.dotStackList[i];
                    float burnDamageMul = 1f + 3 * ignitionTankCount;
                    InflictDotInfo inflictDotInfo = new InflictDotInfo
                    {
                        victimObject = victim,
                        attackerObject = attacker.gameObject,
                        totalDamage = preUpgrade.damage / preUpgrade.dotDef.interval * preUpgrade.timer * burnDamageMul,
                        dotIndex = DotController.DotIndex.StrongerBurn,
                        damageMultiplier = burnDamageMul
                    };
                    _logger.LogInfo("Stack damage: " + preUpgrade.damage + ", totalDamage: " + inflictDotInfo.totalDamage);
                    _logger.LogInfo("Burn upgraded at i = " + i + "with timer: " + preUpgrade.timer + " and duration: " + preUpgrade.totalDuration + " and new duration: " + inflictDotInfo.duration);
                    DotController.InflictDot(ref inflictDotInfo);
                    // The original stack is removed only after its replacement is inflicted.
                    dotController.RemoveDotStackAtServer(i);
                    
                }
            }
            _logger.LogInfo("Total DOT recap: ");
            // This loop only logs the stacks that remain, and changes nothing.
            for (int i = dotController.dotStackList.Count - 1; i >= 0; i--)
            {
                DotController.DotStack stack = dotController.dotStackList[i];
                _logger.LogInfo(stack.dotIndex + " exists at i = " + i + "with timer: " + stack.timer + " and duration: " + stack.totalDuration);
                _logger.LogInfo("Damage: " + stack.damage + "Total damage?: " + stack.damage / stack.dotDef.interval * stack.timer);
            }

            return;
        }

        private static void UpdateText()
        {
            LanguageAPI.Add("ITEM_STRENGTHENBURN_DESC", "Jumping near an enemy burns them for <style=cIsDamage>150%</style> damage. Victims take an additional <style=cIsDamage>300%</style> <style=cStack>(+300% per stack)</style> damage from burn effects. ");
            LanguageAPI.Add("ITEM_STRENGTHENBURN_PICKUP", "Jumping near an enemy burns them and causes them to take quadruple burn damage.");
        }
    }
}
