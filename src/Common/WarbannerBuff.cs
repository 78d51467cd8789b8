/*
 * When switched on, every body that has the Warbanner buff at stat recalculation gets a flat
 * damage multiplier bonus. The item text is rewritten to state that bonus after the fixed speed
 * and range figures.
 */
using BepInEx.Configuration;
using R2API;
using RoR2;

namespace VanillaItemTweaks.Common
{
    /// <summary>
    /// Gives bodies under the Warbanner buff a configured damage bonus.
    /// </summary>
    public static class WarbannerBuff
    {
        private static float _damageBonus;
        private static Log _logger = new Log("WarbannerBuff");

        /// <summary>
        /// Reading both settings before Init is what lets Init's handler and text use the
        /// configured percent; Init called alone would see 0.
        /// </summary>
        public static void TryInit(ConfigFile configFile)
        {
            bool enabled = configFile.Bind<bool>("Warbanner Buff", "Enable Warbanner Buff", true, "Warbanner also raises damage.").Value;
            // Kept as a percent, so the text shows it as set.
            _damageBonus = configFile.Bind<float>("Warbanner Buff", "Warbanner Damage Bonus", 15f, "Warbanner raises damage by X%.").Value;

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
                    // The bonus depends only on having the buff, not on any stack count: 15 adds
                    // 0.15 to damageMultAdd for every buffed body.
                    if (sender.HasBuff(RoR2Content.Buffs.Warbanner))
                    {
                        args.damageMultAdd += _damageBonus / 100f;
                    }
                };
                UpdateText();
                _logger.LogInfo("Added Warbanner Buff");
            }
            catch (System.Exception e)
            {
                _logger.LogError(e.Message + " - " + e.StackTrace);
            }
        }

        private static void UpdateText()
        {
            LanguageAPI.Add("ITEM_WARDONLEVEL_DESC", "On <style=cIsUtility>level up</style> or starting the <style=cIsUtility>Teleporter event</style>, drop a banner that strengthens all allies within <style=cIsUtility>16m</style> <style=cStack>(+8m per stack)</style>. " +
                "Raise <style=cIsDamage>attack</style> and <style=cIsUtility>movement speed</style> by <style=cIsDamage>30%</style>, and <style=cIsDamage>damage</style> by <style=cIsDamage>" + _damageBonus + "%</style>.");
        }
    }
}
