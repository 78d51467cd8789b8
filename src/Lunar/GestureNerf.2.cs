/*
 * Nerfs Gesture of the Drowned. Its equipment cooldown reduction becomes configurable, and an
 * activation by a holder can misfire: a charge is spent and a failure sound plays, but nothing
 * else happens. TryInit stores the misfire chance in percent and the cooldown reduction as a
 * fraction, then Init installs four IL hooks. PerformEquipmentAction sends most equipment through
 * GestureRoll, while a fixed list of four skips that gate. Lightning and Recycle get their roll
 * inside the FireLightning and FireRecycle hooks instead.
 */
using BepInEx.Configuration;
using Mono.Cecil.Cil;
using MonoMod.Cil;
using R2API;
using System;
using System.Collections.Generic;
using System.Linq;
using RoR2;
using RoR2.Audio;
using VanillaItemTweaks;

namespace VanillaItemTweaks.Lunar;

public static class GestureNerf
{
    private static Log _logger = new Log("GestureNerf");
    /// <summary>
    /// Percent chance to misfire; 10 means 10%.
    /// </summary>
    public static float _failChance;
    /// <summary>
    /// Fraction of cooldown removed; the config value 50 is stored as 0.5.
    /// </summary>
    public static float _cooldownReduction;

    public static void TryInit(ConfigFile configFile)
    {
        bool enabled = configFile.Bind("Gesture of the Drowned Nerf", "Enable Gesture Nerf", true, "Gesture causes equipment to gain a chance to do nothing on activation.").Value;
        _failChance = configFile.Bind("Gesture of the Drowned Nerf", "Gesture Misfire Chance", 10f, "Gesture has a X% to fail to activate equipment. Default: 10.0. Vanilla: 0.0").Value ;
        _cooldownReduction = configFile.Bind("Gesture of the Dronwed Nerf", "Gesture Cooldown Reduction", 50f, "Gesture gives X% equipment cooldown reduction.").Value / 100f;
        if(enabled) Init();
    }

    public static void Init()
    {
        try
        {
            // Cooldown reduction
            IL.RoR2.Inventory.CalculateEquipmentCooldownScale += (ILContext il) =>
            {
                ILCursor c = new ILCursor(il);
                if(!c.TryGotoNext(
                    x => x.MatchLdcR4(out _), // 0.5f
                    x => x.MatchLdcR4(out _) // 0.5f
                ))
                {
                    _logger.LogInstrNotFound(il);
                    return;
                }
                // Both matched constants get the cooldown left after the reduction, so the default
                // of 50 gives the 0.5 each had before.
                c.Next.Operand = 1f - _cooldownReduction;
                // Moves past the first matched constant to the second one.
                c.Index++;
                c.Next.Operand = 1f - _cooldownReduction;
            };

            // Misfire chance on equipment activation
            IL.RoR2.EquipmentSlot.PerformEquipmentAction += (ILContext il) =>
            {
                ILCursor c = new ILCursor(il);
                if(!c.TryGotoNext(
                    x => x.MatchBrtrue(out _),
                    x => x.MatchLdcI4(0)
                ))
                {
                    _logger.LogInstrNotFound(il);
                    return;
                }
                // The bool delegate is inserted before the matched brtrue. It takes the value
                // already on the stack, typed here as Func<bool>, plus argument 0 (the
                // EquipmentSlot) and argument 1 (the EquipmentDef), and its result is what brtrue
                // then tests.
                c.Emit(OpCodes.Ldarg_0);
                c.Emit(OpCodes.Ldarg_1);
                c.EmitDelegate<Func<Func<bool>, EquipmentSlot, EquipmentDef, bool>>((func, equipSlot, equipDef) =>
                {
                    // The list is rebuilt on every call.
                    List<EquipmentDef> neverRollList = new List<EquipmentDef>{ RoR2Content.Equipment.Lightning, RoR2Content.Equipment.Recycle, DLC1Content.Equipment.BossHunter, DLC2Content.Equipment.HealAndRevive};
                    // A null value returns false, which is the same outcome brtrue would have
                    // given for a null reference.
                    if(func == null) return false;
                    // Listed equipment passes through as true without a roll.
                    foreach(EquipmentDef equipmentDef in neverRollList) if(equipDef == equipmentDef) return true;
                    // Any other equipment is allowed through only if GestureRoll succeeds.
                    return GestureRoll(equipSlot);
                });
            };

            // Misfire chance for lightning
            IL.RoR2.EquipmentSlot.FireLightning += (ILContext il) =>
            {
                ILCursor c = new ILCursor(il);
                if(!c.TryGotoNext(
                    x => x.MatchLdarg(out _),
                    x => x.MatchLdcR4(out _)
                ))
                {
                    _logger.LogInstrNotFound(il);
                    return;
                }
                // The roll is inserted just before the matched ldarg and ldc.r4 pair.
                c.Emit(OpCodes.Ldarg_0);
                c.EmitDelegate<Func<EquipmentSlot, bool>>((equipSlot) =>
                {
                    return GestureRoll(equipSlot);
                });
                // If the roll succeeds, brtrue jumps to the original instruction at the insertion
                // point. If it fails, execution falls through to return false, and the rest of the
                // method is skipped.
                ILLabel label = c.DefineLabel();
                label.Target = c.Next;
                c.Emit(OpCodes.Brtrue_S, label);
                c.Emit(OpCodes.Ldc_I4_0); // Return false from function
                c.Emit(OpCodes.Ret);
            };

            // Misfire chance for recycle
            IL.RoR2.EquipmentSlot.FireRecycle += (ILContext il) =>
            {
                ILCursor c = new ILCursor(il);
                if(!c.TryGotoNext(
                    x => x.MatchLdloc(out _),
                    x => x.MatchLdloc(out _)
                ))
                {
                    _logger.LogInstrNotFound(il);
                    return;
                }
                // Same gate as in FireLightning, inserted before the matched pair of local loads.
                c.Emit(OpCodes.Ldarg_0);
                c.EmitDelegate<Func<EquipmentSlot, bool>>((equipSlot) =>
                {
                    return GestureRoll(equipSlot);
                });
                ILLabel label = c.DefineLabel();
                label.Target = c.Next;
                c.Emit(OpCodes.Brtrue_S, label);
                c.Emit(OpCodes.Ldc_I4_0); // Return false from function
                c.Emit(OpCodes.Ret);
            };

            UpdateText();
            _logger.LogInfo("Added Gesture Nerf");
        }
        catch(Exception ex)
        {
            _logger.LogError(ex.Message + " - " + ex.StackTrace);
        }
    }

