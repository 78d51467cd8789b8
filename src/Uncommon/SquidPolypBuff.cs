/*
 * Adds a configurable timed debuff to the Squid Polyp orb's arrival code and rewrites the item
 * description to name it. TryInit reads the choice as an enum. Once the application has loaded,
 * the enum is mapped to a BuffDef, which both the IL patch in SquidOrb.OnArrival and the
 * description use. The patch applies the buff for 2 seconds right after a matched call.
 */
using UnityEngine;
using BepInEx.Configuration;
using MonoMod.Cil;
using R2API;
using RoR2;
using Mono.Cecil.Cil;
using VanillaItemTweaks;

namespace VanillaItemTweaks.Uncommon
{
    internal class SquidPolypBuff
    {
        /// <summary>
        /// Choices exposed in the config; each maps to one BuffDef in GetBuffDef and one display
        /// name in GetBuffDefString.
        /// </summary>
        private enum DebuffType
        {
            Beetlejuice,
            Tar,
            Weaken
        }
        private static Log _logger = new Log("SquidPolypBuff");
        /// <summary>
        /// Null until the onLoad handler resolves it from the enum.
        /// </summary>
        private static BuffDef _buffDef;
        private static DebuffType _debuffTypeEnum;

        public static void TryInit(ConfigFile configFile)
        {
            bool enabled = configFile.Bind<bool>("Squid Polyp Buff", "Enable Squid Polyp Buff", true, "Squid Polyp inflicts beetlejuice debuff.").Value;
            // Only the enum is read here; the BuffDef is resolved once game content has loaded.
            _debuffTypeEnum = configFile.Bind<DebuffType>("Squid Polyp Buff", "Squid Polyp Debuff Type", DebuffType.Beetlejuice, "Squid Polyp inflicts this debuff on hit.").Value;

            if (enabled)
            {
                Init();
            }
        }

        /// <summary>
        /// Values outside the three names log an error and fall back to BeetleJuice.
        /// </summary>
        private static BuffDef GetBuffDef(DebuffType debuffType)
        {
            if (debuffType == DebuffType.Beetlejuice)
            {
                return RoR2Content.Buffs.BeetleJuice;
            }
            else if (debuffType == DebuffType.Weaken)
            {
                return RoR2Content.Buffs.Weak;
            }
            else if (debuffType == DebuffType.Tar)
            {
                return RoR2Content.Buffs.ClayGoo;
            }
            else
            {
                _logger.LogError("SquidPolypBuff Debuff type not recognized! Defaulting to BeetleJuice.");
                return RoR2Content.Buffs.BeetleJuice;
            }
        }

        /// <summary>
        /// Compares by reference against the known BuffDefs; anything other than BeetleJuice or
        /// Weak, including null, is named Tar.
        /// </summary>
        private static string GetBuffDefString(BuffDef buffDef)
        {
            if(buffDef == RoR2Content.Buffs.BeetleJuice)
            {
                return "Beetlejuice";
            }
            else if(buffDef == RoR2Content.Buffs.Weak)
            {
                return "Weak";
            }
            else
            {
                return "Tar";
            }
        }

        public static void Init()
        {
            try
            {
                // Both the IL hook and the description read the resolved BuffDef, so the text is
                // set once it exists.
                RoR2Application.onLoad += delegate
                {
                    _buffDef = GetBuffDef(_debuffTypeEnum);
                    UpdateText();
                };
                IL.RoR2.Orbs.SquidOrb.OnArrival += (il) =>
                {
                    ILCursor cursor = new ILCursor(il);
                    cursor.TryGotoNext(    //find the time the squidTurret is created (before it is deployed)
                        x => x.MatchLdloc(out _),
                        x => x.MatchLdloc(out _),
                        x => x.MatchCallOrCallvirt(out _)
                        );
                    // Moves past the two loads and the call, so the injected code runs after that
                    // call returns.
                    cursor.Index += 3;
                    // Local 0 is passed to the delegate as a HealthComponent. The delegate returns
                    // nothing, so the stack is left as it was.
                    cursor.Emit(OpCodes.Ldloc_0);     //load local of healthcomponent
                    cursor.EmitDelegate<System.Action<HealthComponent>>((healthComponent) =>    //apply the configured debuff if the squid polyp has a healthcomponent (which should always be true)
                    {
                        // A null body skips the call; each application lasts 2 seconds.
                        healthComponent.body?.AddTimedBuff(_buffDef, 2f);
                    });
                };
                _logger.LogInfo("Added Squid Polyp Buff");
            }
            catch (System.Exception e)
            {
                VanillaItemTweaks.logger.LogError(e.Message + " - " + e.StackTrace);
            }
        }

        private static void UpdateText()
        {
            // Uses the name of the resolved BuffDef rather than the enum, so the text also
            // reflects the BeetleJuice fallback.
            LanguageAPI.Add("ITEM_SQUIDTURRET_DESC", "Activating an interactable summons a Squid Turret that attacks nearby enemies at <style=cIsHealing>100%</style> <style=cStack>(+100% per stack)</style> attack speed and applies " + GetBuffDefString(_buffDef) + ". Lasts <style=cIsUtility>30</style> seconds.");
        }
    }
}
