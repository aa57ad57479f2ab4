/*
 * Declares the interfaces through which game systems call each other without depending on concrete
 * classes. They cover the narrator model and its chat history, camera framing, combat closeout,
 * companions, coroutines, dice-roll syncing with players, environment character staging, and
 * session setup and state. Only contracts are declared here, so no state or call order is enforced
 * beyond what the signatures show.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

public interface IAIInteractor
{
    AIChatMessage currentMessage { get; set; }
    event Action<bool> OnQuestEnded;
    event Action OnAICallFailed;
    void OnRetryPressed();
    Action<string, InworldVoiceSettings> NotifyTTSToPrepareAudio { get; set; }
    void SetUpLLM();
    event Action<AIChatMessage> OnNarratorMessageReceived;
    /// <summary>
    /// Default argument values come from the type the call is made through, so callers using this
    /// interface get role User and a null dice roll, null note and false flags unless they pass
    /// others.
    /// </summary>
    void SendMessageToLLM(string message, AIRole role = AIRole.User, int? diceRoll = null, string authoritativeNote = null, bool forceNarrative = false, bool deferEnvironmentAI = false);
    void RequestNarration(Syretec.NarratorTurn turn);
    /// <summary>
    /// Narration is requested as a task and installed by a separate call, so a caller can await the
    /// prepared result before handing it to InstallFollowUpMessage; the token allows the wait to be
    /// cancelled.
    /// </summary>
    Task<PreparedNarration> RequestFollowUpNarrationAsync(string developerDirective, CancellationToken cancellationToken = default(CancellationToken));
    void InstallFollowUpMessage(PreparedNarration narration);
    Task<PreparedNarration> RequestEndingNarrationAsync(QuestState ending, CancellationToken cancellationToken = default(CancellationToken));
    void SetQuestContext(Syretec.NarratorQuestContext quest);
    void AddMessageToHistory(string message, AIRole role = AIRole.System);
    /// <summary>
    /// The bool reports success, and removedContent carries the removed text when it succeeds.
    /// </summary>
    bool TryRemoveLastMessageFromHistory(AIRole role, out string removedContent);
    IReadOnlyList<AIChatMessage> GetChatHistorySnapshot();
    void SetCurrentMessage(AIChatMessage message, bool shouldPrepareTTSAudio = true);
    Task HandleChoiceSelected(int choiceIndex);
    Task ResolveSkillCheck(int roll, Syretec.SkillCheck skillCheck);
}

public interface IChatObservingRoomBehavior
{
    void OnPlayerChat(string playerId, string text, GridExplorationContext context);
}

public interface ICinematicCameraPort
{
    int CommandVersion { get; }
    bool IsInterruptible { get; }
    bool CanFrame(string playerId);
    /// <summary>
    /// The snapshot is returned as object, so callers hold it without knowing its shape and hand it
    /// back to RestoreShot on the same port.
    /// </summary>
    object CaptureShot();
    void RestoreShot(object snapshot);
    void ShowSpeakerCloseup(string playerId);
    void ShowGroupShot(IReadOnlyList<string> playerIds);
    void ShowPartyOverview();
}

public interface ICombatOutcomeContext
{
    int RoundIndex { get; }
    QuestState QuestState { get; }
    string CurrentNarrative { get; }
    bool PlayerGmActive { get; }
    void AddHistoryMessage(string message, AIRole role);
    void RequestNarration(Syretec.NarratorTurn turn);
    void ArchiveCombatResult(int roundIndex, Syretec.CombatResult result, string[] enemyNames);
    void MarkQuestCharacterDead(string questCharacterId);
    void UnlockAchievement(Syretec.Achievements.AchievementId id);
    Syretec.VoteCombat.Core.DefeatPenaltyPlan PlanPartyWipePenalty();
    void ApplyPenalty(Syretec.VoteCombat.Core.DefeatPenaltyPlan plan);
    void RunCloseout(Syretec.VoteCombat.Host.EncounterOutcomeReport outcome, IReadOnlyList<Syretec.CombatantModel> humans);
    void SuppressNextEndQuest();
    void PushPromptToPhones(string prompt);
    void SetGameState(GameState state);
}

public interface ICompanionRecruiter
{
    /// <summary>
    /// All three overloads report through a CompanionRecruitResult and hand the combatant out
    /// through companion, differing only in the source they recruit from.
    /// </summary>
    Syretec.CompanionRecruitResult TryRecruitCompanion(string companionId, Syretec.CharacterId characterId, string displayName, out Syretec.CombatantModel companion);
    Syretec.CompanionRecruitResult TryRecruitCompanion(QuestCharacter source, out Syretec.CombatantModel companion);
    Syretec.CompanionRecruitResult TryRecruitCompanion(RoomObject npc, out Syretec.CombatantModel companion);
    bool TryDismissCompanion(string entityId);
}

public interface ICompanionRoster
{
    IReadOnlyDictionary<string, Syretec.CombatantModel> Companions { get; }
    bool IsCompanion(string entityId);
}

public interface ICoroutineRunner
{
    /// <summary>
    /// The Coroutine handle returned here is what StopCoroutine needs to cancel the same routine.
    /// </summary>
    Coroutine StartCoroutine(IEnumerator routine);
    void StopCoroutine(Coroutine routine);
}

public interface IDialogueChoiceOutcomeApplier
{
    void ApplyEffects(List<EventEffect> effects, string npcObjectId, string playerId);
    void StartCombat(string playerId, string npcObjectId);
    void DespawnNpc(string npcObjectId);
}

/// <summary>
/// Extends IDisposable, so whoever creates an implementation owns it and must dispose it when
/// finished.
/// </summary>
public interface IDiceRollCommunicator : IDisposable
{
    Task PublishRollerSetup(Dictionary<string, PlayerRollSpec> rollSpecsByPlayer, bool focused = false, string context = null);
    Task AddRoller(string playerId, PlayerRollSpec rollSpec, bool focused = false, string context = null);
    Task RemoveRoller(string playerId);
    Task ClearRollerData();
    /// <summary>
    /// Velocities and the normalized offset come back through out parameters and are meaningful
    /// only when the method returns true.
    /// </summary>
    bool TryGetPlayerRollSubmission(string playerId, out float velocityX, out float velocityY, out float velocityZ, out float xOffsetNormalized);
    /// <summary>
    /// Fills a list the caller supplies, so one list can be reused across calls instead of
    /// allocating a new one each time.
    /// </summary>
    int GetPlayerRollSubmissions(string playerId, List<PlayerRollState> outRolls);
}

public interface IEnvironmentManager
{
    /// <summary>
    /// onBackgroundReady defaults to null, so callers with nothing to run once the background is
    /// ready may omit it.
    /// </summary>
    void TransitionToEnvironment(EnvironmentTransitionSpec spec, Action onBackgroundReady = null);
    void UnloadEnvironment();
    bool IsEnvironmentActive { get; }
    bool IsTransitioning { get; }
    void SetupQuestCharacters(List<QuestCharacter> characters, IReadOnlyCollection<string> deadCharacterIds = null);
    void RegisterCharacter(QuestCharacter character);
    void ShowCharacter(string characterId, bool revived = false);
    void HideCharacter(string characterId);
    void SetSpeaking(string characterId, bool speaking);
    void CueSpeaker(string characterId, bool speaking);
    CharacterRepresentationSlot StageSlotFor(string characterId);
    void ClearOrDisableAllCharacters();
    List<string> GetVisibleCharacterIds();
    void ApplyVisibleCharacters(List<string> desiredVisible, IReadOnlyCollection<string> killed = null, IReadOnlyCollection<string> revived = null);
    void SetCharacterEmotion(string characterId, CharacterEmotion emotion);
    void SlideAllCharactersOffscreenBelow(float duration = 0.5f);
    void SlideAllCharactersBackOnScreen(float duration = 0.5f);
}

public interface IGameSessionInitializer
{
    void PrepareForSessionCreation();
    /// <summary>
    /// Set-only, so callers can change the value but cannot read it back through this interface.
    /// </summary>
    bool AllowTools { set; }
    Task InitializeGameSessionAsync(string roomCode, IRoomCommunicator injectedCommunicator, bool roomAlreadyReset);
}

public interface IGameSessionPort
{
    void SetGameState(GameState newState);
    GameState CurrentState { get; }
    void UpdateFirebasePrompt(string prompt);
    void UpdateFirebasePromptInTongue(string prompt, string tongueId, string originalText);
    bool GridRoomActive { get; set; }
    bool PlayersDraw { get; set; }
    bool ItemDesignRound { get; set; }
    bool EnemyDesignRound { get; set; }
    GridAnswerRoundCoordinator GridAnswerRound { get; }
    void ClearPairedSubmitters();
    void BeginHostChoiceVote(List<Answer> choices);
    void EndDlcRun(bool victory);
    void PublishDemoPrize(Dictionary<string, object> notice);
}

public interface IGnomishBridgeRouteLoader
{
    RoomData LoadRoute(string routeRoomId);
}

public interface IGridCombatOpeningInterrupt
{
    /// <summary>
    /// A caller can ask ClaimsFight first and then run the IEnumerator from Play as a coroutine
    /// through ICoroutineRunner.
    /// </summary>
    bool ClaimsFight(GridExplorationContext context);
    IEnumerator Play(GridExplorationContext context);
}
