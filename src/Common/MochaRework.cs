/*
 * When switched on in the config, adds a movement speed multiplier for each Mocha stack, but only
 * to bodies that are sprinting when R2API recalculates their stats. It also rewrites the item's
 * description to show the configured percent next to the fixed attack speed text.
 */
using BepInEx.Configuration;
using R2API;
using RoR2;

namespace VanillaItemTweaks.Common
{
    /// <summary>
    /// Gives Mocha holders a sprint speed bonus per stack.
    /// </summary>
    public static class MochaRework
    {
        private static float _sprintSpeed;
        private static Log _logger = new Log("MochaRework");

        /// <summary>
        /// Must run before Init so the handler and the text see the configured percent rather than
        /// 0.
        /// </summary>
        public static void TryInit(ConfigFile configFile)
        {
            bool enabled = configFile.Bind<bool>("Mocha Rework", "Enable Mocha Rework", true, "Mocha speeds up sprinting.").Value;
            // Kept as a percent, so the text shows it as set.
            _sprintSpeed = configFile.Bind<float>("Mocha Rework", "Mocha Sprint Speed", 10f, "Mocha raises speed while sprinting by X% (+X% per stack).").Value;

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
                    int itemCount = sender.inventory != null ? sender.inventory.GetItemCountEffective(DLC1Content.Items.AttackSpeedAndMoveSpeed) : 0;
                    // The sprint state is read at recalculation time, so the bonus follows
                    // whatever isSprinting was then. With no inventory or no stacks, nothing is
                    // added.
                    if (sender.isSprinting && itemCount > 0)
                    {
                        // The percent becomes a fraction per stack: 10 with three stacks adds 0.3
                        // to moveSpeedMultAdd.
                        args.moveSpeedMultAdd += _sprintSpeed / 100f * itemCount;
                    }
                };
                UpdateText();
                _logger.LogInfo("Added Mocha Rework");
            }
            catch (System.Exception e)
            {
                _logger.LogError(e.Message + " - " + e.StackTrace);
            }
        }

        private static void UpdateText()
        {
            LanguageAPI.Add("ITEM_ATTACKSPEEDANDMOVESPEED_DESC", "Increases <style=cIsDamage>attack speed</style> by <style=cIsDamage>7.5%</style> <style=cStack>(+7.5% per stack)</style>. " +
                "While sprinting, increases <style=cIsUtility>movement speed</style> by <style=cIsUtility>" + _sprintSpeed + "%</style> <style=cStack>(+" + _sprintSpeed + "% per stack)</style>.");
        }
    }
}
