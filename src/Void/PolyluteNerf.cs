using BepInEx.Configuration;
using MonoMod.Cil;
using R2API;

namespace VanillaItemTweaks.Void
{
    /// <summary>
    /// Replaces the Polylute damage coefficient with a configured one.
    /// </summary>
    public static class PolyluteNerf
    {
        private static float _damagePercent;
        private static Log _logger = new Log("PolyluteNerf");

        public static void TryInit(ConfigFile configFile)
        {
            bool enabled = configFile.Bind<bool>("Polylute Nerf", "Enable Polylute Nerf", true, "Polylute deals less damage.").Value;
            // Kept as a percent, so the text shows it as set; the IL takes it as a coefficient.
            _damagePercent = configFile.Bind<float>("Polylute Nerf", "Polylute Damage", 40f, "Polylute strikes for X% TOTAL damage. Default: 40. Vanilla: 60.").Value;

            if (enabled)
            {
                Init();
            }
        }

        public static void Init()
        {
            try
            {
                IL.RoR2.GlobalEventManager.ProcessHitEnemy += (il) =>
                {
                    ILCursor cursor = new ILCursor(il);
                    // The first 0.6 after the Polylute item is loaded is the strike's damage.
                    if (!cursor.TryGotoNext(x => x.MatchLdsfld("RoR2.DLC1Content/Items", "ChainLightningVoid"))
                        || !cursor.TryGotoNext(x => x.MatchLdcR4(0.6f)))
                    {
                        _logger.LogInstrNotFound(il);
                        return;
                    }
                    cursor.Next.Operand = _damagePercent / 100f;
                };
                UpdateText();
                _logger.LogInfo("Added Polylute Nerf");
            }
            catch (System.Exception e)
            {
                _logger.LogError(e.Message + " - " + e.StackTrace);
            }
        }

        private static void UpdateText()
        {
            LanguageAPI.Add("ITEM_CHAINLIGHTNINGVOID_DESC", "<style=cIsDamage>25%</style> chance to fire <style=cIsDamage>lightning</style> for <style=cIsDamage>" + _damagePercent + "%</style> TOTAL damage up to <style=cIsDamage>3</style> <style=cStack>(+3 per stack)</style> times. <style=cIsVoid>Corrupts all Ukuleles</style>.");
        }
    }
}
