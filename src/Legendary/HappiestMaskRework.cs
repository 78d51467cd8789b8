/*
 * Reworks Happiest Mask so a kill spawns a ghost only when the killer has the mask and no living
 * ghost, then records that ghost on the killer's HappiestMaskBehavior and scales its damage with
 * mask stacks. Two IL edits in GlobalEventManager.OnCharacterDeath do this. The first replaces the
 * spawn condition; the second removes three loaded values around the ghost call and passes its
 * result to a delegate. TryInit sets HappiestMaskBehavior._configEnabled before Init so the
 * behavior is tied to the item. The mask also gains the BrotherBlacklist tag once the application
 * has loaded.
 */
using RoR2;
using RoR2.Items;
using UnityEngine;
using BepInEx.Configuration;
using MonoMod.Cil;
using Mono.Cecil.Cil;
using R2API;
using System.Linq;

namespace VanillaItemTweaks.Legendary
{
    public static class HappiestMaskRework
    {
        private static Log _logger = new Log("HappiestMaskRework");

        public static void TryInit(ConfigFile configFile)
        {
            bool enabled = configFile.Bind<bool>("Happiest Mask Rework", "Enable Happiest Mask Rework", true, "Happiest Mask now spawns a ghost for 30 seconds if you don't have one on enemy kill.").Value;

            if (enabled)
            {
                HappiestMaskBehavior._configEnabled = enabled;
                Init();
            }
        }

        public static void Init()
        {
            try
            {
                RoR2Application.onLoad += () =>
                {
                    // Existing tags are kept: they are copied into a list, the blacklist tag is
                    // appended, and a new array is assigned.
                    var tags = RoR2Content.Items.GhostOnKill.tags.ToList();
                    tags.Add(ItemTag.BrotherBlacklist);
                    RoR2Content.Items.GhostOnKill.tags = tags.ToArray();
                };
                IL.RoR2.GlobalEventManager.OnCharacterDeath += (il) =>
                {
                    ILCursor cursor = new ILCursor(il);

                    //get ghost spawning instructions, and the inventory count of GhostOnKill

                    if (!cursor.TryGotoNext(x => x.MatchLdcR4(7f)))
                    {
                        _logger.LogInstrNotFound(il);
                        return;
                    }
                    // Five instructions starting at the 7f constant are dropped. The delegate
                    // below leaves a bool in their place, so the code that follows tests the mask
                    // holder instead.
                    cursor.RemoveRange(5);//remove these
                    cursor.Emit(OpCodes.Ldarg_1);
                    cursor.EmitDelegate<System.Func<DamageReport, bool>>((damageReport) =>//spawn only if the attacker has the mask and no ghost yet
                    {
                        HappiestMaskBehavior hmb = damageReport.attacker.GetComponent<HappiestMaskBehavior>();
                        // Uses Unity's overloaded null check, so a missing component counts as no
                        // mask.
                        return hmb != null && !hmb.HasGhost();
                    });

                    if(!cursor.TryGotoNext(    //go right to after merge point
                        x => x.MatchLdloc(out _),
                        x => x.MatchLdloc(out _),
                        x => x.MatchLdloc(out _)))
                    {
                        _logger.LogInstrNotFound(il);
                        return;
                    }
                    // Starting from the first of the three matched loads, the cursor skips and
                    // removes alternately, leaving only the needed values on the stack.
                    cursor.Index += 2;
                    cursor.Remove();    //remove spawning effect
                    cursor.Index++;
                    cursor.Remove();    //remove origin
                    cursor.Index++;
                    cursor.Remove();    //remove expired item count
                    cursor.Emit(OpCodes.Ldarg_1);    //load damagereport
                    // Its first parameter is the value left on the stack by the edited sequence,
                    // taken as the spawned ghost body. A null body is skipped.
                    cursor.EmitDelegate<System.Action<CharacterBody, DamageReport>>((ghostBody, damageReport) =>  //return new delegate for ghost mergin to instead set the HappiestMaskBehavior
                    {
                        if(ghostBody != null)
                        {
                            damageReport.attacker.GetComponent<HappiestMaskBehavior>().SetGhost(ghostBody);     //store ghost in behavior for destruction on lost mask

                            //minus base stack (150)
                            ghostBody.master.inventory.GiveItemPermanent(RoR2Content.Items.BoostDamage, 75 * damageReport.attackerBody.inventory.GetItemCountEffective(RoR2Content.Items.GhostOnKill) - 150);
                            //+75% damage per ghostOnKill bonus stack
                            
                        }
                    });
                };
                UpdateText();
                _logger.LogInfo("Added Happiest Mask Rework");
            }
            catch (System.Exception e)
            {
                VanillaItemTweaks.logger.LogError(e.Message + " - " + e.StackTrace);
            }
        }

        private static void UpdateText()
        {
            LanguageAPI.Add("ITEM_GHOSTONKILL_DESC", "Killing an enemy will spawn a ghost of the killed enemy with " +
                "<style=cIsDamage>750%</style><style=cStack>(+750% per stack)</style> damage for <style=cIsDamage>30s</style>. ");
            LanguageAPI.Add("ITEM_GHOSTONKILL_PICKUP", "Killing an enemy spawns a ghost of them.");
        }
    }
}
