/*
 * Sends repeated healing pulses at a stored position while the component is enabled. OnEnable
 * creates and network-spawns an empty holder object and resets the timer. FixedUpdate counts time
 * and calls Pulse each time the timer passes LeptonDaisyRework._cooldown. On the server, Pulse
 * spawns the healing nova prefab when any player-team member holds TPHealingNova. SetPos must be
 * called first, or pulses appear at the zero vector. OnDisable destroys the holder.
 */
using RoR2;
using BepInEx;
using BepInEx.Configuration;
using R2API;
using UnityEngine;
using UnityEngine.Networking;
using EntityStates.TeleporterHealNovaController;

namespace VanillaItemTweaks.Uncommon
{
    internal class LeptonDaisyBehavior : MonoBehaviour
    {
        float _timer = 0;

        private GameObject _obj;

        // this is supposed to be the arena center but this works likely
        private Vector3 _arenaPosition;
        private static readonly Log _logger = new Log("LeptonDaisyBehavior");

        public void SetPos(Vector3 pos)
        {
            _arenaPosition = pos;
        }

        private void OnDestroy()
        {
            
        }

        private void OnDisable()
        {
            // Pulses are parented to _obj, so destroying it also removes any pulses still alive.
            GameObject.Destroy(_obj);
        }

        private void OnEnable()
        {
            _obj = new GameObject();
            NetworkServer.Spawn(_obj);
            _timer = 0;
        }

        // basically copying PulseServer
        private void Pulse()
        {
            if (!NetworkServer.active)
            {
                return;
            }
            if (Util.GetItemCountForTeam(TeamIndex.Player, RoR2Content.Items.TPHealingNova.itemIndex, false, false) > 0)
            {
                // The pulse is placed at the arena position with the holder's rotation and
                // parented to the holder.
                GameObject pulse = GameObject.Instantiate<GameObject>(TeleporterHealNovaGeneratorMain.pulsePrefab, _arenaPosition, _obj.transform.rotation, _obj.transform);
                pulse.GetComponent<TeamFilter>().teamIndex = TeamIndex.Player;
                NetworkServer.Spawn(pulse);
            }
        }

        private void FixedUpdate()
        {
            // this timer logic is used in TeleporterHealNovaController
            this._timer += Time.deltaTime;
            if (this._timer > LeptonDaisyRework._cooldown)
            {
                this._timer = 0f;
                this.Pulse();
            }
        }

    }
}
