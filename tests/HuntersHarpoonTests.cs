/*
 * Checks both Hunter's Harpoon variants. The rework zeroes the kill-time item count and instead
 * gives fading speed buffs when a secondary skill is used. Railgunner's primary also counts when
 * canAddIncrasePrimaryDamage is set. The buff variant gives four fading buffs per kill, and hits
 * raise the longest buff to the base duration.
 */
using System;
using System.Linq;
using Mono.Cecil.Cil;
using MonoMod.Cil;
using RoR2;
using Xunit;

public class HuntersHarpoonTests
{
    private static readonly ItemDef Harpoon = DLC1Content.Items.MoveSpeedOnKill;
    private static readonly object Load = (OpCodes.Ldsfld, typeof(DLC1Content.Items).GetField("MoveSpeedOnKill"));
    /// <summary>
    /// These instruction pairs recreate the vanilla item-count lookup that the hooks search for.
    /// </summary>
    private static readonly object Count = (OpCodes.Callvirt, typeof(Inventory).GetMethod("GetItemCountEffective"));

    /// <summary>
    /// Returns the remaining timer of each movement-speed buff, one entry per buff, so tests can
    /// read both the count and how the durations fade.
    /// </summary>
    private static float[] Speeds(CharacterBody body) =>
        body.timedBuffs.Where(b => b.buffIndex == DLC1Content.Buffs.KillMoveSpeed.buffIndex).Select(b => b.timer).ToArray();

    [Fact]
    public void HuntersHarpoonReworkSpeedsUpOnSecondarySkillsInsteadOfKills()
    {
        Host.Start();
        var il = Host.Run(IL.RoR2.GlobalEventManager.OnCharacterDeath, OpCodes.Ldloc_0, Load, Count, OpCodes.Stloc_1, OpCodes.Ret);
        // A multiply by zero is inserted after the count, so the vanilla kill reward always sees
        // zero harpoons.
        Assert.Equal("ldloc.0 ldsfld callvirt ldc.i4.0 mul stloc.1 ret", Host.Ops(il));

        var body = Host.Body(Harpoon, Harpoon);
        SkillLocator skills = body.skillLocator;
        skills.primary = new GenericSkill { skillDef = { autoHandleLuminousShot = true } };
        skills.secondary = new GenericSkill { skillDef = { autoHandleLuminousShot = true } };
        body.onSkillActivatedServer(skills.primary);
        Assert.Empty(Speeds(body));
        body.onSkillActivatedServer(skills.secondary);
        // A secondary gives three buffs, each 0.75 of the one before: 4, then 3, then 4 × 0.75² =
        // 2.25. Using a primary gives none.
        Assert.Equal(new[] { 4f, 3f, 2.25f }, Speeds(body));

        body.ClearTimedBuffs(DLC1Content.Buffs.KillMoveSpeed);
        body.bodyIndex = BodyCatalog.SpecialCases.RailGunner();
        body.onSkillActivatedServer(skills.primary);
        Assert.Empty(Speeds(body));
        body.canAddIncrasePrimaryDamage = true;
        body.onSkillActivatedServer(skills.primary);
        // As Railgunner, the primary gives nothing until canAddIncrasePrimaryDamage is true; then
        // it gives the same three buffs.
        Assert.Equal(3, Speeds(body).Length);

        // Taking both harpoons away removes the buffs at once.
        body.inventory.GiveItemPermanent(Harpoon, -2);
        Assert.Empty(Speeds(body));
        Assert.Contains("by <style=cIsUtility>75%</style>", Language.GetString("ITEM_MOVESPEEDONKILL_DESC"));
    }

    [Fact]
    public void HuntersHarpoonBuffGivesFourFadingBuffsOnKillAndHitsRaiseTheLongestToTheDuration()
    {
        Host.Start("[Hunters Harpoon Rework]\nEnable Hunters Harpoon Rework = false\n[Hunters Harpoon Buff]\nEnable Hunters Harpoon Buff = true");
        var il = Host.Run(IL.RoR2.GlobalEventManager.OnCharacterDeath, Load, Count, OpCodes.Stloc_1, OpCodes.Ldloc_1, OpCodes.Ldc_I4_0,
            (OpCodes.Ble, 9), OpCodes.Ldc_I4_1, (OpCodes.Callvirt, typeof(CharacterBody).GetMethod("AddTimedBuff")), OpCodes.Pop, OpCodes.Ret);
        Assert.Equal("ldsfld callvirt stloc.1 ldloc.1 call ldc.i4.0 ble ldc.i4.1 callvirt pop ldarg.1 call ret", Host.Ops(il));
        // The inserted call replaces the stored count with 0, so the vanilla branch to
        // AddTimedBuff never runs. The second inserted call adds the new kill reward instead.
        Assert.Equal(0, Host.Delegate<Func<int, int>>(il)(2));

        var killer = Host.Body(Harpoon, Harpoon);
        killer.AddTimedBuff(DLC1Content.Buffs.KillMoveSpeed, 9f);
        Host.Delegate<Action<DamageReport>>(il)(new DamageReport { attacker = killer.gameObject });
        // A kill replaces the older 9-second buff with four fading ones: 4, 3, 2.25 and 2.25 ×
        // 0.75 = 1.6875.
        Assert.Equal(new[] { 4f, 3f, 2.25f, 1.6875f }, Speeds(killer));

        il = Host.Run(IL.RoR2.GlobalEventManager.ProcessHitEnemy, (OpCodes.Callvirt, typeof(CharacterMaster).GetMethod("get_inventory")), OpCodes.Stloc_1, OpCodes.Ret);
        var hit = Host.Delegate<Func<CharacterMaster, CharacterMaster>>(il);
        // The hit hook returns the master unchanged. Here the buffs are untouched because the
        // longest, 4, is already above the duration.
        Assert.Same(killer.master, hit(killer.master));
        Assert.Equal(new[] { 4f, 3f, 2.25f, 1.6875f }, Speeds(killer));
        killer.ClearTimedBuffs(DLC1Content.Buffs.KillMoveSpeed);
        killer.AddTimedBuff(DLC1Content.Buffs.KillMoveSpeed, 0.5f);
        killer.AddTimedBuff(DLC1Content.Buffs.KillMoveSpeed, 1.5f);
        hit(killer.master);
        // Only the longest buff, 1.5, is raised to 2; the 0.5 one is left as it is. So a hit only
        // lengthens, never shortens.
        Assert.Equal(new[] { 0.5f, 2f }, Speeds(killer));
        Assert.Contains("by <style=cIsUtility>100%</style>", Language.GetString("ITEM_MOVESPEEDONKILL_DESC"));
    }
}
