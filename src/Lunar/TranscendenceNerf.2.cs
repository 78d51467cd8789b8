/*
 * Nerfs Transcendence by slowing shield regeneration with each stack and by making its
 * maximum-health bonus configurable, using three IL hooks. TryInit converts the config percentages
 * into fractions before Init runs. The ServerFixedUpdate hook replaces the shield regeneration
 * amount, the OnCharacterHitGroundServer hook adds max shield to one value for holders, and the
 * RecalculateStats hook overwrites two health constants.
 */
using BepInEx.Configuration;
using Mono.Cecil.Cil;
using MonoMod.Cil;
using R2API;
using System;
using RoR2;
using UnityEngine;
using VanillaItemTweaks;

namespace VanillaItemTweaks.Lunar;

public static class TranscendenceNerf
{
    private static Log _logger = new Log("TranscendenceNerf");
    private static float _healthBoost;
    private static float _regenSlow;

    public static void TryInit(ConfigFile configFile)
    {
        bool enabled = configFile.Bind("Transcendence Nerf", "Enable Transcendence Nerf", true, "Transcendence shields regen slower with each stack.").Value;
        // Fraction of bonus health; the default 50 becomes 0.5.
        _healthBoost = configFile.Bind("Transcendence Nerf", "Transcendence Health Boost", 50f, "Transcsendence boost health X%. Default: 50.0. Vanilla: 50.0 (but lower per stack).").Value / 100f;
        // Multiplier kept per stack; the default 75 becomes 1 - 0.75 = 0.25.
        _regenSlow = 1f - configFile.Bind("Transcendence Nerf", "Transcendence Regen Slow", 75f, "Transcendence causes shields to regenerate X% slower. Default: 75.0. Vanilla: 0.0.").Value / 100f;
        if(enabled) Init();
    }

    public static void Init()
    {
        try
        {
            IL.RoR2.HealthComponent.ServerFixedUpdate += (ILContext il) =>
            {
                ILCursor c = new ILCursor(il);
                c.TryGotoNext(
                    x => x.MatchLdcR4(out _), // 0.5f 
                    x => x.MatchMul()
                );
                // Steps back two instructions from the 0.5 constant and removes four, so that the
                // delegate, which takes the HealthComponent left on the stack, supplies the rate
                // instead. For example, with maxShield 100 and 2 stacks: 100*0.5*0.25^2 = 3.125.
                // With 0 stacks, Pow gives 1, which leaves 50.
                c.Index -= 2;
                c.RemoveRange(4);
                c.EmitDelegate<Func<HealthComponent, float>>((healthComp) =>
                {
                    CharacterBody body = healthComp.body;
                    Inventory inventory = healthComp.body.inventory;
                    int itemCount = inventory != null ? inventory.GetItemCountEffective(RoR2Content.Items.ShieldOnly) : 0;
                    return body.maxShield * 0.5f * Mathf.Pow(_regenSlow, itemCount);
                });
            };
            IL.RoR2.GlobalEventManager.OnCharacterHitGroundServer += (ILContext il) =>
            {
                ILCursor c = new ILCursor(il);
                c.TryGotoNext(x => x.MatchMul());
                // Argument 1 is passed as the CharacterBody, alongside the value already on the
                // stack before the first mul.
                c.Emit(OpCodes.Ldarg_1); // CharacterBody
                c.EmitDelegate<Func<float, CharacterBody, float>>((num, cb) =>
                {
                    // Holders add their max shield to that value. If the inventory is null, the
                    // lifted comparison is false and 0 is added.
                    return num + (cb.inventory?.GetItemCountEffective(RoR2Content.Items.ShieldOnly) > 0 ? cb.maxShield : 0f);
                });
            };
            IL.RoR2.CharacterBody.RecalculateStats += (ILContext il) =>
            {
                ILCursor c = new ILCursor(il);
                c.TryGotoNext(
                    x => x.MatchSub(),
                    x => x.MatchConvR4(),
                    x => x.MatchLdcR4(out _) // 0.5f
                );
                // The first constant sits three instructions before the sub and is set to 1 +
                // _healthBoost (1.5 by default). Five instructions further on, a second constant
                // is set to _healthBoost (0.5 by default).
                c.Index -= 3;
                c.Next.Operand = 1f + _healthBoost;
                c.Index += 5;
                c.Next.Operand = _healthBoost;
            };

            UpdateText();
            _logger.LogInfo("Added Transcendence Nerf");
        }
        catch(Exception ex)
        {
            _logger.LogError(ex.Message + " - " + ex.StackTrace);
        }
    }

    private static void UpdateText()
    {
        // Turns the multiplier back into a percent slower; 0.25 shows as 75%.
        LanguageAPI.Add("ITEM_SHIELDONLY_DESC", "<style=cIsHealing>Convert</style> all but <style=cIsHealing>1 health</style> into <style=cIsHealing>regenerating shields</style>. <style=cIsHealing>Gain "+(_healthBoost*100).ToString()+
        "%</style> <style=cStack>(+"+(_healthBoost*100).ToString()+"% per stack)</style> <style=cIsHealing>maximum health</style>. Shields regenerate <style=cIsHealing>"+
        (100f-_regenSlow*100f)+"%</style> <style=cStack>(+"+(100-_regenSlow*100f)+"% per stack)</style> slower.");
        LanguageAPI.Add("ITEM_SHIELDONLY_PICKUP", "Increases health and converts it all into shields, <style=cDeath>BUT shields regen slower.</style>");
    }
}
