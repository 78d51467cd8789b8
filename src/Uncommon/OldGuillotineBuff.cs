/*
 * Replaces a float constant of 13 in CharacterBody.OnInventoryChanged with a damage bonus derived
 * from a configured execute threshold, and rewrites the item description to show both numbers.
 */
using MonoMod.Cil;
using R2API;
using RoR2;
using System;

namespace VanillaItemTweaks.Uncommon {
    internal class OldGuillotineBuff {
        public static float _threshold;

        static Log _logger = new Log(nameof(OldGuillotineBuff));

        public static void TryInit(BepInEx.Configuration.ConfigFile configFile) {
            var enabled = configFile.Bind("Old Guillotine Buff", "Enable Old Guillotine Buff", true, "Changes guillotine execution threshold.").Value;
            _threshold = configFile.Bind("Old Guillotine Buff", "Old Guillotine Execute Threshold", 20f, "Guillotine executes enemies at X% health. Default: 20.0. Vanilla: 11.5 (not 13).").Value;
            if (enabled) {
                Init();
            }
        }

        public static void Init() {
            try {
                IL.RoR2.CharacterBody.OnInventoryChanged += (il) => {
                    var cursor = new ILCursor(il);
                    // Only the first float constant equal to 13 is replaced. Its new value is
                    // computed once, when the hook is applied.
                    if (!cursor.TryGotoNext(x => x.MatchLdcR4(13))) {
                        _logger.LogInstrNotFound(il);
                    }
                    else {
                        cursor.Next.Operand = ThresholdToDamageAmp(_threshold);
                    }
                };

                UpdateText();
                _logger.LogInfo("Added Old Guillotine Buff");
            }
            catch (Exception e) {
                _logger.LogError(e.Message + " - " + e.StackTrace);
            }
        }

        static float ThresholdToDamageAmp(float threshold) {
            // Killing at t% health is treated as needing only (100 − t)% of the damage, which is a
            // bonus of 100/(100 − t) − 1. For 20 this gives 125 − 100 = 25, and for 11.5 about 13.
            // The division is done in float, so a threshold of 100 gives infinity.
            return 10000 / (100 - threshold) - 100;
        }
        static void UpdateText() {
            LanguageAPI.Add("ITEM_EXECUTELOWHEALTHELITE_DESC", $"Instantly kill Elite monsters below <style=cIsDamage>{_threshold}%</style> <style=cStack>(+{_threshold} hyperbolically per stack)</style> <style=cIsDamage>health</style>. In other words, a <style=cIsDamage>{ThresholdToDamageAmp(_threshold)}%</style> <style=cStack>(+{ThresholdToDamageAmp(_threshold)}% per stack)</style> damage increase to elites.");
        }
    }
}
