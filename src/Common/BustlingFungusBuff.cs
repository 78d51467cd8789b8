/*
 * Lets the config change how long Bustling Fungus waits on a standing-still body, and rewrites the
 * item text to match. TryInit binds both settings and only then calls Init. That order matters
 * because Init reads _waitTime twice: once when patching the IL of CharacterBody.GetNotMoving, and
 * again when building the description strings. The patch replaces the first float constant it
 * finds in that method.
 */
using UnityEngine;
using BepInEx.Configuration;
using MonoMod.Cil;
using R2API;
using RoR2;
using Mono.Cecil.Cil;

namespace VanillaItemTweaks.Common
{
    public static class BustlingFungusBuff
    {
        /// <summary>
        /// Delay in seconds, written into the patched constant and into the item text. It stays 0
        /// until TryInit binds it.
        /// </summary>
        private static float _waitTime;
        private static Log _logger = new Log("BustlingFungusBuff");

        public static void TryInit(ConfigFile configFile)
        {
            bool enabled = configFile.Bind<bool>("Bustling Fungus Buff", "Enable Bustling Fungus Buff", true, "Bustling Fungus activates in X seconds.").Value;
            _waitTime = configFile.Bind<float>("Bustling Fungus Buff", "Bustling Fungus Delay", 0.75f, "Seconds before Bustling Fungus activates.").Value;

            if (enabled)
            {
                Init();
            }
        }

        public static void Init()
        {
            try
            {
                IL.RoR2.CharacterBody.GetNotMoving += (il) =>
                {
                    ILCursor cursor = new ILCursor(il);
                    if(!cursor.TryGotoNext(
                        x => x.MatchLdcR4(out _)))    //find the 0.75f in not moving
                    {
                        _logger.LogInstrNotFound(il);
                        return;
                    }

                    // Only the operand is swapped, so the method keeps its instruction count and
                    // branches.
                    cursor.Next.Operand = _waitTime;   //set to some new time
                };
                UpdateText();
                _logger.LogInfo("Added Bustling Fungus Buff");
            }
            catch (System.Exception e)
            {
                VanillaItemTweaks.logger.LogError(e.Message + " - " + e.StackTrace);
            }
        }

        private static void UpdateText()
        {
            // The unit is singular only when the delay is exactly 1: 0.75 reads "0.75 seconds" and
            // 1 reads "1 second".
            LanguageAPI.Add("ITEM_MUSHROOM_PICKUP", "Heal all nearby allies after standing still for " + _waitTime + " second" + (_waitTime == 1 ? "" : "s"));
            LanguageAPI.Add("ITEM_MUSHROOM_DESC", "After standing still for " + _waitTime + " second" + (_waitTime == 1 ? "" : "s") + ", create a zone that <style=cIsHealing>heals</style> for " +
                "<style=cIsHealing>4.5%</style> <style=cStack>(+2.25% per stack)</style> of your <style=cIsHealing>health</style> every second to all allies within <style=cIsHealing>3m</style> <style=cStack>(+1.5m per stack)</style>.");
        }
    }
}