    /// <summary>
    /// Returns true when the activation may go ahead, and always returns true for a body with no
    /// Gesture. Otherwise it calls Util.CheckRoll with a success chance of 100 - _failChance and a
    /// luck value of 1 - itemCount. With one stack and the default of 10, that is a 90% chance with
    /// luck 0, and each extra stack lowers the luck by one.
    /// </summary>
    private static bool GestureRoll(EquipmentSlot equipSlot)
    {
        Inventory inventory = equipSlot.inventory;
        int itemCount = inventory != null ? inventory.GetItemCountEffective(RoR2Content.Items.AutoCastEquipment) : 0;
        if (itemCount >= 1 && !Util.CheckRoll(100f - _failChance, 1 - itemCount, null))
        {
            var inventory2 = equipSlot.inventory;
            EquipmentLocation activeEquipmentLocation = equipSlot.activeEquipmentLocation;
            // On a misfire, one charge is deducted from the active equipment slot and the slot is
            // refreshed, so the failed use still costs a charge.
            inventory2.DeductEquipmentCharges(ref activeEquipmentLocation, 1);
            equipSlot.UpdateInventory();
            // The failure sound is played through the server-side sound manager on the body's
            // object.
            EntitySoundManager.EmitSoundServer((AkEventIdArg)"Play_drone_deathpt1", equipSlot.characterBody.gameObject);
            return false; // Equipment input failed!
        }
        return true;
    }

    private static void UpdateText()
    {
        // Converts the stored fraction back to percent for display; 0.5 shows as 50%.
        LanguageAPI.Add("ITEM_AUTOCASTEQUIPMENT_DESC", "<style=cIsUtility>Reduce Equipment cooldown</style> by <style=cIsUtility>"+(_cooldownReduction*100f)+"%</style> <style=cStack>(+"+(_cooldownReduction*100f)+"% per stack)</style>. Forces your Equipment to <style=cIsUtility>activate</style> whenever it is off <style=cIsUtility>cooldown</style> with a <style=cIsUtility>"+_failChance+"%</style> <style=cStack>(+"+_failChance+"% hyperbolically per stack)</style> chance to fail.");
        LanguageAPI.Add("ITEM_AUTOCASTEQUIPMENT_PICKUP", "Halve Equipment cooldown... <style=cDeath>BUT it automatically activates with a chance to fail</style>.");
    }
}
