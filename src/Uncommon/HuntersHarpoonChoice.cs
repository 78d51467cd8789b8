/*
 * Binds six harpoon config entries and starts at most one variant: the rework when it is enabled,
 * otherwise the buff if that is enabled, otherwise neither.
 */
using BepInEx.Configuration;

namespace VanillaItemTweaks.Uncommon
{
    internal class HuntersHarpoonChoice
    {
        public static void TryInit(ConfigFile configFile)
        {
            bool enableHuntersHarpoonRework = configFile.Bind("Hunters Harpoon Rework", "Enable Hunters Harpoon Rework", true, "Hunters Harpoon now grants fading move speed on secondary use.").Value;
            // The rework and the buff keep separate stack and duration entries under their own
            // sections.
            int huntersHarpoonStacks = configFile.Bind("Hunters Harpoon Rework", "Hunters Harpoon Buff Stacks", 3, "Gain X * 25% fading movement speed upon casting secondary.").Value;
            float huntersHarpoonDuration = configFile.Bind("Hunters Harpoon Rework", "Hunters Harpoon Duration", 2f, "Hunters Harpoon buff lasts X seconds.").Value;
            bool enableHuntersHarpoonBuff = configFile.Bind("Hunters Harpoon Buff", "Enable Hunters Harpoon Buff", false, "Harpoon speed is less intense, but lasts longer.\nRework overrides buff.").Value;
            float huntersHarpoonDurationBuff = configFile.Bind("Hunters Harpoon Buff", "Hunters Harpoon Duration", 2f, "Hunters Harpoon buff lasts X seconds.").Value;
            int huntersHarpoonStacksBuff = configFile.Bind("Hunters Harpoon Buff", "Hunters Harpoon Buff Stacks", 4, "Gain X * 25% fading movement speed upon kill.").Value;

            // The rework wins whenever it is enabled, so the buff settings matter only with the
            // rework off; with the defaults, only the rework runs.
            if (enableHuntersHarpoonRework)
            {
                // Set before Init so that the behavior's item association returns the harpoon
                // item.
                HuntersHarpoonBehavior1._configEnabled = true;
                HuntersHarpoonRework1.Init(huntersHarpoonStacks, huntersHarpoonDuration);
            }
            else if (enableHuntersHarpoonBuff)
            {
                HuntersHarpoonBuff.Init(huntersHarpoonStacksBuff, huntersHarpoonDurationBuff);
            }
        }
    }
}
