/*
 * Checks three item tweaks. Leeching Seed heals its holder per stack, scaled by proc coefficient,
 * through the damage-dealt event. Knurl adds flat health per stack on stat recalculation. Polylute
 * has one damage constant patched.
 */
using Mono.Cecil.Cil;
using RoR2;
using Xunit;

public class SeedKnurlPolyluteTests
{
    [Fact]
    public void LeechingSeedHealsAHolderTwoPerStackTimesTheProcCoefficient()
    {
        Host.Start();
        CharacterBody holder = Host.Body(RoR2Content.Items.Seed, RoR2Content.Items.Seed), other = Host.Body();
        foreach (var attacker in new[] { holder, other })
        {
            GlobalEventManager.onServerDamageDealt(new DamageReport { attacker = attacker.gameObject, victimBody = Host.Body(), damageInfo = { procCoefficient = 0.5f } });
        }
        // Both attackers start at 0 health. The holder heals 2 per stack × 2 stacks × 0.5 proc =
        // 2, and the attacker without seeds heals nothing.
        Assert.Equal(2f, holder.healthComponent.health);
        Assert.Equal(0f, other.healthComponent.health);
        Assert.Contains("a further <style=cIsHealing>2</style> <style=cStack>(+2 per stack)</style>", Language.GetString("ITEM_SEED_DESC"));
    }

    [Fact]
    public void KnurlAddsFortyMaximumHealthPerStack()
    {
        Host.Start();
        CharacterBody holder = Host.Body(RoR2Content.Items.Knurl, RoR2Content.Items.Knurl), other = Host.Body();
        foreach (var body in new[] { holder, other }) { body.baseMaxHealth = 100f; body.RecalculateStats(); }
        // Two stacks add 40 each: 100 + 80 = 180.
        Assert.Equal(180f, holder.maxHealth);
        Assert.Equal(100f, other.maxHealth);
        Assert.Contains("a further <style=cIsHealing>40</style> <style=cStack>(+40 per stack)</style>", Language.GetString("ITEM_KNURL_DESC"));
    }

    [Fact]
    public void PolyluteSetsTheFirstDamageAfterTheItemTo40Percent()
    {
        Host.Start();
        var il = Host.Run(IL.RoR2.GlobalEventManager.ProcessHitEnemy, (OpCodes.Ldc_R4, 0.6f),
            (OpCodes.Ldsfld, typeof(DLC1Content.Items).GetField("ChainLightningVoid")), (OpCodes.Ldc_R4, 0.6f), (OpCodes.Ldc_R4, 0.6f), OpCodes.Ret);
        // Only the constant right after the item field load changes, from 0.6 to 0.4.
        Assert.Equal(new object[] { 0.6f, 0.4f, 0.6f }, new[] { il.Instrs[0].Operand, il.Instrs[2].Operand, il.Instrs[3].Operand });
        Assert.Contains("lightning</style> for <style=cIsDamage>40%</style> TOTAL damage", Language.GetString("ITEM_CHAINLIGHTNINGVOID_DESC"));
    }
}
