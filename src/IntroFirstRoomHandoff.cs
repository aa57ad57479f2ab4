using System;
using System.Collections;
using Syretec;
using UnityEngine;

/// <summary>
/// Carries the first room in behind the cutscene and then reveals it once the grid and backdrop are
/// both ready.
/// </summary>
public class IntroFirstRoomHandoff {
    private const float RevealSeconds = 1.0f;

    private readonly GameManager gameManager;
    private readonly GameUIManager uiManager;

    public IntroFirstRoomHandoff(GameManager gameManager, GameUIManager uiManager) {
        this.gameManager = gameManager;
        this.uiManager = uiManager;
    }

    public IEnumerator LoadBehindCutscene() {
        // Runs while the cutscene is still playing, so the backdrop swap and the room's preload happen off-screen.
        EnvironmentManager2D backdrop = uiManager.backgroundManager;
        backdrop.TransitionToEnvironment("None");
        yield return new WaitWhile(() => backdrop.IsTransitioning);
        gameManager.gridExplorationPhaseManager.PreloadEnvironment(gameManager.DlcGameManager?.StartingRoomEnvironmentId);
    }

    // Enters the first room while the screen is still black, waits until it is ready and then fades in.
    public IEnumerator RevealFirstRoom() {
        // The swap starts from black after the cutscene's cut, so the fade-out step does nothing;
        // the reveal waits up to 20 seconds for readiness.
        yield return TransitionManager.RunRoomSwap(EnterFirstRoom, () => IsFirstRoomReadyToReveal(), null, AlreadyBlack, () => TransitionManager.FadeFromBlack(RevealSeconds), null, 20f, () => { }, () => { });
    }

    // Lays the first room down and reports whether a grid module became active.
    public bool EnterFirstRoom() {
        // The layout is settled for the current player count before the grid run begins, so
        // players joining after this point do not change it.
        gameManager.DlcGameManager?.FinalizeLayoutForPlayerCount(gameManager.players.Count);
        gameManager.EnterGridRun(null);
        return gameManager.gridExplorationPhaseManager.ActiveModule != null;
    }

    private bool IsFirstRoomReadyToReveal() {
        // An absent module counts as not ready, so the reveal waits instead of fading in on an
        // empty screen.
        bool gridReady = gameManager.gridExplorationPhaseManager.ActiveModule?.Lifecycle.GridInitialized ?? false;
        return gridReady && !uiManager.backgroundManager.IsTransitioning;
    }

    private static IEnumerator AlreadyBlack() {
        yield break;
    }
}
