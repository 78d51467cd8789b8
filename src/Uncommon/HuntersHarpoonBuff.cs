/*
 * Alternative harpoon tweak that gives a longer, gentler on-kill speed, topped up by attacks. Init
 * stores the stack count and base duration. It then patches OnCharacterDeath to zero the vanilla
 * harpoon value and inject its own buff grant, and patches ProcessHitEnemy to extend the longest
 * remaining KillMoveSpeed buff. Both delegates read the static fields at call time.
 */
using Mono.Cecil;
using Mono.Cecil.Cil;
using R2API;
using RoR2;
using System;
using UnityEngine;
using UnityEngine.Networking;
using MonoMod.Cil;

namespace VanillaItemTweaks.Uncommon
{
    public static class HuntersHarpoonBuff
    {
        private static Log _logger = new Log("HuntersHarpoonBuff");
        /// <summary>
        /// Number of KillMoveSpeed buffs granted per kill; the description shows 25% for each, so 4
        /// reads as 100%.
        /// </summary>
        private static int _harpoonStacks;
        /// <summary>
        /// Base seconds of the first buff, which is scaled by item count on a kill; it is also the
        /// floor that hits restore.
        /// </summary>
        private static float _buffDuration;

        public static void Init(int harpoonStacks, float buffDuration)
        {
            _harpoonStacks = harpoonStacks;
            _buffDuration = buffDuration;

            try
            {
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
                    // 0x01BC4 308   - IL_04D0: callvirt instance class RoR2.CharacterBody/TimedBuff RoR2.CharacterBody::AddTimedBuff(class RoR2.BuffDef, float32)
                    // Replace to multiply by 0 anything attempting to modify
                    c.Index += 4;
                    // Four instructions past the item load, the int on the stack is consumed and 0
                    // is pushed in its place, so the vanilla code that follows works with zero.
                    c.EmitDelegate<Func<int, int>>((itemCount) =>
                    {
                        return 0;
                    });

                    if (!c.TryGotoNext(x => x.MatchLdcI4(1),
                        x => x.MatchCallOrCallvirt(out _)
                    ))
                    {
                        _logger.LogInstrNotFound(il);
                        return;
                    }
                    // Moving past ldc.i4.1, the call and one more instruction places the new grant
                    // after that vanilla call.
                    c.Index += 3;

                    c.Emit(OpCodes.Ldarg_1);
                    c.EmitDelegate<Action<DamageReport>>((damageReport) =>
                    {
                        CharacterBody attackerBody = damageReport.attackerBody;
                        int harpoonCount = attackerBody.inventory.GetItemCountEffective(DLC1Content.Items.MoveSpeedOnKill);
                        if (harpoonCount > 0)
                        {
                            // Clearing before adding restarts the stack on each kill instead of
                            // adding to what is left.
                            attackerBody.ClearTimedBuffs(DLC1Content.Buffs.KillMoveSpeed);
                            for (int i = 0; i < _harpoonStacks; i++)
                            {
                                // Duration shrinks by 0.75 per buff: 4 stacks, a duration of 2 and
                                // one item give 2, 1.5, 1.125 and 0.84375 seconds, and a second
                                // item doubles each.
                                attackerBody?.AddTimedBuff(DLC1Content.Buffs.KillMoveSpeed, _buffDuration * harpoonCount * (float)Math.Pow(0.75, i));
                            }

                            // Nice flashy effect
                            EffectData effectData = new EffectData
                            {
                                origin = attackerBody.corePosition
                            };
                            CharacterMotor characterMotor = attackerBody.characterMotor;
                            bool rotationSet = false;
                            // The effect faces the move direction while moving, and otherwise
                            // faces along the body's rotation.
                            if (characterMotor)
                            {
                                Vector3 moveDirection = characterMotor.moveDirection;
                                if (moveDirection != Vector3.zero)
                                {
                                    effectData.rotation = Util.QuaternionSafeLookRotation(moveDirection);
                                    rotationSet = true;
                                }
                            }
                            if (!rotationSet)
                                effectData.rotation = attackerBody.transform.rotation;
                            EffectManager.SpawnEffect(LegacyResourcesAPI.Load<GameObject>("Prefabs/Effects/MoveSpeedOnKillActivate"), effectData, transmit: true);
                        }
                    });
                };

                IL.RoR2.GlobalEventManager.ProcessHitEnemy += (il) =>
                {
                    ILCursor c = new ILCursor(il);

                    // 0x0081A 224   - IL_02BB: callvirt instance class RoR2.Inventory RoR2.CharacterMaster::get_inventory()
                    // 0x0081E 225   - IL_02BF: stloc.1
                    if (!(c.TryGotoNext(x => x.MatchCallOrCallvirt<RoR2.CharacterMaster>("get_inventory"),
                        x => x.MatchStloc(out _)
                    )))
                    {
                        _logger.LogInstrNotFound(il);
                        return;
                    }

                    // Placed before get_inventory, so it takes and returns the attacker's master
                    // and leaves the stack unchanged each time that call is reached.
                    c.EmitDelegate<Func<CharacterMaster, CharacterMaster>>((master) =>
                    {
                        int harpoonCount = master.inventory.GetItemCountEffective(DLC1Content.Items.MoveSpeedOnKill);
                        if (harpoonCount > 0)
                        {
                            CharacterBody.TimedBuff preexistingHarpoonBuff = null;
                            CharacterBody characterBody = master.GetBody();
                            // Only the buff with the most time left is kept, so the refresh
                            // touches a single buff of the stack.
                            for (int i = 0; i < characterBody.timedBuffs.Count; i++)
                            {
                                CharacterBody.TimedBuff buff = characterBody.timedBuffs[i];
                                if (buff.buffIndex == DLC1Content.Buffs.KillMoveSpeed.buffIndex)
                                {
                                    if (preexistingHarpoonBuff == null || buff.timer > preexistingHarpoonBuff.timer)
                                    {
                                        preexistingHarpoonBuff = buff;
                                    }
                                }
                            }

                            // Raises it to the unscaled base duration only when it is below that:
                            // with 2 seconds, a timer of 0.6 becomes 2, while 3 is left alone.
                            if (preexistingHarpoonBuff != null && (preexistingHarpoonBuff.timer < _buffDuration))
                            {
                                preexistingHarpoonBuff.timer = _buffDuration;
                            }
                        }
                        return master;
                    });
                };

                // Uses the stored fields, so it runs after they are set.
                UpdateText();
                _logger.LogInfo($"Added Hunters Harpoon Buff");
            }
            catch (Exception ex)
            {
                // Failures are only logged, and hooks added earlier remain.
                VanillaItemTweaks.logger.LogError(ex.Message + " - " + ex.StackTrace);
            }
        }

        private static void UpdateText()
        {
            LanguageAPI.Add("ITEM_MOVESPEEDONKILL_DESC", $"Killing an enemy increases <style=cIsUtility>movement speed</style> by <style=cIsUtility>{_harpoonStacks * 25}%</style> fading over <style=cIsUtility>{_buffDuration}</style> <style=cStack>(+{_buffDuration} per stack)</style> seconds. Attacks refresh the move speed.");
        }
    }
}
