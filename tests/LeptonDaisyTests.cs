/*
 * Checks both Lepton Daisy variants. The rework cleanses bodies healed by a pulse, and heals 25%
 * per daisy on the team. It makes the generator pulse every 30 seconds and clears the zone's
 * generator when the zone is disabled. It also gives boss arenas their own timed pulses while a
 * player holds a daisy. The buff variant pulses when the generator starts, doubles the daisy count
 * for its timing, heals 35% and cleanses.
 */
using System;
using EntityStates.TeleporterHealNovaController;
using Mono.Cecil.Cil;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;
using Pulse = IL.EntityStates.TeleporterHealNovaController.TeleporterHealNovaPulse;

public class LeptonDaisyTests
{
    /// <summary>
    /// Gives the body the given number of daisies and sets its team to Player, since team item
    /// counts are read per team.
    /// </summary>
    static CharacterBody PlayerWithDaisies(int count)
    {
        var body = Host.Body();
        for (int i = 0; i < count; i++) body.inventory.GiveItemPermanent(RoR2Content.Items.TPHealingNova);
        body.master.teamIndex = TeamIndex.Player;
        return body;
    }

    [Fact]
    public void LeptonDaisyReworkPulsesEvery30SecondsForAQuarterPerTeamDaisyAndCleanses()
    {
        Host.Start();
        NetworkServer.spawned.Clear();
        var holder = PlayerWithDaisies(2);

        var il = Host.Run(Pulse.HealPulse.Update, OpCodes.Ldarg_0, OpCodes.Ldloc_2, OpCodes.Nop, OpCodes.Ret);
        // Two instructions are inserted between ldarg.0 and ldloc.2; they pass the healed health
        // component to the cleanse.
        Assert.Equal(OpCodes.Ldloc_2, il.Instrs[3].OpCode);
        Host.Delegate<Action<HealthComponent>>(il)(holder.healthComponent);
        Assert.Same(holder, CleanseSystem.lastCleanse.body);
        Assert.Equal(new[] { true, false, false, true, true, true }, CleanseSystem.lastCleanse.flags);

        il = Host.Run(IL.RoR2.HoldoutZoneController.UpdateHealingNovas, OpCodes.Ldarg_1, (OpCodes.Brtrue, 3), OpCodes.Nop, OpCodes.Ret);
        // The call forces the healing-nova branch to be taken even when the original flag is
        // false.
        Assert.True(Host.Delegate<Func<bool, bool>>(il)(false));

        il = Host.Run(Pulse.OnEnter, (OpCodes.Ldc_R4, 0.1f), OpCodes.Ret);
        // With two daisies on the player team, the heal fraction becomes 2 × 0.25 = 0.5, replacing
        // the 0.1 passed in.
        Assert.Equal(0.5f, Host.Delegate<Func<float, TeamIndex, float>>(il)(0.1f, TeamIndex.Player));

        var field = typeof(TeleporterHealNovaGeneratorMain).GetField("secondsUntilPulseAvailable");
        il = Host.Run(IL.EntityStates.TeleporterHealNovaController.TeleporterHealNovaGeneratorMain.FixedUpdate,
            (OpCodes.Ldc_R4, 1f), (OpCodes.Blt_Un, 6), OpCodes.Ldarg_0, OpCodes.Ldarg_0,
            (OpCodes.Call, typeof(TeleporterHealNovaGeneratorMain).GetMethod("Pulse")), (OpCodes.Stfld, field), OpCodes.Ret);
        Assert.Equal(2f, il.Instrs[0].Operand);
        Assert.Equal(OpCodes.Ret, il.Instrs[3].OpCode);
        var generator = new TeleporterHealNovaGeneratorMain();
        Host.Delegate<Action<TeleporterHealNovaGeneratorMain>>(il)(generator);
        Assert.Single(NetworkServer.spawned);
        // The threshold constant becomes 2, and the pulse step spawns one network object and
        // resets the countdown to 30.
        Assert.Equal(30f, generator.secondsUntilPulseAvailable);

        var zone = new GameObject().AddComponent<HoldoutZoneController>();
        var old = zone.healingNovaGeneratorsByTeam[1] = new GameObject();
        On.RoR2.HoldoutZoneController.OnDisable(z => { }, zone);
        // The destroyed object compares false through Unity's overloaded equality, and the zone's
        // slot for that team is cleared to null.
        Assert.False(old);
        Assert.Null(zone.healingNovaGeneratorsByTeam[1]);

        var pulse = new TeleporterHealNovaPulse();
        On.EntityStates.TeleporterHealNovaController.TeleporterHealNovaPulse.OnEnter(p => { }, pulse);
        // The hook sets the pulse radius to 176 on entry.
        Assert.Equal(176f, pulse.radius);

        Assert.Contains("for <style=cIsHealing>25%</style> <style=cStack>(+25% per stack)</style> of their maximum health every 30 seconds",
            Language.GetString("ITEM_TPHEALINGNOVA_DESC"));
        UnityEngine.Object.Destroy(holder.gameObject);
    }

