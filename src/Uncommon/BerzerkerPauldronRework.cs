/*
 * Reads two settings from the shared config. When enabled, it adds an IL hook to
 * HealthComponent.TakeDamageProcess and registers replacement item description text through
 * LanguageAPI. The hook looks for the first spot where the integer constants 5 and 2 are loaded
 * back to back. There it inserts a delegate call that takes a HealthComponent and reads that
 * body's effective WarCryOnMultiKill count. Init catches and logs any exception, so a failure here
 * does not stop other features.
 */
using BepInEx.Configuration;
using MonoMod.Cil;
using R2API;
using RoR2;
using UnityEngine;

namespace VanillaItemTweaks.Uncommon
{
    internal class BerzerkerPauldronRework
    {
        private static Log _logger = new Log("BerzerkerPauldronRework");
        private static float _damageCoeff;

        public static void TryInit(ConfigFile configFile)
        {
            bool enabled = configFile
                .Bind<bool>(
                "Berzerker Pauldron Rework",
                "Enable Berzerker Pauldron Rework",
                true,
                "Changes guillotine execution threshold.")
                .Value;
            // Stored as a fraction: the default 240 becomes 2.4, and UpdateText multiplies it back
            // by 100 for display.
            _damageCoeff = configFile
                .Bind<float>(
                "Berzerker Pauldron Rework",
                "Berzerker Pauldron Damage",
                240f,
                "Box of Dynamite Damage does X% damage (+X% per stack). Default: 240. Vanilla: 240 (+85 per stack).")
                .Value / 100f;

            if (enabled)
            {
                Init();
            }
        }

        public static void Init()
        {
            try
            {
                IL.RoR2.HealthComponent.TakeDamageProcess += (il) =>
                {
                    ILCursor c = new ILCursor(il);
                    if (!c.TryGotoNext(
                        x => x.MatchLdcI4(5),
                        x => x.MatchLdcI4(2)
                        ))
                    {
                        // On a failed match the method is left unmodified and only an error is
                        // logged.
                        _logger.LogInstrNotFound(il);
                    }
                    else
                    {
                        // The delegate pops a HealthComponent from the evaluation stack at the
                        // cursor. Its count falls back to 0 when the body has no inventory.
                        c.EmitDelegate<System.Action<HealthComponent>>(
                            (healthComponent) =>
                            {
                                int count = healthComponent.body.inventory ?
                                            healthComponent.body.inventory.GetItemCountEffective(RoR2Content.Items.WarCryOnMultiKill) : 0;

                            });
                    }
                };

                UpdateText();
                _logger.LogInfo("Added Berzerker Pauldron Rework");
            }
            catch (System.Exception e)
            {
                _logger.LogError(e.Message + " - " +  e.StackTrace);
            }
        }

        private static void UpdateText()
        {
            LanguageAPI.Add("ITEM_DRONESDROPDYNAMITE_DESC", "Gain <style=cIsDamage>Lt. Droneboy</style>. While in combat, your drones drop sticks of dynamite that detonate for <style=cIsDamage>" + (_damageCoeff * 100f) + "%</style> <style=cStack>(+" + (_damageCoeff * 100f) + "% per stack)</style>, stunning enemies. Recharges after <style=cIsUtility>10</style> seconds.");
        }
    }
}
