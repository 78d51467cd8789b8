/*
 * Reads an on switch and a health amount from the config. When switched on, R2API's stat
 * recalculation adds that amount for each held Knurl to every body's base health, and the item
 * description is rewritten to show the amount beside the fixed values.
 */
using BepInEx.Configuration;
using R2API;
using RoR2;

namespace VanillaItemTweaks.Boss
{
    /// <summary>
    /// Gives Knurl holders a configured amount of extra maximum health per stack.
    /// </summary>
    public static class KnurlBuff
    {
        private static float _bonusHealth;
        private static Log _logger = new Log("KnurlBuff");

        /// <summary>
        /// Must run before Init, which reads the amount stored here; if Init is called alone, it
        /// adds 0 health and prints 0 in the text.
        /// </summary>
        public static void TryInit(ConfigFile configFile)
        {
            bool enabled = configFile.Bind<bool>("Knurl Buff", "Enable Knurl Buff", true, "Knurl gives more maximum health.").Value;
            _bonusHealth = configFile.Bind<float>("Knurl Buff", "Knurl Bonus Health", 40f, "Knurl gives X (+X per stack) more maximum health.").Value;

            if (enabled)
            {
                Init();
            }
        }

        public static void Init()
        {
            try
            {
                // Every Init call subscribes one more handler, so Init must run once or the bonus
                // counts again.
                RecalculateStatsAPI.GetStatCoefficients += (sender, args) =>
                {
                    // A body with no inventory counts as holding none. With 40 and two Knurls, a
                    // body gains 80 base health.
                    int itemCount = sender.inventory != null ? sender.inventory.GetItemCountEffective(RoR2Content.Items.Knurl) : 0;
                    args.baseHealthAdd += _bonusHealth * itemCount;
                };
                UpdateText();
                _logger.LogInfo("Added Knurl Buff");
            }
            catch (System.Exception e)
            {
                _logger.LogError(e.Message + " - " + e.StackTrace);
            }
        }

        private static void UpdateText()
        {
            LanguageAPI.Add("ITEM_KNURL_DESC", "<style=cIsHealing>Increase maximum health</style> by <style=cIsHealing>40</style> <style=cStack>(+40 per stack)</style> and a further <style=cIsHealing>" + _bonusHealth + "</style> <style=cStack>(+" + _bonusHealth + " per stack)</style>, " +
                "and <style=cIsHealing>base health regeneration</style> by <style=cIsHealing>+1.6 hp/s</style> <style=cStack>(+1.6 hp/s per stack)</style>.");
        }
    }
}
