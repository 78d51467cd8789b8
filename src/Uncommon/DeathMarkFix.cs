/*
 * Changes the vanilla Death Mark through two IL hooks. One, in GlobalEventManager.ProcDeathMark,
 * replaces the debuff threshold. The other, in HealthComponent.TakeDamageProcess, replaces a
 * damage multiplier constant. Init stores the configured values in static fields first, because
 * the inserted delegate reads _debuffCount each time it runs and ReplaceText builds the item text
 * from both fields.
 */
using MonoMod.Cil;
using R2API;
using RoR2;

namespace VanillaItemTweaks.Uncommon
{
    public static class DeathMarkFix
    {
        public static void Init(float damageMultiplier, int debuffCount)
        {
            _damageMultiplier = damageMultiplier;
            _debuffCount = debuffCount;
            try
            {
                IL.RoR2.GlobalEventManager.ProcDeathMark += (il) =>
                    {
                        ILCursor c = new ILCursor(il);
                        if (!c.TryGotoNext(
                            x => x.MatchLdcI4(4)
                            ))
                        {
                            _logger.LogInstrNotFound(il);
                        }
                        else
                        {
                            // Step past the loaded 4 so the delegate pops it and pushes
                            // _debuffCount instead, for example 3.
                            c.Index++;
                            c.EmitDelegate<System.Func<int, int>>((num) =>
                            {
                                return _debuffCount;
                            });
                        }
                    };

                IL.RoR2.HealthComponent.TakeDamageProcess += (il) =>
                    {
                        ILCursor c = new ILCursor(il);
                        if (!c.TryGotoNext(
                            x => x.MatchLdloc(out _),
                            x => x.MatchLdcR4(1.5f),
                            x => x.MatchMul(),
                            x => x.MatchStloc(out _)
                            ))
                        {
                            _logger.LogInstrNotFound(il);
                        }
                        else if (!c.TryGotoNext(
                            x => x.MatchLdloc(out _),
                            x => x.MatchLdcR4(1.5f),
                            x => x.MatchMul(),
                            x => x.MatchStloc(out _)
                            ))
                        {
                            _logger.LogInstrNotFound(il);
                        }
                        else
                        {
                            // Skip the load of the local so Next is the 1.5 constant. Its operand
                            // becomes the configured value, for example 1.35.
                            c.Index++;
                            c.Next.Operand = _damageMultiplier;
                        }
                    };

                ReplaceText();
                _logger.LogInfo("Added Death Mark Buff");
            }
            catch (System.Exception e)
            {
                // Logs through the plugin's static source directly, so this message has no class
                // tag.
                VanillaItemTweaks.logger.LogError(e.Message + " - " +  e.StackTrace);
            }
        }

        private static void ReplaceText()
        {
            LanguageAPI.Add("ITEM_DEATHMARK_PICKUP", "Enemies with " + _debuffCount + " or more debuffs are marked for death, taking bonus damage.");
            // The shown percentage is derived from the multiplier: (1.35 - 1) × 100 = 35.
            LanguageAPI.Add("ITEM_DEATHMARK_DESC", "Enemies with <style=cIsDamage>" + _debuffCount + "</style> or more debuffs are <style=cIsDamage>marked for death</style>, increasing damage taken by <style=cIsDamage>" + ((_damageMultiplier - 1f) * 100f) + "%</style> from all sources for <style=cIsUtility>7</style> <style=cStack>(+7 per stack)</style> seconds.");
        }


        private static Log _logger = new Log("DeathMarkFix");
        public static float _damageMultiplier;
        public static int _debuffCount;
    }
}
