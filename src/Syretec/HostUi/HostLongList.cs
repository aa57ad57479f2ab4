using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace Syretec.HostUi
{
    /// <summary>
    /// Decide a long list's own width: its widest label plus both sides of page, measured through the styled label.
    /// Re-measures whenever the number of rows changes, hangs the saved mark on the current value's row, and sets
    /// once how far the page reaches past the list. Attach to the ScrollRect.
    /// </summary>
    [ RequireComponent( typeof( ScrollRect ) ) ]
    [ DisallowMultipleComponent ]
    public sealed class HostLongList : MonoBehaviour
    {
        [ SerializeField, Tooltip( "Clear page either side of the widest row's label (reference px): the saved mark's room at a row's left, mirrored right." ), Min( 0f ) ] private float labelMargin = 56f;
        [ SerializeField, Tooltip( "The list's rect beyond its rows either side (the viewport's inset, reference px)." ), Min( 0f ) ] private float rowInset = 28f;
        [ SerializeField, Tooltip( "The narrowest the page gets (reference px): her corner hatching and the more-arrows keep their room." ), Min( 0f ) ] private float minWidth = 260f;
        [ SerializeField, Tooltip( "The saved-item mark (a SavedMark in the rows' content), hung on the current value's row." ) ] private HostSavedMark savedMark;

        [ SerializeField, Tooltip( "Her page behind the rows: its reach past the list above and below is set here." ) ] private RectTransform paper;
        [ SerializeField, Tooltip( "How far the page reaches past the list above and below while the rows scroll (reference px): her more-arrows' room." ), Min( 0f ) ] private float scrollingReach = 62f;
        [ SerializeField, Tooltip( "How far the page reaches past the list above and below when every row fits (reference px): no more-arrows, the focused row's plate and spark and the saved mark still on the paper." ), Min( 0f ) ] private float fittedReach = 36f;

        private ScrollRect scroll;
        private int fitted = -1;
        private bool reached;
        private Vector2 shifted;

        /// <summary>The width a long list wears: its widest label plus both sides of page, never below the narrow one.</summary>
        public static float WidthFor( float widestLabel, float labelMargin, float rowInset, float minWidth )
            => Mathf.Max( minWidth, widestLabel + 2f * labelMargin + 2f * rowInset );

        /// <summary>Force a fit, so changing a list re-measures instead of holding the last one.</summary>
        private void OnEnable() {
            fitted = -1;
            reached = false;
        }

        private void LateUpdate() {
            if( scroll == null ) scroll = GetComponent<ScrollRect>();
            var content = scroll.content;
            if( content == null ) return;
            var toggles = content.GetComponentsInChildren<Toggle>( false );
            // Fits only when the row count changes, so an empty list or an unchanged one costs one
            // lookup per frame.
            if( toggles.Length == 0 || toggles.Length == fitted ) return;
            fitted = toggles.Length;

            var widest = 0f;
            Toggle chosen = null;
            foreach( var toggle in toggles ) {
                var text = toggle.GetComponentInChildren<TMP_Text>();
                if( text != null ) {
                    var caption = text.GetComponent<HostUiText>();
                    // The styled caption is refreshed first so the measurement sees its final text
                    // and style.
                    if( caption != null ) caption.Refresh();
                    widest = Mathf.Max( widest, text.GetPreferredValues( text.text ).x );
                }
                if( toggle.isOn ) chosen = toggle;
            }
            var list = (RectTransform) transform;
            list.SetSizeWithCurrentAnchors( RectTransform.Axis.Horizontal, WidthFor( widest, labelMargin, rowInset, minWidth ) );
            Reach( list, content );

            if( savedMark == null ) return;
            //  Last in the scroller, so she stands on top of every row's plate and the spark's wash wherever the list is.
            savedMark.transform.SetAsLastSibling();
            // The mark hangs on the last toggle found on; with none on it is given no row.
            savedMark.Mark( chosen != null ? (RectTransform) chosen.transform : null, false );
        }

        /// <summary>Extend the paper past the list: more when rows scroll behind her more-arrows, less when all are in view.</summary>
        private void Reach( RectTransform list, RectTransform content ) {
            // The reach is set once per enable, from the first fitted row count.
            if( paper == null || reached ) return;
            reached = true;
            var amount = content.rect.height > list.rect.height + 0.5f ? scrollingReach : fittedReach;
            paper.offsetMin = new Vector2( paper.offsetMin.x, -amount );
            paper.offsetMax = new Vector2( paper.offsetMax.x, amount );

            //  Shift the list by the difference between the scrolling reach and the one it wears, towards its pivot side.
            var shift = scrollingReach - amount;
            // With the default reaches a fitted list moves 26 units back towards its pivot side,
            // keeping its outer edge where the scrolling reach would put it.
            var offset = new Vector2( 0f, list.pivot.y > 0.5f ? shift : -shift );
            list.anchoredPosition += offset - shifted;
            shifted = offset;
        }
    }
}
