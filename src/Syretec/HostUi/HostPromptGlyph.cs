using Rewired;
using UnityEngine;
using UnityEngine.UI;

namespace Syretec.HostUi
{
    /// <summary>
    /// A prompt's glyph: Rewired's device glyph while a slot answers, her own desktop key glyph standing in on a
    /// keyboard + mouse where Rewired resolves no key or button glyph for the action, and her stand-in where Rewired
    /// cannot run at all (no input manager, batch mode).
    /// </summary>
    public sealed class HostPromptGlyph : MonoBehaviour
    {
        [ SerializeField, Tooltip( "Rewired's UnityUIPlayerControllerElementGlyph for the action (its child objects are the device's glyph)." ) ] private GameObject rewiredGlyph;
        [ SerializeField, Tooltip( "Shown while Rewired is not running, and wearing the desktop glyph on a keyboard + mouse." ) ] private Image standIn;
        [ SerializeField, Tooltip( "What a keyboard + mouse presses for this prompt where Rewired binds no key or button to its action (from Rewired's KeyboardMouse sheet: Escape, which the game reads itself; the left button on a plaque only the pointer presses). Unset: Rewired's own binding." ) ] private Sprite desktop;
        [ SerializeField, Tooltip( "Optional: an ink copy of the shown glyph under it (HostDropShadow mirroring the glyph's own sprite)." ) ] private HostDropShadow shade;
        [ SerializeField, Tooltip( "Optional: a piece drawn over the shown glyph (a HostDropShadow with no drop), shown only for a glyph its shapes list." ) ] private HostDropShadow accent;
        [ SerializeField, Tooltip( "The accent replaces the glyph it maps (a shoulder button re-inked in her palette): Rewired's own glyph is not drawn under it." ) ] private bool accentCovers;

        /// <summary>
        /// Test hook: when set, Live is true and this value alone decides keyboard and mouse, with
        /// no call into Rewired.
        /// </summary>
        internal static bool? KeyboardMouseForTests;
        /// <summary>
        /// The image currently hidden under a covering accent, remembered so its alpha can be put
        /// back to 1.
        /// </summary>
        private Image covered;
        private Sprite lent;
        private bool lending;

        private static bool Live => KeyboardMouseForTests.HasValue || ( ReInput.isReady && !Application.isBatchMode );

        private static bool OnKeyboardMouse {
            get {
                if( KeyboardMouseForTests.HasValue ) return KeyboardMouseForTests.Value;
                var player = ReInput.players.GetPlayer( 0 );
                // A missing player 0 counts as keyboard and mouse; with no active controller yet,
                // input counts as keyboard and mouse only when no joystick is attached.
                if( player == null ) return true;
                var controller = player.controllers.GetLastActiveController();
                if( controller == null ) return player.controllers.joystickCount == 0;
                return controller.type == ControllerType.Keyboard || controller.type == ControllerType.Mouse;
            }
        }

        private void OnEnable() => Apply();

        private void OnDisable() => Uncover();

        private void LateUpdate() => Apply();

        internal void Apply() {
            var isLive = Live;
            // The desktop sprite takes over only when Rewired is live, a desktop sprite is set and
            // the last input came from keyboard or mouse.
            var isDesk = isLive && desktop != null && OnKeyboardMouse;
            var useRewired = isLive && !isDesk;
            if( rewiredGlyph != null && rewiredGlyph.activeSelf != useRewired ) rewiredGlyph.SetActive( useRewired );
            Lend( isDesk );
            if( standIn != null && standIn.enabled == useRewired ) standIn.enabled = !useRewired;
            var shown = useRewired ? LiveImage() : standIn;
            if( shade == null && accent == null ) return;
            // The pieces follow only an image that is drawn and has a sprite; the accent also
            // needs its shapes to list that sprite.
            var supplied = shown != null && shown.isActiveAndEnabled && shown.sprite != null;
            var maps = supplied && accent != null && accent.Maps( shown.sprite );
            Follow( shade, shown, supplied );
            Follow( accent, shown, maps );
            var cover = maps && accentCovers ? shown : null;
            // When the covered image changes, the old one is restored before the new one is
            // hidden, so no image is left at zero alpha.
            if( cover != covered ) Uncover();
            if( cover != null && !Mathf.Approximately( cover.canvasRenderer.GetAlpha(), 0f ) ) cover.canvasRenderer.SetAlpha( 0f );
            covered = cover;
        }

        private void Uncover() {
            if( covered != null ) covered.canvasRenderer.SetAlpha( 1f );
            covered = null;
        }

        private void Lend( bool desk ) {
            if( standIn == null || desk == lending ) return;
            if( desk ) lent = standIn.sprite;
            standIn.sprite = desk ? desktop : lent;
            lending = desk;
        }

        private static void Follow( HostDropShadow piece, Image shown, bool visible ) {
            if( piece == null ) return;
            if( piece.Source != shown ) piece.Source = shown;
            var image = piece.GetComponent<Image>();
            if( image != null && image.enabled != visible ) image.enabled = visible;
        }

        /// <summary>The glyph Rewired is drawing for the device that last answered, reached through its filling holder.</summary>
        private Image LiveImage() {
            if( rewiredGlyph == null ) return null;
            var holder = rewiredGlyph.transform;
            Image image = null;
            for( var i = 0 ; i < holder.childCount ; i++ ) {
                // Every child is stretched over the holder, including those after the chosen one;
                // the first active child whose Image has a sprite is returned.
                if( holder.GetChild( i ) is not RectTransform glyph ) continue;
                Fill( glyph );
                if( image != null || !glyph.gameObject.activeSelf ) continue;
                var case_ = glyph.GetComponentInChildren<Image>();
                if( case_ != null && case_.sprite != null ) image = case_;
            }
            return image;
        }

        private static void Fill( RectTransform rect ) {
            // A rect that already fills its parent is left unwritten.
            if( rect.anchorMin == Vector2.zero && rect.anchorMax == Vector2.one && rect.offsetMin == Vector2.zero && rect.offsetMax == Vector2.zero ) return;
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = rect.offsetMax = Vector2.zero;
        }
    }
}
