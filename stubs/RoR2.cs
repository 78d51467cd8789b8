// Stand-in for the game (its RoR2 and EntityStates namespaces), plain: the types and members that
// the plugin names, with their state in plain fields. Content is made once with distinct indices;
// inventories count items and hand item behaviors to bodies; timed buffs, DOTs and rolls are kept
// for real. Effects, sounds and notifications do no more than record what the host may check.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using R2API;
using RoR2.Items;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    /// <summary>
    /// Items reach bodies by one path: Inventory counts them and calls
    /// CharacterBody.OnInventoryChanged, which attaches or destroys BaseItemBodyBehavior subclasses
    /// that it finds by reflection. RecalculateStats takes its bonuses from the RecalculateStatsAPI
    /// handlers. Most other members are plain fields or empty calls that the host drives.
    /// </summary>
    public enum ItemIndex { None = -1 }
    public enum BuffIndex { None = -1 }
    public enum BodyIndex { None = -1 }
    public enum TeamIndex { None = -1, Player = 1 }
    public enum ItemTag { BrotherBlacklist, PriorityScrap }

    public class ItemDef
    {
        private static int _next;
        public ItemIndex itemIndex = (ItemIndex)_next++;
        public ItemTag[] tags = new ItemTag[0];
    }

    public class BuffDef
    {
        private static int _next;
        public BuffIndex buffIndex = (BuffIndex)_next++;
    }

    public class EquipmentDef { }

    public static class RoR2Content
    {
        public static class Items
        {
            public static ItemDef GhostOnKill = new ItemDef(), BoostDamage = new ItemDef(), ShieldOnly = new ItemDef(),
                AutoCastEquipment = new ItemDef(), DeathMark = new ItemDef(), StunChanceOnHit = new ItemDef(),
                TPHealingNova = new ItemDef(), WarCryOnMultiKill = new ItemDef(), StickyBomb = new ItemDef(),
                BleedOnHit = new ItemDef(), Seed = new ItemDef(), Knurl = new ItemDef();
        }

        public static class Buffs
        {
            public static BuffDef DeathMark = new BuffDef(), BeetleJuice = new BuffDef(), Weak = new BuffDef(),
                ClayGoo = new BuffDef(), Slow80 = new BuffDef(), Slow50 = new BuffDef(), Slow60 = new BuffDef(),
                Cripple = new BuffDef(), Entangle = new BuffDef(), AttackSpeedOnCrit = new BuffDef(), Warbanner = new BuffDef();
        }

        public static class Equipment
        {
            public static EquipmentDef Lightning = new EquipmentDef(), Recycle = new EquipmentDef();
        }
    }

    public static class DLC1Content
    {
        public static class Items
        {
            public static ItemDef CritDamage = new ItemDef(), MoveSpeedOnKill = new ItemDef(), StrengthenBurn = new ItemDef(),
                RegeneratingScrap = new ItemDef(), RegeneratingScrapConsumed = new ItemDef(),
                AttackSpeedAndMoveSpeed = new ItemDef(), ChainLightningVoid = new ItemDef();
        }

        public static class Buffs
        {
            public static BuffDef KillMoveSpeed = new BuffDef(), StrongerBurn = new BuffDef();
        }

        public static class Equipment
        {
            public static EquipmentDef BossHunter = new EquipmentDef();
        }
    }

    public static class DLC2Content
    {
        public static class Buffs
        {
            public static BuffDef EliteBeadCorruption = new BuffDef();
        }

        public static class Equipment
        {
            public static EquipmentDef HealAndRevive = new EquipmentDef();
        }
    }

    public static class RoR2Application
    {
        /// <summary>Raised by the host once plugins have loaded.</summary>
        public static Action onLoad;
    }

    public static class Language
    {
        internal static readonly Dictionary<string, string> strings = new Dictionary<string, string>();

        public static string GetString(string token) => strings.TryGetValue(token, out string text) ? text : token;
    }

    /// <summary>Counts items; a change reaches the body on the same object.</summary>
    public class Inventory : MonoBehaviour
    {
        private readonly Dictionary<ItemIndex, int> _counts = new Dictionary<ItemIndex, int>();
        public int equipmentCharges = 1;

        public int GetItemCountEffective(ItemDef itemDef) => _counts.TryGetValue(itemDef.itemIndex, out int n) ? n : 0;

        /// <summary>A negative count takes items away.</summary>
        public void GiveItemPermanent(ItemDef itemDef, int count = 1)
        {
            _counts[itemDef.itemIndex] = Math.Max(0, GetItemCountEffective(itemDef) + count);
            CharacterBody body = GetComponent<CharacterBody>();
            if (body) body.OnInventoryChanged();
        }

        /// <summary>
        /// The location argument is ignored, and one counter serves every slot; the game takes
        /// charges from the equipment at that location.
        /// </summary>
        public void DeductEquipmentCharges(ref EquipmentLocation location, int count) => equipmentCharges -= count;
    }

    public struct EquipmentLocation { }

    public class CharacterMaster : MonoBehaviour
    {
        internal static readonly List<CharacterMaster> instances = new List<CharacterMaster>();
        public TeamIndex teamIndex = TeamIndex.None;

        public Inventory inventory => GetComponent<Inventory>();
        public CharacterBody GetBody() => GetComponent<CharacterBody>();

        private void Awake() => instances.Add(this);
        private void OnDestroy() => instances.Remove(this);
    }

    /// <summary>The host keeps a body, its master, inventory and health on one object.</summary>
    public class CharacterBody : MonoBehaviour
    {
        public class TimedBuff
        {
            public BuffIndex buffIndex;
            public float timer;
            public float totalDuration;
        }

        public class ItemBehavior : MonoBehaviour
        {
            public CharacterBody body;
            public int stack;
        }

        public readonly List<TimedBuff> timedBuffs = new List<TimedBuff>();
        public float baseCrit, baseDamage, baseMoveSpeed, baseMaxHealth;
        public float crit, damage, moveSpeed, maxHealth, maxShield, radius;
        public bool isSprinting;
        public bool canAddIncrasePrimaryDamage;
        public BodyIndex bodyIndex = BodyIndex.None;
        public SkillLocator skillLocator = new SkillLocator();
        public Action<GenericSkill> onSkillActivatedServer;

        public CharacterMaster master => GetComponent<CharacterMaster>();
        public Inventory inventory => master ? master.inventory : null;
        public HealthComponent healthComponent => GetComponent<HealthComponent>();
        public CharacterMotor characterMotor => GetComponent<CharacterMotor>();
        public TeamComponent teamComponent => GetComponent<TeamComponent>();
        public Vector3 corePosition => transform.position;

        /// <summary>
        /// Every call appends a separate stack with its own timer, so adding the same buff twice
        /// counts 2. In the game, a BuffDef that cannot stack refreshes its existing timer instead.
        /// </summary>
        public void AddTimedBuff(BuffDef buffDef, float duration) =>
            timedBuffs.Add(new TimedBuff { buffIndex = buffDef.buffIndex, timer = duration, totalDuration = duration });

        public bool HasBuff(BuffDef buffDef) => GetBuffCount(buffDef) > 0;
        public int GetBuffCount(BuffDef buffDef) => timedBuffs.Count(b => b.buffIndex == buffDef.buffIndex);
        public void ClearTimedBuffs(BuffDef buffDef) => timedBuffs.RemoveAll(b => b.buffIndex == buffDef.buffIndex);

        /// <summary>Stats from the base ones and what RecalculateStatsAPI's handlers add.</summary>
        public void RecalculateStats()
        {
            // Only these four stats are set, each from one argument field. For example, baseDamage
            // 12 with damageMultAdd 0.5 gives 18. The game's recalculation also uses level, items
            // and the other argument fields; maxShield and radius are never touched here.
            var args = new RecalculateStatsAPI.StatHookEventArgs();
            RecalculateStatsAPI.GetStatCoefficients?.Invoke(this, args);
            crit = baseCrit + args.critAdd;
            damage = baseDamage * (1f + args.damageMultAdd);
            moveSpeed = baseMoveSpeed * (1f + args.moveSpeedMultAdd);
            maxHealth = baseMaxHealth + args.baseHealthAdd;
        }

        /// <summary>On the server, adds or removes each item behavior whose item this body holds.</summary>
        public void OnInventoryChanged()
        {
            // Only server-side behaviors are handled, so a client gets none; the game also
            // attaches behaviors whose association allows useOnClient.
            if (!NetworkServer.active) return;
            var behaviors = AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic)
                .SelectMany(a => { try { return a.GetTypes(); } catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null).ToArray(); } })
                .Where(t => t.IsSubclassOf(typeof(BaseItemBodyBehavior)) && !t.IsAbstract);
            foreach (Type type in behaviors)
            {
                MethodInfo association = type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
                    .FirstOrDefault(m => m.GetCustomAttribute<BaseItemBodyBehavior.ItemDefAssociationAttribute>()?.useOnServer == true);
                var itemDef = association?.Invoke(null, null) as ItemDef;
                int count = itemDef == null ? 0 : inventory.GetItemCountEffective(itemDef);
                var current = (BaseItemBodyBehavior)GetComponent(type);
                if (count > 0)
                {
                    if (!current)
                    {
                        BaseItemBodyBehavior.earlyAssignmentBody = this;
                        current = (BaseItemBodyBehavior)gameObject.AddComponent(type);
                    }
                    current.stack = count;
                }
                else if (current)
                {
                    Destroy(current);
                }
            }
        }

        public T AddItemBehavior<T>(int stack) where T : ItemBehavior
        {
            // For stack 0 or below, this still adds the component and then destroys it, returning
            // an object that tests false; the game returns null without adding one.
            T behavior = GetComponent<T>() ?? gameObject.AddComponent<T>();
            behavior.body = this;
            behavior.stack = stack;
            if (stack <= 0) Destroy(behavior);
            return behavior;
        }
    }

    public class HealthComponent : MonoBehaviour
    {
        public float health;
        public CharacterBody body => GetComponent<CharacterBody>();

        public float Heal(float amount, ProcChainMask procChainMask, bool nonRegen = true)
        {
            // Heals by the full amount with no cap at max health, and ignores procChainMask and
            // nonRegen; the game clamps to full health and returns what was actually healed.
            health += amount;
            return amount;
        }
    }

    public struct ProcChainMask { }

    public class CharacterMotor : MonoBehaviour
    {
        public Vector3 moveDirection;
    }

    public class TeamComponent : MonoBehaviour
    {
        public TeamIndex teamIndex;
    }

    public class TeamFilter : MonoBehaviour
    {
        public TeamIndex teamIndex;
    }

    public struct TeamMask
    {
        /// <summary>
        /// Always the empty mask, where the game returns every team except teamIndex.
        /// </summary>
        public static TeamMask GetUnprotectedTeams(TeamIndex teamIndex) => default;
    }

    public class GenericSkill
    {
        public Skills.SkillDef skillDef = new Skills.SkillDef();
    }

    public class SkillLocator
    {
        public GenericSkill primary, secondary;
    }

    public static class BodyCatalog
    {
        public static class SpecialCases
        {
            /// <summary>
            /// A fixed index, where the game looks this body up in its catalog.
            /// </summary>
            public static BodyIndex RailGunner() => (BodyIndex)1;
        }
    }

    [Flags]
    public enum DamageType : uint
    {
        Generic = 0,
        Stun1s = 1 << 0,
        Nullify = 1 << 1,
        Freeze2s = 1 << 2,
        Shock5s = 1 << 3,
        CrippleOnHit = 1 << 4
    }

    public struct DamageTypeCombo
    {
        public static readonly DamageTypeCombo Generic = default;
        public DamageType damageType;
        public bool IsDamageSourceSkillBased { get; set; }

        public static implicit operator DamageTypeCombo(DamageType damageType) => new DamageTypeCombo { damageType = damageType };
        public static DamageTypeCombo operator &(DamageTypeCombo a, DamageTypeCombo b) => a.damageType & b.damageType;
        public static bool operator >(DamageTypeCombo a, DamageTypeCombo b) => a.damageType > b.damageType;
        public static bool operator <(DamageTypeCombo a, DamageTypeCombo b) => a.damageType < b.damageType;
    }

    public class DamageInfo
    {
        public GameObject attacker;
        public float procCoefficient = 1f;
        public bool crit;
        public Vector3 position, force;
        public DamageTypeCombo damageType;
        public ProcChainMask procChainMask;
    }

    /// <summary>Attacker body and master come from the attacker object.</summary>
    public class DamageReport
    {
        public DamageInfo damageInfo = new DamageInfo();
        public GameObject attacker;
        public CharacterBody victimBody;
        public CharacterBody attackerBody => attacker ? attacker.GetComponent<CharacterBody>() : null;
        public CharacterMaster attackerMaster => attackerBody ? attackerBody.master : null;
    }

    public class SetStateOnHurt : MonoBehaviour
    {
        public static float stunChanceOnHitBaseChancePercent = 5f;
    }

    public static class Util
    {
        private static readonly System.Random _random = new System.Random();

        /// <summary>A real roll: positive luck rolls again on a miss, negative luck must pass every roll.</summary>
        public static bool CheckRoll(float percentChance, float luck = 0f, CharacterMaster effectOriginMaster = null)
        {
            if (percentChance <= 0f) return false;
            bool Roll() => _random.NextDouble() * 100.0 < percentChance;
            bool hit = Roll();
            for (int i = 0; i < Math.Abs((int)luck); i++) hit = luck > 0 ? hit || Roll() : hit && Roll();
            return hit;
        }

        /// <summary>
        /// The master's luck is never read, so this roll always uses luck 0; the game passes the
        /// master's luck on.
        /// </summary>
        public static bool CheckRoll(float percentChance, CharacterMaster effectOriginMaster) => CheckRoll(percentChance, 0f, effectOriginMaster);

        public static float ConvertAmplificationPercentageIntoReductionPercentage(float amplificationPercentage) =>
            (1f - 100f / (100f + amplificationPercentage)) * 100f;

        /// <summary>Sums the item over the team's living masters.</summary>
        public static int GetItemCountForTeam(TeamIndex teamIndex, ItemIndex itemIndex, bool requiresAlive, bool requiresConnected = true) =>
            CharacterMaster.instances.Where(m => m && m.teamIndex == teamIndex && m.inventory)
                .Sum(m => m.inventory.GetItemCountEffective(new ItemDef { itemIndex = itemIndex }));

        /// <summary>
        /// Always the identity rotation, whatever forward is; the game builds a rotation that faces
        /// forward.
        /// </summary>
        public static Quaternion QuaternionSafeLookRotation(Vector3 forward) => new Quaternion(0f, 0f, 0f, 1f);
    }

    public class EffectData
    {
        public Vector3 origin;
        public Quaternion rotation;
        public float scale;
    }

    public static class EffectManager
    {
        public static void SpawnEffect(GameObject effectPrefab, EffectData effectData, bool transmit) { }
        public static void SimpleImpactEffect(GameObject effectPrefab, Vector3 hitPos, Vector3 normal, bool transmit) { }
    }

    public static class LegacyResourcesAPI
    {
        /// <summary>No resources here: effects take the null prefab.</summary>
        public static T Load<T>(string path) where T : UnityEngine.Object => null;
    }

    public static class CharacterMasterNotificationQueue
    {
        public enum TransformationType { ScrapGreenToYellow }

        public static readonly List<(CharacterMaster master, ItemIndex from, ItemIndex to, TransformationType type)> sent =
            new List<(CharacterMaster, ItemIndex, ItemIndex, TransformationType)>();

        public static void SendTransformNotification(CharacterMaster master, ItemIndex from, ItemIndex to, TransformationType type) =>
            sent.Add((master, from, to, type));
    }

    public static class CleanseSystem
    {
        /// <summary>The last cleanse's body and flags, in the order given.</summary>
        public static (CharacterBody body, bool[] flags) lastCleanse;

        public static void CleanseBodyServer(CharacterBody body, bool removeDebuffs, bool removeBuffs, bool removeCooldownBuffs,
            bool removeDots, bool removeStun, bool removeNearbyProjectiles) =>
            lastCleanse = (body, new[] { removeDebuffs, removeBuffs, removeCooldownBuffs, removeDots, removeStun, removeNearbyProjectiles });
    }

    public class EquipmentSlot : MonoBehaviour
    {
        public EquipmentLocation activeEquipmentLocation;
        public CharacterBody characterBody => GetComponent<CharacterBody>();
        public Inventory inventory => characterBody ? characterBody.inventory : null;

        public void UpdateInventory() { }
    }

    public class HoldoutZoneController : MonoBehaviour
    {
        public GameObject[] healingNovaGeneratorsByTeam = new GameObject[3];
    }

    public class ScrapperController : MonoBehaviour
    {
        public GameObject interactor;

        /// <summary>Named by the hook's pattern; the host's IL calls it.</summary>
        public void CreateItemTakenOrb(ItemIndex itemIndex) { }
    }

    public class HurtBox : MonoBehaviour
    {
        public HealthComponent healthComponent;
    }

    public struct LayerIndex
    {
        public static LayerIndex entityPrecise;
        public int mask;
    }

    public class SphereSearch
    {
        public Vector3 origin;
        public int mask;
        public float radius;

        /// <summary>
        /// All of these are empty, so GetHurtBoxes leaves dest as it was and a search finds
        /// nothing; the game collects hurt boxes within radius of origin.
        /// </summary>
        public void RefreshCandidates() { }
        public void FilterCandidatesByHurtBoxTeam(TeamMask mask) { }
        public void FilterCandidatesByDistinctHurtBoxEntities() { }
        public void OrderCandidatesByDistance() { }
        public void GetHurtBoxes(List<HurtBox> dest) { }
        public void ClearCandidates() { }
    }

    public static class GlobalEventManager
    {
        /// <summary>A field, not an event, so the host can raise and clear it.</summary>
        public static Action<DamageReport> onServerDamageDealt;
        public static SphereSearch igniteOnKillSphereSearch = new SphereSearch();
        public static List<HurtBox> igniteOnKillHurtBoxBuffer = new List<HurtBox>();

        public static class CommonAssets
        {
            public static GameObject igniteOnKillExplosionEffectPrefab;
        }
    }

    public struct InflictDotInfo
    {
        public GameObject victimObject, attackerObject;
        public DotController.DotIndex dotIndex;
        public DotController.DotIndex? preUpgradeDotIndex;
        public float duration, damageMultiplier;
        public float? totalDamage;
        public uint? maxStacksFromAttacker;
        public HurtBox hitHurtBox;
    }

    /// <summary>Keeps a victim's DOT stacks; one per victim, found by its instance id.</summary>
    public class DotController : MonoBehaviour
    {
        public enum DotIndex { None = -1, Bleed, Burn, Helfire, StrongerBurn }

        public class DotDef
        {
            public float interval = 0.25f;
        }

        public class DotStack
        {
            public DotIndex dotIndex;
            public DotDef dotDef = new DotDef();
            public GameObject attackerObject;
            public float timer, totalDuration, damage;
        }

        public static Dictionary<int, DotController> dotControllerLocator = new Dictionary<int, DotController>();
        public static GameObject DotControllerPrefab;
        public GameObject victimObject;
        public int recordedVictimInstanceId;
        public List<DotStack> dotStackList = new List<DotStack>();

        public static DotController FindDotController(GameObject victim) =>
            dotControllerLocator.TryGetValue(victim.GetInstanceID(), out DotController c) && c ? c : null;

        public static void InflictDot(ref InflictDotInfo info)
        {
            DotController controller = FindDotController(info.victimObject);
            if (!controller)
            {
                controller = new GameObject().AddComponent<DotController>();
                controller.victimObject = info.victimObject;
                controller.recordedVictimInstanceId = info.victimObject.GetInstanceID();
                dotControllerLocator[controller.recordedVictimInstanceId] = controller;
            }
            controller.AddDot(info.attackerObject, info.duration, info.hitHurtBox, info.dotIndex, info.damageMultiplier,
                info.maxStacksFromAttacker, info.totalDamage, info.preUpgradeDotIndex);
        }

        /// <summary>
        /// Stores damageMultiplier as the stack's damage and ignores hitHurtBox,
        /// maxStacksFromAttacker, totalDamage and preUpgradeDotIndex. The game scales DOT damage
        /// from the attacker's stats and caps stacks per attacker.
        /// </summary>
        public void AddDot(GameObject attackerObject, float duration, HurtBox hitHurtBox, DotIndex dotIndex, float damageMultiplier,
            uint? maxStacksFromAttacker, float? totalDamage, DotIndex? preUpgradeDotIndex) =>
            dotStackList.Add(new DotStack { dotIndex = dotIndex, attackerObject = attackerObject, timer = duration, totalDuration = duration, damage = damageMultiplier });

        public void RemoveDotStackAtServer(int index) => dotStackList.RemoveAt(index);
    }
}

