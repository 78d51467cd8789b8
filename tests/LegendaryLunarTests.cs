/*
 * Checks four legendary and lunar items through hooks and stat recalculation. Happiest Mask keeps
 * at most one ghost per holder. It gives the ghost boost-damage items in proportion to the masks,
 * and kills it when the masks are gone. Laser Scope adds flat crit. Gesture of the Drowned cuts
 * equipment cooldowns and misfires all but a few equipment, spending a charge. Transcendence slows
 * shield regeneration per stack, adds shield on landing and sets its health boost.
 */
using System;
using System.Linq;
using Mono.Cecil.Cil;
using MonoMod.Cil;
using RoR2;
using RoR2.Audio;
using Xunit;

public class LegendaryLunarTests
{
    [Fact]
    public void HappiestMaskKeepsOneGhostPerHolderScaledByMasksAndKillsItWhenTheMaskIsLost()
    {
        Host.Start();
        Assert.Contains(ItemTag.BrotherBlacklist, RoR2Content.Items.GhostOnKill.tags);
        Assert.DoesNotContain(ItemTag.PriorityScrap, RoR2Content.Items.GhostOnKill.tags);
        var il = Host.Run(IL.RoR2.GlobalEventManager.OnCharacterDeath, (OpCodes.Ldc_R4, 7f), OpCodes.Nop, OpCodes.Nop, OpCodes.Nop, OpCodes.Nop,
            OpCodes.Dup, OpCodes.Ldloc_0, OpCodes.Ldloc_1, OpCodes.Ldloc_2, OpCodes.Pop, OpCodes.Ldarg_2, OpCodes.Ldarg_0, OpCodes.Ldarg_3, OpCodes.Ret);
        // The hook drops the 7-second constant, the nops and the ldloc.2 load. In their place it
        // inserts a call that decides whether to spawn, and a call near the end that takes the
        // ghost and the report.
        Assert.Equal(new[] { OpCodes.Ldarg_1, OpCodes.Call, OpCodes.Dup, OpCodes.Ldloc_0, OpCodes.Ldloc_1, OpCodes.Pop, OpCodes.Ldarg_0, OpCodes.Ldarg_1, OpCodes.Call, OpCodes.Ret },
            il.Instrs.Select(i => i.OpCode));
        var spawns = Host.Delegate<Func<DamageReport, bool>>(il);
        var keep = Host.Delegate<Action<CharacterBody, DamageReport>>(il);

        var killer = Host.Body(RoR2Content.Items.GhostOnKill, RoR2Content.Items.GhostOnKill, RoR2Content.Items.GhostOnKill);
        var report = new DamageReport { attacker = killer.gameObject };
        // An attacker without masks never spawns. A holder may spawn only while it has no living
        // ghost, so destroying the first ghost allows another.
        Assert.False(spawns(new DamageReport { attacker = Host.Body().gameObject }));
        Assert.True(spawns(report));
        var ghost = Host.Body();
        keep(ghost, report);
        // Three masks give the ghost 75 boost-damage items, 25 per mask.
        Assert.Equal(75, ghost.inventory.GetItemCountEffective(RoR2Content.Items.BoostDamage));
        Assert.False(spawns(report));
        UnityEngine.Object.Destroy(ghost.gameObject);
        Assert.True(spawns(report));

        ghost = Host.Body();
        keep(ghost, report);
        ghost.healthComponent.health = 100f;
        killer.inventory.GiveItemPermanent(RoR2Content.Items.GhostOnKill, -3);
        // Losing all masks kills the living ghost, dropping its health from 100 to 0.
        Assert.Equal(0f, ghost.healthComponent.health);
        Assert.Contains("damage for <style=cIsDamage>30s</style>", Language.GetString("ITEM_GHOSTONKILL_DESC"));
        Assert.Equal("Killing an enemy spawns a ghost of them.", Language.GetString("ITEM_GHOSTONKILL_PICKUP"));
    }

