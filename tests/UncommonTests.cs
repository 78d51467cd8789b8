using System;
using Mono.Cecil.Cil;
using RoR2;
using Xunit;

public class UncommonTests
{
    [Fact]
    public void IgnitionTankScalesATankHoldersDotsByItsExtraStacksAndHidesTanksFromTheBurnUpgrade()
    {
        Host.Start();
        var il = Host.Run(IL.RoR2.DotController.InflictDot_refInflictDotInfo, OpCodes.Ldarg_0, (OpCodes.Bge, 3), OpCodes.Nop, OpCodes.Ret);
        var scale = Host.Delegate<Func<InflictDotInfo, InflictDotInfo>>(il);

        var holder = Host.Body(DLC1Content.Items.StrengthenBurn, DLC1Content.Items.StrengthenBurn);
        InflictDotInfo info = scale(new InflictDotInfo { attackerObject = holder.gameObject, damageMultiplier = 2f, totalDamage = 10f });
        Assert.Equal(6f, info.damageMultiplier);
        Assert.Equal(30f, info.totalDamage);

        info = scale(new InflictDotInfo { attackerObject = Host.Body().gameObject, damageMultiplier = 2f, totalDamage = 10f });
        Assert.Equal(2f, info.damageMultiplier);
        Assert.Equal(10f, info.totalDamage);

        var check = Host.Run(IL.RoR2.StrengthenBurnUtils.CheckDotForUpgrade, (OpCodes.Callvirt, typeof(Inventory).GetMethod("GetItemCountEffective")), OpCodes.Ret);
        Assert.Equal(0, Host.Delegate<Func<int, int>>(check)(2));
    }
}
