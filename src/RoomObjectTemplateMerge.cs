/*
 * Copies template values into a room object wherever the object leaves a field at its default,
 * changing the target in place. Each field is checked on its own: strings count as unset when null
 * or empty, references when null, booleans when false, and perceptionRadius when zero. As a result
 * a template can switch a flag on, but an instance cannot switch it back off, and an instance
 * cannot keep a radius of zero over a nonzero template. Arrays and collections are assigned by
 * reference, so afterwards instance and template share them and editing one edits the other.
 */
using Syretec;

/// <summary>
/// Fills missing fields on a room object from a reusable template (prefab, actions, etc.).
/// </summary>
public static class RoomObjectTemplateMerge
{
    /// <summary>
    /// Returns without changes if either argument is null.
    /// </summary>
    public static void Apply(RoomObject target, RoomObject template)
    {
        if (target == null || template == null)
        {
            return;
        }

        if (string.IsNullOrEmpty(target.type))
        {
            target.type = template.type;
        }

        if (string.IsNullOrEmpty(target.prefab))
        {
            target.prefab = template.prefab;
        }

        if (target.visualVariants == null)
        {
            target.visualVariants = template.visualVariants;
        }

        if (string.IsNullOrEmpty(target.characterId))
        {
            target.characterId = template.characterId;
        }

        if (target.size == null)
        {
            target.size = template.size;
        }

        if (string.IsNullOrEmpty(target.facing))
        {
            target.facing = template.facing;
        }

        if (string.IsNullOrEmpty(target.dialogueId))
        {
            target.dialogueId = template.dialogueId;
        }

        if (string.IsNullOrEmpty(target.leadsTo))
        {
            target.leadsTo = template.leadsTo;
        }

        if (string.IsNullOrEmpty(target.doorColor))
        {
            target.doorColor = template.doorColor;
        }

        if (string.IsNullOrEmpty(target.destroyActionId))
        {
            target.destroyActionId = template.destroyActionId;
        }

        // For example, a template with destructible true and an instance with destructible false
        // leaves the instance destructible.
        if (!target.destructible)
        {
            target.destructible = template.destructible;
        }

        if (!target.enterable)
        {
            target.enterable = template.enterable;
        }

        if (!target.locked)
        {
            target.locked = template.locked;
        }

        if (!target.sealLocked)
        {
            target.sealLocked = template.sealLocked;
        }

        if (!target.hidden)
        {
            target.hidden = template.hidden;
        }

        // Zero is read as not set, so an explicit zero on the instance is replaced.
        if (target.perceptionRadius == 0)
        {
            target.perceptionRadius = template.perceptionRadius;
        }

        // Turning this on matters for the items fallback below, since the state factory only
        // builds an inventory when hasInventory is true.
        if (!target.hasInventory)
        {
            target.hasInventory = template.hasInventory;
        }

        // Merchants and containers flag additively — a template authored
        // as a merchant or container promotes any instance that doesn't
        // already declare itself the same.
        if (!target.merchant)
        {
            target.merchant = template.merchant;
        }
        if (!target.container)
        {
            target.container = template.container;
        }
        if (string.IsNullOrEmpty(target.containerKind))
        {
            target.containerKind = template.containerKind;
        }
        if (string.IsNullOrEmpty(target.guardedBy))
        {
            target.guardedBy = template.guardedBy;
        }

        if (target.revealCheck == null)
        {
            target.revealCheck = template.revealCheck;
        }

        // Only a null list falls back; an empty but non-null list is kept, which for a pickup
        // later gets the implicit pickup action.
        if (target.actions == null)
        {
            target.actions = template.actions;
        }

        if (target.baseStats == null)
        {
            target.baseStats = template.baseStats;
        }

        if (target.drops == null)
        {
            target.drops = template.drops;
        }

        if (target.onStep == null)
        {
            target.onStep = template.onStep;
        }

        if (target.items == null)
        {
            target.items = template.items;
        }
    }
}
