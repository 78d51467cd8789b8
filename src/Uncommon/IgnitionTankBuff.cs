/*
 * Makes Ignition Tank multiply the damage of damage-over-time effects instead of upgrading burns.
 * TryInit reads an enable flag and an extra-stacks value from config, and calls Init only when the
 * flag is set. Init installs two IL hooks. The first forces the item count read in the burn
 * upgrade check to zero. The second, inside InflictDot, passes the InflictDotInfo through a
 * delegate that scales it by the attacker's tank count and writes the result back. The static
 * _extraStacks links the config value, the damage hook and the description text. If Init is called
 * without TryInit, it stays 0 and the scale is 1.
 */
using BepInEx.Configuration;
using Mono.Cecil.Cil;
using MonoMod.Cil;
using RoR2;
using System;
using UnityEngine;
using UnityEngine.Networking;
using R2API;

namespace VanillaItemTweaks.Uncommon
{
    class IgnitionTankBuff
    {
        private static Log _logger = new Log("IgnitionTankBuff");
        private static int _extraStacks;

        public static void TryInit(ConfigFile configFile)
        {
            var enabled = configFile.Bind<bool>(
                "Ignition Tank Buff",
                "Enable Ignition Tank Buff",
                true,
                "All stackable DOTs are applied an extra time.").Value;

            // This value is read by the damage delegate on every DOT inflicted and by the
            // description text.
            _extraStacks = configFile.Bind<int>(
                "Ignition Tank Buff",
                "Ignition Tank Extra DOT Stacks",
                1,
                "Ignition Tank applies DOT stacks X (+X per stack) extra times.").Value;

            // When disabled, no hooks or text are installed. _extraStacks is still assigned.
            if (enabled) Init();
        }

        public static void Init()
        {
            try
            {
                IL.RoR2.StrengthenBurnUtils.CheckDotForUpgrade += (il) =>
                {
                    ILCursor c = new ILCursor(il);
                    if (!c.TryGotoNext(
                        x => x.MatchCallOrCallvirt<Inventory>("GetItemCountEffective")))
                    {
                        _logger.LogInstrNotFound(il);
                        return;
                    }
                    else
                    {
                        // Stepping past the GetItemCountEffective call lets the delegate receive
                        // the returned count on the stack. The delegate replaces it with 0, so the
                        // upgrade check behaves as if the attacker had no tanks.
                        c.Index++;
                        c.EmitDelegate<Func<int, int>>(itemCount =>
                        {
                            return 0;
                        });
                    }
                };

                IL.RoR2.DotController.InflictDot_refInflictDotInfo += (il) =>
                {
                    ILCursor c = new ILCursor(il);
                    // The injected code goes right after the first bge in InflictDot, so it runs
                    // only on the fall-through path of that branch.
                    if (!c.TryGotoNext(
                        x=> x.MatchBge(out _)))
                    {
                        _logger.LogInstrNotFound(il);
                        return;
                    }
                    else
                    {
                        _logger.LogDebug("Found il code");
                        c.Index++;
                        // The first copy of argument 0 stays on the stack as the destination
                        // address for the stobj below. The second is dereferenced by ldobj into a
                        // struct copy for the delegate. This order keeps the address beneath the
                        // returned value, as stobj requires.
                        c.Emit(OpCodes.Ldarg_0);
                        c.Emit(OpCodes.Ldarg_0);
                        c.Emit(OpCodes.Ldobj, typeof(InflictDotInfo));
                        c.EmitDelegate<Func<InflictDotInfo, InflictDotInfo>>(
                            (info) => 
                            {
                                // Unity's bool conversion treats a missing or destroyed attacker
                                // object as false, so the body becomes null.
                                var attackerBody = info.attackerObject ? info.attackerObject.GetComponent<CharacterBody>() : null;
                                // If there is no attacker, or it has no body or inventory, the info
                                // is returned unchanged and written back as is.
                                if (attackerBody == null) return info;
                                _logger.LogDebug("Found body");
                                var attackerInventory = attackerBody.inventory;
                                if (attackerInventory == null) return info;

                                _logger.LogDebug("Found inventory");
                                int burnUpgraderCount = attackerInventory.GetItemCountEffective(DLC1Content.Items.StrengthenBurn);
                                _logger.LogDebug("ignitionTankCount: " + burnUpgraderCount);
                                if (burnUpgraderCount > 0)
                                {
                                    // Grows linearly with tanks. With 2 tanks and 3 extra stacks,
                                    // the scale is 7.
                                    float burnDamageMul = 1f + burnUpgraderCount * _extraStacks;
                                    info.damageMultiplier *= burnDamageMul;
                                    // totalDamage is nullable. When it has no value it stays null
                                    // and only damageMultiplier is scaled.
                                    if (info.totalDamage is float damg)
                                    {
                                        _logger.LogDebug("Doing burnlogic");
                                        info.totalDamage = damg * burnDamageMul;

                                    }
                                    _logger.LogDebug("new damageMul: " + info.damageMultiplier);
                                }

                                return info;
                                
                            });
                        // This writes the modified struct back through the address pushed earlier,
                        // so the rest of InflictDot sees the scaled values.
                        c.Emit(OpCodes.Stobj, typeof(InflictDotInfo));
                    }
                };

                UpdateText();
                _logger.LogInfo("Added Ignition Tank Buff");
            }
            catch (Exception ex)
            {
                VanillaItemTweaks.logger.LogError(ex.Message + " - " + ex.StackTrace);
            }
        }

        
        private delegate void InflictDotAgainDel(ref InflictDotInfo inflictDotInfoRef);


        private static void UpdateText()
        {
            // The description uses the same _extraStacks value as the damage hook, so the text
            // matches the configured multiplier.
            LanguageAPI.Add("ITEM_STRENGTHENBURN_DESC", "Stackable damage over time effects are applied <style=cIsDamage>" + _extraStacks + "</style> <style=cStack>(+" + _extraStacks + " per stack)</style> extra times.");
            LanguageAPI.Add("ITEM_STRENGTHENBURN_PICKUP", "Damage over time effects are applied again.");
        }

        private static void InflictDotAgain(InflictDotInfo inflictDotInfo)
        {
            DotController dotController;
            if(!DotController.dotControllerLocator.TryGetValue(inflictDotInfo.victimObject.GetInstanceID(), out dotController))
            {
                if(DotController.DotControllerPrefab == null)
                    DotController.DotControllerPrefab = LegacyResourcesAPI.Load<GameObject>("Prefabs/NetworkedObjects/DotController");

                GameObject gameObject = UnityEngine.Object.Instantiate(DotController.DotControllerPrefab);
                dotController = gameObject.GetComponent<DotController>();
                dotController.victimObject = inflictDotInfo.victimObject;
                dotController.recordedVictimInstanceId = inflictDotInfo.victimObject.GetInstanceID();

                DotController.dotControllerLocator.Add(dotController.recordedVictimInstanceId, dotController);
                NetworkServer.Spawn(gameObject);
            }
            dotController.AddDot(inflictDotInfo.attackerObject, inflictDotInfo.duration, inflictDotInfo.hitHurtBox, inflictDotInfo.dotIndex, inflictDotInfo.damageMultiplier, inflictDotInfo.maxStacksFromAttacker, inflictDotInfo.totalDamage, inflictDotInfo.preUpgradeDotIndex);
        }
    }
}
