/*
 * Harpoon rework built on HuntersHarpoonBehavior. Inventory changes attach the behavior with the
 * body's harpoon count, and the vanilla on-kill value is multiplied by zero. Skill-based hits call
 * TryApplyMovespeed on the attacker's behavior. The item description is replaced with fixed text.
 */
using Mono.Cecil.Cil;
using MonoMod.Cil;
using R2API;
using RoR2;
using System;
using UnityEngine;

namespace VanillaItemTweaks.Uncommon
{
    public static class HuntersHarpoonRework
    {
        private static Log _logger = new Log("HuntersHarpoonRework");

        public static void Init()
        {
            try
            {
                IL.RoR2.CharacterBody.OnInventoryChanged += (il) =>
                {
                    ILCursor c = new ILCursor(il);

                    // 0x03D48 634   - IL_176B: ldarg.0      // this
                    // 0x03D49 635   - IL_176C: call         instance class RoR2.Inventory RoR2.CharacterBody::get_inventory()
                    // 0x03D4E 640   - IL_1771: callvirt     instance class RoR2.EquipmentDef RoR2.Inventory::GetActiveEquipment()
                    if (!c.TryGotoNext(x => x.MatchLdarg(out _),
                        x => x.MatchLdarg(out _),
                        x => x.MatchCallOrCallvirt<RoR2.CharacterBody>("get_inventory"),
                        x => x.MatchCallOrCallvirt<RoR2.Inventory>("GetActiveEquipment")
                    ))
                    {
                        _logger.LogInstrNotFound(il);
                        return;
                    }
                    // Stepping past the first matched ldarg places the call just before the
                    // second, in the part of OnInventoryChanged that reads the active equipment.
                    c.Index += 1;

                    c.Emit(OpCodes.Ldarg_0);
                    c.EmitDelegate<Func<CharacterBody, CharacterBody>>((body) =>
                    {
                        // Runs on every inventory change that reaches here, passing the current
                        // effective harpoon count as the behavior's stack.
                        body.AddItemBehavior<HuntersHarpoonBehavior>(body.inventory.GetItemCountEffective(DLC1Content.Items.MoveSpeedOnKill));
                        return body;
                    });
                };

                IL.RoR2.GlobalEventManager.OnCharacterDeath += (il) =>
                {
                    ILCursor c = new ILCursor(il);

                    // 0x01BA9 283   - IL_04B5: ldsfld class RoR2.ItemDef RoR2.DLC1Content/Items::MoveSpeedOnKill
                    if (!c.TryGotoNext(x => x.MatchLdsfld("RoR2.DLC1Content/Items", "MoveSpeedOnKill")))
                    {
                        _logger.LogInstrNotFound(il);
                        return;
                    }

                    // 0x01BC3 307   - IL_04CF: ldc.i4.1
                    // Replace to multiply by 0 anything attempting to modify
                    c.Index += 2;
                    // Two instructions past the item load, the int on the stack is multiplied by
                    // 0, so 3 becomes 0 and the vanilla code that uses it gets nothing.
                    c.Emit(OpCodes.Ldc_I4_0);
                    c.Emit(OpCodes.Mul);
                };

                IL.RoR2.GlobalEventManager.ProcessHitEnemy += (il) =>
                {
                    ILCursor c = new ILCursor(il);
                    c.TryGotoNext(x => x.MatchCallOrCallvirt<RoR2.CharacterMaster>("get_inventory"),
                        x => x.MatchStloc(out _)
                    );

                    c.Emit(OpCodes.Ldarg_1);
                    // Takes the master from before get_inventory, with arg 1 as the DamageInfo,
                    // and returns it so the original call proceeds.
                    c.EmitDelegate<Func<CharacterMaster, DamageInfo, CharacterMaster>>((master, dmgInfo) =>
                    {
                        CharacterBody characterBody = master.GetBody();
                        HuntersHarpoonBehavior behavior = characterBody.GetComponent<HuntersHarpoonBehavior>();
                        // Bodies without the behavior are skipped, and only damage whose source is
                        // a skill triggers the speed.
                        if (behavior != null && dmgInfo.damageType.IsDamageSourceSkillBased)
                        {
                            behavior.TryApplyMovespeed();
                        }

                        return master;
                    });
                };

                // Replaces only the description; the pickup line is left as it is.
                UpdateText();
                _logger.LogInfo($"Added Hunters Harpoon Rework");
            }
            catch (Exception ex)
            {
                VanillaItemTweaks.logger.LogError(ex.Message + " - " + ex.StackTrace);
            }
        }

        private static void UpdateText()
        {
            LanguageAPI.Add("ITEM_MOVESPEEDONKILL_DESC", $"Killing an enemy increases <style=cIsUtility>movement speed</style> by <style=cIsUtility>100%</style> fading over <style=cIsUtility>2</style> <style=cStack>(+2 per stack)</style> seconds.");
        }
    }
}
