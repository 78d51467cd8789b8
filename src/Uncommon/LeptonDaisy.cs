using EntityStates.MeridianEvent;
using EntityStates.Missions.BrotherEncounter;
using EntityStates.SolusWing;
using EntityStates.TeleporterHealNovaController;
using Mono.Cecil.Cil;
using MonoMod.Cil;
using R2API;
using RoR2;
using System;
using UnityEngine;

namespace VanillaItemTweaks.Uncommon {
    /// <summary>
    /// Reads both the rework and buff settings up front, but applies at most one. With both enabled
    /// only the rework runs.
    /// </summary>
    internal class LeptonDaisyChoice {
        public static void TryInit(BepInEx.Configuration.ConfigFile configFile) {
            var enabled = configFile.Bind("Lepton Daisy Rework", "Enable Lepton Daisy Rework", true, "Lepton Daisy now heals on a timer during bosses (including final bosses).").Value;
            var cooldown = configFile.Bind("Lepton Daisy Rework", "Lepton Daisy Cooldown", 30f, "Lepton Daisy pulse occurs every X seconds.").Value;
            // Stored as a fraction: a setting of 25 becomes 0.25.
            var healFrac = configFile.Bind("Lepton Daisy Rework", "Lepton Daisy Heal", 25f, "Each Lepton Daisy pulse heals for X% max health.").Value / 100f;
            var cleanseDebuff = configFile.Bind("Lepton Daisy Rework", "Lepton Daisy Cleanses Debuffs", true, "").Value;
            var cleanseProjectiles = configFile.Bind("Lepton Daisy Rework", "Lepton Daisy Cleanses Projectiles Near Allies", true, "").Value;
            var cleanseCooldown = configFile.Bind("Lepton Daisy Rework", "Lepton Daisy Cleanses Item Cooldowns", false, "").Value;

            var buffEnabled = configFile.Bind("Lepton Daisy Buff", "Enable Lepton Daisy Buff", false, "Lepton Daisy now pulses more often at a lower value, cleansing debuffs. Also heals once on holdout start.\nRework overrides buff.").Value;
            // Stored one lower than the setting: the default 3 is passed on as 2.
            var pulseCount = configFile.Bind("Lepton Daisy Buff", "Lepton Daisy Pulse Count", 3, "Lepton Daisy now pulses X times (+ X-1 times per stack).").Value - 1;
            var pulseHealFrac = configFile.Bind("Lepton Daisy Buff", "Lepton Daisy Heal", 35f, "Lepton Daisy heals X% health per pulse.").Value / 100f;
            var pulseCleanseDebuff = configFile.Bind("Lepton Daisy Buff", "Lepton Daisy Cleanses Debuffs", true, "").Value;
            var pulseCleanseProjectiles = configFile.Bind("Lepton Daisy Buff", "Lepton Daisy Cleanses Projectiles Near Allies", true, "").Value;
            var pulseCleanseCooldown = configFile.Bind("Lepton Daisy Buff", "Lepton Daisy Cleanses Item Cooldowns", false, "").Value;

            // The rework takes precedence; the buff settings are read but ignored unless the
            // rework is disabled.
            if (enabled) {
                LeptonDaisyRework.Init(cooldown, healFrac, cleanseDebuff, cleanseProjectiles, cleanseCooldown);
            }
            else if (buffEnabled) {
                LeptonDaisyBuff.Init(pulseCount, pulseHealFrac, pulseCleanseDebuff, pulseCleanseProjectiles, pulseCleanseCooldown);
            }
        }
    }
    public static class LeptonDaisyRework {
        public static float _cooldown;
        static float _healFrac;
        static bool _cleanseDebuff;
        static bool _cleanseProjectiles;
        static bool _cleanseCooldown;

        static Log _logger = new Log(nameof(LeptonDaisyRework));

        /// <summary>
        /// Anchor points handed to LeptonDaisyBehavior.SetPos when each encounter starts.
        /// </summary>
        static Vector3 MITHRIX_ARENA_POSITION = new Vector3(-89, 492, 0);
        static Vector3 FALSESON_ARENA_POSITION = new Vector3(108.5f, 145, -120);
        static Vector3 SOLUSWING_ARENA_POSITION = new Vector3(211, -493, -289);

