/*
 * Tests for item hooks that rewrite game IL. Each test first calls Host.Start, sometimes with
 * config text. It then passes a short handmade instruction list through one hook with Host.Run.
 * Finally it checks the rewritten instructions, or calls them as a delegate on bodies from
 * Host.Body, and checks the matching description string from Language.
 */
using System;
using System.Linq;
using Mono.Cecil.Cil;
using RoR2;
using Xunit;

public class UncommonTests
{
    [Fact]
    public void IgnitionTankScalesATankHoldersDotsByItsExtraStacksAndHidesTanksFromTheBurnUpgrade()
    {
        Host.Start();
        // The Bge and its target keep the scaling step separate from the early return, so both
        // paths appear in the delegate.
        var il = Host.Run(IL.RoR2.DotController.InflictDot_refInflictDotInfo, OpCodes.Ldarg_0, (OpCodes.Bge, 3), OpCodes.Nop, OpCodes.Ret);
        var scale = Host.Delegate<Func<InflictDotInfo, InflictDotInfo>>(il);

        var holder = Host.Body(DLC1Content.Items.StrengthenBurn, DLC1Content.Items.StrengthenBurn);
        InflictDotInfo info = scale(new InflictDotInfo { attackerObject = holder.gameObject, damageMultiplier = 2f, totalDamage = 10f });
        // With two StrengthenBurn stacks, both values triple: 2 becomes 6 and 10 becomes 30.
        Assert.Equal(6f, info.damageMultiplier);
        Assert.Equal(30f, info.totalDamage);

        // An attacker without the item must leave the info unchanged, so this checks that the
        // scaling depends on the holder.
        info = scale(new InflictDotInfo { attackerObject = Host.Body().gameObject, damageMultiplier = 2f, totalDamage = 10f });
        Assert.Equal(2f, info.damageMultiplier);
        Assert.Equal(10f, info.totalDamage);

        var check = Host.Run(IL.RoR2.StrengthenBurnUtils.CheckDotForUpgrade, (OpCodes.Callvirt, typeof(Inventory).GetMethod("GetItemCountEffective")), OpCodes.Ret);
        // The hook replaces the GetItemCountEffective call, so a count of 2 comes back as 0 and
        // tank holders never qualify for the burn upgrade.
        Assert.Equal(0, Host.Delegate<Func<int, int>>(check)(2));
    }

    [Fact]
    public void BoxOfDynamiteSetsTheFirstTwoAdjacentFloatsToTheDamage()
    {
        Host.Start();
        var il = Host.Run(IL.RoR2.Items.DroneDynamiteBehaviour.FixedUpdate, (OpCodes.Ldc_R4, 5f), OpCodes.Nop, (OpCodes.Ldc_R4, 1f), (OpCodes.Ldc_R4, 0.85f), OpCodes.Ret);
        // The 5f is followed by a Nop, so only the adjacent pair 1f and 0.85f is rewritten, and
        // both become 2.4f.
        Assert.Equal(new object[] { 5f, null, 2.4f, 2.4f, null }, il.Instrs.Select(i => i.Operand));
        // Here 2.4f x 100 prints as 240.00002.
        Assert.Contains("detonate for <style=cIsDamage>240", Language.GetString("ITEM_DRONESDROPDYNAMITE_DESC"));
    }

    [Fact]
    public void RedWhipSetsTheSpeedAfterConvR4To40Percent()
    {
        // Transcendence Nerf hooks RecalculateStats too and needs a shape of its own.
        Host.Start("[Transcendence Nerf]\nEnable Transcendence Nerf = false");
        var il = Host.Run(IL.RoR2.CharacterBody.RecalculateStats, (OpCodes.Ldc_R4, 0.3f), OpCodes.Mul, OpCodes.Conv_R4, (OpCodes.Ldc_R4, 0.3f), OpCodes.Mul, OpCodes.Ret);
        // The 0.3f before Conv_R4 must stay unchanged. Only the one after it becomes 0.4f.
        Assert.Equal(0.3f, il.Instrs[0].Operand);
        Assert.Equal(0.4f, il.Instrs[3].Operand);
        Assert.Contains("40%</style> <style=cStack>(+40% per stack)", Language.GetString("ITEM_SPRINTOUTOFCOMBAT_DESC"));
    }

    [Fact]
    public void OldGuillotineTurnsThe13DamageAmpInto25ForA20PercentThreshold()
    {
        Host.Start();
        var il = Host.Run(IL.RoR2.CharacterBody.OnInventoryChanged, (OpCodes.Ldc_R4, 12f), (OpCodes.Ldc_R4, 13f), OpCodes.Ret);
        // Only the 13f operand is rewritten, to 25f. The 12f next to it must stay unchanged.
        Assert.Equal(12f, il.Instrs[0].Operand);
        Assert.Equal(25f, il.Instrs[1].Operand);
        string text = Language.GetString("ITEM_EXECUTELOWHEALTHELITE_DESC");
        Assert.Contains("below <style=cIsDamage>20%", text);
        Assert.Contains("a <style=cIsDamage>25%", text);
    }

