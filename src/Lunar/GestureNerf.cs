/*
 * Changes Gesture of the Drowned so equipment it fires can misfire, and makes its cooldown
 * reduction configurable. One patch rewrites the cooldown constants in
 * Inventory.CalculateEquipmentCooldownScale. The misfire roll lives in GestureRoll and is wired in
 * through three IL patches. PerformEquipmentAction gates most equipment; Lightning and Recycle are
 * exempt there and instead roll inside FireLightning and FireRecycle, where a failure makes them
 * return false. A misfire still uses up an equipment charge and plays a sound.
 */
using UnityEngine;
using BepInEx.Configuration;
using MonoMod.Cil;
using Mono.Cecil.Cil;
using RoR2;
using R2API;
using System.Collections.Generic;
using RoR2.Audio;

namespace VanillaItemTweaks.Lunar
{
    public static class GestureNerf
    {
        private static Log _logger = new Log("GestureNerf");

        /// <summary>
        /// Percent chance per stack that an activation fails, from 0 to 100; 10 means a 90% success
        /// roll.
        /// </summary>
        public static float _failChance;
        /// <summary>
        /// Stored as a fraction: the configured 50 becomes 0.5.
        /// </summary>
        public static float _cooldownReduction;

        public static void TryInit(ConfigFile configFile)
        {
            bool enabled = configFile.Bind<bool>("Gesture of the Drowned Nerf", "Enable Gesture Nerf", true, "Gesture causes equipment to gain a chance to do nothing on activation.").Value;
            _failChance = configFile.Bind<float>("Gesture of the Drowned Nerf", "Gesture Misfire Chance", 10f, "Gesture has a X% to fail to activate equipment. Default: 10.0. Vanilla: 0.0").Value;
            _cooldownReduction = configFile.Bind<float>("Gesture of the Dronwed Nerf", "Gesture Cooldown Reduction", 50f, "Gesture gives X% equipment cooldown reduction.").Value / 100f;

            if (enabled)
            {
                Init();
            }
        }

        public static void Init()
        {
            try
            {
                // The reduction is applied by replacing constants rather than adding code, so the
                // method's structure is unchanged.
                IL.RoR2.Inventory.CalculateEquipmentCooldownScale += (il) =>
                {
                    ILCursor cursor = new ILCursor(il);
                    // Both adjacent float constants in the cooldown scale are overwritten with the
                    // cooldown left after the reduction, e.g. 0.5 for the default 50%.
                    if(!cursor.TryGotoNext(
                        x => x.MatchLdcR4(out _),
                        x => x.MatchLdcR4(out _)))
                    {
                        _logger.LogInstrNotFound(il);
                        return;
                    }
                    cursor.Next.Operand = 1f - _cooldownReduction;
                    // Stepping one instruction moves Next onto the second matched constant.
                    cursor.Index++;
                    cursor.Next.Operand = 1f - _cooldownReduction;
                };

                // Finds the first brtrue followed by a load of 0 and injects the misfire decision
                // at that test.
                IL.RoR2.EquipmentSlot.PerformEquipmentAction += (il) =>
                {
                    ILCursor cursor = new ILCursor(il);
                    if(!cursor.TryGotoNext(
                        x => x.MatchBrtrue(out _),
                        x => x.MatchLdcI4(0)))
                    {
                        _logger.LogInstrNotFound(il);
                        return;
                    }
                    // Emitted before the matched brtrue, so the branch now tests the delegate's
                    // result. The value it used to test is passed in as func.
                    cursor.Emit(OpCodes.Ldarg_0);
                    cursor.Emit(OpCodes.Ldarg_1);
                    cursor.EmitDelegate<System.Func<System.Func<bool>, EquipmentSlot, EquipmentDef, bool>>((func, equipSlot, equipDef) =>
                    {
                        List<EquipmentDef> noFailEquipment = new List<EquipmentDef>()   //list of active equipment that cant be failed because it doesnt do anything client side
                        {
                            RoR2Content.Equipment.Lightning,
                            RoR2Content.Equipment.Recycle,
                            DLC1Content.Equipment.BossHunter,
                            DLC2Content.Equipment.HealAndRevive
                        };

                        // A null func keeps the original outcome: the branch is not taken.
                        if (func is null)
                        {
                            return false;
                        }
                        // Lightning and Recycle roll inside their own patched methods below, so
                        // rolling here as well would test them twice. The other two listed never
                        // roll.
                        if(noFailEquipment.Contains(equipDef))
                        {
                            return true;
                        }

                        return GestureRoll(equipSlot);
                    });
                    
                };
                //Lightning
                IL.RoR2.EquipmentSlot.FireLightning += (il) =>
                {
                    ILCursor cursor = new ILCursor(il);
                    // The roll is inserted ahead of the matched ldarg and float constant, so it
                    // runs before that pair.
                    if(!cursor.TryGotoNext(
                        x => x.MatchLdarg(out _),
                        x => x.MatchLdcR4(out _)))
                    {
                        _logger.LogInstrNotFound(il);
                        return;
                    }

                    cursor.Emit(OpCodes.Ldarg_0);    //get equipment slot
                    cursor.EmitDelegate<System.Func<EquipmentSlot, bool>>((equipSlot) =>
                    {
                        return GestureRoll(equipSlot);
                    });

                    // The label points at the original instruction, so a successful roll jumps
                    // over the emitted return and the method continues unchanged.
                    var label = cursor.DefineLabel();
                    label.Target = cursor.Next;
                    cursor.Emit(OpCodes.Brtrue_S, label);
                    cursor.Emit(OpCodes.Ldc_I4_0);   //return false on fail
                    cursor.Emit(OpCodes.Ret);
                };
                IL.RoR2.EquipmentSlot.FireRecycle += (il) =>
                {
                    ILCursor cursor = new ILCursor(il);
                    if(!cursor.TryGotoNext(
                        x => x.MatchLdloc(out _),
                        x => x.MatchLdloc(out _)))
                    {
                        _logger.LogInstrNotFound(il);
                        return;
                    }    //find num > 0

                    // Same pattern as FireLightning: roll, then on success branch past the emitted
                    // return of false.
                    cursor.Emit(OpCodes.Ldarg_0);
                    cursor.EmitDelegate<System.Func<EquipmentSlot, bool>>((equipSlot) =>
                    {
                        return GestureRoll(equipSlot);
                    });

                    var label = cursor.DefineLabel();
                    label.Target = cursor.Next;    //brtrue done if num > 0
                    cursor.Emit(OpCodes.Brtrue_S, label);
                    cursor.Emit(OpCodes.Ldc_I4_0);
                    cursor.Emit(OpCodes.Ret);
                };
                UpdateText();
                _logger.LogInfo("Added Gesture Nerf");
            }
            catch (System.Exception e)
            {
                VanillaItemTweaks.logger.LogError(e.Message + " - " + e.StackTrace);
            }
        }

