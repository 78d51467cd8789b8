/*
 * Reads an enable flag and a damage percentage from the shared config. When enabled, it patches
 * DroneDynamiteBehaviour.FixedUpdate and registers a new description for the dynamite item. The IL
 * hook finds the first two consecutive float constants in that method and overwrites both with the
 * configured coefficient, so both use the same value.
 */
using BepInEx.Configuration;
using MonoMod.Cil;
using R2API;
using UnityEngine;

namespace VanillaItemTweaks.Uncommon
{
    internal class BoxOfDynamiteBuff
    {
        private static Log _logger = new Log("BoxOfDynamiteBuff");
        private static float _damageCoeff;

        public static void TryInit(ConfigFile configFile)
        {
            bool enabled = configFile
                .Bind<bool>(
                "Box of Dynamite Buff",
                "Enable Box of Dynamite Buff",
                true,
                "Changes guillotine execution threshold.")
                .Value;
            // Percent to fraction: a setting of 240 gives 2.4.
            _damageCoeff = configFile
                .Bind<float>(
                "Box of Dynamite Buff",
                "Box of Dynamite Damage",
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
                IL.RoR2.Items.DroneDynamiteBehaviour.FixedUpdate += (il) =>
                {
                    ILCursor c = new ILCursor(il);
                    if (!c.TryGotoNext(
                        x => x.MatchLdcR4(out _),
                        x => x.MatchLdcR4(out _)
                        ))
                    {
                        _logger.LogInstrNotFound(il);
                    }
                    else
                    {
                        // The cursor sits on the first constant, whose operand is replaced. The
                        // cursor then steps one instruction to the second constant and replaces
                        // that too, so with the default both become 2.4.
                        c.Next.Operand = _damageCoeff;
                        c.Index++;
                        c.Next.Operand = _damageCoeff;
                    }
                };

                UpdateText();
                _logger.LogInfo("Added Box of Dynamite Buff");
            }
            catch (System.Exception e)
            {
                _logger.LogError(e.Message + " - " +  e.StackTrace);
            }
        }

        private static void UpdateText()
        {
            // Shows the coefficient times 100 as both the base and the per-stack percentage,
            // matching the two patched constants.
            LanguageAPI.Add("ITEM_DRONESDROPDYNAMITE_DESC", "Gain <style=cIsDamage>Lt. Droneboy</style>. While in combat, your drones drop sticks of dynamite that detonate for <style=cIsDamage>" + (_damageCoeff * 100f) + "%</style> <style=cStack>(+" + (_damageCoeff * 100f) + "% per stack)</style>, stunning enemies. Recharges after <style=cIsUtility>10</style> seconds.");
        }
    }
}
