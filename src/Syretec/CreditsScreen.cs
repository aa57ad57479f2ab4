using UnityEngine;
using UnityEngine.Serialization;
using Syretec.GameOver;

namespace Syretec
{
    /// <summary>
    /// The credits screen: a card placed by the Game Over stage layout and the
    /// page view inside it. Showing the menu plays the card's entrance and
    /// starts a new credits roll.
    /// </summary>
    public class CreditsScreen : MenuPanelController
    {
        [Header("Credits")]
        [Tooltip("The card: placed by the Game Over stage layout (its Body child is what the entrance moves).")]
        [FormerlySerializedAs("slideContainer")]
        [SerializeField] RectTransform card;
        [SerializeField] CreditsPageView pages;
        [Tooltip("The card's entrance (book = the card's Body, header = its banner).")]
        [SerializeField] HostUi.MenuOpenMotion entrance;

        // The card's entrance starts this long after the fade-in delay.
        const float EntranceLag = 0.06f;

        internal CreditsPageView Pages => pages;
        // The card's entrance.
        internal HostUi.MenuOpenMotion Entrance => entrance;

        public override void ShowMenu(float delayToFadeIn, float fadeInTime)
        {
            // Captured before base.ShowMenu changes these flags, so a repeated show does not
            // restart the entrance or the roll.
            bool alreadyShown = showingMenu && canvas.gameObject.activeSelf && canvas.enabled;
            // The fade time passed is zero; alpha is set straight to 1 below and only the entrance
            // animates.
            base.ShowMenu(delayToFadeIn, 0f);
            if (alreadyShown) return;

            canvasGroup.alpha = 1f;
            if (entrance != null) entrance.PlayOpen(delayToFadeIn + EntranceLag);
            // Each real opening gets a new roll, so the start letter and share are chosen again.
            pages.Begin(CreditsContentBuilder.NewRoll());
        }

        /// <summary>Shows or hides the card; shown, it is placed at
        /// <paramref name="rect"/> in the stage canvas.</summary>
        public void PlaceCard(bool shown, Rect rect)
        {
            card.gameObject.SetActive(shown);
            // The scale argument is 1, so the card fills rect at its natural scale.
            if (shown) GameOverStageLayout.Place(card, rect.position, rect.size, 1f);
        }

        // Debug entry: hides the credits and opens them again.
        public void TestCredits()
        {
            // Hiding first clears the shown state, so the following ShowMenu replays the entrance
            // and starts a new roll.
            HideMenu(0, 0, false);
            ShowMenu(0, 0.2f);
        }
    }
}
