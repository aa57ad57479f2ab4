/*
 * Marks a UI control the focus cursor can land on and tells that cursor what to frame. Selecting
 * the control hands it to the HostFocusCursor that owns its transform, and the hover, forced,
 * held, press and wall-hit values are state set from outside through public members. TryGetFrame
 * computes the world-space box the plate hugs. For a Plate with a drawn label, it starts from the
 * label's ink width and rect height, grows over every other drawn text the control holds, then
 * widens to minWidth about the control's centre. In every other case it frames rectOverride or the
 * control's own rect.
 */
using DG.Tweening;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;

namespace Syretec.HostUi
{
    [ DisallowMultipleComponent ]
    public sealed class HostFocusTarget : MonoBehaviour, ISelectHandler
    {
        [ SerializeField ] private HostFocusVariant variant;
        [ SerializeField, Tooltip( "Plate: the plate hugs this label's text (its width follows the locale). Unset: the rect below, or this control's." ) ] private TMP_Text label;
        [ SerializeField, Tooltip( "The area the focus frames when it is not this control's own rect (a row's full width, a plaque's face)." ) ] private RectTransform rectOverride;

        [ SerializeField, Tooltip( "Plaque: the face that lifts while focused (the plaque is its own plate). Tab: the cloth that rises." ) ] private RectTransform liftTarget;
        [ SerializeField, Tooltip( "Plaque: its drop shadow, which deepens while the face is lifted." ) ] private Graphic liftShadow;

        [ SerializeField, Tooltip( "The plate reaches this far past the framed area on the left and right." ) ] private float padding = 36f;
        [ SerializeField, Tooltip( "The plate is at least this tall (0: the kit's minimum)." ) ] private float minHeight;

        [ SerializeField, Tooltip( "Plate: frames at least this wide about this control's centre (0: its lines' own width). A centred list whose items share one width wears one plate, so the arrow keeps one column and a skull beside a label stays on the paper." ), Min( 0f ) ] private float minWidth;
        [ SerializeField, Tooltip( "Plate: more lines it must hold that sit outside this control (a subtext under the item). Every other text inside the control (a 'Selected' tag) is held by itself." ) ] private TMP_Text[] lines = System.Array.Empty<TMP_Text>();

        /// <summary>
        /// Cached on the first read of InkAlpha: the label if set, else the first TMP_Text found
        /// under this control; it is not looked up again once found.
        /// </summary>
        private TMP_Text ink;
        /// <summary>
        /// Reused buffer for HeldLines, cleared on each call, so its contents hold only until the
        /// next call.
        /// </summary>
        private readonly System.Collections.Generic.List<TMP_Text> held = new System.Collections.Generic.List<TMP_Text>();
        /// <summary>
        /// Share of the label's font size kept above its first baseline when the plate holds more
        /// lines; a font size of 40 keeps 28 units.
        /// </summary>
        private const float CapShare = 0.7f;

        public HostFocusVariant Variant => variant;
        public RectTransform LiftTarget => liftTarget;
        public Graphic LiftShadow => liftShadow;

        public float InkAlpha {
            get {
                if( ink == null ) ink = label != null ? label : GetComponentInChildren<TMP_Text>();
                // With no text to read, the control counts as fully opaque.
                return ink != null ? ink.canvasRenderer.GetAlpha() : 1f;
            }
        }

        public float Padding => padding;
        public float MinHeight => minHeight;

        public bool Hovered { get; set; }
        public bool Forced { get; set; }
        public bool Held { get; set; }

        /// <summary>When this control was last pressed, in unscaled time; never cleared.</summary>
        public float PressedAt { get; private set; } = float.NegativeInfinity;

        public void Press() => PressedAt = Time.unscaledTime;

        /// <summary>
        /// Does nothing when no focus cursor owns this transform.
        /// </summary>
        public void OnSelect( BaseEventData eventData ) => HostFocusCursor.OwnerOf( transform )?.Remember( gameObject );

        /// <summary>The direction in which a move from this control last hit a wall.</summary>
        public MoveDirection WallDirection { get; private set; }

        public float WallAt { get; private set; } = float.NegativeInfinity;

        /// <summary>
        /// WallAt starts at negative infinity, so before the first hit it reads as infinitely long
        /// ago.
        /// </summary>
        public void HitWall( MoveDirection direction ) {
            WallDirection = direction;
            WallAt = Time.unscaledTime;
        }

        /// <summary>The area this control's plate hugs, in world space.</summary>
        public bool TryGetWorldBounds( out Vector3 min, out Vector3 max ) => TryGetFrame( out min, out max, out _ );

