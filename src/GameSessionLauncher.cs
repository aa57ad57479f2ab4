/*
 * Creates a game session in stages: BeginAsync refuses overlapping attempts and makes sure the
 * host is signed in. CreateGameSessionAsync then readies the local model if chosen, takes a
 * passed-in room code or has the backend generate one, and hands it to the initializer. Each
 * BeginAsync attempt owns one CancellationTokenSource, which CancelCreation cancels and the awaits
 * here observe. Failures and cancellations end the lobby's creation state, with errors shown as a
 * localized banner. A room that arrives after cancellation is deleted in the background.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using Syretec;
using MelsaVik.FirebaseRest;
using MelsaVik.Steam;

/// <summary>
/// Launcher for game session creation (Play Now or Start Over): signs the host in,
/// prepares local AI when chosen, obtains a room code and initializes the session.
/// Creation can be cancelled with CancelCreation.
/// </summary>
public class GameSessionLauncher
{
    private readonly IGameSessionInitializer initializer;
    private readonly GameUIManager uiManager;
    private readonly RoomCodeManager roomCodeManager;

    /// <summary>
    /// Only BeginAsync sets this, and its finally clears it; a token passed straight to
    /// CreateGameSessionAsync is cancelled by that caller.
    /// </summary>
    private CancellationTokenSource sessionCreationCancellationToken;
    /// <summary>
    /// Kept apart from the token: IsCreating turns false as soon as a cancel is requested, but this
    /// flag keeps refusing new attempts until the old one has unwound.
    /// </summary>
    private bool sessionCreationInProgress;

    public GameSessionLauncher(
        IGameSessionInitializer initializer,
        GameUIManager uiManager,
        RoomCodeManager roomCodeManager)
    {
        this.initializer = initializer;
        this.uiManager = uiManager;
        this.roomCodeManager = roomCodeManager;
    }

    /// <summary>
    /// False once a cancel is requested, so a second CancelCreation does nothing.
    /// </summary>
    public bool IsCreating =>
        sessionCreationCancellationToken != null && !sessionCreationCancellationToken.IsCancellationRequested;

    #region Entry Points and Flow

    public void OnPlayButtonClicked()
    {
        initializer.PrepareForSessionCreation();
        // The task is discarded; BeginAsync handles failures inside its own try.
        _ = BeginAsync();
    }

    public async Task BeginAsync(string useExistingRoomCode = null, bool roomAlreadyReset = false)
    {
        // A second request while one runs is logged and ignored, with no UI change.
        if (sessionCreationInProgress)
        {
            Debug.LogWarning("[GameSessionLauncher] Session creation already in progress.");
            return;
        }

        sessionCreationInProgress = true;
        uiManager.HideErrorMessage();
        uiManager.LobbyMenuPresenter.BeginSessionCreation();

        // Held in a local so finally disposes exactly this attempt's source.
        var cts = new CancellationTokenSource();
        sessionCreationCancellationToken = cts;

        try
        {
            CancellationToken token = cts.Token;

            // Recover the host's sign-in silently; without a prior identity,
            // open the settings menu on the Account tab.
            if (!FirebaseRestAuth.Default.IsSignedIn)
            {
                bool signedIn = await EnsureHostSignedInAsync(token);
                // No prior identity: creation ends and the host is sent to the Account tab; no
                // room is made.
                if (!signedIn)
                {
                    uiManager.LobbyMenuPresenter.EndSessionCreation();
                    Debug.Log("Current Auth user null, starting settings menu");
                    uiManager.SettingsButtonPressed();
                    if (uiManager.settingsMenu != null)
                    {
                        uiManager.settingsMenu.SwitchTab(SettingsMenu.Tab.Account);
                    }
                    return;
                }
            }

            SoundEffectManager.Instance?.PlaySound(
                Syretec.SoundEffectCommon.UI_Click_1.ToSoundEffectKey());

            // CreateGameSessionAsync catches its own errors, so the catches below mostly see
            // sign-in failures and cancellation during sign-in.
            await CreateGameSessionAsync(token, useExistingRoomCode, injectedCommunicator: null, roomAlreadyReset: roomAlreadyReset);

            return;
        }
        catch (OperationCanceledException)
        {
            // Cancellation ends the lobby's creation state without an error banner.
            uiManager.LobbyMenuPresenter.EndSessionCreation();
            return;
        }
        catch (Exception ex)
        {
            Debug.LogError($"[GameSessionLauncher] Session creation failed: {ex}");
            uiManager.LobbyMenuPresenter.EndSessionCreation();
            return;
        }
        finally
        {
            // Runs on every exit, the early returns included, so the next attempt can start.
            cts.Dispose();
            sessionCreationCancellationToken = null;
            sessionCreationInProgress = false;
        }
    }

    public async Task CreateGameSessionAsync(CancellationToken token, string useExistingRoomCode = null, IRoomCommunicator injectedCommunicator = null, bool roomAlreadyReset = false)
    {
        try
        {
            if (GameSettings.UseLocalAI)
            {
                var llmSuccess = await SyretecLLMManager.Instance.EnsureLocalLLMReady(
                                                                    token, uiManager);
                // A local model that is not ready ends creation with no banner or exception.
                if (!llmSuccess)
                {
                    uiManager.LobbyMenuPresenter.EndSessionCreation();
                    return;
                }
            }

            uiManager.HideErrorMessage();
            // Splits setup time into the room-code stage and everything after it, for the log
            // below.
            var stageTimer = System.Diagnostics.Stopwatch.StartNew();
            string gameCodeToUse;
            // A null, empty or whitespace code means a new room must be generated.
            if (string.IsNullOrWhiteSpace(useExistingRoomCode))
            {
                if (roomCodeManager == null)
                    throw new Exception("RoomCodeManager component missing on GameObject.");
                // Local AI sends no model id; tools are allowed only for the remote GPT-4.1 model.
                string llmModel = GameSettings.UseLocalAI ? null : GameSettings.RemoteAIModelId;
                initializer.AllowTools = llmModel == AIModels.GPT_4_1.ToId();
                // Progress sits halfway through the room-creation share: with shares of 0.3, 0.2
                // and 0.2 it reads 0.3 + 0.2 + 0.1 = 0.6.
                uiManager.LobbyMenuPresenter.UpdateSessionProgress(
                    GameUIManager.SESSION_PROGRESS_BAR_PERCENTAGE_LLM_DOWNLOAD
                    + GameUIManager.SESSION_PROGRESS_BAR_PERCENTAGE_LLM_INITIALIZE
                    + GameUIManager.SESSION_PROGRESS_BAR_PERCENTAGE_ROOM_CREATION * 0.5f,
                    Localization.T("gameStart.generatingRoom"));
                var generateTask = roomCodeManager.GenerateRandomCode(GameSettings.TurnLimit, llmModel);
                var generated = await AwaitGenerationOrCancel(generateTask, token);

                // Player-facing codes come back as a localized message instead of a red error banner.
                string refused = generated?.PlayerMessageKey;
                if (refused != null)
                {
                    Debug.LogWarning($"[GameSessionLauncher] GenerateRoomCode refused: {generated.ErrorCode}");
                    uiManager.LobbyMenuPresenter.EndSessionCreation();
                    uiManager.ShowErrorMessage(Localization.T(refused), 0f);
                    return;
                }
                // A null result passes this check and then fails the RoomCode check, becoming a
                // connection error.
                if (!string.IsNullOrEmpty(generated?.ErrorCode))
                    throw new Exception($"GenerateRoomCode failed: {generated.ErrorCode}");
                if (string.IsNullOrEmpty(generated?.RoomCode))
                    throw new Exception("RoomCode missing from backend result.");

                gameCodeToUse = generated.RoomCode;
            }
            else
            {
                gameCodeToUse = useExistingRoomCode;
            }
            // Near zero when an existing code is reused, since nothing was generated.
            double roomCodeSeconds = stageTimer.Elapsed.TotalSeconds;
            // The full room share is now counted, e.g. 0.7 with the shares above.
            uiManager.LobbyMenuPresenter.UpdateSessionProgress(
                GameUIManager.SESSION_PROGRESS_BAR_PERCENTAGE_LLM_DOWNLOAD
                + GameUIManager.SESSION_PROGRESS_BAR_PERCENTAGE_LLM_INITIALIZE
                + GameUIManager.SESSION_PROGRESS_BAR_PERCENTAGE_ROOM_CREATION * 1f,
                Localization.T("gameStart.finalizing"));

            // Last cancellation check: the initializer is given no token, so a cancel after this
            // does not stop it.
            token.ThrowIfCancellationRequested();

            await initializer.InitializeGameSessionAsync(gameCodeToUse, injectedCommunicator, roomAlreadyReset);
            // Timing of each setup stage, logged in every build.
            Debug.Log($"[GameSessionLauncher] Room {gameCodeToUse} ready: "
                + $"room code {roomCodeSeconds:F1}s, finalizing {stageTimer.Elapsed.TotalSeconds - roomCodeSeconds:F1}s");
        }
        catch (OperationCanceledException)
        {
            Debug.LogWarning("CreateGameSession canceled during setup.");
            uiManager.LobbyMenuPresenter.EndSessionCreation();
        }
        catch (Exception ex)
        {
            Debug.LogError($"Failed to create game session: {ex}");
            uiManager.LobbyMenuPresenter.EndSessionCreation();
            // The exception message fills the "error" slot of the localized connection-error text.
            uiManager.ShowErrorMessage(Localization.T("gameStart.connectionError", ("error", ex.Message)), 0f);
        }
    }

    #endregion

    /// <summary>
    /// Waits for the room code, giving up early when cancelled. A room that is
    /// still created after cancellation is deleted in the background.
    /// </summary>
    private async Task<RoomCodeManager.RoomCodeResult> AwaitGenerationOrCancel(
        Task<RoomCodeManager.RoomCodeResult> generateTask, CancellationToken token)
    {
        // Completed by the token's callback so cancellation can race the generation in
        // Task.WhenAny.
        var cancellationSignal = new TaskCompletionSource<bool>();
        // Disposing the registration on exit stops a later cancel from firing it; TrySetResult
        // tolerates a late or repeated call.
        using (token.Register(() => cancellationSignal.TrySetResult(true)))
        {
            Task finished = await Task.WhenAny(generateTask, cancellationSignal.Task);
            // If cancellation won, the generation keeps running; cleanup waits on it and the throw
            // ends this attempt.
            if (finished != generateTask)
            {
                DeleteOrphanedRoomAsync(generateTask);
                token.ThrowIfCancellationRequested();
            }
        }

        // When generation won, awaiting it returns its result or rethrows its exception.
        return await generateTask;
    }

    /// <summary>
    /// Fire-and-forget: it catches every exception itself, so none escape from the void method.
    /// </summary>
    private async void DeleteOrphanedRoomAsync(Task<RoomCodeManager.RoomCodeResult> generateTask)
    {
        try
        {
            var result = await generateTask;
            // Deletes only when a room code actually came back; a failed or empty result leaves
            // nothing to remove.
            if (!string.IsNullOrEmpty(result?.RoomCode))
            {
                Debug.Log($"[GameSessionLauncher] Cancelled mid-creation; cleaning up orphaned room {result.RoomCode}.");
                await roomCodeManager.DeleteRoom(result.RoomCode);
            }
        }
        catch (Exception cleanupEx)
        {
            Debug.LogWarning($"[GameSessionLauncher] Orphaned room cleanup skipped: {cleanupEx.Message}");
        }
    }

    public void CancelCreation()
    {
        Debug.Log("Player requested to abort Game Session Creation (pressed Back button)");

        if (IsCreating)
        {
            Debug.Log("Session creation cancellation being processed.");
            sessionCreationCancellationToken.Cancel();
        }
    }

    /// <summary>
    /// Returns true when signed in already, or after silent recovery.
    /// Returns false when no prior identity exists (first launch).
    /// </summary>
    private async Task<bool> EnsureHostSignedInAsync(CancellationToken token)
    {

        // Checked again because this method can be reached without the caller's check.
        if (FirebaseRestAuth.Default.IsSignedIn)
        {
            return true;
        }

        // The bar resets to zero while signing in; the null-conditionals let this run without a
        // lobby presenter.
        uiManager?.LobbyMenuPresenter?.UpdateSessionProgress(0f,
            Localization.T("gameStart.signingIn"));
        bool recovered = await FirebaseSessionRecovery.EnsureHostSignedInAsync();
        // The recovery call takes no token, so a cancel during it is noticed only here and thrown
        // into BeginAsync's cancellation catch.
        token.ThrowIfCancellationRequested();
        return recovered;
    }
}
