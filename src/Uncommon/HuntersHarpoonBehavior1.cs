/*
 * Server-side harpoon behavior that grants decaying KillMoveSpeed buffs when its body activates a
 * qualifying skill. OnEnable and OnDisable pair the subscription to the body's server skill event,
 * and disabling also strips the buffs. The stack count and duration are read from
 * HuntersHarpoonRework1.
 */
using RoR2;
using RoR2.Items;
using System;
using UnityEngine;
using UnityEngine.Networking;

namespace VanillaItemTweaks.Uncommon
{
    internal class HuntersHarpoonBehavior1 : BaseItemBodyBehavior
    {
        private static Log _logger = new Log("HuntersHarpoonBehavior1");
        public static bool _configEnabled = false;
        [BaseItemBodyBehavior.ItemDefAssociation(useOnClient = false, useOnServer = true)]
        private static ItemDef GetItemDef() => _configEnabled ? DLC1Content.Items.MoveSpeedOnKill : null;

        void OnEnable()
        {
            if (!body)
            {
                return;
            }
            body.onSkillActivatedServer += new Action<GenericSkill>(OnSkillActivated);
        }

        void OnDisable()
        {
            if (!body)
            {
                return;
            }

            // A new delegate over the same instance method compares equal, so this removes the
            // handler that OnEnable added.
            body.onSkillActivatedServer -= new Action<GenericSkill>(OnSkillActivated);
            body.ClearTimedBuffs(DLC1Content.Buffs.KillMoveSpeed);
        }

        public void TryApplyMovespeed()
        {
            body.ClearTimedBuffs(DLC1Content.Buffs.KillMoveSpeed);

            // Clearing first means each activation restarts the stack. With 3 stacks, a duration
            // of 2 and one item, the buffs last 2, 1.5 and 1.125 seconds.
            for (int i = 0; i < HuntersHarpoonRework1._buffStacks; i++)
            {
                body?.AddTimedBuff(DLC1Content.Buffs.KillMoveSpeed, HuntersHarpoonRework1._speedDuration * stack * (float)Math.Pow(0.75, i));
            }

            // Nice flashy effect
            EffectData effectData = new EffectData
            {
                origin = body.corePosition
            };
            CharacterMotor characterMotor = body.characterMotor;
            bool rotationSet = false;
            if (characterMotor)
            {
                Vector3 moveDirection = characterMotor.moveDirection;
                if (moveDirection != Vector3.zero)
                {
                    effectData.rotation = Util.QuaternionSafeLookRotation(moveDirection);
                    rotationSet = true;
                }
            }
            if (!rotationSet)
                effectData.rotation = body.transform.rotation;
            EffectManager.SpawnEffect(LegacyResourcesAPI.Load<GameObject>("Prefabs/Effects/MoveSpeedOnKillActivate"), effectData, transmit: true);
        }

        // Scan skillActivated to avoid patching SetLuminousShot
        private void OnSkillActivated(GenericSkill skill)
        {
            if (!NetworkServer.active)
            {
                return;
            }

            // Patch to Railgunner twin shot
            if (body.bodyIndex == BodyCatalog.SpecialCases.RailGunner())
            {
                // Railgunner qualifies only on its primary skill and only while
                // canAddIncrasePrimaryDamage is set. Any other body needs its secondary skill plus
                // either flag.
                if (body.skillLocator.primary != skill || !body.canAddIncrasePrimaryDamage)
                {
                    return;
                }
            }
            else if (!(skill.skillDef.autoHandleLuminousShot || body.canAddIncrasePrimaryDamage) || body.skillLocator.secondary != skill)
            {
                return;
            }

            TryApplyMovespeed();
        }
    }
}