        /// <summary>The area this control's plate hugs, in world space, and whether it spans more than one line.</summary>
        public bool TryGetFrame( out Vector3 min, out Vector3 max, out bool multiline ) {
            multiline = false;
            // Only a Plate whose label is active and shows visible text hugs that text, otherwise
            // the rect fallback below is used. Horizontally the frame follows the ink; vertically
            // it follows the label's full rect.
            if( variant == HostFocusVariant.Plate && label != null && label.isActiveAndEnabled && Drawn( label ) ) {
                var rect = label.rectTransform;
                var ink = label.textBounds;
                min = rect.TransformPoint( new Vector3( ink.min.x, rect.rect.yMin, 0f ) );
                max = rect.TransformPoint( new Vector3( ink.max.x, rect.rect.yMax, 0f ) );
                foreach( var line in HeldLines() ) {
                    if( !multiline ) {
                        //  With more lines to hold, the plate's top keeps at least the cap-height share above the
                        //  label's first baseline, and its foot reaches down to that line's descender.
                        var lead = label.textInfo.lineInfo[ 0 ];
                        // For example, a font size of 40 and a first baseline at -30 give -2, so
                        // the top sits at -2 unless the ink reaches higher.
                        var top = Mathf.Max( ink.max.y, lead.baseline + CapShare * label.fontSize );
                        max = rect.TransformPoint( new Vector3( ink.max.x, top, 0f ) );
                        min = rect.TransformPoint( new Vector3( ink.min.x, Mathf.Min( ink.min.y, lead.descender ), 0f ) );
                    }
                    // Set after the first pass, so the label's reshaping runs once however many
                    // lines are held.
                    multiline = true;
                    var band = line.textBounds;
                    // The line's foot drops to the descender of its last line; Max(0, ...) keeps
                    // the index valid when lineCount is 0.
                    var lineInfo = line.textInfo.lineInfo[ Mathf.Max( 0, line.textInfo.lineCount - 1 ) ];
                    var first = line.rectTransform.TransformPoint( new Vector3( band.min.x, Mathf.Min( band.min.y, lineInfo.descender ), 0f ) );
                    var last = line.rectTransform.TransformPoint( new Vector3( band.max.x, band.max.y, 0f ) );
                    // Both corners pass through Min and Max because the line's transform may flip
                    // an axis.
                    min = Vector3.Min( min, Vector3.Min( first, last ) );
                    max = Vector3.Max( max, Vector3.Max( first, last ) );
                }
                // Widening applies only to this text-hugging path, not to the rect fallback.
                if( minWidth > 0f ) WidenTo( ref min, ref max );
                return true;
            }

            var target = rectOverride != null ? rectOverride : transform as RectTransform;
            // A control with no override and no RectTransform has nothing to frame, so it returns
            // zeros and false.
            if( target == null ) { min = max = Vector3.zero; return false; }
            min = target.TransformPoint( target.rect.min );
            max = target.TransformPoint( target.rect.max );
            return true;
        }

        /// <summary>Grow the plate to a minimum width about this control, in its own reading direction, so a centred
        /// plate stays one width on both sides.</summary>
        private void WidenTo( ref Vector3 min, ref Vector3 max ) {
            var self = (RectTransform)transform;
            var centre = self.TransformPoint( new Vector3( self.rect.center.x, 0f, 0f ) );
            // Half the width is carried into world units through this transform and made positive,
            // so a mirrored scale still widens both sides. For example, a minWidth of 400 at a
            // world scale of 0.01 gives 2 units either side of the centre.
            var half = Mathf.Abs( self.TransformVector( new Vector3( minWidth * 0.5f, 0f, 0f ) ).x );
            min.x = Mathf.Min( min.x, centre.x - half );
            max.x = Mathf.Max( max.x, centre.x + half );
        }

        /// <summary>The text this control draws: every drawn TMP here except its label, plus the configured lines outside.</summary>
        private System.Collections.Generic.List<TMP_Text> HeldLines() {
            held.Clear();
            // Only active children are found here, and the label is skipped because it is already
            // the frame's base.
            foreach( var text in GetComponentsInChildren<TMP_Text>() ) {
                if( text != label && text.isActiveAndEnabled && Drawn( text ) ) held.Add( text );
            }
            foreach( var line in lines ) {
                // Configured lines skip null entries, the label and anything already found among
                // the children, so no text counts twice.
                if( line != null && line != label && line.isActiveAndEnabled && Drawn( line ) && !held.Contains( line ) ) held.Add( line );
            }
            return held;
        }

        /// <summary>Only text the player can see decides the plate's height.</summary>
        private static bool Drawn( TMP_Text text ) => text.textInfo != null && text.textInfo.characterCount > 0 && text.textBounds.size.x > 0.01f;
    }
}
