/*
 * Checks five item changes in two ways. Constant patches are checked by running a hook through
 * Host.Run over a short instruction list and reading the rewritten operands. Stat and proc changes
 * are checked by building bodies with Host.Body and calling game methods on them. Each test also
 * checks that the item's language string was rewritten to match, and each calls Host.Start first.
 */
using Mono.Cecil.Cil;
using RoR2;
using Xunit;

public class CommonTests
{
    [Fact]
    public void BustlingFungusSetsOnlyTheFirstFloatOfGetNotMovingToItsDelay()
    {
        Host.Start();
        // Only the first ldc.r4 is the delay: 1 becomes 0.75, while the later 2 is left alone, as
        // the next two asserts pin down.
        var il = Host.Run(IL.RoR2.CharacterBody.GetNotMoving, (OpCodes.Ldc_R4, 1f), (OpCodes.Ldc_R4, 2f), OpCodes.Ret);
        Assert.Equal(0.75f, il.Instrs[0].Operand);
        Assert.Equal(2f, il.Instrs[1].Operand);
        Assert.StartsWith("Heal all nearby allies after standing still for 0.75 seconds", Language.GetString("ITEM_MUSHROOM_PICKUP"));
        Assert.StartsWith("After standing still for 0.75 seconds,", Language.GetString("ITEM_MUSHROOM_DESC"));
    }

    [Fact]
    public void WarbannerRaisesTheDamageOfABodyUnderItsBuff()
    {
        Host.Start();
        CharacterBody holder = Host.Body(), other = Host.Body();
        holder.AddTimedBuff(RoR2Content.Buffs.Warbanner, 5f);
        // Both bodies start from a base damage of 10. The buffed holder's 11.5 is 10 × 1.15,
        // matching the 15% text, and the unbuffed body stays at 10.
        foreach (var body in new[] { holder, other }) { body.baseDamage = 10f; body.RecalculateStats(); }
        Assert.Equal(11.5f, holder.damage, 4);
        Assert.Equal(10f, other.damage);
        Assert.Contains("and <style=cIsDamage>damage</style> by <style=cIsDamage>15%</style>", Language.GetString("ITEM_WARDONLEVEL_DESC"));
    }

    [Fact]
    public void MochaSpeedsUpAHolderOnlyWhileSprinting()
    {
        Host.Start();
        CharacterBody holder = Host.Body(DLC1Content.Items.AttackSpeedAndMoveSpeed, DLC1Content.Items.AttackSpeedAndMoveSpeed), other = Host.Body();
        foreach (var body in new[] { holder, other }) { body.baseMoveSpeed = 10f; body.isSprinting = true; body.RecalculateStats(); }
        // With two stacks at 10% each, the sprinting holder gets 10 × 1.2 = 12. Clearing
        // isSprinting and recalculating drops it back to base.
        Assert.Equal(12f, holder.moveSpeed, 4);
        Assert.Equal(10f, other.moveSpeed);
        holder.isSprinting = false;
        holder.RecalculateStats();
        Assert.Equal(10f, holder.moveSpeed);
        Assert.Contains("by <style=cIsUtility>10%</style> <style=cStack>(+10% per stack)", Language.GetString("ITEM_ATTACKSPEEDANDMOVESPEED_DESC"));
    }

    [Fact]
    public void StickyBombSetsTheFirstDamageAfterTheItemTo240Percent()
    {
        Host.Start();
        var il = Host.Run(IL.RoR2.GlobalEventManager.ProcessHitEnemy, (OpCodes.Ldc_R4, 1.8f),
            (OpCodes.Ldsfld, typeof(RoR2Content.Items).GetField("StickyBomb")), (OpCodes.Ldc_R4, 1.8f), (OpCodes.Ldc_R4, 1.8f), OpCodes.Ret);
        // Index 1 is the ldsfld of the item field, so only the constant right after it changes,
        // from 1.8 to 2.4. The constants before and after it keep 1.8.
        Assert.Equal(new object[] { 1.8f, 2.4f, 1.8f }, new[] { il.Instrs[0].Operand, il.Instrs[2].Operand, il.Instrs[3].Operand });
        Assert.Contains("detonating for <style=cIsDamage>240%</style> TOTAL damage", Language.GetString("ITEM_STICKYBOMB_DESC"));
    }

    [Fact]
    public void TriTipBleedsOnEveryCritOfAHolderForThreeSecondsPerStack()
    {
        Host.Start();
        CharacterBody holder = Host.Body(RoR2Content.Items.BleedOnHit, RoR2Content.Items.BleedOnHit), other = Host.Body(), victim = Host.Body();
        // Of these three hits, only the holder's crit should bleed. A non-crit from the holder and
        // a crit from a body without the item add nothing, so one dot stack remains, lasting 3 × 2
        // stacks = 6 seconds.
        foreach (var (attacker, crit) in new[] { (holder, true), (holder, false), (other, true) })
        {
            GlobalEventManager.onServerDamageDealt(new DamageReport { attacker = attacker.gameObject, victimBody = victim, damageInfo = { crit = crit } });
        }
        var bleed = Assert.Single(DotController.FindDotController(victim.gameObject).dotStackList);
        Assert.Equal((DotController.DotIndex.Bleed, 6f, holder.gameObject), (bleed.dotIndex, bleed.totalDuration, bleed.attackerObject));
        Assert.Contains("always <style=cIsDamage>bleed</style> for <style=cIsUtility>3</style> <style=cStack>(+3 per stack)</style> seconds", Language.GetString("ITEM_BLEEDONHIT_DESC"));
    }
}
