/*
 * Checks both Death Mark variants, each chosen by its own config section. The default rework marks
 * victims from on-hurt, stun-roll and hard-crowd-control points, and from a per-victim behaviour
 * that counts slow time. It empties the vanilla proc and sets the second damage multiplier. The
 * buff variant instead lowers the debuff threshold and sets that multiplier from its own section.
 */
using System;
using System.Linq;
using Mono.Cecil.Cil;
using MonoMod.Cil;
using RoR2;
using UnityEngine;
using VanillaItemTweaks.Uncommon;
using Xunit;

public class DeathMarkTests
{
    /// <summary>
    /// Stands for two damage multiplications of local 0, each by 1.5. The asserts read back both
    /// constants, so the tests can show that only the second one is replaced.
    /// </summary>
    private static readonly object[] Multipliers = { OpCodes.Ldloc_0, (OpCodes.Ldc_R4, 1.5f), OpCodes.Mul, OpCodes.Stloc_0,
        OpCodes.Ldloc_0, (OpCodes.Ldc_R4, 1.5f), OpCodes.Mul, OpCodes.Stloc_0, OpCodes.Ret };

    /// <summary>
    /// Returns the remaining timer of each Death Mark buff on the body, one entry per stack, so
    /// tests can compare both the count and the duration.
    /// </summary>
    private static float[] Marks(CharacterBody body) =>
        body.timedBuffs.Where(b => b.buffIndex == RoR2Content.Buffs.DeathMark.buffIndex).Select(b => b.timer).ToArray();

    /// <summary>
    /// A ProcessHitEnemy body with two anchors: the inventory load stored to local 1, and the
    /// elite-bead HasBuff check. The hook inserts a call after each; test one's op string shows
    /// both insertions.
    /// </summary>
    private static ILContext HitEnemy() => Host.Run(IL.RoR2.GlobalEventManager.ProcessHitEnemy,
        (OpCodes.Callvirt, typeof(CharacterMaster).GetMethod("get_inventory")), OpCodes.Stloc_1, OpCodes.Ldloc_2,
        (OpCodes.Ldsfld, typeof(DLC2Content.Buffs).GetField("EliteBeadCorruption")),
        (OpCodes.Callvirt, typeof(CharacterBody).GetMethod("HasBuff")), (OpCodes.Brfalse, 6), OpCodes.Ret);

    [Fact]
    public void DeathMarkReworkMarksPerStackOnHurtOnStunRollsAndOnHardCcAndBoostsOnlyTheSecondMultiplier()
    {
        Host.Start();
        var attacker = Host.Body(RoR2Content.Items.DeathMark, RoR2Content.Items.DeathMark, RoR2Content.Items.StunChanceOnHit);
        var victim = Host.Body();

        var il = Host.Run(IL.RoR2.SetStateOnHurt.OnTakeDamageServer, (OpCodes.Ldstr, "b"), OpCodes.Ret);
        Assert.Equal("ldarg.1 call ldstr ret", Host.Ops(il));
        // Two Death Mark stacks turn this on-hurt call into one 8-second mark on the victim,
        // matching 4 seconds per stack in the text.
        Host.Delegate<Action<DamageReport>>(il)(new DamageReport { attacker = attacker.gameObject, victimBody = victim });
        Assert.Equal(new[] { 8f }, Marks(victim));

        il = HitEnemy();
        Assert.Equal("ldarg.1 ldarg.2 call callvirt stloc.1 ldloc.2 ldarg.1 ldarg.2 call ldsfld callvirt brfalse ret", Host.Ops(il));
        var roll = Host.Delegate<Func<CharacterMaster, DamageInfo, GameObject, CharacterMaster>>(il);
        // An infinite proc coefficient makes the stun roll certain to succeed. The delegate hands
        // back the master it was given, so the original inventory load keeps its value.
        var sure = new DamageInfo { procCoefficient = float.PositiveInfinity };
        var unstunnable = Host.Body();
        Assert.Same(attacker.master, roll(attacker.master, sure, unstunnable.gameObject));
        // A victim with no SetStateOnHurt is marked right away on a successful roll. One that has
        // it gets no mark here, since its on-hurt path marks it instead.
        Assert.Equal(new[] { 8f }, Marks(unstunnable));
        var stunnable = Host.Body();
        stunnable.gameObject.AddComponent<SetStateOnHurt>();
        roll(attacker.master, sure, stunnable.gameObject);
        Assert.Empty(Marks(stunnable));

        // A Stun1s hit counts as hard crowd control, adding a second 8-second mark. It also
        // attaches DeathMarkBehavior, which is looked up by name because the type is not public.
        Host.Delegate<Action<DamageInfo, GameObject>>(il)(new DamageInfo { attacker = attacker.gameObject, damageType = DamageType.Stun1s }, victim.gameObject);
        Assert.Equal(new[] { 8f, 8f }, Marks(victim));
        Assert.NotNull(victim.GetComponent(typeof(DeathMarkRework).Assembly.GetType("VanillaItemTweaks.Uncommon.DeathMarkBehavior")));

        // The vanilla proc is emptied by a ret placed before its original code.
        Assert.Equal("ret ldc.i4.4 ret", Host.Ops(Host.Run(IL.RoR2.GlobalEventManager.ProcDeathMark, OpCodes.Ldc_I4_4, OpCodes.Ret)));
        il = Host.Run(IL.RoR2.HealthComponent.TakeDamageProcess, Multipliers);
        // Only the second multiplier changes, from 1.5 to 1.35, matching the 35% text.
        Assert.Equal(new object[] { 1.5f, 1.35f }, il.Instrs.Where(i => i.OpCode == OpCodes.Ldc_R4).Select(i => i.Operand));
        Assert.StartsWith("Slowing enemies for 4 seconds", Language.GetString("ITEM_DEATHMARK_DESC"));
        Assert.Contains("by <style=cIsDamage>35", Language.GetString("ITEM_DEATHMARK_DESC"));
    }

