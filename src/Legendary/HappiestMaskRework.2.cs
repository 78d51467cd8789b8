/*
 * Reworks Happiest Mask so that every qualifying kill spawns a ghost while the killer has none,
 * instead of spawning one on a 7% roll, and sets the ghost's damage from the stack count. TryInit
 * sets HappiestMaskBehavior._configEnabled before Init, which lets that behavior attach to mask
 * holders. The OnCharacterDeath hook asks the behavior whether a ghost exists, and after a spawn
 * it hands the new ghost back to the behavior. Once game content has loaded, the item also gets an
 * extra tag, and its text is replaced.
 */
using BepInEx.Configuration;
using Mono.Cecil.Cil;
using MonoMod.Cil;
using R2API;
using RoR2;
using RoR2.Items;
using System;
using System.Linq;
using UnityEngine;

namespace VanillaItemTweaks.Legendary;

public static class HappiestMaskRework
{
    private static Log _logger = new Log("HappiestMaskRework");

    public static void TryInit(ConfigFile configFile)
    {
        bool enabled = configFile.Bind("Happiest Mask Rework", "Enable Happiest Mask Rework", true, "Happiest Mask now spawns a ghost for 30 seconds if you don't have one on enemy kill.").Value;
        if(enabled)
        {
            HappiestMaskBehavior._configEnabled = true;
            Init();
        }
    }

    public static void Init()
    {
        try
        {
            // Update item tags
            RoR2Application.onLoad += delegate
            {
                // Runs from onLoad, after game content has loaded, so that
                // RoR2Content.Items.GhostOnKill can be read. The tags array is copied to a list,
                // extended and written back.
                var tagsList = RoR2Content.Items.GhostOnKill.tags.ToList();
                tagsList.Add(ItemTag.BrotherBlacklist); // Keep it from the final boss's item theft
                RoR2Content.Items.GhostOnKill.tags = tagsList.ToArray(); 
            };

            // Allow Happiest Mask to spawn on any enemy death
            IL.RoR2.GlobalEventManager.OnCharacterDeath += (ILContext il) => 
            {
                ILCursor c = new ILCursor(il);
                if(!c.TryGotoNext(
                    x => x.MatchLdcR4(7f) // Chance to spawn 7%
                ))
                {
                    _logger.LogInstrNotFound(il);
                    return;
                }
                // Removes the five instructions starting at the 7f load and pushes the delegate's
                // bool in their place.
                c.RemoveRange(5);
                // Argument 1 of OnCharacterDeath is the DamageReport that the delegate receives.
                c.Emit(OpCodes.Ldarg_1); 
                c.EmitDelegate<Func<DamageReport, bool>>((damageReport) =>
                {
                    HappiestMaskBehavior hmB = damageReport.attacker.GetComponent<HappiestMaskBehavior>();
                    // True only when the attacker carries the behavior, which means it holds the
                    // mask with the rework on, and has no ghost recorded. This allows one ghost
                    // per attacker at a time.
                    return hmB != null && !hmB.HasGhost();
                });
                
                if(!c.TryGotoNext(
                    x => x.MatchLdloc(out _), // charBody || ghostBody
                    x => x.MatchLdloc(out _), // num3
                    x => x.MatchLdloc(out _) // gameObject
                ))
                {
                    _logger.LogInstrNotFound(il);
                    return;
                }
                // Skips two instructions and removes the next one, then three more times skips one
                // and removes one. The delegate emitted below expects a CharacterBody on the stack
                // at this point and consumes it together with the DamageReport.
                c.Index += 2;
                c.Remove(); // Remove gameObject
                c.Index++;
                c.Remove(); // Remove num3
                c.Index++;
                c.Remove(); // Remove charBody || ghostBody
                c.Emit(OpCodes.Ldarg_1);
                c.EmitDelegate<Action<CharacterBody, DamageReport>>((ghostBody, damageReport) =>
                {
                    // The spawned body can be null; in that case nothing is recorded and no damage
                    // items are given.
                    if(ghostBody != null)
                    {
                        damageReport.attacker.GetComponent<HappiestMaskBehavior>().SetGhost(ghostBody);
                        // Stacks are counted on the attacker's inventory. With 3 masks, the ghost
                        // is given 75*3-150 = 75 BoostDamage.
                        ghostBody.master.inventory.GiveItemPermanent(RoR2Content.Items.BoostDamage, 75*damageReport.attackerBody.inventory.GetItemCountEffective(RoR2Content.Items.GhostOnKill)-150);
                    }
                });
            };

            UpdateText();
            _logger.LogInfo("Added Happiest Mask Rework");
        }
        catch(Exception ex)
        {
            _logger.LogError(ex.Message + " - " + ex.StackTrace);
        }
    }

    private static void UpdateText()
    {
        LanguageAPI.Add("ITEM_GHOSTONKILL_DESC", "Killing an enemy will spawn a ghost of the killed enemy with <style=cIsDamage>750%</style><style=cStack>(+750% per stack)</style> damage for <style=cIsDamage>30s</style>. ");
        LanguageAPI.Add("ITEM_GHOSTONKILL_PICKUP", "Killing an enemy spawns a ghost of them.");
    }
}