    [Fact]
    public void PredatoryInstinctsRaisesTheCapAndRefreshesEveryAttackSpeedBuff()
    {
        Host.Start();
        var il = Host.Run(IL.RoR2.CharacterBody.AddTimedBuffInternal, OpCodes.Ldc_I4_1, OpCodes.Ldloc_0, OpCodes.Ldc_I4_2,
            (OpCodes.Call, typeof(CharacterBody).GetMethod("GetBuffCount")), (OpCodes.Blt, 9), OpCodes.Ldloc_1, OpCodes.Ldloc_2, OpCodes.Ldc_I4_5, (OpCodes.Ble, 9), OpCodes.Ret);
        // Both ldc.i4.1 and the cap constant are rewritten, and extra calls and argument loads
        // appear around the buff checks. This string pins the whole resulting shape.
        Assert.Equal("ldc.i4.0 ldloc.0 ldc.i4 call ldc.i4.0 mul blt ldloc.1 ldarg.0 ldarg.2 call ldloc.2 call ldc.i4.5 ble ret",
            string.Join(" ", il.Instrs.Select(i => i.OpCode.Name)));
        // The buff cap is raised from 2 to 3.
        Assert.Equal(3, il.Instrs[2].Operand);
        // A lone int argument of 7 yields -1 from the rewritten body.
        Assert.Equal(-1, Host.Delegate<Func<int, int>>(il)(7));

        var body = Host.Body();
        body.AddTimedBuff(RoR2Content.Buffs.AttackSpeedOnCrit, 1f);
        body.AddTimedBuff(RoR2Content.Buffs.AttackSpeedOnCrit, 5f);
        body.AddTimedBuff(RoR2Content.Buffs.Weak, 1f);
        // Two AttackSpeedOnCrit buffs and one Weak buff are present, and with a duration of 3 the
        // call returns 2.
        Assert.Equal(2, Host.Delegate<Func<int, CharacterBody, float, int>>(il)(9, body, 3f));
        // The crit buff at 1 is raised to 3, the one at 5 keeps 5, and the Weak buff stays at 1.
        // Timer and total duration move together.
        Assert.Equal(new[] { 3f, 5f, 1f }, body.timedBuffs.Select(b => b.timer));
        Assert.Equal(new[] { 3f, 5f, 1f }, body.timedBuffs.Select(b => b.totalDuration));
        Assert.Contains("cap of <style=cIsDamage>36%</style> <style=cStack>(+36% per stack)", Language.GetString("ITEM_ATTACKSPEEDONCRIT_DESC"));
    }

    [Fact]
    public void ScrappingRegeneratingScrapGivesTheInteractorAConsumedScrapAndOtherItemsPass()
    {
        Host.Start();
        // The notification list is static and shared by every test, so it is cleared here and the
        // Empty check below sees only this test's sends.
        CharacterMasterNotificationQueue.sent.Clear();
        var il = Host.Run(IL.RoR2.ScrapperController.BeginScrapping_UniquePickup, (OpCodes.Call, typeof(ScrapperController).GetMethod("CreateItemTakenOrb")), OpCodes.Ret);
        // A ldarg.0 is inserted before the orb call so the hook can reach the scrapper.
        Assert.Equal(OpCodes.Ldarg_0, il.Instrs[0].OpCode);
        var scrap = Host.Delegate<Func<ItemIndex, ScrapperController, ItemIndex>>(il);
        var body = Host.Body();
        var scrapper = new UnityEngine.GameObject().AddComponent<ScrapperController>();
        scrapper.interactor = body.gameObject;

        // An ordinary item passes through unchanged, and no notification is sent.
        Assert.Equal(RoR2Content.Items.Seed.itemIndex, scrap(RoR2Content.Items.Seed.itemIndex, scrapper));
        Assert.Empty(CharacterMasterNotificationQueue.sent);

        ItemIndex regen = DLC1Content.Items.RegeneratingScrap.itemIndex;
        // Regenerating scrap still returns its own index. As a side effect, the interactor
        // receives one consumed scrap and exactly one ScrapGreenToYellow notification.
        Assert.Equal(regen, scrap(regen, scrapper));
        Assert.Equal(1, body.inventory.GetItemCountEffective(DLC1Content.Items.RegeneratingScrapConsumed));
        Assert.Equal((body.master, regen, DLC1Content.Items.RegeneratingScrapConsumed.itemIndex, CharacterMasterNotificationQueue.TransformationType.ScrapGreenToYellow),
            Assert.Single(CharacterMasterNotificationQueue.sent));
    }

    [Fact]
    public void SquidPolypGivesTheTargetTheConfiguredDebuffAfterTheDamageCall()
    {
        // Each case pairs a config with its expected debuff and description word. An empty config
        // gives the Beetlejuice default.
        foreach (var (config, debuff, name) in new[] { ("", RoR2Content.Buffs.BeetleJuice, "Beetlejuice"),
            ("[Squid Polyp Buff]\nSquid Polyp Debuff Type = Weaken", RoR2Content.Buffs.Weak, "Weak") })
        {
            // Host.Start runs again on each pass so that the config text takes effect.
            Host.Start(config);
            var il = Host.Run(IL.RoR2.Orbs.SquidOrb.OnArrival, OpCodes.Ldloc_1, OpCodes.Ldloc_2, (OpCodes.Callvirt, typeof(HealthComponent).GetMethod("Heal")), OpCodes.Ret);
            // A ldloc.0 is placed after the Heal call, so the debuff is applied after the damage
            // call.
            Assert.Equal(OpCodes.Ldloc_0, il.Instrs[3].OpCode);
            var body = Host.Body();
            Host.Delegate<Action<HealthComponent>>(il)(body.healthComponent);
            var buff = Assert.Single(body.timedBuffs);
            Assert.Equal(debuff.buffIndex, buff.buffIndex);
            // The applied debuff lasts 2 seconds in both configs.
            Assert.Equal(2f, buff.timer);
            Assert.Contains("applies " + name + ".", Language.GetString("ITEM_SQUIDTURRET_DESC"));
        }
    }
}
