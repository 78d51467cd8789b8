/*
 * Shortens how long a body must stand still before the Bustling Fungus healing zone starts, and
 * rewrites the item text to match. TryInit reads the on/off switch and the delay into _waitTime
 * before it calls Init, so both the IL hook and the text use the configured value. Init patches
 * CharacterBody.GetNotMoving by replacing the first float constant there with _waitTime, then
 * registers the new strings.
 */
using RoR2;
using BepInEx.Configuration;
using MonoMod.Cil;
using R2API;
using VanillaItemTweaks;

namespace VanillaItemTweaks.Common;

public static class BustlingFungusBuff
{
    private static Log _logger = new Log("BustlingFungusBuff");
    /// <summary>
    /// Seconds of standing still before activation; the config default is 0.75.
    /// </summary>
    private static float _waitTime;

    public static void TryInit(ConfigFile configFile)
    {
        bool enabled = configFile.Bind("Bustling Fungus Buff", "Enable Bustling Fungus Buff", true, "Bustling Fungus activates in X seconds.").Value;
        _waitTime = configFile.Bind("Bustling Fungus Buff", "Bustling Fungus Delay", 0.75f, "Seconds before Bustling Fungus activates.").Value;
        if(enabled) Init();
    }

    public static void Init()
    {
        try
        {
            IL.RoR2.CharacterBody.GetNotMoving += (il) =>
            {
                ILCursor c = new ILCursor(il);
                // Takes the first float constant load in the method; if there is none, the method
                // is left as it is and the miss is logged.
                if(!c.TryGotoNext(x => x.MatchLdcR4(out _))) // 3f
                {
                    _logger.LogInstrNotFound(il);
                    return;
                }
                // Only the operand is changed, so the instruction count and any branch targets
                // stay the same.
                c.Next.Operand = _waitTime;
            };

            UpdateText();
            _logger.LogInfo("Added Bustling Fungus Buff");
        }
        catch(System.Exception ex)
        {
            _logger.LogError(ex.Message + " - " + ex.StackTrace);
        }
    }

    private static void UpdateText()
    {
        // A delay of exactly 1 gives "second", while any other value, such as 0.75, gives
        // "seconds".
        LanguageAPI.Add("ITEM_MUSHROOM_PICKUP", "Heal all nearby allies after standing still for "+_waitTime+" second"+(_waitTime == 1?"":"s"));
        LanguageAPI.Add("ITEM_MUSHROOM_DESC", "After standing still for "+_waitTime+" second"+(_waitTime == 1?"":"s")+", create a zone that <style=cIsHealing>heals</style> for "+
            "<style=cIsHealing>4.5%</style> <style=cStack>(+2.25% per stack)</style> of your <style=cIsHealing>health</style> every second to all allies within "+
            "<style=cIsHealing>3m</style> <style=cStack>(+1.5m per stack)</style>.");
    }
}
