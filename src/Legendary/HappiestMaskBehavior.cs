/*
 * Server-side component attached to Happiest Mask holders while the rework is enabled. It tracks
 * the body's ghost and zeroes that ghost's health when disabled.
 */
using RoR2.Items;
using RoR2;
using UnityEngine;

namespace VanillaItemTweaks.Legendary
{
    class HappiestMaskBehavior : BaseItemBodyBehavior
    {
        public static bool _configEnabled;

        [ItemDefAssociation(useOnServer = true, useOnClient = false)]
        private static ItemDef GetItemDef() => _configEnabled ? RoR2Content.Items.GhostOnKill : null;

        private CharacterBody _ghost;

        private void OnDisable()
        {
            if(_ghost && _ghost.healthComponent != null)
            {
                _ghost.healthComponent.health = 0;
            }
        }

        public bool HasGhost()
        {
            // Returns false once the stored ghost is destroyed, through Unity's object-to-bool
            // conversion.
            return (bool)_ghost;
        }

        public void SetGhost(CharacterBody newGhost)
        {
            _ghost = newGhost;
        }
    }
}
