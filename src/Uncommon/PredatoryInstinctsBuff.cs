/*
 * Rewrites CharacterBody.AddTimedBuffInternal so that its AttackSpeedOnCrit handling uses a
 * configured count in place of the constant 2, and so that every existing stack of that buff is
 * refreshed to the new duration. One IL hook makes five edits in sequence, and each search starts
 * where the previous edit left the cursor. The first pattern that is not found is logged, and the
 * edits after it are skipped. The item description is replaced to show the resulting cap.
 */
using Mono.Cecil.Cil;
using MonoMod.Cil;
using R2API;
using RoR2;
using System;

namespace VanillaItemTweaks.Uncommon {
    internal class PredatoryInstinctsBuff {
        static Log _logger = new Log(nameof(PredatoryInstinctsBuff));

        public static string DISPLAYNAME = "Predatory Instincts Buff";

        static int _maxBuffsPerStack;

        public static void TryInit(BepInEx.Configuration.ConfigFile configFile) {
            var enabled = configFile.Bind(DISPLAYNAME, "Enable " + DISPLAYNAME, true, "Changes Predatory Instincts buff cap to 3 (+3 per stack).").Value;
            _maxBuffsPerStack = configFile.Bind(DISPLAYNAME, "Maximum Buffs per Stack", 3, "Gain up to X (+X per item stack) stacks of the buff on crit.").Value;
            if (enabled) {
                Init();
            }
        }

        static void Init() {
            try {
                IL.RoR2.CharacterBody.AddTimedBuffInternal += (il) => {
                    var cursor = new ILCursor(il);
                    if (!cursor.TryGotoNext(x => x.MatchLdcI4(1), x => x.MatchLdloc(out _))) {
                        _logger.LogInstrNotFound(il);
                    }
                    else {
                        // set old incrementer to 0
                        cursor.Remove();
                        cursor.Emit(OpCodes.Ldc_I4_0);

                        if (!cursor.TryGotoNext(x => x.MatchLdcI4(2))) {
                            _logger.LogInstrNotFound(il);
                        }
                        else {
                            // clamp stacks to max stacks
                            cursor.Remove();
                            // The configured count replaces the constant 2. With the default 3,
                            // the text shows 3 × 12 = 36% per stack.
                            cursor.Emit(OpCodes.Ldc_I4, _maxBuffsPerStack);
                            
                            if (!cursor.TryGotoNext(x => x.MatchCallOrCallvirt(out _), x => x.MatchBlt(out _))) {
                                _logger.LogInstrNotFound(il);
                            }
                            else {
                                // The call's int result is multiplied by zero, so the blt compares
                                // 0 in its place.
                                cursor.Index += 1;
                                cursor.Emit(OpCodes.Ldc_I4_0);
                                cursor.Emit(OpCodes.Mul);

                                if (!cursor.TryGotoNext(x => x.MatchLdloc(out _), x => x.MatchLdloc(out _))) {
                                    _logger.LogInstrNotFound(il);
                                }
                                else {
                                    // Just past the first ldloc, the delegate consumes that
                                    // local's value, this (argument 0), and argument 2 as a float
                                    // duration. It returns the number of AttackSpeedOnCrit timed
                                    // buffs, so that count takes the local's place on the stack.
                                    cursor.Index += 1;
                                    cursor.Emit(OpCodes.Ldarg_0);
                                    cursor.Emit(OpCodes.Ldarg_2);
                                    cursor.EmitDelegate<Func<int, CharacterBody, float, int>>((trashInt, body, duration) => {
                                        int vanillaStackCount = 0;
                                        for (int index = 0; index < body.timedBuffs.Count; index++) {
                                            CharacterBody.TimedBuff timedBuff = body.timedBuffs[index];
                                            if (timedBuff.buffIndex == RoR2Content.Buffs.AttackSpeedOnCrit.buffIndex) {
                                                vanillaStackCount++;

                                                // this one copies start timer
                                                if (timedBuff.timer < duration) {
                                                    timedBuff.timer = duration;

                                                    timedBuff.totalDuration = duration;
                                                }
                                            }
                                        }
                                        return vanillaStackCount;
                                    });

                                    if (!cursor.TryGotoNext(x => x.MatchLdloc(out _), x => x.MatchLdcI4(out _), x => x.MatchBle(out _))) {
                                        _logger.LogInstrNotFound(il);
                                    }
                                    else {
                                        // The loaded local is swapped for -1, so the ble branches
                                        // whenever the constant loaded after it is -1 or more.
                                        cursor.Index += 1;
                                        cursor.EmitDelegate<Func<int, int>>((trashInt) =>
                                        {
                                            return -1;
                                        });
                                    }
                                }
                            }
                        }
                    }
                };

                UpdateText();
                _logger.LogInfo("Added " + DISPLAYNAME);
            }
            catch (Exception e) {
                _logger.LogError(e.Message + " - " + e.StackTrace);
            }
        }

        static void UpdateText() {
            LanguageAPI.Add("ITEM_ATTACKSPEEDONCRIT_DESC", $"Gain <style=cIsDamage>5% critical chance</style>. <style=cIsDamage>Critical strikes</style> increase <style=cIsDamage>attack speed</style> by <style=cIsDamage>12%</style>. Maximum cap of <style=cIsDamage>{_maxBuffsPerStack * 12}%</style> <style=cStack>(+{_maxBuffsPerStack * 12}% per stack)</style> <style=cIsDamage>attack speed</style>.");
        }
    }
}
