using UnityEngine;
using MonoMod.Cil;
using RoR2;
using Mono.Cecil.Cil;
using R2API;
using BepInEx.Configuration;

namespace VanillaItemTweaks.Lunar
{
    /// <summary>
    /// Makes the Transcendence health bonus configurable, slows shield regen per stack, and adds
    /// max shield in the hit-ground calculation.
    /// </summary>
    public static class TranscendenceNerf
    {
        private static float _healthBoost;
        private static float _regenKept;
        private static Log _logger = new Log("TranscendenceNerf");

        public static void TryInit(ConfigFile configFile)
        {
            bool enabled = configFile.Bind<bool>("Transcendence Nerf", "Enable Transcendence Nerf", true, "Transcendence shields regen slower with each stack.").Value;
            _healthBoost =  configFile.Bind<float>("Transcendence Nerf", "Transcendence Health Boost", 50f, "Transcsendence boost health X%. Default: 50.0. Vanilla: 50.0 (but lower per stack).").Value / 100f;
            // Stored as the fraction of regen kept per stack, so the default 75 gives 0.25.
            _regenKept = 1f - (configFile.Bind<float>("Transcendence Nerf", "Transcendence Regen Slow", 75f, "Transcendence causes shields to regenerate X% slower. Default: 75.0. Vanilla: 0.0.").Value / 100f);

            if(enabled)
            {
                Init();
            }
        }

        public static void Init()
        {
            try
            {
                IL.RoR2.HealthComponent.ServerFixedUpdate += (il) =>
                {
                    ILCursor cursor = new ILCursor(il);
                    //go directly BEFORE max health has been calculated
                    cursor.TryGotoNext(
                        x => x.MatchLdcR4(out _),    //make sure x is the 0.5f
                        x => x.MatchMul());    //make sure x has 0.5 * (maxHealth - 1)
                    cursor.Index -= 2;    //go back to max health
                    // After stepping back two instructions from the matched constant, four
                    // instructions are removed. The HealthComponent is left on the stack for the
                    // delegate, which pushes the regen amount in place of the removed expression.
                    cursor.RemoveRange(4);    //remove 0.5f * (cb.maxHealth - 1), and leave cb.maxHealth for our delegate
                    // Regen is half of max shield times _regenKept per stack. With no stacks the
                    // factor is 1. With 0.25 and 2 stacks it is 0.5 * 0.0625 = 0.03125 of max
                    // shield.
                    cursor.EmitDelegate<System.Func<HealthComponent, float>>((healthComp) =>    //replace with new delegate
                    {
                        //get inventory of the body of current HealthComponent
                        CharacterBody characterBody = healthComp.body;
                        Inventory inventory = healthComp.body.inventory;
                        //determine count of Transcendence in inventory
                        int itemCount = inventory?.GetItemCountEffective(RoR2Content.Items.ShieldOnly) ?? 0;
                        //return modified regen rate
                        return characterBody.maxShield * 0.5f * Mathf.Pow(_regenKept, itemCount);
                    });
                };
                IL.RoR2.GlobalEventManager.OnCharacterHitGroundServer += (il) =>
                {
                    ILCursor cursor = new ILCursor(il);
                    cursor.TryGotoNext(
                        x => x.MatchMul()
                        );
                    // Emitted before the multiply, so max shield is added to the value that feeds
                    // it.
                    cursor.Emit(OpCodes.Ldarg_1);
                    cursor.EmitDelegate<System.Func<float, CharacterBody, float>>((num, cb) =>
                    {    //add cb.maxShield
                        // A null inventory makes the comparison false, so bodies without an
                        // inventory or without Transcendence add nothing.
                        return num + ((cb.inventory?.GetItemCountEffective(RoR2Content.Items.ShieldOnly) > 0) ? cb.maxShield : 0);
                    });
                };
                IL.RoR2.CharacterBody.RecalculateStats += (il) =>    //new health health coefficient
                {
                    ILCursor cursor = new ILCursor(il);
                    cursor.TryGotoNext(
                        x => x.MatchSub(),    //sub sets this instruction to local variable num10 after handling calculations
                        x => x.MatchConvR4(),
                        x => x.MatchLdcR4(out _)
                        );
                    // The 1 + boost constant sits three instructions before the matched sub, so
                    // the default 0.5 writes 1.5 there.
                    cursor.Index -= 3;
                    cursor.Next.Operand = 1f + _healthBoost;    //replace 0.5 with configurable value -- get back to line for sub to convert beter
                    // Five instructions on is the separate per-stack constant, which takes the
                    // bare boost.
                    cursor.Index += 5;    //skip to the 0.5 risky fix constant
                    cursor.Next.Operand = _healthBoost;    //replace 0.5 with configurable value
                };
                UpdateText();
                _logger.LogInfo("Added Transcendence Nerf");
            }
            catch (System.Exception e)
            {
                _logger.LogError(e.Message + " - " + e.StackTrace);
            }
        }

        private static void UpdateText()
        {
            // Regen slowdown is printed as a percent, so _regenKept 0.25 shows as 75%.
            LanguageAPI.Add("ITEM_SHIELDONLY_DESC", "<style=cIsHealing>Convert</style> all but <style=cIsHealing>1 health</style> into <style=cIsHealing>regenerating shields</style>. <style=cIsHealing>Gain " +
                (_healthBoost * 100f) + "%</style> <style=cStack>(+" + (_healthBoost * 100f) + "% per stack)</style> <style=cIsHealing>maximum health</style>. Shields regenerate <style=cIsHealing>" +
                    (100f - (_regenKept * 100f)) + "%</style> <style=cStack>(+" + (100f - (_regenKept * 100f)) + "% per stack)</style> slower.");
            LanguageAPI.Add("ITEM_SHIELDONLY_PICKUP", "Increases health and converts it all into shields, <style=cDeath>BUT shields regen slower.</style>");
        }
    }
}
