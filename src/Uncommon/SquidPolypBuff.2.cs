/*
 * Makes the Squid Polyp turret's orb attacks also apply a timed debuff chosen in config, and
 * rewrites the item description to name it. TryInit reads the switch and the debuff type. Init
 * waits for game content to load, then resolves the type into _buffDef through GetBuffDef. The
 * SquidOrb.OnArrival hook applies that buff for 2 seconds, right after the matched call.
 */
using BepInEx.Configuration;
using Mono.Cecil.Cil;
using MonoMod.Cil;
using R2API;
using RoR2;

namespace VanillaItemTweaks.Uncommon;

class SquidPolypBuff
{
    private static Log _logger = new Log("SquidPolypBuff");
    private static BuffDef _buffDef = null;
    /// <summary>
    /// The allowed config values, each mapped to a buff by GetBuffDef; Tar maps to ClayGoo.
    /// </summary>
    private enum DebuffType
    {
        BeetleJuice,
        Tar,
        Weak
    }
    private static DebuffType _debuffTypeEnum;

    public static void TryInit(ConfigFile configFile)
    {
        bool enabled = configFile.Bind("Squid Polyp Buff", "Enable Squid Polyp Buff", true, "Squid Polyp inflicts beetlejuice debuff.").Value;
        // Bound as an enum so the config holds one of the three names; the default is Weak.
        _debuffTypeEnum = configFile.Bind("Squid Polyp Buff", "Squid Polyp Debuff Type", DebuffType.Weak, "Squid Polyp inflicts this debuff on hit.").Value;
        if(enabled) Init();
    }

    private static BuffDef GetBuffDef(DebuffType debuffType)
    {
        if(debuffType == DebuffType.BeetleJuice) return RoR2Content.Buffs.BeetleJuice;
        else if(debuffType == DebuffType.Weak) return RoR2Content.Buffs.Weak;
        else if(debuffType == DebuffType.Tar) return RoR2Content.Buffs.ClayGoo;
        else
        {
            // Reached only for a value outside the three named members, such as an out-of-range
            // integer cast to the enum.
            _logger.LogError("SquidPolypBuff Debuff type not recognized! Defaulting to BeetleJuice.");
            return RoR2Content.Buffs.BeetleJuice;
        }
    }

    public static void Init()
    {
        try
        {
            // Buff definitions are resolved only after content has loaded; until then, _buffDef
            // stays null.
            RoR2Application.onLoad += delegate { _buffDef = GetBuffDef(_debuffTypeEnum); };

            IL.RoR2.Orbs.SquidOrb.OnArrival += (ILContext il) =>
            {
                ILCursor c = new ILCursor(il);
                // Match to after damage is dealt
                c.TryGotoNext(
                    x => x.MatchLdloc(out _),
                    x => x.MatchLdloc(out _),
                    x => x.MatchCallOrCallvirt(out _) // DealDamage
                );
                // Moves past the load, load and call, so the new code runs after that call.
                c.Index += 3;
                // Local 0 is passed to the delegate as the HealthComponent.
                c.Emit(OpCodes.Ldloc_0);
                c.EmitDelegate<System.Action<HealthComponent>>((healthComponent) =>
                {
                    // Targets with no body are skipped through ?. and the duration is fixed at 2
                    // seconds.
                    healthComponent.body?.AddTimedBuff(_buffDef, 2f);
                });
            };

            UpdateText();
            _logger.LogInfo("Added Squid Polyp Buff");
        }
        catch(System.Exception ex)
        {
            _logger.LogError(ex.Message + " - " + ex.StackTrace);
        }
    }

    private static void UpdateText()
    {
        // The enum's ToString puts the member name, such as "Weak" or "Tar", into the text.
        LanguageAPI.Add("ITEM_SQUIDTURRET_DESC", "Activating an interactable summons a <style=cIsDamage>Squid Turret</style> that attacks nearby enemies at <style=cIsDamage>100%</style> <style=cStack>(+100% per stack)</style> attack speed and applies <style=cIsUtility>" + _debuffTypeEnum.ToString() + "</style>. Lasts <style=cIsUtility>30</style> seconds.");
    }
}