    [Fact]
    public void LaserScopeGivesItsHolderFlatCritThatDoesNotStack()
    {
        Host.Start();
        var holder = Host.Body(DLC1Content.Items.CritDamage);
        var other = Host.Body();
        holder.RecalculateStats();
        other.RecalculateStats();
        Assert.Equal(15f, holder.crit);
        Assert.Equal(0f, other.crit);
        holder.inventory.GiveItemPermanent(DLC1Content.Items.CritDamage);
        holder.RecalculateStats();
        // A second scope still leaves 15 crit, so the item does not stack.
        Assert.Equal(15f, holder.crit);
        Assert.StartsWith("Gain <style=cIsDamage>15% critical chance", Language.GetString("ITEM_CRITDAMAGE_DESC"));
    }

    [Fact]
    public void GestureCutsCooldownsByTheConfiguredPercentAndAMisfireSpendsAChargeAndPlaysTheFailSound()
    {
        // Misfire Chance and Cooldown Reduction sit under the two section names written here, and
        // both names must match for the values to load.
        Host.Start("[Gesture of the Drowned Nerf]\nGesture Misfire Chance = 100\n[Gesture of the Dronwed Nerf]\nGesture Cooldown Reduction = 25");
        EntitySoundManager.played.Clear();
        var il = Host.Run(IL.RoR2.Inventory.CalculateEquipmentCooldownScale, (OpCodes.Ldc_R4, 0.85f), (OpCodes.Ldc_R4, 0.85f), OpCodes.Ret);
        Assert.Equal(0.75f, il.Instrs[0].Operand);
        // A 25% reduction turns both 0.85 scales into 0.75.
        Assert.Equal(0.75f, il.Instrs[1].Operand);

        il = Host.Run(IL.RoR2.EquipmentSlot.PerformEquipmentAction, OpCodes.Ldnull, (OpCodes.Brtrue, 3), OpCodes.Ldc_I4_0, OpCodes.Ret);
        // A call taking the slot and the equipment def is inserted after the null load and before
        // the branch on it.
        Assert.Equal(new[] { OpCodes.Ldnull, OpCodes.Ldarg_0, OpCodes.Ldarg_1, OpCodes.Call, OpCodes.Brtrue }, il.Instrs.Take(5).Select(i => i.OpCode));
        var action = Host.Delegate<Func<Func<bool>, EquipmentSlot, EquipmentDef, bool>>(il);
        var slot = Host.Body(RoR2Content.Items.AutoCastEquipment).gameObject.AddComponent<EquipmentSlot>();
        var plain = Host.Body().gameObject.AddComponent<EquipmentSlot>();
        Func<bool> fire = () => true;
        Assert.False(action(null, plain, new EquipmentDef()));
        Assert.True(action(fire, plain, new EquipmentDef()));
        foreach (var def in new[] { RoR2Content.Equipment.Lightning, RoR2Content.Equipment.Recycle, DLC1Content.Equipment.BossHunter, DLC2Content.Equipment.HealAndRevive })
        {
            // Without a function there is no action, and without the item nothing misfires. These
            // four equipment pass through here untouched: Lightning and Recycle are checked in
            // their own methods below.
            Assert.True(action(fire, slot, def));
        }
        Assert.Empty(EntitySoundManager.played);
        Assert.False(action(fire, slot, new EquipmentDef()));
        Assert.Equal(0, slot.inventory.equipmentCharges);
        // With a 100% misfire chance, any other equipment fails. It spends a charge, leaving 0,
        // and plays exactly one sound.
        Assert.Equal(3511464432u, EntitySoundManager.played.Single());

        foreach (var (hook, first, next) in new[] { (IL.RoR2.EquipmentSlot.FireLightning, (object)OpCodes.Ldarg_0, (object)(OpCodes.Ldc_R4, 1f)), (IL.RoR2.EquipmentSlot.FireRecycle, OpCodes.Ldloc_0, OpCodes.Ldloc_1) })
        {
            il = Host.Run(hook, first, next, OpCodes.Ret);
            // Each method gets a guard at its start. When the call is true, execution branches to
            // the original first instruction; when it is false, the method returns false.
            Assert.Equal(new[] { OpCodes.Ldarg_0, OpCodes.Call, OpCodes.Brtrue_S, OpCodes.Ldc_I4_0, OpCodes.Ret, (OpCode)first }, il.Instrs.Take(6).Select(i => i.OpCode));
            Assert.Same(il.Instrs[5], ((ILLabel)il.Instrs[2].Operand).Target);
            Assert.False(Host.Delegate<Func<EquipmentSlot, bool>>(il)(slot));
        }
        // Each of the two guarded misfires spends another charge, taking the count from 0 to -2.
        Assert.Equal(-2, slot.inventory.equipmentCharges);
        Assert.Contains("by <style=cIsUtility>25%</style>", Language.GetString("ITEM_AUTOCASTEQUIPMENT_DESC"));
        Assert.Contains("with a <style=cIsUtility>100%</style>", Language.GetString("ITEM_AUTOCASTEQUIPMENT_DESC"));
    }