    [Fact]
    public void EachBossEncounterPulsesAtItsArenaEvery30SecondsWhileAPlayerHoldsADaisy()
    {
        Host.Start();
        var type = typeof(VanillaItemTweaks.VanillaItemTweaks).Assembly.GetType("VanillaItemTweaks.Uncommon.LeptonDaisyBehavior");
        var encounters = new (Action<GameObject> begin, Action<GameObject> end, Vector3 arena)[]
        {
            (g => On.EntityStates.Missions.BrotherEncounter.BrotherEncounterPhaseBaseState.BeginEncounter(s => { }, new() { gameObject = g }),
             g => On.EntityStates.Missions.BrotherEncounter.BossDeath.OnEnter(s => { }, new() { gameObject = g }), new Vector3(-89, 492, 0)),
            (g => On.EntityStates.MeridianEvent.Phase1.OnEnter(s => { }, new() { gameObject = g }),
             g => On.EntityStates.MeridianEvent.Phase3.OnExit(s => { }, new() { gameObject = g }), new Vector3(108.5f, 145, -120)),
            (g => On.EntityStates.SolusWing.SpawnState.OnEnter(s => { }, new() { gameObject = g }),
             g => On.EntityStates.SolusWing.DeathState.OnEnter(s => { }, new() { gameObject = g }), new Vector3(211, -493, -289)),
        };
        // Each encounter pairs its begin and end hooks with the position where its pulses must
        // appear.
        foreach (var (begin, end, arena) in encounters)
        {
            NetworkServer.spawned.Clear();
            var state = new GameObject();
            begin(state);
            begin(state);
            var behavior = (Behaviour)state.GetComponent(type);
            // Beginning twice still spawns only one object, so the behaviour is added once per
            // encounter.
            Assert.Single(NetworkServer.spawned);

            Time.deltaTime = 31f;
            state.SendMessage("FixedUpdate");
            // With no daisy holder, a 31-second tick spawns nothing.
            Assert.Single(NetworkServer.spawned);

            var holder = PlayerWithDaisies(1);
            Time.deltaTime = 20f;
            state.SendMessage("FixedUpdate");
            // With a holder, the first 20-second tick spawns nothing. So the earlier 31 seconds
            // did not leave a pulse waiting, and the second tick, reaching 40, pulses.
            Assert.Single(NetworkServer.spawned);
            state.SendMessage("FixedUpdate");
            // The pulse sits at the encounter's arena and is filtered to the Player team.
            Assert.Equal(arena, NetworkServer.spawned[1].transform.position);
            Assert.Equal(TeamIndex.Player, NetworkServer.spawned[1].GetComponent<TeamFilter>().teamIndex);

            end(state);
            Assert.False(behavior.enabled);
            // Ending the encounter disables the behaviour and destroys the object spawned at its
            // start.
            Assert.False(NetworkServer.spawned[0]);
            UnityEngine.Object.Destroy(holder.gameObject);
        }
        Time.deltaTime = 0.02f;
    }

    [Fact]
    public void LeptonDaisyBuffPulsesAtTheStartAndPerDaisyCountHealsItsFractionAndCleanses()
    {
        Host.Start("[Lepton Daisy Rework]\nEnable Lepton Daisy Rework = false\n[Lepton Daisy Buff]\nEnable Lepton Daisy Buff = true");
        NetworkServer.spawned.Clear();

        // In this variant, the generator pulses as soon as it enters.
        On.EntityStates.TeleporterHealNovaController.TeleporterHealNovaGeneratorMain.OnEnter(g => { }, new TeleporterHealNovaGeneratorMain());
        Assert.Single(NetworkServer.spawned);

        var count = (OpCodes.Call, typeof(Util).GetMethod("GetItemCountForTeam"));
        var il = Host.Run(IL.EntityStates.TeleporterHealNovaController.TeleporterHealNovaGeneratorMain.FixedUpdate, count, count, OpCodes.Ret);
        // The second team-count call is doubled, so 3 daisies count as 6.
        Assert.Equal(6, Host.Delegate<Func<int, int>>(il, 1)(3));

        il = Host.Run(Pulse.OnEnter, (OpCodes.Ldc_R4, 0.1f), OpCodes.Ret);
        // The heal fraction constant is set to 0.35 outright rather than from a per-team count.
        Assert.Equal(0.35f, il.Instrs[0].Operand);

        var body = Host.Body();
        il = Host.Run(Pulse.HealPulse.Update, OpCodes.Ldarg_0, OpCodes.Ldloc_2, OpCodes.Nop, OpCodes.Ret);
        Host.Delegate<Action<HealthComponent>>(il)(body.healthComponent);
        Assert.Same(body, CleanseSystem.lastCleanse.body);
        Assert.Equal(new[] { true, false, false, true, true, true }, CleanseSystem.lastCleanse.flags);
        UnityEngine.Object.Destroy(body.gameObject);
    }
}
