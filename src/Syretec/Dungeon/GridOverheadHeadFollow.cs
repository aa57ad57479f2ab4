/*
 * Once per late frame, reads the head bone of the character's Spine UI skeleton, measures its
 * height in the space of the overhead panel's parent, smooths it through a filter and passes it to
 * the panel as an offset. When no height can be read, the offset drops to zero and the filter is
 * cleared. The cached skeleton and head bone are looked up again whenever the graphic holds a
 * different skeleton instance.
 */
using Spine;
using Spine.Unity;
using UnityEngine;
using Skeleton = Spine.Skeleton;

namespace Syretec.Dungeon
{
    /// Moves the overhead panel with the head height of a Spine character.
    [RequireComponent(typeof(GridCharacterVisual))]
    public sealed class GridOverheadHeadFollow : MonoBehaviour
    {
        private GridCharacterVisual visual;
        private Skeleton skeleton;
        private Bone head;
        /// <summary>
        /// Smoothing state; assigning default clears it.
        /// </summary>
        private HeadFollowFilter filter;

        private void Awake() => visual = GetComponent<GridCharacterVisual>();

        private void LateUpdate()
        {
            var panel = visual.OverheadPanel;
            if (panel == null) return;
            // The panel's parent is the measuring plane, so the offset is in the space the panel
            // is placed in.
            if (TryHeadHeight(panel.transform.parent, out var height))
                panel.SetHeadFollowOffset(filter.Step(height, Time.deltaTime));
            else Rest(panel);
        }

        private void OnDisable()
        {
            if (visual != null && visual.OverheadPanel != null) Rest(visual.OverheadPanel);
        }

        private void Rest(GridCharacterOverheadPanel panel)
        {
            panel.SetHeadFollowOffset(0f);
            // Cleared so the next reading starts fresh instead of blending from an old height.
            filter = default;
        }

        private bool TryHeadHeight(Transform plane, out float height)
        {
            height = 0f;
            var spine = visual.Representation as SpineUICharacterRepresentation;
            var graphic = spine != null && spine.spineUIAnimationController != null
                ? spine.spineUIAnimationController.skeletonGraphic : null;
            if (graphic == null || graphic.Skeleton == null || plane == null)
                return false;

            // Compared by reference: a new skeleton instance makes the cached head bone stale, so
            // both are refreshed together with the filter.
            if (graphic.Skeleton != skeleton)
            {
                skeleton = graphic.Skeleton;
                head = SpineHeadBone.Find(skeleton);
                filter = default;
            }
            // An unposed head makes this frame fall back to resting the panel.
            if (!SpineHeadBone.IsPosed(head))
                return false;

            // Measure the head along the up axis of the panel's parent plane.
            var headLocal = head.GetWorldPosition(graphic.transform, graphic.MeshScale, graphic.MeshOffset);
            // The bone's world position is taken into the plane's local space; its y is the height
            // used.
            height = plane.InverseTransformPoint(headLocal).y;
            return true;
        }
    }
}
