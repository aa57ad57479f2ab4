using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Syretec;
using Syretec.Diagnostics;
using UnityEngine;

public partial class IntroPhaseManager : BasePhaseManager {
    /// <summary>
    /// Runs the intro phase, choosing between the narrator's monologue, a pack's own intro and the
    /// quest selection that follows it.
    /// </summary>
    private readonly NarratorManager narratorManager;
    private readonly IntroSkipVoteMonitor skipMonitor;
    private readonly QuestCommitter questCommitter;
    private readonly IntroFirstRoomHandoff firstRoomHandoff;
    private CutsceneVideoPlayer cutsceneVideoPlayer;

    public IntroPhaseManager(GameManager gameManager, GameUIManager uiManager, RoomService roomService, NarratorManager narratorManager)
        : base(gameManager, uiManager, roomService, GameState.Intro) {
        this.narratorManager = narratorManager;
        skipMonitor = new IntroSkipVoteMonitor(roomService);
        questCommitter = new QuestCommitter(gameManager, uiManager, roomService, PrefetchTTSForIntroChain);
        firstRoomHandoff = new IntroFirstRoomHandoff(gameManager, uiManager);
    }

    public override void SetInitialUI() {
        base.SetInitialUI();
        if (uiManager == null) return;
        uiManager.PlayerGridUI.SetGridActive(true);
        uiManager.HidePrompt();
        uiManager.timerText.gameObject.SetActive(false);
        // The timer's parent container is hidden too, so its frame does not show without a timer.
        uiManager.timerText.gameObject.transform.parent.gameObject.SetActive(false);
        QuestBoard.Instance?.SetContainerActive(false);
    }

    // DLC packs play their own intro; otherwise a new party hears the narrator's monologue (shortened after the first time this session) and an established party goes straight to choosing quests.
    public override IEnumerator EnterRoutine() {
        if (gameManager.IsDlcPack) {
            gameManager.StartCoroutine(DlcIntro());
            yield break;
        }
        if (!gameManager.heroNameSet)
            gameManager.StartCoroutine(GameManager.HasCompletedIntroThisSession ? AbbreviatedIntro() : Intro());
        else
            EnterQuestSelection();
        // Waits one frame; the chosen intro runs in its own coroutine, not inside this one.
        yield return null;
    }

    /// <summary>
    /// Ending the vote first keeps a late skip from calling into a player that is stopping; an
    /// unfinished cutscene is skipped so it does not outlive the phase.
    /// </summary>
    public override void Exit() {
        skipMonitor.End();
        if (cutsceneVideoPlayer != null) cutsceneVideoPlayer.Skip();
    }

    private IEnumerator Intro() {
        // Player slot audio fades over half a second so the narrator is not spoken over.
        uiManager.PlayerGridUI.StopAudioOnAllPlayerSlots(0.5f);
        skipMonitor.Begin();
        yield return skipMonitor.SpeakLines(narratorManager,
            NarratorDialogue.Intro1, NarratorDialogue.Intro2, NarratorDialogue.Intro3, NarratorDialogue.Intro4);
        // Ending the vote clears the skip flag from the room before the next state begins.
        skipMonitor.End();
        FinishTutorial();
    }

    private IEnumerator AbbreviatedIntro() {
        uiManager.PlayerGridUI.StopAudioOnAllPlayerSlots(0.5f);
        skipMonitor.Begin();
        yield return skipMonitor.Speak(narratorManager, NarratorDialogue.NameYourParty, hideAtEnd: true);
        skipMonitor.End();
        FinishTutorial();
    }

