using System.Collections;
using UnityEngine;
using UnityEngine.SceneManagement;
using Syretec;

/// <summary>
/// The concrete scene handoff view: fades through a TransitionManager and loads the next scene.
/// </summary>
public sealed class TransitionManagerSceneHandoffView : ISceneHandoffView
{
    private readonly TransitionManager fader;
    private readonly string sceneName;

    public TransitionManagerSceneHandoffView(TransitionManager fader, string sceneName)
    {
        this.fader = fader;
        this.sceneName = sceneName;
    }

    /// <summary>
    /// Both fades go to this instance, not through EnsureExists, so the given fader must still be
    /// alive when they run.
    /// </summary>
    public IEnumerator FadeToBlack(float seconds) => fader.EnterTransition(seconds);

    public IEnumerator FadeIn(float seconds) => fader.EndTransition(seconds);

    // Single, deliberately: an additive load would leave both scenes running.
    public void RequestSceneLoad() => SceneManager.LoadSceneAsync(sceneName, LoadSceneMode.Single);
}
