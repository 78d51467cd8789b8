/*
 * Turns off the on-kill movement speed bonus of the MoveSpeedOnKill item and replaces its
 * description text. Init stores the two settings, then hooks the IL of the character death handler
 * so that the item count check always sees zero. Only after that does it build the description,
 * which reads those stored values. If the hook throws while being registered, the error is logged
 * and Init returns normally.
 */
using System;
using R2API;
using BepInEx;
using BepInEx.Configuration;
using RoR2;
using UnityEngine;
using MonoMod.Cil;
using static MonoMod.Cil.ILPatternMatchingExt;
using Mono.Cecil.Cil;
using UnityEngine.Networking;
using RoR2.Skills;
using EntityStates;

namespace VanillaItemTweaks.Uncommon
{
    public static class HuntersHarpoonRework1
    {
        public static int _buffStacks;
        public static float _speedDuration;
        private static Log _logger = new Log("HuntersHarpoonRework1");

        public static void Init(int buffStacks, float speedDuration)
        {
            _buffStacks = buffStacks;
            _speedDuration = speedDuration;

            try
            {
                IL.RoR2.GlobalEventManager.OnCharacterDeath += (il) =>
                {
                    var c = new ILCursor(il);

                    // Disable the on-kill speed buff by turning the item count check into:
                    //      GetItemCount(MoveSpeedOnKill) * 0 > 0
                    if (!c.TryGotoNext(
                        x => x.MatchLdsfld("RoR2.DLC1Content/Items", "MoveSpeedOnKill")))
                    {
                        // If the field load is not found, the death handler is left unpatched and
                        // only the failure is logged.
                        _logger.LogInstrNotFound(il);
                        return;
                    }
                    else
                    {
                        // This steps past the field load and the instruction after it. The emitted
                        // zero and multiply then act on the value left on the stack, so the count
                        // comparison can never pass.
                        c.Index += 2;
                        c.Emit(OpCodes.Ldc_I4_0);
                        c.Emit(OpCodes.Mul);
                    }
                };

                UpdateText();
                _logger.LogInfo("Added Hunters Harpoon Rework");
            }
            catch (Exception ex)
            {
                // The exception is logged with its stack trace and not rethrown, so the caller
                // goes on.
                VanillaItemTweaks.logger.LogError(ex.Message + " - " + ex.StackTrace);
            }
        }

        private static void UpdateText()
        {
            // Each buff stack counts as 25 percent, so 3 stacks are shown as 75%.
            var speedBonus = _buffStacks * 25;
            LanguageAPI.Add("ITEM_MOVESPEEDONKILL_DESC", "Using your secondary skill increases <style=cIsUtility>movement speed</style> by <style=cIsUtility>" + speedBonus + "%</style> fading over <style=cIsUtility>" + _speedDuration + "</style> <style=cStack>(+" + _speedDuration + " per stack)</style> seconds.");
        }
    }
}
