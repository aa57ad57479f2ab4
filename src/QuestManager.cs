/*
 * Runs a quest's turn loop against an asynchronous environment AI. Each narrator response and the
 * last player action go to the AI together with a snapshot of the scene, and the reply is kept for
 * a single resolution. A generation counter is bumped by every fire, reset and discard. An
 * in-flight reply from an older generation is dropped, and one-shot suppressions are tied to
 * exactly one generation. Callers fire the AI, wait with the AwaitEnvironmentTurn coroutine, then
 * read the resolved turn and apply companion changes once per reply. Characters the AI introduces
 * join the runtime cast with voices not already in use, and their prefabs are preloaded.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using UnityEngine;
using Syretec;

public class QuestManager {
    public QuestData ActiveQuest { get; set; }

    public EnvironmentAIInteractor EnvironmentAIInteractor { get; set; }

    public SceneRuntimeState SceneRuntimeState { get; set; }

    /// <summary>
    /// Holds a reply only while its generation was current when it arrived. Each new narrator turn,
    /// reset, discard and current-turn failure clears it, so null means there is no usable reply
    /// for this turn.
    /// </summary>
    public EnvironmentAIResponse LastEnvironmentResponse { get; private set; }

    public ICompanionRoster CompanionRoster { get; set; }

    public CharacterPrefabAddressableService CharacterPrefabs { get; set; } = CharacterPrefabAddressableService.Instance;

    // Lets a participation mode decline to generate the NPCs' bot answers.
    public Func<bool> WantsBotAnswers { get; set; }

    private string lastPlayerAction;
    /// <summary>
    /// Lets TurnResolver.Resolve run at most once per reply; the result is cached in
    /// resolvedTurnResult.
    /// </summary>
    private bool hasResolvedLastEnvironmentResponse;
    private bool companionChangesAppliedForLastEnvironmentResponse;
    private TurnResolver.TurnResult resolvedTurnResult;
    private EnvironmentTransitionSpec? pendingInitialEnvironmentTransition;
    /// <summary>
    /// Only ever increases. FireEnvironmentAI captures its own value before awaiting and compares
    /// it afterwards, so any later fire, Reset or discard makes an in-flight reply stale.
    /// </summary>
    private int environmentTurnGeneration;
    /// <summary>
    /// Holds the generation a suppression applies to; null means not armed.
    /// </summary>
    private int? endQuestSuppressedForGeneration;
    private int? skillCheckSuppressedForGeneration;
    private const float EnvironmentTurnGraceSeconds = 2f;
    /// <summary>
    /// Starts completed, so AwaitEnvironmentTurn does not wait on rigs before any newcomer has been
    /// registered.
    /// </summary>
    private Task newcomerRigs = Task.CompletedTask;

    public int EnvironmentTurnGeneration => environmentTurnGeneration;

    public event Action<IReadOnlyCollection<string>> CharactersRegistered;

    public QuestScene CurrentScene => GetScene(SceneRuntimeState?.CurrentSceneId);

    public QuestScene GetScene(string sceneId) {
        return FindScene(ActiveQuest, SceneRuntimeState, sceneId);
    }

    public static QuestScene FindScene(
        QuestData quest,
        SceneRuntimeState runtimeState,
        string sceneId) {
        // Authored scenes win; runtime places added by ResolveNewPlace are found only when the
        // quest has no scene with that id or there is no quest.
        return quest?.GetScene(sceneId) ?? runtimeState?.GetRuntimeScene(sceneId);
    }

    public QuestCharacter FindQuestCharacterById(string characterId) {
        if (string.IsNullOrEmpty(characterId)) {
            return null;
        }

        // The first match in StoryCast order wins: current scene cast, then authored scenes, then
        // runtime arrivals.
        return StoryCast().FirstOrDefault(c => c.Id == characterId);
    }

    /// <summary>
    /// The sequence can repeat a character, because the current scene's cast overlaps the authored
    /// scenes. Callers only search it or build sets from it, so repeats do no harm.
    /// </summary>
    private IEnumerable<QuestCharacter> StoryCast() {
        if (ActiveQuest == null) {
            return Enumerable.Empty<QuestCharacter>();
        }

        var scenes = ActiveQuest.Scenes
            ?.Values.Where(scene => scene?.Characters != null).SelectMany(scene => scene.Characters)
            ?? Enumerable.Empty<QuestCharacter>();
        var arrived = SceneRuntimeState?.RuntimeCast.Select(member => member.Character)
            ?? Enumerable.Empty<QuestCharacter>();

        return QuestCastBuilder.EnumerateSceneCast(ActiveQuest, CurrentScene, SceneRuntimeState)
            .Concat(scenes)
            .Concat(arrived)
            .Where(c => c != null);
    }

    /// <summary>
    /// An empty or unknown speaker id gets the default voice settings.
    /// </summary>
    public InworldVoiceSettings ResolveVoiceSettings(string speakerId) {
        var character = FindQuestCharacterById(speakerId);
        return character != null
            ? QuestCastVoice.For(character)
            : InworldVoiceSettings.Defaults;
    }

    /// <summary>
    /// Picks one of three transition shapes. If the player is in the first scene and the target is
    /// the first scene's environment, the quest's first-scene enter direction is used. Otherwise
    /// the first scene in Scenes.Values order that has the target environment and a connection from
    /// the current scene supplies the spec. Failing both, only the environment id is set.
    /// </summary>
    public EnvironmentTransitionSpec ResolveEnvironmentTransitionSpec(string targetEnvironmentId) {
        var quest = ActiveQuest;
        if (quest == null || !quest.HasScenes) {
            return new EnvironmentTransitionSpec {
                EnvironmentId = targetEnvironmentId
            };
        }

        var currentScene = CurrentScene;
        var firstScene = quest.GetFirstScene();
        var targetsInitialEnvironment = firstScene != null
            && currentScene != null
            && string.Equals(currentScene.Id, quest.FirstSceneId, StringComparison.Ordinal)
            && string.Equals(firstScene.EnvironmentId, targetEnvironmentId, StringComparison.Ordinal);
        if (targetsInitialEnvironment) {
            return new EnvironmentTransitionSpec {
                EnvironmentId = targetEnvironmentId,
                EnterDirection = quest.FirstSceneEnterDirection
            };
        }

        if (currentScene != null) {
            // When several connected scenes share the target environment, enumeration order
            // decides which connection is used.
            foreach (var candidateScene in quest.Scenes.Values) {
                if (!string.Equals(candidateScene.EnvironmentId, targetEnvironmentId, StringComparison.Ordinal)) {
                    continue;
                }

                var connection = currentScene.GetConnectionTo(candidateScene.Id);
                if (connection != null) {
                    return EnvironmentTransitionSpec.FromConnection(
                        targetEnvironmentId,
                        connection,
                        false,
                        false);
                }
            }
        }

        return new EnvironmentTransitionSpec {
            EnvironmentId = targetEnvironmentId
        };
    }

    public void SetPendingInitialEnvironmentTransition(string environmentId) {
        if (string.IsNullOrEmpty(environmentId)) {
            pendingInitialEnvironmentTransition = null;
            return;
        }

        // Resolved now, against the scene current at this call, not when the spec is consumed.
        pendingInitialEnvironmentTransition = ResolveEnvironmentTransitionSpec(environmentId);
    }

    public bool TryConsumePendingInitialEnvironmentTransition(out EnvironmentTransitionSpec spec) {
        // One-shot: a stored spec is returned once and then cleared.
        if (pendingInitialEnvironmentTransition.HasValue) {
            spec = pendingInitialEnvironmentTransition.Value;
            pendingInitialEnvironmentTransition = null;
            return true;
        }

        spec = default;
        return false;
    }

    // Resolves a {backdrop, name, description} triple emitted by the environment AI into a
    // runtime QuestScene.
    public QuestScene ResolveNewPlace(EnvironmentNewPlaceDTO place) {
        // A backdrop unknown to EnvironmentCatalog falls back to the current scene's environment.
        // With no runtime state the result is null.
        string envId = EnvironmentCatalog.TryGet(place.backdrop, out var entry)
            ? entry.Id
            : CurrentScene?.EnvironmentId;
        return SceneRuntimeState?.AddRuntimePlace(place.name, place.description, envId);
    }

    public void TrackPlayerAction(string action) {
        lastPlayerAction = action;
    }

    public void ClearLastPlayerAction() {
        lastPlayerAction = null;
    }

    /// <summary>
    /// Bumping the generation makes any in-flight FireEnvironmentAI drop its reply. ActiveQuest and
    /// the rig preload task are left as they are.
    /// </summary>
    public void Reset() {
        LastEnvironmentResponse = null;
        SceneRuntimeState = null;
        lastPlayerAction = null;
        hasResolvedLastEnvironmentResponse = false;
        companionChangesAppliedForLastEnvironmentResponse = false;
        resolvedTurnResult = default;
        pendingInitialEnvironmentTransition = null;
        environmentTurnGeneration++;
        endQuestSuppressedForGeneration = null;
        skillCheckSuppressedForGeneration = null;
    }

    /// <summary>
    /// Marks the turn as resolved and companions as applied, so nothing from it is used until the
    /// next BeginNarratorTurn. The increment invalidates a reply still in flight.
    /// </summary>
    public void DiscardPendingEnvironmentTurn() {
        environmentTurnGeneration++;
        LastEnvironmentResponse = null;
        resolvedTurnResult = default;
        hasResolvedLastEnvironmentResponse = true;
        companionChangesAppliedForLastEnvironmentResponse = true;
        lastPlayerAction = null;
    }

    public void SuppressNextEndQuest() {
        // Arms the next generation. Any increment reaches it, so a discard in between lands the
        // counter on the armed value as well as a new fire.
        endQuestSuppressedForGeneration = environmentTurnGeneration + 1;
    }

    public bool TryConsumeEndQuestSuppression() {
        return CoversCurrentTurn(ref endQuestSuppressedForGeneration);
    }

    public void SuppressNextSkillCheck() {
        skillCheckSuppressedForGeneration = environmentTurnGeneration + 1;
    }

    public bool TryConsumeSkillCheckSuppression() {
        return CoversCurrentTurn(ref skillCheckSuppressedForGeneration);
    }

    /// <summary>
    /// Worked case: the generation is 4, so arming stores 5. At 4 the result is false and the
    /// suppression stays armed. Throughout 5 every call returns true, with nothing cleared. Once
    /// the generation passes 5 it is cleared and false is returned.
    /// </summary>
    private bool CoversCurrentTurn(ref int? armedForGeneration) {
        if (!armedForGeneration.HasValue) {
            return false;
        }

        if (environmentTurnGeneration > armedForGeneration.Value) {
            armedForGeneration = null;
            return false;
        }

        return environmentTurnGeneration == armedForGeneration.Value;
    }

    /// <summary>
    /// Does not bump the generation; FireEnvironmentAI bumps it first and then calls this.
    /// </summary>
    public void BeginNarratorTurn() {
        LastEnvironmentResponse = null;
        hasResolvedLastEnvironmentResponse = false;
        companionChangesAppliedForLastEnvironmentResponse = false;
        resolvedTurnResult = default;
    }

    /// <summary>
    /// Being async void, it cannot be awaited. Exceptions from the AI call are caught below, and
    /// callers learn of completion by polling IsProcessing through AwaitEnvironmentTurn and
    /// TryGetResolvedEnvironmentTurn.
    /// </summary>
    public async void FireEnvironmentAI(
        StructuredAIResponse narratorResponse,
        NarratorQuestContext quest
    ) {
        int turnGeneration = ++environmentTurnGeneration;
        BeginNarratorTurn();

        // Returns with the reply left null, so TryGetResolvedEnvironmentTurn reports nothing. The
        // player action is still kept for a later fire.
        if (EnvironmentAIInteractor == null ||
            ActiveQuest == null ||
            !ActiveQuest.HasScenes ||
            CurrentScene == null) {
            return;
        }

        var sceneSnapshot = SceneSnapshotBuilder.Build(ActiveQuest, CurrentScene, SceneRuntimeState);
        var formattedOutput = FormatNarratorOutputForEnvironmentAI(narratorResponse);
        // Taken and cleared before the await, so an action tracked during the call belongs to the
        // next turn.
        var playerAction = lastPlayerAction;
        lastPlayerAction = null;
        Debug.Log(
            $"[QuestManager] FireEnvironmentAI narratorOutput:\n{formattedOutput}");
        Debug.Log(
            $"[QuestManager] FireEnvironmentAI playerAction: {playerAction ?? "(null)"}");

        var companionSummaries = BuildCompanionSummaries();
        var selectableCombatantIds = CombatantCatalog.GetSelectableCombatantIds();
        try {
            var response = await EnvironmentAIInteractor.ProcessAsync(
                quest,
                sceneSnapshot,
                SceneSnapshotBuilder.Backdrops(),
                formattedOutput,
                playerAction,
                companionSummaries,
                selectableCombatantIds,
                WantsBotAnswers?.Invoke() == true);
            if (turnGeneration != environmentTurnGeneration) {
                Debug.Log($"[QuestManager] Dropping environment response for stale turn {turnGeneration} (current {environmentTurnGeneration})");
                return;
            }

            LastEnvironmentResponse = response;
            // Newcomers and visibility are applied only when runtime state exists. A reply without
            // visibleCharacters leaves the previous visible ids in place.
            if (response != null && SceneRuntimeState != null) {
                RegisterNewCharacters(response);
                if (response.visibleCharacters != null) {
                    SceneRuntimeState.CurrentlyVisibleCharacterIds =
                        TurnResolver.VisibleCast(response, ActiveQuest, SceneRuntimeState);
                }
            }
        } catch (Exception ex) {
            Debug.LogError($"[QuestManager] Environment AI call failed: {ex.Message}");
            // Cleared only if this call is still current, so a newer turn's reply is not wiped.
            if (turnGeneration == environmentTurnGeneration) {
                LastEnvironmentResponse = null;
            }
        }
    }

    /// <summary>
    /// The narrator response is used only on the first call for each reply; later calls return the
    /// cached result whatever they pass.
    /// </summary>
    public bool TryGetResolvedEnvironmentTurn(StructuredAIResponse narratorResponse, out TurnResolver.TurnResult turnResult) {
        turnResult = default;
        if (EnvironmentAIInteractor?.IsProcessing == true || LastEnvironmentResponse == null) {
            return false;
        }

        if (!hasResolvedLastEnvironmentResponse) {
            resolvedTurnResult = TurnResolver.Resolve(narratorResponse, LastEnvironmentResponse, ActiveQuest, SceneRuntimeState);
            hasResolvedLastEnvironmentResponse = true;
        }

        turnResult = resolvedTurnResult;
        return true;
    }

    // Brief unscaled wait on the environment-AI response after turn actions
    // (e.g. the skill check) already ran. Also waits out a newcomer's rig
    // preload so the hub applies their appearance rather than racing it.
    public IEnumerator AwaitEnvironmentTurn(float graceSeconds = EnvironmentTurnGraceSeconds) {
        // Counts unscaled time, so it still advances while the game is paused, and yields one
        // frame per step. It ends early once the AI is idle and the preload task has completed,
        // which includes a faulted task. With the default 2 seconds at 60 fps, that is about 120
        // frames at most.
        float waited = 0f;
        while ((EnvironmentAIInteractor?.IsProcessing == true || !newcomerRigs.IsCompleted)
               && waited < graceSeconds) {
            waited += Time.unscaledDeltaTime;
            yield return null;
        }
    }

    /// <summary>
    /// Returns true once per reply. BeginNarratorTurn re-arms it, and DiscardPendingEnvironmentTurn
    /// consumes it.
    /// </summary>
    public bool TryMarkCompanionChangesApplied() {
        if (companionChangesAppliedForLastEnvironmentResponse) {
            return false;
        }
        companionChangesAppliedForLastEnvironmentResponse = true;
        return true;
    }

    private void RegisterNewCharacters(EnvironmentAIResponse response) {
        if (response.newCharacters == null) {
            return;
        }

        // Every arrival in this reply is tagged with the scene that is current when the reply
        // lands.
        string arrivedAtSceneId = SceneRuntimeState.CurrentSceneId;
        var registered = new List<QuestCharacter>();

        // Keyed by catalog CharacterId rather than story id; used to tell a repeated role from a
        // new body.
        var presentIds = new HashSet<CharacterId>(
            QuestCastBuilder.EnumerateSceneCast(ActiveQuest, CurrentScene, SceneRuntimeState)
                .Where(c => c != null)
                .Select(c => c.CharacterId));
        // Voice uniqueness is across the whole cast, presence aside.
        var usedVoices = new HashSet<InworldVoice>(StoryCast().Select(c => QuestCastVoice.For(c).ResolvedVoice));

        foreach (var dto in response.newCharacters) {
            string newId = SceneRuntimeState.ArrivalId(dto?.id);
            if (newId == null) {
                continue;
            }
            // StoryCast is rebuilt on each iteration, so arrivals added earlier in this same reply
            // are also skipped.
            if (StoryCast().Any(c => string.Equals(c.Id, newId, StringComparison.Ordinal))) {
                continue;
            }

            // The environment AI invents ids of its own; when one lands on a
            // role that's already present it's that role, not a second body.
            string catalogId = NewcomerRig.CatalogIdFor(dto.characterId, newId, presentIds);
            var characterId = CombatantCatalog.GetCharacterIdForCombatant(catalogId);
            var newcomer = SceneRuntimeState.AddArrival(
                newId,
                characterId,
                CombatantCatalog.GetAuthoredLookForCombatant(catalogId),
                dto.name,
                string.IsNullOrWhiteSpace(dto.name) ? dto.description : $"{dto.name}: {dto.description}",
                QuestCastVoice.ForNewcomer(
                    newId,
                    characterId,
                    dto.VoiceGender,
                    dto.VoiceAge,
                    usedVoices),
                arrivedAtSceneId);
            // Only successful additions update the present roles and used voices, so later
            // newcomers in this reply avoid them.
            if (newcomer != null) {
                registered.Add(newcomer);
                presentIds.Add(characterId);
                usedVoices.Add(QuestCastVoice.For(newcomer).ResolvedVoice);
            }
        }

        if (registered.Count == 0) {
            return;
        }

        Debug.Log($"[QuestManager] New characters joined the cast: {string.Join(", ", registered.Select(character => $"{character.Id} ({character.CharacterId})"))}");
        // Subscribers receive the story ids of this batch only.
        CharactersRegistered?.Invoke(registered.Select(character => character.Id).ToList());

        // Load off the render thread; once loaded, the hub's LOD0 factory gets
        // cache hits and builds instantly.
        newcomerRigs = CharacterPrefabs.PreloadCharactersAsync(
            registered.Select(character => character.CharacterId).Distinct());
    }

    private List<CompanionSummary> BuildCompanionSummaries() {
        var summaries = new List<CompanionSummary>();
        var companions = CompanionRoster?.Companions;
        if (companions == null) {
            return summaries;
        }

        // Null entries and companions without an id are left out.
        foreach (var c in companions.Values) {
            if (c != null && !string.IsNullOrEmpty(c.CompanionId)) {
                summaries.Add(new CompanionSummary(c.CompanionId, c.Name));
            }
        }
        return summaries;
    }

    /// <summary>
    /// Produces "responseType: …", then "dialogueLines:", then one line per entry such as "  0.
    /// [narrator]: text", where a blank speaker becomes narrator. It returns an empty string when
    /// there are no lines.
    /// </summary>
    private static string FormatNarratorOutputForEnvironmentAI(StructuredAIResponse response) {
        if (response?.dialogueLines == null || response.dialogueLines.Count == 0) {
            return "";
        }

        var builder = new StringBuilder();
        builder.AppendLine("responseType: " + response.responseType);
        builder.AppendLine("dialogueLines:");
        for (int i = 0; i < response.dialogueLines.Count; i++) {
            var line = response.dialogueLines[i];
            var speaker = string.IsNullOrEmpty(line?.speaker) ? "narrator" : line.speaker;
            builder.AppendLine($"  {i}. [{speaker}]: {line?.text}");
        }
        return builder.ToString();
    }
}
