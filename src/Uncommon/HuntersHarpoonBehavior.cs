/*
 * Per-body harpoon behavior that grants stacked, decaying KillMoveSpeed buffs, whose count grows
 * with the time since the last trigger. FixedUpdate charges a timer. TryApplyMovespeed turns it
 * into one to three buffs and resets it, then either refreshes the existing buffs or replaces them
 * and plays the activation effect.
 */
using RoR2;
using System;
using UnityEngine;

namespace VanillaItemTweaks.Uncommon
{
    internal class HuntersHarpoonBehavior : CharacterBody.ItemBehavior
    {
        private static Log _logger = new Log("HuntersHarpoonBehavior");
        private const int HUNTERS_HARPOON_COOLDOWN = 3;
        private const float HUNTERS_HARPOON_DURATION = 3f;
        private float _timer = 0f;

        void OnDisable()
        {
            body.ClearTimedBuffs(DLC1Content.Buffs.KillMoveSpeed);
        }

        public void TryApplyMovespeed()
        {
            // Whole seconds charged, clamped to 1..3: a timer of 0.4 gives 1, 2.7 gives 2, and
            // anything from 3 up gives 3.
            int buffCount = Math.Clamp((int)Math.Truncate(_timer), 1, 3);
            _logger.LogDebug($"BuffCount: {buffCount}");
            _timer = 0f;
            if (buffCount <= 0)
            {
                return;
            }

            int buffsPresent = body.GetBuffCount(DLC1Content.Buffs.KillMoveSpeed);
            if (buffCount == buffsPresent)
            {
                // Pseudo-stacking by refreshing duration time
                // CharacterBody doesn't have a RefreshBuff, which would feel more natural
                for (int i = 0; i < body.timedBuffs.Count; i++)
                {
                    CharacterBody.TimedBuff timedBuff = body.timedBuffs[i];
                    if (timedBuff.buffIndex == DLC1Content.Buffs.KillMoveSpeed.buffIndex)
                    {
                        timedBuff.timer = timedBuff.totalDuration;
                    }
                }
            }
            else if (buffCount > buffsPresent)
            {
                body.ClearTimedBuffs(DLC1Content.Buffs.KillMoveSpeed);
                for (int i = 0; i < buffCount; i++)
                {
                    // Each further buff lasts 0.75 times the previous one; with one item the buffs
                    // last 2, 1.5 and 1.125 seconds, so the speed fades step by step.
                    body?.AddTimedBuff(DLC1Content.Buffs.KillMoveSpeed, 2f * stack * (float)Math.Pow(0.75, i));
                }

                EffectData effectData = new EffectData
                {
                    origin = body.corePosition
                };
                CharacterMotor characterMotor = body.characterMotor;
                bool rotationSet = false;
                // The effect faces the move direction while moving, and otherwise faces along the
                // body's rotation.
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
        }

        void FixedUpdate()
        {
            // Charging stops once the timer reaches the cap, so it overshoots by at most one step.
            if (_timer < HUNTERS_HARPOON_COOLDOWN)
            {
                _timer += Time.deltaTime;
            }
        }
    }
}
