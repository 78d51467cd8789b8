/*
 * When switched on, listens for every damage event the server reports and heals the attacker by a
 * configured amount per Leeching Seed stack, scaled by the hit's proc coefficient. It also
 * rewrites the item text to show that extra heal beside the fixed one.
 */
using BepInEx.Configuration;
using R2API;
using RoR2;

namespace VanillaItemTweaks.Uncommon
{
    /// <summary>
    /// Makes each hit from a Leeching Seed holder heal it a configured amount more per stack.
    /// </summary>
    public static class LeechingSeedBuff
    {
        private static float _healAmount;
        private static Log _logger = new Log("LeechingSeedBuff");

        /// <summary>
        /// Must run before Init, which uses the amount read here; alone, Init heals 0 and shows 0.
        /// </summary>
        public static void TryInit(ConfigFile configFile)
        {
            bool enabled = configFile.Bind<bool>("Leeching Seed Buff", "Enable Leeching Seed Buff", true, "Leeching Seed heals more on hit.").Value;
            _healAmount = configFile.Bind<float>("Leeching Seed Buff", "Leeching Seed Heal", 2f, "Each hit heals X (+X per stack) more health, times its proc coefficient.").Value;

            if (enabled)
            {
                Init();
            }
        }

        public static void Init()
        {
            try
            {
                GlobalEventManager.onServerDamageDealt += (damageReport) =>
                {
                    CharacterBody attackerBody = damageReport.attackerBody;
                    // Damage with no attacking body, or from an attacker without an inventory,
                    // heals nobody.
                    if (attackerBody == null || attackerBody.inventory == null)
                    {
                        return;
                    }
                    int itemCount = attackerBody.inventory.GetItemCountEffective(RoR2Content.Items.Seed);
                    if (itemCount > 0)
                    {
                        // The heal is amount times stacks times proc coefficient: 2 per stack, two
                        // stacks and a coefficient of 0.5 heal 2, and a coefficient of 0 heals
                        // nothing. The hit's proc chain mask is passed on to the heal.
                        attackerBody.healthComponent.Heal(_healAmount * itemCount * damageReport.damageInfo.procCoefficient, damageReport.damageInfo.procChainMask);
                    }
                };
                UpdateText();
                _logger.LogInfo("Added Leeching Seed Buff");
            }
            catch (System.Exception e)
            {
                _logger.LogError(e.Message + " - " + e.StackTrace);
            }
        }

        private static void UpdateText()
        {
            LanguageAPI.Add("ITEM_SEED_DESC", "Dealing damage <style=cIsHealing>heals</style> you for <style=cIsHealing>1</style> <style=cStack>(+1 per stack)</style> and a further <style=cIsHealing>" + _healAmount + "</style> <style=cStack>(+" + _healAmount + " per stack)</style> <style=cIsHealing>health</style>.");
        }
    }
}
