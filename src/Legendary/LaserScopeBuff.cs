/*
 * Gives any body holding at least one Laser Scope a flat, configurable crit chance and rewrites
 * the item description to show it. The bonus is added through RecalculateStatsAPI on every stat
 * recalculation, so no per-body state is kept.
 */
using BepInEx.Configuration;
using R2API;
using RoR2;
using UnityEngine;

namespace VanillaItemTweaks.Legendary
{
    public static class LaserScopeBuff
    {
        /// <summary>
        /// Crit chance in percentage points, added unchanged to critAdd; 15 means +15%.
        /// </summary>
        private static float _critChance;
        private static Log _logger = new Log("LaserScopeBuff");

        public static void TryInit(ConfigFile configFile)
        {
            bool enabled = configFile.Bind<bool>("Laser Scope Buff", "Enable Laser Scope Buff", true, "Gives Laser Scope 15% non-stacking crit chance for the first stack.").Value;
            _critChance = configFile.Bind<float>("Laser Scope Buff", "Laser Scope Crit Chance", 15f, "Gives Laser Scope X% crit chance on the first stack.").Value;

            if (enabled)
            {
                Init();
            }
        }

        public static void Init()
        {
            try
            {
                RecalculateStatsAPI.GetStatCoefficients += (sender, args) =>
                {
                    // The item count only gates the bonus: 1 scope and 5 scopes both add the same
                    // _critChance.
                    if (sender.inventory != null && sender.inventory.GetItemCountEffective(DLC1Content.Items.CritDamage) > 0) //if sender is valid and has atleast 1 laser scope
                    {
                        args.critAdd += _critChance;
                    }
                };
                UpdateText();
                _logger.LogInfo("Added laser Scope Buff");
            }
            catch (System.Exception e)
            {
                VanillaItemTweaks.logger.LogError(e.Message + " - " + e.StackTrace);
            }
        }

        private static void UpdateText()
        {
            // Built from the value bound at init, so the text shows the setting read at startup.
            LanguageAPI.Add("ITEM_CRITDAMAGE_DESC", "Gain <style=cIsDamage>" + _critChance + "% critical chance</style>. <style=cIsDamage>Critical Strikes</style> deal an" +
                " additional <style=cIsDamage>100% damage</style> <style=cStack>(+100% per stack)</style>.");
        }
    }
}