        public static void Init(float cooldown, float healFrac, bool cleanseDebuff, bool cleanseProjectiles, bool cleanseCooldown) {
            _cooldown = cooldown;
            _healFrac = healFrac;
            _cleanseDebuff = cleanseDebuff;
            _cleanseProjectiles = cleanseProjectiles;
            _cleanseCooldown = cleanseCooldown;

            try {
                // add debuff cleansing
                IL.EntityStates.TeleporterHealNovaController.TeleporterHealNovaPulse.HealPulse.Update += (il) => AddCleanse(il, _logger, _cleanseDebuff, _cleanseCooldown, _cleanseProjectiles);

                // remove healthfraction check for pulsing
                IL.RoR2.HoldoutZoneController.UpdateHealingNovas += (il) => {
                    var cursor = new ILCursor(il);
                    // The delegate consumes the value pushed by ldarg.1 and returns true, so the
                    // brtrue always branches whatever the first argument is.
                    if (!cursor.TryGotoNext(x => x.MatchLdarg(1), x => x.MatchBrtrue(out _))) {
                        _logger.LogInstrNotFound(il);
                    }
                    else {
                        cursor.Index++;
                        cursor.EmitDelegate<Func<bool, bool>>((isCharging) => true);
                    }
                };

                // set healing flat
                IL.EntityStates.TeleporterHealNovaController.TeleporterHealNovaPulse.OnEnter += (il) => {
                    var cursor = new ILCursor(il);
                    // The first float constant is kept on the stack only to be discarded. The heal
                    // becomes _healFrac times the team's daisy count, so 0.25 with 2 daisies heals
                    // 0.5, and a team with none heals 0.
                    if (!cursor.TryGotoNext(x => x.MatchLdcR4(out _))) {
                        _logger.LogInstrNotFound(il);
                    }
                    else {
                        cursor.Index++;
                        // Assumes local 1 is the pulse's TeamIndex at this point.
                        cursor.Emit(OpCodes.Ldloc, 1);
                        cursor.EmitDelegate<Func<float, TeamIndex, float>>((_, teamIndex) => {
                            return _healFrac * Util.GetItemCountForTeam(teamIndex, RoR2Content.Items.TPHealingNova.itemIndex, false, false);
                        });
                    }
                };

                // change interval if player inventory doesnt have daisy (final boss)
                IL.EntityStates.TeleporterHealNovaController.TeleporterHealNovaGeneratorMain.FixedUpdate += (il) => {
                    var cursor = new ILCursor(il);
                    // The constant compared before blt.un becomes 2. The second match below is
                    // searched from this position, so it must succeed first.
                    if (!cursor.TryGotoNext(x => x.MatchLdcR4(1), x => x.MatchBltUn(out _))) {
                        _logger.LogInstrNotFound(il);
                    }
                    else {
                        cursor.Next.Operand = 2f;
                        // dependent on below edit
                        if (!cursor.TryGotoNext(x => x.MatchCallOrCallvirt(out _), x => x.MatchStfld(out _))) {
                            _logger.LogInstrNotFound(il);
                        }
                        else {
                            // Backs up two instructions so the delegate consumes the value already
                            // on the stack as the state. It then pulses and restarts the countdown
                            // at _cooldown, and ret ends FixedUpdate there.
                            cursor.Index -= 2;
                            cursor.EmitDelegate<Action<TeleporterHealNovaGeneratorMain>>((self) => {
                                self.Pulse();
                                self.secondsUntilPulseAvailable = _cooldown;
                            });
                            cursor.Emit(OpCodes.Ret);
                            // Re-pushes the state so the original instructions that follow still
                            // find their operand on any path that reaches them.
                            cursor.Emit(OpCodes.Ldarg_0);
                        }
                    }
                };

                // Runs after orig so vanilla teardown sees the generators first. Every slot ends
                // up null, so the next zone starts with no leftover generator.
                On.RoR2.HoldoutZoneController.OnDisable += (orig, self) => {
                    orig(self);
                    // game has bug where it doesnt destroy generator before setting to null
                    for (int i = 0; i < self.healingNovaGeneratorsByTeam.Length; i++) {
                        UnityEngine.Object.Destroy(self.healingNovaGeneratorsByTeam[i]);
                        self.healingNovaGeneratorsByTeam[i] = null;
                    }
                };

                On.EntityStates.Commando.CommandoWeapon.FireShotgunBlast.OnEnter += (orig, self) => {
                    orig(self);
                };
                On.EntityStates.TeleporterHealNovaController.TeleporterHealNovaPulse.OnEnter += (orig, self) => {
                    // Runs before orig so OnEnter uses the fallback radius. A zero or negative
                    // radius would reach no one.
                    if (self.radius <= 0) {
                        self.radius = 176;
                    }
                    orig(self);
                };

                // add first pulse, mithrix
                On.EntityStates.Missions.BrotherEncounter.BrotherEncounterPhaseBaseState.BeginEncounter += (orig, self) => {
                    orig(self);
                    // The null check keeps one behavior per object even if the encounter begins
                    // more than once.
                    if (self.gameObject.GetComponent<LeptonDaisyBehavior>() == null) {
                        self.gameObject.AddComponent<LeptonDaisyBehavior>().SetPos(MITHRIX_ARENA_POSITION);
                    }
                };

                // stop first pulse, mithrix
                On.EntityStates.Missions.BrotherEncounter.BossDeath.OnEnter += (orig, self) => {
                    orig(self);
                    // Disabled rather than destroyed. The component stays attached, so a later
                    // begin on the same object neither adds a second one nor re-enables it.
                    if (self.gameObject.GetComponent<LeptonDaisyBehavior>() != null) {
                        self.gameObject.GetComponent<LeptonDaisyBehavior>().enabled = false;
                    }
                };

                // add first pulse, falseson
                On.EntityStates.MeridianEvent.Phase1.OnEnter += (orig, self) => {
                    orig(self);
                    // Same one-behavior guard as the first encounter, anchored to a different
                    // position.
                    if (self.gameObject.GetComponent<LeptonDaisyBehavior>() == null) {
                        self.gameObject.AddComponent<LeptonDaisyBehavior>().SetPos(FALSESON_ARENA_POSITION);
                    }
                };

                // stop first pulse, falseson
                On.EntityStates.MeridianEvent.Phase3.OnExit += (orig, self) => {
                    orig(self);
                    // Disabled on leaving the last phase; the attached component blocks a second
                    // add.
                    if (self.gameObject.GetComponent<LeptonDaisyBehavior>() != null) {
                        self.gameObject.GetComponent<LeptonDaisyBehavior>().enabled = false;
                    }
                };

                // add first pulse, solus wing
                On.EntityStates.SolusWing.SpawnState.OnEnter += (orig, self) => {
                    orig(self);
                    if (self.gameObject.GetComponent<LeptonDaisyBehavior>() == null) {
                        self.gameObject.AddComponent<LeptonDaisyBehavior>().SetPos(SOLUSWING_ARENA_POSITION);
                    }
                };

                // stop first pulse, solus wing
                On.EntityStates.SolusWing.DeathState.OnEnter += (orig, self) => {
                    orig(self);
                    if (self.gameObject.GetComponent<LeptonDaisyBehavior>() != null) {
                        self.gameObject.GetComponent<LeptonDaisyBehavior>().enabled = false;
                    }
                };
                // Runs only if every hook above registered without throwing; otherwise the
                // description stays vanilla.
                UpdateText();
                _logger.LogInfo("Added Lepton Daisy Rework");
            }
            catch (Exception e) {
                VanillaItemTweaks.logger.LogError(e.Message + " - " + e.StackTrace);
            }
        }

