/*
 * Checks two things through the host: which hooks each item's Rework and Buff switches install,
 * and that an IL hook whose instruction pattern is absent logs a not-found line under its tag and
 * changes nothing. Host.Start takes config text and returns the log, which the asserts search for
 * "] Added" lines and failure messages.
 */
using System.IO;
using System.Linq;
using Mono.Cecil.Cil;
using MonoMod.Cil;
using Xunit;

public class ChoiceAndErrorPathTests
{
    [Fact]
    public void TheReworkWinsWhenBothAreOnTheBuffRunsAloneAndNeitherRunsWhenBothAreOff()
    {
        string[] items = { "Death Mark", "Hunters Harpoon", "Lepton Daisy" };
        foreach (var (rework, buff) in new[] { (true, true), (false, true), (false, false) })
        {
            string log = Host.Start(string.Concat(items.Select(i => $"[{i} Rework]\nEnable {i} Rework = {rework}\n[{i} Buff]\nEnable {i} Buff = {buff}\n")));
            foreach (string item in items)
            {
                Assert.Equal(rework, log.Contains($"] Added {item} Rework"));
                Assert.Equal(buff && !rework, log.Contains($"] Added {item} Buff"));
            }
            // ProcDeathMark and HealPulse follow the buff switch alone, so they stay hooked even
            // when the rework wins; the other three hooks follow the choice made.
            Assert.Equal(rework, IL.RoR2.SetStateOnHurt.OnTakeDamageServer != null);
            Assert.Equal(buff, IL.RoR2.GlobalEventManager.ProcDeathMark != null);
            Assert.Equal(rework, On.RoR2.HoldoutZoneController.OnDisable != null);
            Assert.Equal(buff && !rework, On.EntityStates.TeleporterHealNovaController.TeleporterHealNovaGeneratorMain.OnEnter != null);
            Assert.Equal(buff, IL.EntityStates.TeleporterHealNovaController.TeleporterHealNovaPulse.HealPulse.Update != null);

            // Every listed default line must be written whatever the switches are, including both
            // a 3 and a 4 for Hunters Harpoon Buff Stacks.
            string config = File.ReadAllText(Host.ConfigFile);
            foreach (string line in new[] { "Death Mark Duration = 4", "Death Mark Debuff Count = 3", "Hunters Harpoon Buff Stacks = 3",
                "Hunters Harpoon Buff Stacks = 4", "Lepton Daisy Cooldown = 30", "Lepton Daisy Pulse Count = 3" })
            {
                Assert.Contains(line, config);
            }
        }
    }

    /// <summary>
    /// Builds a method body from shape with Host.Run, applies the hook, and compares the joined
    /// instruction text before and after, so any edit at all fails the test.
    /// </summary>
    static void AssertNotFoundAndUnchanged(ILContext.Manipulator hook, string tag, params object[] shape)
    {
        var il = Host.Run(_ => { }, shape);
        string before = string.Join("\n", il.Instrs);
        string log = Host.Log(() => hook(il));
        Assert.Contains($"[{tag}] GoToNext instructions not found at method: {il.Method}", log);
        Assert.Equal(before, string.Join("\n", il.Instrs));
    }

    [Fact]
    public void AHookWithoutItsPatternLogsItsTagAndLeavesTheMethodUnchanged()
    {
        Host.Start("[Lepton Daisy Rework]\nEnable Lepton Daisy Rework = false\n[Lepton Daisy Buff]\nEnable Lepton Daisy Buff = true");

        // One search, logged and returned.
        AssertNotFoundAndUnchanged(IL.RoR2.SetStateOnHurt.OnTakeDamageServer, "DeathMarkRework", OpCodes.Ldarg_1, OpCodes.Ret);
        // The same search twice: the second must not find the first match again.
        AssertNotFoundAndUnchanged(IL.RoR2.HealthComponent.TakeDamageProcess, "DeathMarkRework",
            OpCodes.Ldloc_0, (OpCodes.Ldc_R4, 1.5f), OpCodes.Mul, OpCodes.Stloc_0, OpCodes.Ret);
        // A loop over every match, with none found.
        AssertNotFoundAndUnchanged(IL.EntityStates.TeleporterHealNovaController.TeleporterHealNovaGeneratorMain.FixedUpdate, "LeptonDaisyBuff",
            (OpCodes.Call, typeof(RoR2.Util).GetMethod("ConvertAmplificationPercentageIntoReductionPercentage")), OpCodes.Ret);
    }
}
