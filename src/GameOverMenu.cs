/*
 * Drives the end-of-round page: Present stores the result, writes the verdict and medallion, and
 * passes the data to the top answers card, page layout and stage. ShowMenu then plays the card's
 * entrance and the celebration, but not when the page was already showing. LocalizeLabels rewrites
 * the fixed labels and, once a result is held, the verdict, so it can run again after a language
 * change. The owner wires Play Again, Start Over and the optional wishlist button at runtime.
 * ConfigureWishlistButton sets IsWishlistButtonVisible, which Present's layout, the default
 * selection and the button/restarting toggles all read, so it should run before Present.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using Syretec.GameOver;
using Syretec;
using System;
using TMPro;
using System.Collections.Generic;

public class GameOverMenu : MenuPanelController
{
    /// <summary>
    /// Seconds added to the page's fade-in delay before the top answers card enters, so the card
    /// trails the page; a 0.5 delay starts it at 0.56.
    /// </summary>
    const float TopAnswersLag = 0.06f;

    /// <summary>
    /// Must be assigned: SetButtonsContainerVisible activates it without a null check.
    /// </summary>
    public GameObject buttonsContainer;
    /// <summary>
    /// Must be assigned: SetRestartingSpinnerVisible activates it without a null check.
    /// </summary>
    public GameObject restartingSpinnerContainer;

    [SerializeField] private Button playAgainButton;
    [SerializeField] private Button startOverButton;

    // Labels and their sub-lines.
    [SerializeField] private TMP_Text playAgainLabel;
    [SerializeField] private TMP_Text playAgainSubtext;
    [SerializeField] private TMP_Text startOverLabel;
    [SerializeField] private TMP_Text startOverSubtext;

    [Header("Verdict")]
    [SerializeField] private TMP_Text verdictLabel;
    [Tooltip("The winner's block: medallion and \"Player 2 wins!\".")]
    [SerializeField] private GameObject winnerLine;
    [Tooltip("The page's layout: the winner line's runs, the medallion's turn, the choices' place (compact in the demo).")]
    [SerializeField] private VerdictPage verdictPage;
    [Tooltip("The winner's portrait, masked into the medallion's face under her ring (drawn from a mipmapped copy).")]
    [SerializeField] private WinnerPortrait winnerPortrait;
    [Tooltip("A tie stamps her gold star in the medallion instead of a portrait.")]
    [SerializeField] private GameObject tieStar;

    [Tooltip("The (A) Select entry on the prompt plaque hanging from the book: while restarting the plaque stays and says so instead.")]
    [SerializeField] private GameObject promptSelect;
    [Tooltip("\"Restarting...\" on the prompt plaque (shown in place of the Select entry while the room resets).")]
    [SerializeField] private TMP_Text restartingStatus;

    [SerializeField] private GameOverStageLayout stage;
    [Tooltip("As the book lands: the medallion pops, the winner hops on their column, her stars burst into their crown.")]
    [SerializeField] private WinnerCelebration celebration;

    [Tooltip("The run's top answers, one at a time with their vote totals, on the card left of the book.")]
    [SerializeField] private TopAnswersCard topAnswers;

    // String-table keys for the wishlist button's title and subtext.
    public const string WishlistLabelKey = "gameOver.wishlistOnSteam";
    public const string WishlistSubtextKey = "gameOver.wishlistOnSteamSubtext";

    [SerializeField] private GameObject wishlistButtonContainer;
    [SerializeField] private Button wishlistButton;
    [SerializeField] private TMP_Text wishlistButtonLabel;
    [SerializeField] private TMP_Text wishlistButtonSubtext;

    /// <summary>
    /// Swapped onto the wishlist title when its text needs these scripts; the CJK font below is
    /// used only when FontManager.CjkFallback is null.
    /// </summary>
    [SerializeField] private TMP_FontAsset wishlistTitleCyrillicFont;
    [SerializeField] private TMP_FontAsset wishlistTitleCjkFont;

    /// <summary>
    /// The title's font and style as first found, kept so later calls still pick from, and restore,
    /// the designer's Latin choice after a swap.
    /// </summary>
    TMP_FontAsset wishlistTitleLatinFont;
    FontStyles wishlistTitleLatinStyle;
    bool wishlistTitleStyleCaptured;

    /// <summary>
    /// True only when visibility was asked for and the container exists; false until
    /// ConfigureWishlistButton runs.
    /// </summary>
    public bool IsWishlistButtonVisible { get; private set; }

    // The round's result in hand, for re-writing the verdict on a language
    // change (see LocalizeLabels). Null until Present() is called.
    private GameOverResult? result;

    internal Button PlayAgainButton => playAgainButton;
    internal Button StartOverButton => startOverButton;
    internal Button WishlistButton => wishlistButton;
    internal GameOverStageLayout Stage => stage;
    internal WinnerCelebration Celebration => celebration;
    internal VerdictPage Page => verdictPage;
    internal TopAnswersCard TopAnswers => topAnswers;

    public override void Awake()
    {
        base.Awake();
        // Runs while result is still null, so only the fixed labels are written here.
        LocalizeLabels();
    }

    // Fits every line on this page to the current language: the page is
    // built once, and a change between builds would otherwise leave the
    // wrong words on it.
    internal void LocalizeLabels()
    {
        SetText(playAgainLabel, "gameOver.playAgain");
        SetText(playAgainSubtext, "gameOver.playAgainSubtext");
        SetText(startOverLabel, "gameOver.startOver");
        SetText(startOverSubtext, "gameOver.startOverSubtext");
        SetText(restartingStatus, "gameOver.restarting");
        if (result.HasValue) WriteVerdict(result.Value);
    }

    // Writes the verdict, shows the top answers, lays out the page and
    // arranges the stage from the podium's grid.
    public void Present(GameOverResult gameOver,
                        IReadOnlyList<TopAnswerPage> topAnswers,
                        PlayerGridUIManager podium,
                        CreditsScreen credits)
    {
        // Stored before writing so a later LocalizeLabels can rewrite the same verdict in a new
        // language.
        result = gameOver;
        WriteVerdict(gameOver);
        if (this.topAnswers != null) this.topAnswers.Show(topAnswers);
        // Layout takes the wishlist visibility as it stands at this moment.
        if (verdictPage != null) verdictPage.Lay(IsWishlistButtonVisible);
        // Winner?.Id passes null on a tie or when there is no winner.
        if (stage != null) stage.Arrange(podium, gameOver.Winner?.Id, credits, IsWishlistButtonVisible, celebration);
    }

    private void WriteVerdict(GameOverResult gameOver)
    {
        SetText(verdictLabel, gameOver.VerdictKey);
        InkEdge.TrimTrailingWide(verdictLabel);
        var winner = gameOver.Winner;
        // The block shows for a winner or a tie and hides otherwise, e.g. a result with no winner
        // and Tie false.
        if (winnerLine != null) winnerLine.SetActive(winner != null || gameOver.Tie);
        // The line reads "<name> wins!" (localized), or the tie line.
        if (verdictPage != null) verdictPage.Write(winner != null ? winner.Name : null, "gameOver.winner", "gameOver.tie");
        // The medallion shows the winner's portrait; the gold star is drawn
        // wherever no portrait shows.
        var portrait = winner != null ? PortraitSpriteLibrary.Get(winner.Character) : null;
        if (winnerPortrait != null) winnerPortrait.Show(portrait);
        // The star shows when no sprite was found (tie, no winner, or no sprite for that
        // character) or when there is no portrait component to draw one.
        if (tieStar != null) tieStar.SetActive(portrait == null || winnerPortrait == null);
    }

    public override void ShowMenu(float delayToFadeIn, float fadeInTime)
    {
        // Read before the base call so a repeated ShowMenu on a visible page does not replay the
        // card entrance or the celebration.
        bool alreadyShowing = showingMenu && canvas.gameObject.activeSelf && canvas.enabled;
        base.ShowMenu(delayToFadeIn, fadeInTime);
        if (alreadyShowing) return;
        if (topAnswers != null) topAnswers.PlayEntrance(delayToFadeIn + TopAnswersLag);
        // The book landed: the medallion pops, the winner stands up, the stars burst.
        if (celebration != null) celebration.Play();
    }

    private static void SetText(TMP_Text label, string key)
    {
        // A missing label is skipped, so unassigned text fields do not stop the rest of the page.
        if (label != null) label.text = Localization.T(key);
    }

    // Runtime handlers appended after the serialized ones.
    public void RegisterRuntimeButtonHandlers(
        UnityEngine.Events.UnityAction onPlayAgain,
        UnityEngine.Events.UnityAction onStartOver)
    {
        // RemoveAllListeners drops only runtime listeners, so inspector listeners stay and calling
        // this again replaces the handler instead of stacking it.
        if (playAgainButton != null) { playAgainButton.onClick.RemoveAllListeners(); playAgainButton.onClick.AddListener(onPlayAgain); }
        else Debug.LogError("[GameOverMenu] playAgainButton is not assigned; Play Again will not work.");

        if (startOverButton != null) { startOverButton.onClick.RemoveAllListeners(); startOverButton.onClick.AddListener(onStartOver); }
        else Debug.LogError("[GameOverMenu] startOverButton is not assigned; Start Over will not work.");
    }

    // Wires and shows the wishlist button. The title and subtext come from
    // the string tables; the title font switches to the Cyrillic or CJK set
    // when the text needs it, otherwise the designer's Latin font and style stay.
    public void ConfigureWishlistButton(bool visible, UnityEngine.Events.UnityAction onWishlist)
    {
        if (wishlistButtonContainer != null)
        {
            wishlistButtonContainer.SetActive(visible);
        }
        else if (visible)
        {
            Debug.LogError("[GameOverMenu] wishlistButtonContainer is not assigned; the Wishlist button cannot be shown.");
        }

        // Becomes false when the container is missing even if visible was asked, so layout and
        // default selection never aim at an absent button.
        IsWishlistButtonVisible = visible && wishlistButtonContainer != null;
        // A hidden button leaves its labels, listener and navigation as they were.
        if (!IsWishlistButtonVisible) return;

        if (wishlistButtonLabel != null)
        {
            var text = Localization.T(WishlistLabelKey);
            wishlistButtonLabel.text = text;
            // Captured once; later calls would otherwise read back a Cyrillic or CJK font set
            // earlier.
            if (!wishlistTitleStyleCaptured)
            {
                wishlistTitleLatinFont = wishlistButtonLabel.font;
                wishlistTitleLatinStyle = wishlistButtonLabel.fontStyle;
                wishlistTitleStyleCaptured = true;
            }
            // With an UpperCase style the font choice sees the text as it will display; e.g. a
            // Bold|UpperCase style passes the title in capitals.
            var caps = (wishlistTitleLatinStyle & FontStyles.UpperCase) != 0 ? text.ToUpperInvariant() : text;
            // The shared CJK fallback is preferred over the serialized CJK font when one exists.
            var cjk = FontManager.CjkFallback != null ? FontManager.CjkFallback : wishlistTitleCjkFont;
            var title = Syretec.VoteCombat.UI.VoteCombatScriptFont.ForDisplay(
                wishlistTitleLatinFont, caps, wishlistTitleCyrillicFont, cjk);
            // A null choice keeps the current font.
            if (title != null && wishlistButtonLabel.font != title)
                wishlistButtonLabel.font = title;
            // Bold is added only when the chosen font is the CJK one and differs from the Latin
            // font; otherwise the Latin style is restored, which removes bold left by an earlier
            // CJK pass.
            wishlistButtonLabel.fontStyle = title != null && title == cjk && title != wishlistTitleLatinFont
                ? wishlistTitleLatinStyle | FontStyles.Bold
                : wishlistTitleLatinStyle;
        }

        SetText(wishlistButtonSubtext, WishlistSubtextKey);

        if (wishlistButton != null)
        {
            wishlistButton.onClick.RemoveAllListeners();
            wishlistButton.onClick.AddListener(onWishlist);
            // Linked only here, because LinkWishlist uses wishlistButton without checking it.
            LinkWishlist();
        }
        else
        {
            Debug.LogError("[GameOverMenu] wishlistButton is not assigned; Wishlist will not work.");
        }
    }

    // The Wishlist button sits above Play Again: Play Again's up leads to
    // it, and its down leads back.
    private void LinkWishlist()
    {
        if (playAgainButton == null) return;
        // Navigation is a struct, so it is copied, edited and assigned back for the change to take
        // effect.
        var toWishlist = playAgainButton.navigation;
        toWishlist.selectOnUp = wishlistButton;
        playAgainButton.navigation = toWishlist;
        // Explicit mode with only down set: up, left and right lead nowhere from the wishlist
        // button.
        wishlistButton.navigation = new Navigation
        {
            mode = Navigation.Mode.Explicit,
            selectOnDown = playAgainButton,
        };
    }

    public override GameObject GetDefaultEventSystemSelectedGameObject()
    {
        // The wishlist button takes first focus whenever it shows, ahead of the base choice.
        if (IsWishlistButtonVisible && wishlistButton != null)
        {
            return wishlistButton.gameObject;
        }
        return base.GetDefaultEventSystemSelectedGameObject();
    }

    public void SwitchToShowingButtons()
    {
        SetButtonsContainerVisible(true);
        SetRestartingSpinnerVisible(false);
    }

    public void SwitchToShowingRestartingSpinner()
    {
        SetButtonsContainerVisible(false);
        SetRestartingSpinnerVisible(true);
    }

    public void SetButtonsContainerVisible(bool visible)
    {
        buttonsContainer.SetActive(visible);
        if (promptSelect != null) promptSelect.SetActive(visible);
        if (wishlistButtonContainer != null)
        {
            // Showing the buttons reveals the wishlist only if it was configured visible; hiding
            // always hides it.
            wishlistButtonContainer.SetActive(visible && IsWishlistButtonVisible);
        }
    }

    public void SetRestartingSpinnerVisible(bool visible)
    {
        restartingSpinnerContainer.SetActive(visible);
        // The restarting text follows the spinner, taking the Select entry's place that
        // SetButtonsContainerVisible hides.
        if (restartingStatus != null) restartingStatus.gameObject.SetActive(visible);
    }
}
