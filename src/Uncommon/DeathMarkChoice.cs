/*
 * Binds all Death Mark settings from the shared config, then starts at most one variant: the
 * rework when enabled, otherwise the buff when enabled, otherwise neither. Every entry is bound
 * before the choice, so both sections appear in the config file whichever variant runs.
 */
using BepInEx.Configuration;

namespace VanillaItemTweaks.Uncommon
{
    internal class DeathMarkChoice
    {
        public static void TryInit(ConfigFile configFile)
        {
            bool enabledRework = configFile.Bind<bool>(
                "Death Mark Rework",
                "Enable Death Mark Rework",
                true,
                "Death Mark applies on all hard CC.")
                .Value;
            // Passed to the rework as the base mark length in seconds.
            float duration = configFile
                .Bind<float>(
                "Death Mark Rework",
                "Death Mark Duration",
                4f,
                "Death Mark lasts X (+X per stack) seconds.")
                .Value;
            float buildupDuration = configFile
                .Bind<float>( 
                "Death Mark Rework",
                "Death Mark Buildup Duration",
                4f,
                "Death Mark can also be applied by slowing target for X seconds.")
                .Value;
            // Converted to a multiplier: 35 becomes 0.35 + 1 = 1.35.
            float damageMultiplier = configFile
                .Bind<float>( 
                "Death Mark Rework",
                "Death Mark Damage Boost",
                35f,
                "Death Mark increases damage to target by X%.")
                .Value / 100f + 1f;
            bool enabledBuff = configFile.Bind<bool>(
                "Death Mark Buff",
                "Enable Death Mark Buff",
                false,
                "Reduces Death Mark debuffs required to 3 and reduces its damage multiplier to 1.35x.\nRework overrides buff.")
                .Value;
            // Same key name as the rework's boost but in a different section, so the two are
            // stored separately.
            float buffDamageMultiplier = configFile
                .Bind<float>(
                "Death Mark Buff",
                "Death Mark Damage Boost",
                35f,
                "Death Mark increases damage to target by X%.")
                .Value / 100f + 1f;
            int debuffCount = configFile
                .Bind<int>(
                "Death Mark Buff",
                "Death Mark Debuff Count",
                3,
                "Death Mark requires X debuffs to activate.")
                .Value;

            // The rework is checked first, so with both flags set the buff settings are ignored.
            if (enabledRework)
            {
                DeathMarkRework.Init(duration, buildupDuration, damageMultiplier);
            }
            else if (enabledBuff)
            {
                DeathMarkFix.Init(buffDamageMultiplier, debuffCount);
            }
        }
    }
}
