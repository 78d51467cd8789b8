/*
 * A server-side component on each body that holds Happiest Mask while the rework is enabled. It
 * remembers the single ghost that body spawned and sets that ghost's health to 0 when the
 * component is disabled.
 */
using RoR2;
using RoR2.Items;
using UnityEngine;

namespace VanillaItemTweaks.Legendary;

internal class HappiestMaskBehavior : BaseItemBodyBehavior
{
    public static bool _configEnabled = false;
    private CharacterBody _ghost = null;

    [ItemDefAssociation(useOnServer = true, useOnClient = false)]
    private static ItemDef GetItemDef() => _configEnabled ? RoR2Content.Items.GhostOnKill : null;

    private void OnDisable()
    {
        // Unity's overloaded bool check also treats a destroyed ghost object as absent.
        if(_ghost && _ghost.healthComponent != null)
        {
            _ghost.healthComponent.health = 0;
        }
    }

    public bool HasGhost()
    {
        return _ghost != null;
    }

    public void SetGhost(CharacterBody newGhost)
    {
        _ghost = newGhost;
    }
}
