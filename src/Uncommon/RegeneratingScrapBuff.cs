/*
 * Hooks the scrapper's unique-pickup scrapping so that scrapping Regenerating Scrap also gives the
 * interacting body a permanent consumed Regenerating Scrap and shows a transform notification.
 */
using Mono.Cecil.Cil;
using MonoMod.Cil;
using R2API;
using RoR2;
using System;

namespace VanillaItemTweaks.Uncommon {
    internal class RegeneratingScrapBuff {
        static Log _logger = new Log(nameof(RegeneratingScrapBuff));

        public static void TryInit(BepInEx.Configuration.ConfigFile configFile) {
            var enabled = configFile.Bind("Regenerating Scrap Buff", "Enable Regenerating Scrap Buff", true, "Regenerating Scrap returns after being scrapped.").Value;
            if (enabled) {
                Init();
            }
        }

        public static void Init() {
            try {
                IL.RoR2.ScrapperController.BeginScrapping_UniquePickup += (il) => {
                    var cursor = new ILCursor(il);
                    if (!cursor.TryGotoNext(x => x.MatchCallOrCallvirt<ScrapperController>("CreateItemTakenOrb"))) {
                        _logger.LogInstrNotFound(il);
                    }
                    else {
                        // These instructions are inserted before the CreateItemTakenOrb call. The
                        // delegate takes the ItemIndex already on top of the stack and the
                        // scrapper pushed here, then hands the same ItemIndex back, so the call
                        // still gets its original arguments.
                        cursor.Emit(OpCodes.Ldarg_0);
                        cursor.EmitDelegate<Func<ItemIndex, ScrapperController, ItemIndex>>((itemIndex, scrapper) => {
                            // Only Regenerating Scrap triggers the grant, and every other item
                            // passes through with no side effect. The body comes from the
                            // scrapper's interactor object and needs an inventory for the grant.
                            if (itemIndex == DLC1Content.Items.RegeneratingScrap.itemIndex) {
                                var body = scrapper.interactor.GetComponent<CharacterBody>();
                                body.inventory.GiveItemPermanent(DLC1Content.Items.RegeneratingScrapConsumed);
                                CharacterMasterNotificationQueue.SendTransformNotification(body.master, DLC1Content.Items.RegeneratingScrap.itemIndex, DLC1Content.Items.RegeneratingScrapConsumed.itemIndex, CharacterMasterNotificationQueue.TransformationType.ScrapGreenToYellow);
                            }
                            return itemIndex;
                        });
                    }
                };

                UpdateText();
                _logger.LogInfo("Added Regenerating Scrap Buff");
            }
            catch (Exception e) {
                VanillaItemTweaks.logger.LogError(e.Message + " - " + e.StackTrace);
            }
        }

        static void UpdateText() {
        }
    }
}