namespace RoR2.Items
{
    /// <summary>Handed to a body by CharacterBody.OnInventoryChanged, with body and stack set.</summary>
    public abstract class BaseItemBodyBehavior : MonoBehaviour
    {
        [AttributeUsage(AttributeTargets.Method)]
        public class ItemDefAssociationAttribute : Attribute
        {
            public bool useOnServer = true;
            public bool useOnClient = true;
        }

        internal static CharacterBody earlyAssignmentBody;
        public CharacterBody body;
        public int stack;

        protected void Awake() => body = earlyAssignmentBody;
    }
}

namespace RoR2.Skills
{
    public class SkillDef
    {
        public bool autoHandleLuminousShot;
    }
}

namespace RoR2.Audio
{
    public struct AkEventIdArg
    {
        public uint id;

        public static explicit operator AkEventIdArg(uint id) => new AkEventIdArg { id = id };
    }

    public static class EntitySoundManager
    {
        /// <summary>Sounds played, for the host to see.</summary>
        public static readonly List<uint> played = new List<uint>();

        public static void EmitSoundServer(AkEventIdArg akEventId, GameObject gameObject) => played.Add(akEventId.id);
    }
}

namespace EntityStates
{
    public class EntityState
    {
        public GameObject gameObject;
        public RoR2.CharacterBody characterBody;
    }

