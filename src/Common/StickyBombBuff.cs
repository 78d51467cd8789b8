using BepInEx.Configuration;
using MonoMod.Cil;
using R2API;

namespace VanillaItemTweaks.Common
{
    /// <summary>
    /// Replaces the Sticky Bomb damage coefficient with a configured one.
    /// </summary>
    public static class StickyBombBuff
    {
        private static float _damagePercent;
        private static Log _logger = new Log("StickyBombBuff");

        public static void TryInit(ConfigFile configFile)
        {
            bool enabled = configFile.Bind<bool>("Sticky Bomb Buff", "Enable Sticky Bomb Buff", true, "Sticky Bomb deals more damage.").Value;
            // Kept as a percent, so the text shows it as set; the IL takes it as a coefficient.
            _damagePercent = configFile.Bind<float>("Sticky Bomb Buff", "Sticky Bomb Damage", 240f, "Sticky Bomb detonates for X% TOTAL damage. Default: 240. Vanilla: 180.").Value;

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
                    // The first 1.8 after the Sticky Bomb item is loaded is the bomb's damage.
                    if (!cursor.TryGotoNext(x => x.MatchLdsfld("RoR2.RoR2Content/Items", "StickyBomb"))
                        || !cursor.TryGotoNext(x => x.MatchLdcR4(1.8f)))
                    {
                        _logger.LogInstrNotFound(il);
                        return;
                    }
                    cursor.Next.Operand = _damagePercent / 100f;
                };
                UpdateText();
                _logger.LogInfo("Added Sticky Bomb Buff");
            }
            catch (System.Exception e)
            {
                _logger.LogError(e.Message + " - " + e.StackTrace);
            }
        }

        private static void UpdateText()
        {
            LanguageAPI.Add("ITEM_STICKYBOMB_DESC", "<style=cIsDamage>5%</style> <style=cStack>(+5% per stack)</style> chance on hit to attach a <style=cIsDamage>bomb</style> to an enemy, detonating for <style=cIsDamage>" + _damagePercent + "%</style> TOTAL damage.");
        }
    }
}
