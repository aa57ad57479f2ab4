using UnityEngine;
using UnityEngine.UI;

namespace Syretec.HostUi
{
    /// <summary>
    /// Fades the subtree out while the focus comes within its keep-clear margin, then back in once it moved away.
    /// </summary>
    [ DefaultExecutionOrder( 110 ) ]
    [ RequireComponent( typeof( RectTransform ) ) ]
    public sealed class HostKeepClear : MonoBehaviour, IHostMotion
    {
        private const float FadeSeconds = 0.12f;
        /// <summary>Below this inherited alpha a subtree counts as entering: it takes its target at once instead of
        /// fading towards it.</summary>
        private const float EnteredAlpha = 0.98f;
        /// <summary>
        /// The margin is in reference pixels and is scaled by the root canvas when tested.
        /// </summary>
        [ SerializeField, Min( 0f ), Tooltip( "How close the focus may come (reference px) before this piece fades out." ) ] private float margin = 16f;

        private float shown = 1f;
        private Graphic[] graphics;
        private Canvas canvas;
        private static readonly Vector3[] Corners = new Vector3[ 4 ];

        private void OnEnable() {
            // Includes inactive children so a graphic switched on later still fades with the rest.
            graphics = GetComponentsInChildren<Graphic>( true );
            canvas = GetComponentInParent<Canvas>();
            shown = 1f;
            Apply();
        }

        private void OnDisable() {
            // Leaving returns every graphic to full alpha so the subtree is not left hidden.
            shown = 1f;
            Apply();
        }

        public void Settle() {
            shown = Crowded() ? 0f : 1f;
            Apply();
        }

        private void LateUpdate() {
            var target = Crowded() ? 0f : 1f;
            // A subtree still fading in through a canvas group snaps to its target, so it never
            // arrives half-faded.
            var entering = InheritedAlpha( transform ) < EnteredAlpha;
            // With motion off the fade also snaps straight to its target.
            shown = HostUiMotion.Enabled && !entering
                ? Mathf.MoveTowards( shown, target, Time.unscaledDeltaTime / FadeSeconds )
                : target;
            Apply();
        }

        /// <summary>The canvas-group alpha this subtree is drawn at: its own times every ancestor's, up to a group
        /// that ignores its parents.</summary>
        private static float InheritedAlpha( Transform t ) {
            float alpha = 1f;
            for( ; t != null; t = t.parent ) {
                var group = t.GetComponent<CanvasGroup>();
                if( group == null ) continue;
                alpha *= group.alpha;
                // A group that ignores its parents ends the product, as Unity UI does when
                // drawing.
                if( group.ignoreParentGroups ) break;
            }
            return alpha;
        }

        private bool Crowded() {
            ( (RectTransform) transform ).GetWorldCorners( Corners );
            // Corners 0 and 2 are the bottom-left and top-right in world space.
            var reference = Rect.MinMaxRect( Corners[ 0 ].x, Corners[ 0 ].y, Corners[ 2 ].x, Corners[ 2 ].y );
            var scale = canvas != null ? canvas.rootCanvas.transform.lossyScale.x : 1f;
            return HostFocusCursor.Crowds( reference, margin * scale );
        }

        private void Apply() {
            if( graphics == null ) return;
            foreach( var graphic in graphics ) {
                // Skips unchanged alphas so the canvas is not dirtied every frame.
                if( graphic != null && !Mathf.Approximately( graphic.canvasRenderer.GetAlpha(), shown ) )
                    graphic.canvasRenderer.SetAlpha( shown );
            }
        }
    }
}
