/*
 * Checks that the first start writes every config section and logs each enabled tweak. It also
 * checks that a restart reads the user's edits back and applies them to hooks and text.
 */
using System.IO;
using System.Linq;
using Mono.Cecil.Cil;
using RoR2;
using Xunit;

public class StartTests
{
    [Fact]
    public void StartWritesEveryTweakAndASecondStartReadsTheUsersEdits()
    {
        string log = Host.Start();

        string config = File.ReadAllText(Host.ConfigFile);
        // Section headers are counted as lines starting with a bracket: 26 in all. 22 tweaks are
        // enabled by default.
        Assert.Equal(26, config.Split('\n').Count(line => line.StartsWith("[")));
        Assert.Contains("[Death Mark Buff]", config);
        Assert.Contains("Bustling Fungus Delay = 0.75", config);
        Assert.Equal(22, log.Split('\n').Count(line => line.Contains("] Added ")));
        Assert.Contains("[BoxOfDynamiteBuff] Added Box of Dynamite Buff", log);

        // Disabling one tweak and changing one value in the file is enough to test both kinds of
        // edit after Host.Restart.
        File.WriteAllText(Host.ConfigFile, config.Replace("Enable Box of Dynamite Buff = true", "Enable Box of Dynamite Buff = false")
            .Replace("Bustling Fungus Delay = 0.75", "Bustling Fungus Delay = 1"));
        log = Host.Restart();

        Assert.DoesNotContain("Box of Dynamite", log);
        Assert.Null(IL.RoR2.Items.DroneDynamiteBehaviour.FixedUpdate);
        // The disabled tweak neither logs nor registers its hook, so one fewer tweak is added, 21.
        Assert.Equal(21, log.Split('\n').Count(line => line.Contains("] Added ")));
        var il = Host.Run(IL.RoR2.CharacterBody.GetNotMoving, (OpCodes.Ldc_R4, 3f), OpCodes.Ret);
        // The edited delay of 1 reaches both the IL constant and the rewritten text, and the file
        // keeps the edit.
        Assert.Equal(1f, il.Instrs[0].Operand);
        Assert.StartsWith("Heal all nearby allies after standing still for 1 second", Language.GetString("ITEM_MUSHROOM_PICKUP"));
        Assert.Contains("Bustling Fungus Delay = 1", File.ReadAllText(Host.ConfigFile));
    }
}