    [Fact]
    public void DeathMarkBehaviorMarksAfterTheConfiguredBuildUpOfSlowsAndOnEveryEntangledTick()
    {
        Host.Start("[Death Mark Rework]\nDeath Mark Buildup Duration = 2");
        var victim = Host.Body();
        Host.Delegate<Action<DamageInfo, GameObject>>(HitEnemy())(new DamageInfo { attacker = Host.Body(RoR2Content.Items.DeathMark).gameObject }, victim.gameObject);
        // The behaviour counts time from Time.deltaTime, so each FixedUpdate sent by Ticks adds
        // one second. Ticks returns the mark count after each tick.
        Time.deltaTime = 1f;
        int[] Ticks(int n) => Enumerable.Range(0, n).Select(_ =>
        {
            victim.gameObject.SendMessage("FixedUpdate");
            return Marks(victim).Length;
        }).ToArray();

        Assert.Equal(new[] { 0, 0 }, Ticks(2));
        victim.AddTimedBuff(RoR2Content.Buffs.Slow80, 9f);
        // With no slow, nothing builds up. Under a slow, the second second reaches the configured
        // 2-second buildup and marks once; the third tick adds nothing more.
        Assert.Equal(new[] { 0, 1, 1 }, Ticks(3));
        victim.AddTimedBuff(RoR2Content.Buffs.Entangle, 9f);
        // Entangle marks on every tick, with no buildup.
        Assert.Equal(new[] { 2, 3 }, Ticks(2));
        // Time.deltaTime is static, so the usual step is restored for later tests.
        Time.deltaTime = 0.02f;
    }

    [Fact]
    public void DeathMarkBuffNeedsThreeDebuffsAndSetsTheSecondMultiplierFromItsOwnSection()
    {
        Host.Start("[Death Mark Rework]\nEnable Death Mark Rework = false\n[Death Mark Buff]\nEnable Death Mark Buff = true\nDeath Mark Damage Boost = 20");
        var il = Host.Run(IL.RoR2.GlobalEventManager.ProcDeathMark, OpCodes.Ldc_I4_4, OpCodes.Ret);
        Assert.Equal("ldc.i4.4 call ret", Host.Ops(il));
        // The inserted call maps the vanilla threshold of 4 debuffs to 3.
        Assert.Equal(3, Host.Delegate<Func<int, int>>(il)(4));

        il = Host.Run(IL.RoR2.HealthComponent.TakeDamageProcess, Multipliers);
        // The Damage Boost of 20 gives a second multiplier of 1.2, while the first keeps 1.5.
        Assert.Equal(new object[] { 1.5f, 1.2f }, il.Instrs.Where(i => i.OpCode == OpCodes.Ldc_R4).Select(i => i.Operand));
        Assert.StartsWith("Enemies with 3 or more debuffs", Language.GetString("ITEM_DEATHMARK_PICKUP"));
    }
}
