using System;
using System.Collections.Generic;
using Spine;
using UnityEngine;

/// <summary>
/// Tints a character's Spine outline slots — the inked-line colour.
///
/// Resolves the outline slots from the controller's skeleton by scanning for slots whose name
/// contains "OUTLINE" (case-insensitive). It re-applies on SkinApplied, so a colour survives
/// a costume swap.
/// </summary>
public class SpineCharacterOutline
{
    const string OutlineSlotNameToken = "OUTLINE";

    readonly SpineUIAnimationController controller;
    readonly SpineUISkinApplicator skinApplicator;

    List<Slot> outlineSlots;   // cached; invalidated when the skeleton instance changes
    Skeleton scannedSkeleton;

    /// <summary>
    /// Kept so Reapply can restore the last colour after a skin swap. Clear stores transparent
    /// rather than restoring the art's original colour.
    /// </summary>
    Color currentColor = Color.clear; // alpha 0 = effect off

    public SpineCharacterOutline(SpineUIAnimationController controller, SpineUISkinApplicator skinApplicator)
    {
        this.controller = controller;
        this.skinApplicator = skinApplicator;

        if (this.skinApplicator != null)
            this.skinApplicator.SkinApplied += Reapply;
    }

    public void Dispose()
    {
        if (skinApplicator != null)
            skinApplicator.SkinApplied -= Reapply;
    }

    /// <summary>
    /// The colour is stored before the controller check, so a later Reapply still uses it.
    /// </summary>
    public void Set(Color color)
    {
        currentColor = color;
        if (controller == null)
        {
            Debug.LogWarning("[SpineCharacterOutline] Set called on a representation that has no spineUIAnimationController.");
            return;
        }
        Apply();
    }

    public void Clear()
    {
        Set(Color.clear);
    }

    void Reapply()
    {
        Apply();
    }

    void Apply()
    {
        List<Slot> slots;
        if (!TryGetOutlineSlots(out slots))
            return;

        foreach (Slot slot in slots)
        {
            slot.R = currentColor.r;
            slot.G = currentColor.g;
            slot.B = currentColor.b;
            slot.A = currentColor.a;
            if (slot.HasSecondColor)  // art sets Dark Color
            {
                slot.R2 = currentColor.r;
                slot.G2 = currentColor.g;
                slot.B2 = currentColor.b;
            }
        }
    }

    bool TryGetOutlineSlots(out List<Slot> slots)
    {
        slots = null;

        if (controller == null || controller.skeletonGraphic == null)
            return false;

        Skeleton skeleton = controller.skeletonGraphic.Skeleton;
        if (skeleton == null)
            return false;

        // Rescans only when the Skeleton instance changes. A skin change on the same instance
        // keeps the cached slot list.
        if (outlineSlots == null || scannedSkeleton != skeleton)
        {
            scannedSkeleton = skeleton;
            outlineSlots = new List<Slot>();
            foreach (Slot slot in skeleton.Slots)
            {
                if (slot.Data.Name.IndexOf(OutlineSlotNameToken, StringComparison.OrdinalIgnoreCase) >= 0)
                    outlineSlots.Add(slot);
            }
        }

        slots = outlineSlots;
        // No matching slots makes Apply a no-op.
        return slots.Count > 0;
    }
}
