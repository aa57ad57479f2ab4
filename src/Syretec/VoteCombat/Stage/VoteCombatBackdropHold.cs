using UnityEngine;
using UnityEngine.UI;

namespace Syretec.VoteCombat.Stage
{
    /// <summary>
    /// Keeps the tavern away from a fight that is painting its own field — the backdrop's half of
    /// the swap guard that <see cref="VoteCombatArenaStandee"/> runs for the array.
    ///
    /// While held, the tavern, custom background, character canvas and black overlay are
    /// switched off; their previous activity and the overlay's alpha are put back on
    /// <see cref="Restore"/>. A background swap or transition ending while held is answered by
    /// switching the freshly re-enabled parts off again.
    /// </summary>
    public sealed class VoteCombatBackdropHold
    {
        private readonly EnvironmentManager2D manager;
        private readonly GameObject tavern;
        private readonly GameObject custom;
        private readonly GameObject characters;
        private readonly Image overlay;

        /// <summary>
        /// The saved active states are captured only in Hide. They may be overwritten by the swap
        /// and transition handlers while the backdrop is held.
        /// </summary>
        private bool tavernWasActive;
        private bool customWasActive;
        private bool charactersWereActive;
        private bool overlayWasActive;
        private float overlayAlpha;

        public VoteCombatBackdropHold(EnvironmentManager2D manager)
            : this(manager.TavernBackground, manager.CustomBackground, manager.CanvasCharacters, manager.BlackOverlay)
        {
            // Only this constructor keeps the manager. The internal one never subscribes to swap
            // or transition events.
            this.manager = manager;
        }

        internal VoteCombatBackdropHold(GameObject tavern, GameObject custom, GameObject characters, Image overlay)
        {
            this.tavern = tavern;
            this.custom = custom;
            this.characters = characters;
            this.overlay = overlay;
        }

        /// <summary>
        /// True while the backdrop is held and the fight is painting its own field.
        /// </summary>
        public bool IsHidden { get; private set; }

        public void Hide()
        {
            // A repeat Hide is ignored, so the state saved by the first Hide is not overwritten
            // with the already-hidden state.
            if (IsHidden)
            {
                return;
            }

            // activeSelf is saved rather than activeInHierarchy, so Restore puts back each
            // object's own flag.
            tavernWasActive = tavern != null && tavern.activeSelf;
            customWasActive = custom != null && custom.activeSelf;
            charactersWereActive = characters != null && characters.activeSelf;
            overlayWasActive = overlay != null && overlay.gameObject.activeSelf;
            overlayAlpha = overlay != null ? overlay.color.a : 0f;

            IsHidden = true;
            if (manager != null)
            {
                manager.BackgroundSwapped += OnBackgroundSwapped;
                manager.TransitionEnded += OnTransitionEnded;
            }

            if (tavern != null)
            {
                tavern.SetActive(false);
            }

            if (custom != null)
            {
                custom.SetActive(false);
            }

            if (characters != null)
            {
                characters.SetActive(false);
            }

            if (overlay != null)
            {
                overlay.gameObject.SetActive(false);
            }
        }

        public void Restore()
        {
            if (!IsHidden)
            {
                return;
            }

            // The handlers are unsubscribed before anything is reactivated, so re-enabling the
            // tavern cannot re-trigger suppression.
            IsHidden = false;
            if (manager != null)
            {
                manager.BackgroundSwapped -= OnBackgroundSwapped;
                manager.TransitionEnded -= OnTransitionEnded;
            }

            if (tavern != null)
            {
                tavern.SetActive(tavernWasActive);
            }

            if (custom != null)
            {
                custom.SetActive(customWasActive);
            }

            if (characters != null)
            {
                characters.SetActive(charactersWereActive);
            }

            if (overlay != null)
            {
                // Alpha is set before the overlay is activated, so it never shows at a stale
                // alpha.
                overlay.SetAlphaExtension(overlayAlpha);
                overlay.gameObject.SetActive(overlayWasActive);
            }
        }

        /// <summary>
        /// The background was swapped — re-suppress the tavern the swap just brought back and
        /// remember its state for the restore.
        /// </summary>
        internal void OnBackgroundSwapped()
        {
            if (!IsHidden || tavern == null)
            {
                return;
            }

            // The state the swap left is recorded as the one to restore, instead of the state from
            // before the hold.
            tavernWasActive = tavern.activeSelf;
            tavern.SetActive(false);
        }

        /// <summary>
        /// The transition has ended, so the overlay state is final: remember whether it stays
        /// black for the restore and keep it off while held.
        /// </summary>
        internal void OnTransitionEnded(bool overlayStaysBlack)
        {
            if (!IsHidden || overlay == null)
            {
                return;
            }

            overlayWasActive = overlayStaysBlack;
            // The overlay ends either fully black or fully clear; no alpha in between is kept.
            overlayAlpha = overlayStaysBlack ? 1f : 0f;
            overlay.gameObject.SetActive(false);
        }
    }
}
