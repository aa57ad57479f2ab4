/*
 * Fades an Image between its authored alpha and zero. The GameObject is switched on before a
 * fade-in and switched off once a fade-out completes. ShownDuring names the non-campaign states in
 * which callers want it visible.
 */
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Background image that fades in and out during the voting states.
/// </summary>
[RequireComponent(typeof(Image))]
public sealed class FadePanel : MonoBehaviour
{
    [SerializeField] private float fadeSeconds = 0.5f;

    private Image image;
    private float shownAlpha;
    private Tween fade;

    public bool IsShown { get; private set; }

    public static bool ShownDuring(GameState state, bool campaign) => !campaign
        && state is GameState.Voting or GameState.FinishedVoting or GameState.RevealingTopAnswer;

    public void SetShown(bool shown)
    {
        // IsShown starts false, so a first SetShown(false) returns here and leaves an active panel
        // as it is.
        if (shown == IsShown)
        {
            return;
        }

        IsShown = shown;
        if (image == null)
        {
            image = GetComponent<Image>();
            shownAlpha = image.color.a;
        }

        // Killing without completing skips an earlier fade-out's OnComplete, so a quick
        // hide-then-show cannot deactivate the panel mid fade-in.
        fade.Kill();

        if (shown && !gameObject.activeSelf)
        {
            // Starts transparent so an inactive panel fades up instead of appearing at full alpha.
            image.SetAlphaExtension(0f);
            gameObject.SetActive(true);
        }

        fade = image.DOFade(shown ? shownAlpha : 0f, fadeSeconds)
            .SetEase(Ease.InOutSine)
            .SetLink(gameObject);
        if (!shown)
        {
            fade.OnComplete(() => gameObject.SetActive(false));
        }
    }
}
