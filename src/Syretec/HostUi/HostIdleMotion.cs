using UnityEngine;

namespace Syretec.HostUi
{
    /// <summary>
    /// A menu piece's slow life at rest: captured the moment it arrives, then layered on top of that capture each
    /// late frame (cursor grow, focus bob, leaf tremble). Pauses while the game window is unfocused, and every
    /// behaviour collapses to its captured rest while motion is switched off.
    /// </summary>
    public abstract class HostIdleMotion : MonoBehaviour, IHostMotion
    {
        private const float EaseInSeconds = 0.6f;

        [ SerializeField, Tooltip( "Desynchronises this piece from its neighbours: every seed starts its loop at a different point." ) ] private int seed;

        private float elapsed;
        private bool resting;
        private bool captured;

        protected int Seed => seed;
        /// <summary>
        /// Golden-ratio steps spread the seeds: seed 0 starts at 0.618 of the loop, seed 1 at
        /// 0.236.
        /// </summary>
        protected float Phase01 => Mathf.Repeat( (seed + 1) * 0.618034f, 1f );
        protected RectTransform Rect => (RectTransform) transform;

        /// <summary>Record the rest captured as this piece arrives; the late update poses layer onto it.</summary>
        protected abstract void CaptureRest();

        /// <summary>Write the pose for <paramref name="seconds"/> of playing, at full <paramref name="weight"/>.</summary>
        protected abstract void Pose( float seconds, float weight );

        protected virtual void OnEnable() {
            // The rest is captured only on the first enable, so a piece re-enabled mid-pose does
            // not take a displaced pose as its rest.
            if( !captured ) CaptureRest();
            captured = true;
            // Each enable restarts the loop and its ease-in from zero.
            elapsed = 0f;
            resting = false;
        }

        protected virtual void OnDisable() => Rest();

        private void LateUpdate() {
            if( !HostUiMotion.Enabled ) {
                // Rests once when motion is switched off, then stops writing poses until it is on
                // again.
                if( !resting ) Rest();
                return;
            }
            // Time stops while the window is unfocused, so the pose freezes rather than jumping on
            // return.
            if( Application.isFocused ) elapsed += Time.unscaledDeltaTime;
            resting = false;
            // The weight climbs from 0 to 1 over the first 0.6 seconds: at 0.3 seconds the motion
            // plays at half strength.
            Pose( elapsed, Mathf.Clamp01( elapsed / EaseInSeconds ) );
        }

        /// <summary>Step to the loop's first frame before a cover shot: no ease-in wash in a captured frame.</summary>
        public void Settle() {
            elapsed = 0f;
            Rest();
        }

        /// <summary>Swing with beats: loud at the extremes, soft between, never a level line.</summary>
        protected float Wave( float seconds, float period )
            => Mathf.Sin( Mathf.PI * 2f * ( seconds / Mathf.Max( 0.01f, period ) + Phase01 ) );

        /// <summary>A seed-owned value in [0,1) for variety that must not move (per-bristle phase and period).</summary>
        protected float Hash01( int index )
            => Mathf.Repeat( Mathf.Sin( seed * 12.9898f + index * 78.233f + 1f ) * 43758.5453f, 1f );

        private void Rest() {
            resting = true;
            Pose( 0f, 0f );
        }
    }
}