    [Fact]
    public void TranscendenceSlowsShieldRegenPerStackAddsShieldOnHitGroundAndSetsTheHealthBoost()
    {
        Host.Start();
        var il = Host.Run(IL.RoR2.HealthComponent.ServerFixedUpdate, OpCodes.Ldarg_0, OpCodes.Ldfld, OpCodes.Callvirt, (OpCodes.Ldc_R4, 0.5f), OpCodes.Mul, OpCodes.Ret);
        Assert.Equal(new[] { OpCodes.Ldarg_0, OpCodes.Call, OpCodes.Ret }, il.Instrs.Select(i => i.OpCode));
        var regen = Host.Delegate<Func<HealthComponent, float>>(il);
        var holder = Host.Body(RoR2Content.Items.ShieldOnly, RoR2Content.Items.ShieldOnly);
        var other = Host.Body();
        holder.maxShield = other.maxShield = 100f;
        // The vanilla regen rate of max shield × 0.5 is replaced by one call. Each stack
        // multiplies the rate by 0.25, so two stacks give 100 × 0.5 × 0.25² = 3.125. The body
        // without the item keeps 50.
        Assert.Equal(3.125f, regen(holder.healthComponent));
        Assert.Equal(50f, regen(other.healthComponent));

        il = Host.Run(IL.RoR2.GlobalEventManager.OnCharacterHitGroundServer, OpCodes.Ldloc_0, OpCodes.Mul, OpCodes.Ret);
        Assert.Equal(new[] { OpCodes.Ldloc_0, OpCodes.Ldarg_1, OpCodes.Call, OpCodes.Mul }, il.Instrs.Take(4).Select(i => i.OpCode));
        var ground = Host.Delegate<Func<float, CharacterBody, float>>(il);
        // A landing holder whose max shield is 100 turns 10 into 110, while the other body stays
        // at 10.
        Assert.Equal(110f, ground(10f, holder));
        Assert.Equal(10f, ground(10f, other));

        il = Host.Run(IL.RoR2.CharacterBody.RecalculateStats, (OpCodes.Ldc_R4, 9f), OpCodes.Nop, OpCodes.Nop, OpCodes.Sub, OpCodes.Conv_R4, (OpCodes.Ldc_R4, 9f), OpCodes.Mul, OpCodes.Ret);
        Assert.Equal(1.5f, il.Instrs[0].Operand);
        // The first constant becomes the 1.5 health factor. The one after the subtraction becomes
        // 0.5, matching the 50% text.
        Assert.Equal(0.5f, il.Instrs[5].Operand);
        Assert.Contains("Gain 50%</style>", Language.GetString("ITEM_SHIELDONLY_DESC"));
        Assert.Contains("75%</style> <style=cStack>(+75% per stack)</style> slower", Language.GetString("ITEM_SHIELDONLY_DESC"));
        Assert.EndsWith("<style=cDeath>BUT shields regen slower.</style>", Language.GetString("ITEM_SHIELDONLY_PICKUP"));
    }
}
