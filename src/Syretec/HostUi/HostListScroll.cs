using DG.Tweening;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;

namespace Syretec.HostUi
{
    /// <summary>
    /// Keep the focused row in view, glide to it, and show that rows lie out of reach. Attach to the ScrollRect.
    /// </summary>
    [ RequireComponent( typeof( ScrollRect ) ) ]
    public sealed class HostListScroll : MonoBehaviour, IHostMotion
    {
        private const float Glide = 0.18f;

        [ SerializeField, Tooltip( "Her ink arrow pointing up, shown while rows are hidden above." ) ] private Graphic moreAbove;
        [ SerializeField, Tooltip( "Her ink arrow pointing down, shown while rows are hidden below." ) ] private Graphic moreBelow;

        private ScrollRect scroll;
        private TMP_Dropdown owner;
        private bool ownerResolved;
        private GameObject followed;
        private float from, to;
        private float startedAt = float.NegativeInfinity;
        private readonly Vector3[] corners = new Vector3[ 4 ];

        /// <summary>A new list may put a row the old scroll position hides under the reader's hand.</summary>
        private void OnEnable() {
            followed = null;
            startedAt = float.NegativeInfinity;
        }

        /// <summary>End the glide on its target: a frame captured one tick into it holds the list between two rows.</summary>
        public void Settle() {
            if( scroll == null || scroll.content == null || float.IsNegativeInfinity( startedAt ) ) return;
            Set( to );
            startedAt = float.NegativeInfinity;
        }

        private void LateUpdate() {
            //  A dropdown that counts itself expanded while its list is not shown is reset by toggling it.
            if( !ownerResolved ) {
                ownerResolved = true;
                // Looks from the parent up so a dropdown on this object itself is not taken as its
                // owner; resolved once for this component's life.
                owner = transform.parent != null ? transform.parent.GetComponentInParent<TMP_Dropdown>() : null;
            }
            // Toggling the dropdown off and on resets its expanded state; the rest of this frame
            // is skipped.
            if( owner != null && owner.IsExpanded && !Shows( owner ) ) {
                owner.enabled = false;
                owner.enabled = true;
                return;
            }
            if( scroll == null ) scroll = GetComponent<ScrollRect>();
            var content = scroll.content;
            var viewport = scroll.viewport != null ? scroll.viewport : (RectTransform) transform;
            if( content == null ) return;
            // The scroll range is zero when the content fits, so the clamp pins the target to the
            // top.
            var range = Mathf.Max( 0f, content.rect.height - viewport.rect.height );
            var selected = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;

            // Only a new selection inside this list starts a glide; one already followed does not
            // glide again if the player scrolls away.
            if( selected != null && selected != followed && selected.transform.IsChildOf( content ) ) {
                followed = selected;
                var now = content.anchoredPosition.y;
                var target = Mathf.Clamp( TargetFor( (RectTransform) selected.transform, viewport, now ), 0f, range );
                if( !Mathf.Approximately( target, content.anchoredPosition.y ) ) {
                    from = content.anchoredPosition.y;
                    to = target;
                    // With motion off the content jumps straight to the row and no glide runs.
                    startedAt = HostUiMotion.Enabled ? Time.unscaledTime : float.NegativeInfinity;
                    if( !HostUiMotion.Enabled ) Set( target );
                }
            }

            if( !float.IsNegativeInfinity( startedAt ) ) {
                var normalized = Mathf.Clamp01( (Time.unscaledTime - startedAt) / Glide );
                // Eased out cubically over 0.18 seconds, so the list moves fast at first and
                // settles onto the row.
                Set( Mathf.Lerp( from, to, DOVirtual.EasedValue( 0f, 1f, normalized, Ease.OutCubic ) ) );
                if( normalized >= 1f ) startedAt = float.NegativeInfinity;
            }

            var position = content.anchoredPosition.y;
            // A half-pixel tolerance keeps the arrows from flickering on rounding at either end.
            Show( moreAbove, position > 0.5f );
            Show( moreBelow, position < range - 0.5f );
        }

        private float TargetFor( RectTransform row, RectTransform viewport, float at ) {
            row.GetWorldCorners( corners );
            // Corner 1 is the row's top-left and corner 0 its bottom-left, taken in viewport space
            // to compare with its bounds.
            var low = viewport.InverseTransformPoint( corners[ 1 ] ).y;
            var high = viewport.InverseTransformPoint( corners[ 0 ] ).y;
            var bounds = viewport.rect;
            // A row above the view moves the content down by the overshoot; a row below moves it
            // up; a row in view leaves the position as is.
            if( low > bounds.yMax ) return at - (low - bounds.yMax);
            if( high < bounds.yMin ) return at + (bounds.yMin - high);
            return at;
        }

        /// <summary>Move the content without the ScrollRect adding inertia back on top of her glide.</summary>
        private void Set( float y ) {
            var content = scroll.content;
            scroll.velocity = Vector2.zero;
            content.anchoredPosition = new Vector2( content.anchoredPosition.x, y );
        }

        /// <summary>Whether a component's row is actually drawn: its canvas is live and its canvas groups leave it visible.</summary>
        public static bool Shows( Component row ) {
            var canvas = row.GetComponentInParent<Canvas>();
            if( canvas == null || !canvas.isActiveAndEnabled ) return false;
            if( canvas.rootCanvas != null && !canvas.rootCanvas.enabled ) return false;

            float alpha = 1f;
            for( var t = row.transform; t != null; t = t.parent ) {
                var group = t.GetComponent<CanvasGroup>();
                // Disabled canvas groups are skipped, as Unity UI ignores them.
                if( group == null || !group.enabled ) continue;
                alpha *= group.alpha;
                if( group.ignoreParentGroups ) break;
            }
            return alpha > 0.01f;
        }

        private static void Show( Graphic cue, bool shown ) {
            if( cue != null && cue.enabled != shown ) cue.enabled = shown;
        }
    }
}
