/*
 * Unity component attached to a victim's body that applies the Death Mark buff itself. It marks
 * the body right away while it is entangled. It also marks it after it has carried one of a set of
 * slowing debuffs for a build-up time without already being marked. The buff length scales with
 * the highest item count reported through TryUpdateCount.
 */
using RoR2;
using System.Collections.Generic;
using UnityEngine;

namespace VanillaItemTweaks.Uncommon
{
    internal class DeathMarkBehavior : MonoBehaviour
    {
        private CharacterBody _victimBody;
        private float _timer = 0f;
        private float _slowBuildUpSeconds = 4f;
        private int _deathMarkCount = 1;

        public void SetBuildUpSeconds(float buildupSeconds)
        {
            _slowBuildUpSeconds = buildupSeconds;
        }

        private void OnEnable()
        {
            _victimBody = GetComponent<CharacterBody>();
        }

        public void ApplyMark()
        {
            // Duration is the rework's base duration times the count, so 4 seconds at count 2
            // gives 8 seconds. The build-up timer restarts.
            _victimBody.AddTimedBuff(RoR2Content.Buffs.DeathMark, DeathMarkRework._duration * _deathMarkCount);
            _timer = 0f;
        }

        public void TryUpdateCount(int count)
        {
            // Only raises the count, so a lower report never shortens later marks.
            if (count > _deathMarkCount)
            {
                _deathMarkCount = count;
            }
        }

        private bool IsSlowed()
        {
            HashSet<BuffIndex> ratedDebuffs = new HashSet<BuffIndex>
            {
                RoR2Content.Buffs.Slow80.buffIndex,
                RoR2Content.Buffs.Slow50.buffIndex,
                RoR2Content.Buffs.Slow60.buffIndex,
                RoR2Content.Buffs.Cripple.buffIndex,
                RoR2Content.Buffs.BeetleJuice.buffIndex,
                RoR2Content.Buffs.ClayGoo.buffIndex,
                RoR2Content.Buffs.Weak.buffIndex
            };
            foreach (CharacterBody.TimedBuff buff in _victimBody.timedBuffs)
            {
                if (ratedDebuffs.Contains(buff.buffIndex))
                {
                    return true;
                }
            }
            return false;
        }

        private void FixedUpdate()
        {
            // entangled is a hard CC
            if (_victimBody.HasBuff(RoR2Content.Buffs.Entangle))
            {
                ApplyMark();
            }
            else if (!_victimBody.HasBuff(RoR2Content.Buffs.DeathMark) && IsSlowed())
            {
                // The timer is not reset when the slow ends, so separate slowed periods add up
                // toward the build-up time.
                _timer += Time.deltaTime;
                if (_timer >= _slowBuildUpSeconds)
                {
                    ApplyMark();
                }
            }
        }
    }
}