    // A resumed run goes straight back to its room. Otherwise the pack's cutscene plays (if it has one) and the first room is revealed from black; without a cutscene the first room is entered directly.
    private IEnumerator DlcIntro() {
        Debug.Log("[IntroPhaseManager] Starting DLC intro");
        if (gameManager.PendingResumeSave != null) {
            Debug.Log("[IntroPhaseManager] Resume detected; skipping DLC cutscene");
            gameManager.DlcGameManager?.PrepareResumeRoom(gameManager);
            gameManager.SetGameState(GameState.GridExploration);
            yield break;
        }
        // Stays false when the video player could not be made, so the room is entered directly,
        // just as with no cutscene.
        bool endedOnCurtain = false;
        // Only Lion's Labyrinth plays an intro video today; other DLC packs enter their first room directly.
        if (GameManager.SelectedGamePackId == "LionsLabyrinth") {
            // The soundtrack stops for the video and resumes afterwards.
            var trackBeforeCutscene = SoundtrackManager.Instance?.GetCurrentTrack();
            // Nothing is stopped or resumed when no track was playing.
            if (trackBeforeCutscene.HasValue) SoundtrackManager.Instance?.Stop(0.75f);
            if (cutsceneVideoPlayer == null) {
                Task<CutsceneVideoPlayer> instantiateTask = CutsceneVideoPlayer.GetOrInstantiateAsync();
                // The async lookup is polled once per frame so the coroutine does not block the
                // main thread.
                yield return new WaitUntil(() => instantiateTask.IsCompleted);
                if (instantiateTask.IsFaulted) {
                    Debug.LogError("[IntroPhaseManager] Failed to get or instantiate CutsceneVideoPlayer.");
                } else {
                    cutsceneVideoPlayer = instantiateTask.Result;
                }
            }
            if (cutsceneVideoPlayer == null) {
                Debug.LogError("[IntroPhaseManager] Cannot play DLC intro video without CutsceneVideoPlayer.");
            } else {
                MemoryFootprint.Log("intro cutscene start");
                // A skip vote that is already past the threshold ends the video straight away.
                skipMonitor.Begin(() => cutsceneVideoPlayer?.Skip());
                // The handoff loads the first room's backdrop behind the cutscene.
                yield return cutsceneVideoPlayer.PlayAndWait("Video/LionsLabyrinth/LionsLabyrinthIntro.mp4",
                    TransitionManager.CutToBlack, () => gameManager.StartCoroutine(firstRoomHandoff.LoadBehindCutscene()), 1f, 1f);
                skipMonitor.End();
                MemoryFootprint.Log("intro cutscene end");
                endedOnCurtain = true;
            }
            // The earlier track resumes even when the video never played, because it was stopped
            // before the lookup.
            if (trackBeforeCutscene.HasValue) SoundtrackManager.Instance?.Play(trackBeforeCutscene.Value, 0.75f, true, 1f);
        }
        if (!endedOnCurtain) {
            // No video: nothing was loaded behind the curtain yet, so lay the maze down directly.
            firstRoomHandoff.EnterFirstRoom();
            yield break;
        }
        // Reaching this point means the video ended on a black cut, so the room is revealed from
        // black.
        yield return firstRoomHandoff.RevealFirstRoom();
    }

    public void FinishTutorial() {
        // Later intros this session take the shortened path.
        GameManager.HasCompletedIntroThisSession = true;
        gameManager.aiInteractor.SetCurrentMessage(new NarrativeMessage(Localization.T("prompt.nameAdventurer")), false);
        gameManager.SetGameState(GameState.ReadingPrompt);
    }

    public void EnterQuestSelection() {
        // A demo build offers its own quests: a single one starts at once, several replace the board's options.
        if (SteamDemoQuestStart.OffersDemoQuests(BuildFlavors.IsDemo, GameManager.SelectedGamePackId)) {
            List<QuestData> offered = SteamDemoQuestStart.ResolveQuests(QuestOptions.quests);
            // A single offered quest skips the board; several replace its options.
            if (SteamDemoQuestStart.SkipsQuestBoard(offered.Count)) {
                gameManager.StartCoroutine(StartOnlyDemoQuest(offered[0]));
                return;
            }
            if (offered.Count > 0) {
                gameManager.questOptions = offered;
            } else {
                // The board keeps its usual options when no demo quest resolves, so the demo can
                // still be played.
                Debug.LogError("[IntroPhaseManager] None of the demo's quests (" + string.Join(", ", LocalExperimentSettings.GetQuestIds(SteamDemoContent.QuestIds)) + ") is in the catalog and enabled; the board draws as in the full game.");
            }
        }
        gameManager.StartCoroutine(QuestSelection());
    }

    // One quest on offer: commit it directly, without bringing up the quest board.
    private IEnumerator StartOnlyDemoQuest(QuestData quest) {
        Debug.Log($"[IntroPhaseManager] Demo build: one quest on offer; skipping the quest board and starting '{quest.Id}'.");
        gameManager.questOptions = new List<QuestData> { quest };
        // The quest is committed before the closing lines so narration never runs ahead of the
        // quest state.
        yield return questCommitter.Commit(quest);
        yield return FinishIntro();
    }

    private IEnumerator QuestSelection() {
        Debug.Log("Entering intro quest selection");
        yield return narratorManager.SpeakDialogues(NarratorDialogue.Intro5, NarratorDialogue.Intro6);
        gameManager.SetGameState(GameState.QuestSelection);
    }

    public IEnumerator FinishIntro() {
        Debug.Log("[IntroPhaseManager] Finishing intro");
        yield return narratorManager.SpeakDialogues(NarratorDialogue.Intro7, NarratorDialogue.Intro8);
        gameManager.SetGameState(GameState.ReadingPrompt);
    }
}
