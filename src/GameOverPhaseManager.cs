/*
 * Runs the game-over phase. Entering starts a background load of the game-over and credits menus
 * from Addressables, then records how the quest ended and plays the closing narrator and reward
 * beats. After the player grid animation, the traitor verdict and a fixed wait, it shows whichever
 * menus have loaded by then. LoadMenusAsync fills the menu fields and the handle fields, and
 * EnterRoutine and Exit read them. Exit tears everything down and bumps a generation counter so
 * that a load still running discards its result. The menu buttons forward to GameManager.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Syretec;
using Syretec.Achievements;
using Syretec.GameOver;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;

public class GameOverPhaseManager : BasePhaseManager 
{
    /// <summary>
    /// Both constants are Addressables keys passed straight to LoadAssetAsync, so they must match
    /// the asset addresses exactly or the load fails and only an error is logged.
    /// </summary>
    private const string GameOverMenuAddress = "Assets/MelsaVik/Addressable Groups/UIPrefabs/Menus/GameOverMenu.prefab";
    private const string CreditsMenuAddress = "Assets/MelsaVik/Addressable Groups/UIPrefabs/Menus/CreditsMenu.prefab";

    private AsyncOperationHandle<GameObject> _gameOverMenuHandle;
    private AsyncOperationHandle<GameObject> _creditsMenuHandle;
    private GameOverMenu _gameOverMenu;
    private Syretec.CreditsScreen _creditsMenu;
    private GameObject _gameOverMenuGO;
    private GameObject _creditsMenuGO;
    /// <summary>
    /// LoadMenusAsync copies this value before awaiting and Exit increments it. For example, a load
    /// starts at 0 and Exit runs mid-load, making it 1. The load then finishes, sees 1 ≠ 0, and
    /// instantiates nothing.
    /// </summary>
    private int _menuLoadGeneration;
    private readonly Syretec.AccountUnlocks unlocks;

    public GameOverPhaseManager(GameManager gm, GameUIManager ui, RoomService roomService,
        Syretec.AccountUnlocks unlocks) : base(gm, ui, roomService, GameState.GameOver)
    {
        this.unlocks = unlocks;
    }

    public override void SetInitialUI()
    {
        base.SetInitialUI();

        if (uiManager == null)
        {
            return;
        }

        bool showInGameCode = !GameSettings.HideGameCode;
        uiManager.PlayerGridUI.SetGridActive(true);
        uiManager.inGameCodeContainer.SetActive(showInGameCode);
        uiManager.HidePrompt();
        uiManager.timerText.gameObject.SetActive(false);
        uiManager.timerText.gameObject.transform.parent.gameObject.SetActive(false);
        uiManager.AnswerGridUI.SetGridActive(false);

        if (uiManager.turnCounterContainer != null)
        {
            uiManager.turnCounterContainer.gameObject.SetActive(false);
        }
        QuestBoard.Instance?.SetContainerActive(false);
    }

    public override IEnumerator EnterRoutine()
    {
        if (gameManager == null || uiManager == null)
        {
            Debug.LogError("[GameOverPhaseManager] GameManager or UIManager is null");
            yield break;
        }

        // The returned Task is discarded, so the routine keeps going without waiting. The menu
        // fields may still be null when the routine reaches the show step further down.
        LoadMenusAsync();

        gameManager.roundTranscriptArchiver?.FlushToFirebaseAsync(roomService);

        if (gameManager.HallOfHeroes != null)
        {
            yield return gameManager.HallOfHeroes.PlayIfArmed();
        }

        unlocks.Shop.Open();

        uiManager.PlayerGridUI.SetPlayerGridPosition(PlayerGridUIManager.PlayerGridPosition.FullyVisible, 0.3f);

        // The narrator line for how the quest ended, if any.
        NarratorDialogue? questEndedEvent = null;

        // Success records the quest as completed and unlocks its achievement. Failed and TimedOut
        // unlock the same achievement but choose different narrator lines. Questing only logs an
        // error, and Questing and Concluded leave questEndedEvent null.
        switch (gameManager.questState)
        {
            case QuestState.Success:
                if (gameManager.currentQuest != null)
                {
                    SaveSystemManager.Instance?.AddCompletedQuestEntryAndSave(gameManager.currentQuest.QuestId);
                    AchievementService.Unlock(AchievementId.FirstQuestWon);
                }
                questEndedEvent = NarratorDialogue.QuestSuccess;
                break;
            case QuestState.Failed:
                if (gameManager.currentQuest != null)
                {
                    AchievementService.Unlock(AchievementId.FirstQuestFailed);
                }
                questEndedEvent = NarratorDialogue.QuestFailed;
                break;
            case QuestState.TimedOut:
                if (gameManager.currentQuest != null)
                {
                    AchievementService.Unlock(AchievementId.FirstQuestFailed);
                }
                questEndedEvent = NarratorDialogue.GameOver;
                break;
            case QuestState.Questing:
                Debug.LogError("Quest state is Questing at Game Over, but it shouldn't be");
                break;
            case QuestState.Concluded:
                break;
            default:
                break;
        }

        // This is true only in a demo build with a current quest. ClosingLines then prepends the
        // wishlist line, and the reward beat's demo argument becomes false.
        bool demoQuestEnded = Syretec.BuildFlavors.IsDemo && gameManager.currentQuest != null;

        yield return unlocks.QuestReward.Run(questEndedEvent, ClosingLines(demoQuestEnded),
            Syretec.QuestRewardBeat.Applies(gameManager.questState, Syretec.BuildFlavors.IsDemo && !demoQuestEnded));

        List<Player> seatedPlayers = gameManager.players.Values.ToList();
        PlayerGridUIManager grid = uiManager.PlayerGridUI;
        grid.AnimatePlayerGrid(seatedPlayers, 1.45f,
            seated => GameOverStageLayout.Poses(grid, seated, Syretec.BuildFlavors.IsDemo));

        yield return gameManager.RandomEvents.Effects.State.PlayTraitorVerdict();

        // Together with the earlier yields, this fixed wait is all the time the background menu
        // loads get. A menu not loaded by then is skipped with a warning rather than shown later.
        yield return new WaitForSeconds(6f);

        if (_gameOverMenu != null)
        {
            _gameOverMenu.SwitchToShowingButtons();
            // Present receives the credits menu instance, which may still be null here if that
            // load failed or has not finished.
            _gameOverMenu.Present(GameOverResult.From(gameManager.questState, gameManager.players.Values),
                TopAnswers(), uiManager.PlayerGridUI, _creditsMenu);
            _gameOverMenu.ShowMenu(0f, 0.1f);
            GameUIManager.SetEventSystemSelectedGameObject(_gameOverMenu.GetDefaultEventSystemSelectedGameObject());
        }
        else
        {
            Debug.LogWarning("[GameOverPhaseManager] GameOverMenu not loaded by end of EnterRoutine; skipping show.");
        }

        if (_creditsMenu != null)
        {
            _creditsMenu.ShowMenu(0f, 0.2f);
        }
        else
        {
            Debug.LogWarning("[GameOverPhaseManager] CreditsMenu not loaded by end of EnterRoutine; skipping show.");
        }
    }

    /// <summary>The quest's top answers for the game over menu.</summary>
    private IReadOnlyList<TopAnswerPage> TopAnswers()
    {
        // The archiver may be null, in which case null is passed on. Each archived round is
        // credited through CreditedAuthors using its stored writer ids and credited name.
        return GameOverTopAnswers.Pick(
            gameManager.roundTranscriptArchiver?.TopAnswers,
            round => CreditedAuthors(round.WriterIds, round.CreditedTo),
            5);
    }

    /// <summary>
    /// The end-game narrator beat's lines, in order: the wishlist line when a demo quest
    /// ended, then the stats nudge.
    /// </summary>
    public static NarratorDialogue[] ClosingLines(bool demoQuestEnded)
    {
        // Examples: ClosingLines(true) returns [DemoWishlist, ViewPoints] and ClosingLines(false)
        // returns [ViewPoints]. The capacity of 2 is the most lines this can add.
        var lines = new List<NarratorDialogue>(2);
        if (demoQuestEnded)
        {
            lines.Add(NarratorDialogue.DemoWishlist);
        }
        lines.Add(NarratorDialogue.ViewPoints);
        return lines.ToArray();
    }

    public override void Exit()
    {
        gameManager.HallOfHeroes?.Abort();
        // The counter is incremented before the menus are destroyed, so a load that completes
        // after this point returns before instantiating anything.
        _menuLoadGeneration++;
        unlocks.CloseOffers();

        if (_gameOverMenuGO != null)
        {
            UnityEngine.Object.Destroy(_gameOverMenuGO);
            _gameOverMenuGO = null;
            _gameOverMenu = null;
        }

        if (_creditsMenuGO != null)
        {
            UnityEngine.Object.Destroy(_creditsMenuGO);
            _creditsMenuGO = null;
            _creditsMenu = null;
        }

        // The handles stay default until LoadMenusAsync assigns them, and IsValid skips releasing
        // one that was never loaded or was already released. Instances are destroyed above before
        // their source assets are released here.
        if (_gameOverMenuHandle.IsValid())
        {
            Addressables.Release(_gameOverMenuHandle);
        }

        if (_creditsMenuHandle.IsValid())
        {
            Addressables.Release(_creditsMenuHandle);
        }

        TextSpeaker.Instance?.FlushPreparedAudio();
        RemoteTTSService.Instance?.ClearAll();
    }

    private async Task LoadMenusAsync()
    {
        // The generation is captured before the handles are assigned and the await starts, so only
        // an Exit during the load changes the comparison below.
        int generation = _menuLoadGeneration;
        _gameOverMenuHandle = Addressables.LoadAssetAsync<GameObject>(GameOverMenuAddress);
        _creditsMenuHandle = Addressables.LoadAssetAsync<GameObject>(CreditsMenuAddress);

        // This waits for both loads together. Each status is then checked on its own, so one menu
        // can still be created when the other fails.
        await Task.WhenAll(_gameOverMenuHandle.Task, _creditsMenuHandle.Task);

        // The phase exited while the loads were running; no menus are created.
        if (generation != _menuLoadGeneration)
        {
            return;
        }

        // Both menus are parented to the UI canvas. This runs on resumption after the await, and
        // only if the phase has not exited.
        Transform canvasTransform = uiManager.canvas.transform;

        if (_gameOverMenuHandle.Status == AsyncOperationStatus.Succeeded && _gameOverMenuHandle.Result != null)
        {
            _gameOverMenuGO = UnityEngine.Object.Instantiate(_gameOverMenuHandle.Result, canvasTransform);
            _gameOverMenu = _gameOverMenuGO.GetComponent<GameOverMenu>();

            if (_gameOverMenu != null)
            {
                // The play-again and start-over callbacks are attached here at runtime. A prefab
                // without a GameOverMenu component gets no handlers and is never shown.
                _gameOverMenu.RegisterRuntimeButtonHandlers(OnPlayAgainButtonClicked, OnStartOverButtonClicked);

                // A demo build shows the wishlist button.
                _gameOverMenu.ConfigureWishlistButton(
                    Syretec.BuildFlavors.IsDemo,
                    OnWishlistButtonClicked);
            }
            else
            {
                Debug.LogError("[GameOverPhaseManager] GameOverMenu.prefab is missing a GameOverMenu component.");
            }
        }
        else
        {
            Debug.LogError($"[GameOverPhaseManager] Failed to load GameOverMenu.prefab from Addressables.");
        }

        if (_creditsMenuHandle.Status == AsyncOperationStatus.Succeeded && _creditsMenuHandle.Result != null)
        {
            _creditsMenuGO = UnityEngine.Object.Instantiate(_creditsMenuHandle.Result, canvasTransform);
            _creditsMenu = _creditsMenuGO.GetComponent<Syretec.CreditsScreen>();

            if (_creditsMenu == null)
            {
                Debug.LogError("[GameOverPhaseManager] CreditsMenu.prefab is missing a CreditsScreen component.");
            }
        }
        else
        {
            Debug.LogError($"[GameOverPhaseManager] Failed to load CreditsMenu.prefab from Addressables.");
        }
    }

    private void OnPlayAgainButtonClicked()
    {
        // The restarting spinner replaces the buttons before GameManager handles the restart. The
        // null check covers a menu that was destroyed by Exit.
        _gameOverMenu?.SwitchToShowingRestartingSpinner();
        gameManager.OnPlayAgainButtonClicked();
    }

    private void OnStartOverButtonClicked()
    {
        gameManager.OnStartOverButtonClicked();
    }

    private void OnWishlistButtonClicked()
    {
        Debug.Log("[GameOverPhaseManager] Wishlist clicked; opening the Steam store page.");
        MelsaVik.Steam.SteamStoreLinks.OpenMainGameStorePage();
    }

    private void OnCreditsButtonClicked()
    {
        _creditsMenu?.ShowMenu(0f, 0.2f);
    }
}
