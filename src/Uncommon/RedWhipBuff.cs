/*
 * Replaces the 0.3 multiplier in CharacterBody.RecalculateStats with a configured move speed
 * fraction, and updates the item text to match.
 */
using MonoMod.Cil;
using R2API;
using RoR2;
using System;

namespace VanillaItemTweaks.Uncommon {
    public static class RedWhipBuff {
        public static float _moveSpeed;
        static Log _logger = new Log(nameof(RedWhipBuff));

        public static void TryInit(BepInEx.Configuration.ConfigFile configFile) {
            var enabled = configFile.Bind("Red Whip Buff", "Enable Red Whip Buff", true, "Raises Red Whip speed to 40%.").Value;
            // The percent is divided by 100 here, so 40 becomes 0.4, and UpdateText multiplies it
            // back to 40 for display.
            _moveSpeed = configFile.Bind("Red Whip Buff", "Red Whip Movement Speed", 40f, "Red Whip grants X% move speed.").Value / 100f;
            if (enabled) {
                Init();
            }
        }

        public static void Init() {
            try {
                IL.RoR2.CharacterBody.RecalculateStats += (il) => {
                    ILCursor c = new ILCursor(il);
                    c.TryGotoNext(
                        x => x.MatchConvR4(),
                        x => x.MatchLdcR4(0.3f),
                        x => x.MatchMul()
                        );
                    // The match starts at conv.r4, so stepping one forward lands on the 0.3
                    // constant, which is then overwritten. The int converted just before is
                    // multiplied by the new value, so with 0.4 the product is 0.4 times that int.
                    c.Index += 1;
                    c.Next.Operand = _moveSpeed;
                };

                UpdateText();
                _logger.LogInfo("Added Red Whip Buff");
            }
            catch (Exception e) {
                VanillaItemTweaks.logger.LogError(e.Message + " - " + e.StackTrace);
            }
        }

        public static void UpdateText() {
            LanguageAPI.Add("ITEM_SPRINTOUTOFCOMBAT_DESC", $"Leaving combat boosts your <style=cIsUtility>movement speed</style> by <style=cIsUtility>{_moveSpeed * 100}%</style> <style=cStack>(+{_moveSpeed * 100}% per stack)</style>.");
        }
    }
}