        /// <summary>
        /// Cleanses each body a heal pulse heals, with the given settings. LeptonDaisyBuff uses it too.
        /// </summary>
        internal static void AddCleanse(ILContext il, Log logger, bool cleanseDebuff, bool cleanseCooldown, bool cleanseProjectiles) {
            var cursor = new ILCursor(il);
            // Assumes local 2 holds the HealthComponent being healed, three instructions
            // past this match. If the vanilla locals shift, the delegate receives the
            // wrong value.
            if (!cursor.TryGotoNext(x => x.MatchLdarg(out _), x => x.MatchLdloc(out _))) {
                logger.LogInstrNotFound(il);
            }
            else {
                cursor.Index += 3;
                cursor.Emit(OpCodes.Ldloc_2);
                cursor.EmitDelegate<Action<HealthComponent>>((healthComponent) => {
                    CleanseSystem.CleanseBodyServer(healthComponent.body, cleanseDebuff, false, cleanseCooldown, cleanseDebuff, cleanseDebuff, cleanseProjectiles);
                });
            }
        }

        static void UpdateText() {
            // With 0.25 and 30 this reads "25% (+25% per stack) ... every 30 seconds".
            LanguageAPI.Add("ITEM_TPHEALINGNOVA_DESC", $"Release a <style=cIsHealing>healing nova</style> during holdout zones and boss fights, <style=cIsHealing>cleansing</style> and <style=cIsHealing>healing</style> all nearby allies for <style=cIsHealing>{_healFrac * 100}%</style> <style=cStack>(+{_healFrac * 100}% per stack)</style> of their maximum health every {_cooldown} seconds.");
        }
    }

