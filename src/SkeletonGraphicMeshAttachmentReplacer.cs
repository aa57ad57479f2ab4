/*
 * Swaps the mesh attachment in one slot of a SkeletonGraphic for a copy that samples a whole
 * Texture2D. ApplyReplacement checks its inputs in order and returns false with a warning at the
 * first that fails. It then builds an atlas region covering the full texture, clones the mesh
 * attachment remapped to that region, assigns the clone to the slot and refreshes the rig.
 */
using Spine;
using Spine.Unity;
using Spine.Unity.AttachmentTools;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Replaces a mesh attachment on a SkeletonGraphic with an arbitrary Texture2D.
///
/// Usage:
/// 1. Attach this component to a GameObject.
/// 2. Assign the target SkeletonGraphic and slot/attachment name.
/// 3. Call ApplyReplacement with a loaded replacement Texture2D instance.
/// </summary>
[RequireComponent(typeof(SkeletonGraphic))]
public class SkeletonGraphicMeshAttachmentReplacer : MonoBehaviour
{
    /// <summary>
    /// When this reference is unassigned, OnValidate fills it from this object or a parent.
    /// </summary>
    [Header("Target")]
    public SkeletonGraphic targetSkeletonGraphic;

    [Tooltip("Slot that contains the mesh attachment to replace.")]
    [SpineSlot(dataField = "targetSkeletonGraphic")]
    public string slotName;

    /// <summary>
    /// An empty name, or a name that resolves to no MeshAttachment, falls back to the slot's
    /// current attachment.
    /// </summary>
    [Tooltip("Mesh attachment name in the slot. Leave empty to use the slot's current attachment.")]
    public string attachmentName;

    /// <summary>
    /// Unity calls this in the editor. It only fills an empty reference and never overwrites one
    /// that is already assigned.
    /// </summary>
    private void OnValidate()
    {
        if (targetSkeletonGraphic == null)
            targetSkeletonGraphic = GetComponent<SkeletonGraphic>();

        if (targetSkeletonGraphic == null)
            targetSkeletonGraphic = GetComponentInParent<SkeletonGraphic>();
    }

    /// <returns>True if a mesh attachment was found and replaced.</returns>
    public bool ApplyReplacement(Texture2D texture)
    {
        if (texture == null)
        {
            Debug.LogWarning("[SkeletonGraphicMeshAttachmentReplacer] Missing replacement texture.", this);
            return false;
        }

        if (targetSkeletonGraphic == null)
        {
            Debug.LogWarning("[SkeletonGraphicMeshAttachmentReplacer] Missing target SkeletonGraphic.", this);
            return false;
        }

        // Skeleton is null until the rig has initialized, so a call made too early fails here.
        Skeleton skeleton = targetSkeletonGraphic.Skeleton;
        if (skeleton == null)
        {
            Debug.LogWarning("[SkeletonGraphicMeshAttachmentReplacer] Skeleton not initialized yet.", this);
            return false;
        }

        if (string.IsNullOrWhiteSpace(slotName))
        {
            Debug.LogWarning("[SkeletonGraphicMeshAttachmentReplacer] Slot name is required.", this);
            return false;
        }

        Slot slot = skeleton.FindSlot(slotName);
        if (slot == null)
        {
            Debug.LogWarning($"[SkeletonGraphicMeshAttachmentReplacer] Slot not found: {slotName}", this);
            return false;
        }

        MeshAttachment meshAttachment = null;

        // The lookup by name goes through the skeleton's skins. A match of any other attachment
        // type becomes null through the as cast.
        if (!string.IsNullOrWhiteSpace(attachmentName))
            meshAttachment = skeleton.GetAttachment(slotName, attachmentName) as MeshAttachment;

        if (meshAttachment == null)
            meshAttachment = slot.Attachment as MeshAttachment;

        if (meshAttachment == null)
        {
            Debug.LogWarning("[SkeletonGraphicMeshAttachmentReplacer] No MeshAttachment found on the slot.", this);
            return false;
        }

        // The own material is preferred, and materialForRendering is used when it is null.
        Material sourceMaterial =
            targetSkeletonGraphic.material != null
                ? targetSkeletonGraphic.material
                : targetSkeletonGraphic.materialForRendering;

        AtlasRegion region = texture.ToAtlasRegion(sourceMaterial);
        // These assignments make the region cover the whole texture from its corner, with no
        // packing offset and an original size equal to its size. The remapped UVs therefore span
        // the full image.
        region.offsetX = 0f;
        region.offsetY = 0f;
        region.x = 0;
        region.y = 0;
        region.originalWidth = region.width;
        region.originalHeight = region.height;

        Attachment replacement =
            AttachmentCloneExtensions.GetRemappedClone(meshAttachment, region, true);

        // Only the slot's current attachment changes, and the skin keeps the original. Anything
        // that later sets this slot's attachment will replace the clone.
        slot.Attachment = replacement;
        // A zero delta applies the new attachment without advancing animation time.
        targetSkeletonGraphic.Update(0f);
        return true;
    }
}