    public class GenericCharacterMain : EntityState { }
}

namespace EntityStates.TeleporterHealNovaController
{
    public class TeleporterHealNovaGeneratorMain : EntityState
    {
        /// <summary>The pulse that Pulse spawns: an object with a team filter.</summary>
        public static GameObject pulsePrefab = MakePulsePrefab();
        public float secondsUntilPulseAvailable;

        private static GameObject MakePulsePrefab()
        {
            var prefab = new GameObject();
            prefab.AddComponent<RoR2.TeamFilter>();
            return prefab;
        }

        public void Pulse() => NetworkServer.Spawn(UnityEngine.Object.Instantiate(pulsePrefab));
    }

    public class TeleporterHealNovaPulse : EntityState
    {
        public float radius;
    }
}

namespace EntityStates.Missions.BrotherEncounter
{
    public class BrotherEncounterPhaseBaseState : EntityState { }
    public class BossDeath : EntityState { }
}

namespace EntityStates.MeridianEvent
{
    public class Phase1 : EntityState { }
    public class Phase3 : EntityState { }
}

namespace EntityStates.SolusWing
{
    public class SpawnState : EntityState { }
    public class DeathState : EntityState { }
}

namespace EntityStates.Commando.CommandoWeapon
{
    public class FireShotgunBlast : EntityState { }
}