    /// <summary>
    /// Pulses once when a holdout zone's generator starts, then times per daisy over the
    /// charge, each pulse healing the configured fraction and cleansing.
    /// </summary>
    public static class LeptonDaisyBuff {
        static int _pulseCount;
        static float _healFrac;
        static bool _cleanseDebuff;
        static bool _cleanseProjectiles;
        static bool _cleanseCooldown;

        static Log _logger = new Log(nameof(LeptonDaisyBuff));

        public static void Init(int pulseCount, float healFrac, bool cleanseDebuff, bool cleanseProjectiles, bool cleanseCooldown) {
            _pulseCount = pulseCount;
            _healFrac = healFrac;
            _cleanseDebuff = cleanseDebuff;
            _cleanseProjectiles = cleanseProjectiles;
            _cleanseCooldown = cleanseCooldown;

            try {
                // heal once on holdout start
                On.EntityStates.TeleporterHealNovaController.TeleporterHealNovaGeneratorMain.OnEnter += (orig, self) => {
                    orig(self);
                    self.Pulse();
                };

                // each daisy count read becomes times that count
                IL.EntityStates.TeleporterHealNovaController.TeleporterHealNovaGeneratorMain.FixedUpdate += (il) => {
                    var cursor = new ILCursor(il);
                    bool found = false;
                    while (cursor.TryGotoNext(x => x.MatchCallOrCallvirt("RoR2.Util", "GetItemCountForTeam"))) {
                        found = true;
                        cursor.Index++;
                        cursor.EmitDelegate<Func<int, int>>((itemCount) => _pulseCount * itemCount);
                    }
                    if (!found) {
                        _logger.LogInstrNotFound(il);
                    }
                };

                // the first float constant is the heal fraction
                IL.EntityStates.TeleporterHealNovaController.TeleporterHealNovaPulse.OnEnter += (il) => {
                    var cursor = new ILCursor(il);
                    if (!cursor.TryGotoNext(x => x.MatchLdcR4(out _))) {
                        _logger.LogInstrNotFound(il);
                    }
                    else {
                        cursor.Next.Operand = _healFrac;
                    }
                };

                // add debuff cleansing, through the rework's hook
                IL.EntityStates.TeleporterHealNovaController.TeleporterHealNovaPulse.HealPulse.Update += (il) => LeptonDaisyRework.AddCleanse(il, _logger, _cleanseDebuff, _cleanseCooldown, _cleanseProjectiles);

                UpdateText();
                _logger.LogInfo("Added Lepton Daisy Buff");
            }
            catch (Exception e) {
                _logger.LogError(e.Message + " - " + e.StackTrace);
            }
        }

        static void UpdateText() {
            // With 2 and 0.35 this reads "3 (+2 per stack) times ... 35%".
            LanguageAPI.Add("ITEM_TPHEALINGNOVA_DESC", $"Release a <style=cIsHealing>healing nova</style> {_pulseCount + 1} <style=cStack>(+{_pulseCount} per stack)</style> times during holdout zones, starting when the zone does, <style=cIsHealing>cleansing</style> and <style=cIsHealing>healing</style> all nearby allies for <style=cIsHealing>{_healFrac * 100}%</style> of their maximum health.");
        }
    }
}
