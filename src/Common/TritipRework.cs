/*
 * When switched on, listens for every damage event the server reports. If the hit was a critical
 * one from a Tri-Tip holder, it inflicts a bleed on the victim whose length grows with the stack
 * count. The item text is rewritten to show that length; the game's own bleed chance is not
 * touched, and this bleed comes on top of it.
 */
using BepInEx.Configuration;
using R2API;
using RoR2;

namespace VanillaItemTweaks.Common
{
    /// <summary>
    /// Makes every critical hit from a Tri-Tip holder bleed the victim for a configured time per
    /// stack.
    /// </summary>
    public static class TritipRework
    {
        private static float _bleedDuration;
        private static Log _logger = new Log("TritipRework");

        public static void TryInit(ConfigFile configFile)
        {
            bool enabled = configFile.Bind<bool>("Tri-Tip Rework", "Enable Tri-Tip Rework", true, "Critical strikes always bleed.").Value;
            _bleedDuration = configFile.Bind<float>("Tri-Tip Rework", "Tri-Tip Crit Bleed Duration", 3f, "Critical strikes bleed for X (+X per stack) seconds.").Value;

            if (enabled)
            {
                Init();
            }
        }

        public static void Init()
        {
            // Only the subscription and the text update sit inside the try; an exception thrown
            // later inside the handler, while damage is dealt, is not caught here.
            try
            {
                GlobalEventManager.onServerDamageDealt += (damageReport) =>
                {
                    CharacterBody attackerBody = damageReport.attackerBody;
                    // The crit check comes first, so most hits leave at once. An attacker with no
                    // body or no inventory gives no bleed.
                    if (!damageReport.damageInfo.crit || attackerBody == null || attackerBody.inventory == null)
                    {
                        return;
                    }
                    int itemCount = attackerBody.inventory.GetItemCountEffective(RoR2Content.Items.BleedOnHit);
                    if (itemCount > 0)
                    {
                        // Duration scales with stacks: 3 seconds with two stacks bleeds for 6. The
                        // multiplier of 1 leaves the bleed's damage unscaled.
                        InflictDotInfo inflictDotInfo = new InflictDotInfo
                        {
                            victimObject = damageReport.victimBody.gameObject,
                            attackerObject = damageReport.attacker,
                            dotIndex = DotController.DotIndex.Bleed,
                            duration = _bleedDuration * itemCount,
                            damageMultiplier = 1f
                        };
                        DotController.InflictDot(ref inflictDotInfo);
                    }
                };
                UpdateText();
                _logger.LogInfo("Added Tri-Tip Rework");
            }
            catch (System.Exception e)
            {
                _logger.LogError(e.Message + " - " + e.StackTrace);
            }
        }

        private static void UpdateText()
        {
            LanguageAPI.Add("ITEM_BLEEDONHIT_DESC", "<style=cIsDamage>10%</style> <style=cStack>(+10% per stack)</style> chance to <style=cIsDamage>bleed</style> an enemy for <style=cIsDamage>240%</style> base damage. " +
                "<style=cIsDamage>Critical strikes</style> always <style=cIsDamage>bleed</style> for <style=cIsUtility>" + _bleedDuration + "</style> <style=cStack>(+" + _bleedDuration + " per stack)</style> seconds.");
        }
    }
}
