// Stand-in for the generated hook assembly (MMHOOK), plain: for each hooked method, IL.<type>.<method>
// holds IL manipulators and On.<type>.<method> holds On hooks. Nothing runs them on its own: the host
// runs a manipulator on an ILContext it builds, and calls an On hook with the orig and self it builds.
using MonoMod.Cil;

namespace IL.RoR2
{
    public static class CharacterBody
    {
        /// <summary>
        /// These are plain static fields, so += only stores the manipulator. MMHOOK declares events
        /// whose add accessor installs the IL hook at once and whose remove takes it off; here the
        /// field can also be overwritten or read directly.
        /// </summary>
        public static ILContext.Manipulator GetNotMoving, RecalculateStats, OnInventoryChanged, AddTimedBuffInternal;
    }

    public static class GlobalEventManager
    {
        public static ILContext.Manipulator OnCharacterDeath, ProcessHitEnemy, ProcDeathMark, OnCharacterHitGroundServer;
    }

    public static class SetStateOnHurt
    {
        public static ILContext.Manipulator OnTakeDamageServer;
    }

    public static class HealthComponent
    {
        public static ILContext.Manipulator TakeDamageProcess, ServerFixedUpdate;
    }

    public static class StrengthenBurnUtils
    {
        public static ILContext.Manipulator CheckDotForUpgrade;
    }

    public static class DotController
    {
        public static ILContext.Manipulator InflictDot_refInflictDotInfo;
    }

    public static class HoldoutZoneController
    {
        public static ILContext.Manipulator UpdateHealingNovas;
    }

    public static class ScrapperController
    {
        public static ILContext.Manipulator BeginScrapping_UniquePickup;
    }

    public static class Inventory
    {
        public static ILContext.Manipulator CalculateEquipmentCooldownScale;
    }

    public static class EquipmentSlot
    {
        public static ILContext.Manipulator PerformEquipmentAction, FireLightning, FireRecycle;
    }
}

namespace IL.RoR2.Items
{
    public static class DroneDynamiteBehaviour
    {
        public static ILContext.Manipulator FixedUpdate;
    }
}

namespace IL.RoR2.Orbs
{
    public static class SquidOrb
    {
        public static ILContext.Manipulator OnArrival;
    }
}

namespace IL.EntityStates
{
    public static class GenericCharacterMain
    {
        public static ILContext.Manipulator ProcessJump_bool;
    }
}

namespace IL.EntityStates.TeleporterHealNovaController
{
    public static class TeleporterHealNovaPulse
    {
        public static ILContext.Manipulator OnEnter;

        public static class HealPulse
        {
            public static ILContext.Manipulator Update;
        }
    }

    public static class TeleporterHealNovaGeneratorMain
    {
        public static ILContext.Manipulator FixedUpdate;
    }
}

namespace On.RoR2
{
    public static class HoldoutZoneController
    {
        public delegate void orig_OnDisable(global::RoR2.HoldoutZoneController self);
        public delegate void hook_OnDisable(orig_OnDisable orig, global::RoR2.HoldoutZoneController self);
        /// <summary>
        /// This is also a plain field rather than MMHOOK's event, so subscribing detours nothing
        /// until the host calls it.
        /// </summary>
        public static hook_OnDisable OnDisable;
    }
}

namespace On.EntityStates.Commando.CommandoWeapon
{
    public static class FireShotgunBlast
    {
        public delegate void orig_OnEnter(global::EntityStates.Commando.CommandoWeapon.FireShotgunBlast self);
        public delegate void hook_OnEnter(orig_OnEnter orig, global::EntityStates.Commando.CommandoWeapon.FireShotgunBlast self);
        public static hook_OnEnter OnEnter;
    }
}

namespace On.EntityStates.TeleporterHealNovaController
{
    public static class TeleporterHealNovaPulse
    {
        public delegate void orig_OnEnter(global::EntityStates.TeleporterHealNovaController.TeleporterHealNovaPulse self);
        public delegate void hook_OnEnter(orig_OnEnter orig, global::EntityStates.TeleporterHealNovaController.TeleporterHealNovaPulse self);
        public static hook_OnEnter OnEnter;
    }

    public static class TeleporterHealNovaGeneratorMain
    {
        public delegate void orig_OnEnter(global::EntityStates.TeleporterHealNovaController.TeleporterHealNovaGeneratorMain self);
        public delegate void hook_OnEnter(orig_OnEnter orig, global::EntityStates.TeleporterHealNovaController.TeleporterHealNovaGeneratorMain self);
        public static hook_OnEnter OnEnter;
    }
}

namespace On.EntityStates.Missions.BrotherEncounter
{
    public static class BrotherEncounterPhaseBaseState
    {
        public delegate void orig_BeginEncounter(global::EntityStates.Missions.BrotherEncounter.BrotherEncounterPhaseBaseState self);
        public delegate void hook_BeginEncounter(orig_BeginEncounter orig, global::EntityStates.Missions.BrotherEncounter.BrotherEncounterPhaseBaseState self);
        public static hook_BeginEncounter BeginEncounter;
    }

    public static class BossDeath
    {
        public delegate void orig_OnEnter(global::EntityStates.Missions.BrotherEncounter.BossDeath self);
        public delegate void hook_OnEnter(orig_OnEnter orig, global::EntityStates.Missions.BrotherEncounter.BossDeath self);
        public static hook_OnEnter OnEnter;
    }
}

namespace On.EntityStates.MeridianEvent
{
    public static class Phase1
    {
        public delegate void orig_OnEnter(global::EntityStates.MeridianEvent.Phase1 self);
        public delegate void hook_OnEnter(orig_OnEnter orig, global::EntityStates.MeridianEvent.Phase1 self);
        public static hook_OnEnter OnEnter;
    }

    public static class Phase3
    {
        public delegate void orig_OnExit(global::EntityStates.MeridianEvent.Phase3 self);
        public delegate void hook_OnExit(orig_OnExit orig, global::EntityStates.MeridianEvent.Phase3 self);
        public static hook_OnExit OnExit;
    }
}

namespace On.EntityStates.SolusWing
{
    public static class SpawnState
    {
        public delegate void orig_OnEnter(global::EntityStates.SolusWing.SpawnState self);
        public delegate void hook_OnEnter(orig_OnEnter orig, global::EntityStates.SolusWing.SpawnState self);
        public static hook_OnEnter OnEnter;
    }

    public static class DeathState
    {
        public delegate void orig_OnEnter(global::EntityStates.SolusWing.DeathState self);
        public delegate void hook_OnEnter(orig_OnEnter orig, global::EntityStates.SolusWing.DeathState self);
        public static hook_OnEnter OnEnter;
    }
}