        private static bool GestureRoll(EquipmentSlot equipSlot)
        {
            Inventory inventory = equipSlot.inventory;
            // A missing inventory counts as zero stacks, and zero stacks always succeed.
            int itemCount = inventory?.GetItemCountEffective(RoR2Content.Items.AutoCastEquipment) ?? 0;
            // CheckRoll with negative luck rolls extra times and keeps the worst result, so
            // success falls with each stack. Luck of 1 - stacks gives 90% for 1 stack and 0.9 *
            // 0.9 = 81% for 2, a 19% fail chance.
            if (itemCount >= 1 && !Util.CheckRoll(100f - _failChance, 1 - itemCount))   //Determine if proc roll succeeds inversely (if failChance is 10%, there is a 90% chance to not proc)
            {
                EquipmentLocation equipmentLocation = equipSlot.activeEquipmentLocation;
                // A failed activation still costs one charge from the active equipment slot.
                inventory.DeductEquipmentCharges(ref equipmentLocation, 1);
                equipSlot.UpdateInventory();    //MP sync
                EntitySoundManager.EmitSoundServer((AkEventIdArg)3511464432, equipSlot.characterBody.gameObject);   //blip sound effect (fail)
                return false;
            }

            return true;
        }

        private static void UpdateText()
        {
            // Percent values are printed by scaling the stored fraction back up, so 0.5 shows as
            // 50.
            LanguageAPI.Add("ITEM_AUTOCASTEQUIPMENT_DESC", "<style=cIsUtility>Reduce Equipment cooldown</style> by <style=cIsUtility>" + (_cooldownReduction * 100f) + "%</style> " +
                "<style=cStack>(+" + (_cooldownReduction * 100f) + "% per stack)</style>. Forces your Equipment to <style=cIsUtility>activate</style> whenever it is off <style=cIsUtility>cooldown</style> " +
                "with a <style=cIsUtility>" + _failChance + "%</style> <style=cStack>(+" + _failChance + "% hyperbolically per stack)</style> chance to fail.");
            LanguageAPI.Add("ITEM_AUTOCASTEQUIPMENT_PICKUP", "Halve Equipment cooldown... <style=cDeath>BUT it automatically activates with a chance to fail</style>.");
        }
    }
}
