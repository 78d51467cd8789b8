/*
 * Adds a flat crit chance to every body holding at least one Laser Scope, using R2API's
 * stat-recalculation event, and rewrites the item description to show the configured amount. The
 * bonus is the same for any stack count.
 */
using BepInEx.Configuration;
using R2API;
using RoR2;
using System;

namespace VanillaItemTweaks.Legendary;

public static class LaserScopeBuff
{
    private static Log _logger = new Log("LaserScopeBuff");
    private static float _critChance;

    public static void TryInit(ConfigFile configFile)
    {
        bool enabled = configFile.Bind("Laser Scope Buff", "Enable Laser Scope Buff", true, "Gives Laser Scope 15% non-stacking crit chance for the first stack.").Value;
        // Percentage points, added unchanged to critAdd; the default is 15.
        _critChance = configFile.Bind("Laser Scope Buff", "Laser Scope Crit Chance", 15f, "Gives Laser Scope X% crit chance on the first stack.").Value;
        if(enabled) Init();
    }

    public static void Init()
    {
        try
        {
            RecalculateStatsAPI.GetStatCoefficients += (sender, args) =>
            {
                // Bodies without an inventory are skipped. Because the check is only count > 0,
                // two scopes give the same 15 as one scope.
                if (sender.inventory != null && sender.inventory.GetItemCountEffective(DLC1Content.Items.CritDamage) > 0)
                {   
                    args.critAdd += _critChance;
                }
            };

            UpdateText();
            _logger.LogInfo("Added laser Scope Buff");
        }
        catch(Exception ex)
        {
            _logger.LogError(ex.Message + " - " + ex.StackTrace);
        }
    }

    private static void UpdateText()
    {
        // Reads _critChance, so it depends on TryInit having loaded the config first.
        LanguageAPI.Add("ITEM_CRITDAMAGE_DESC", "Gain <style=cIsDamage>"+_critChance+"% critical chance</style>. <style=cIsDamage>Critical Strikes</style> deal an additional <style=cIsDamage>100% damage</style> <style=cStack>(+100% per stack)</style>.");
    }
}
