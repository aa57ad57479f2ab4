using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Syretec;

/// <summary>
/// Owns the mechanics of moving the party between provisioned quest scenes:
/// resolving the destination, announcing it in the narrator log, animating the
/// environment handoff, and casting the incoming characters.
/// </summary>
public sealed class QuestSceneTransitioner
{
    readonly QuestManager questManager;
    readonly Func<IAIInteractor> narrator;
    readonly GameUIManager uiManager;
    readonly Action hideNarrator;
    readonly Func<QuestDrawingCache> drawings;
    readonly Action<QuestScene, AIChatMessage> prefetchIntroTts;

    public QuestSceneTransitioner(
        QuestManager questManager,
        Func<IAIInteractor> narrator,
        GameUIManager uiManager,
        Action hideNarrator,
        Func<QuestDrawingCache> drawings,
        Action<QuestScene, AIChatMessage> prefetchIntroTts)
    {
        this.questManager = questManager;
        this.narrator = narrator;
        this.uiManager = uiManager;
        this.hideNarrator = hideNarrator;
        this.drawings = drawings;
        this.prefetchIntroTts = prefetchIntroTts;
    }

    /// <summary>
    /// Enter the scene a turn moves to and stage its arrivals.
    /// </summary>
    public EnvironmentTransitionSpec PrepareTurnTransition(TurnResolver.TurnResult turn, bool arrivalNarrated)
    {
        // NewPlace takes priority over SceneTransitionId.
        QuestScene scene = turn.NewPlace != null
            ? questManager.ResolveNewPlace(turn.NewPlace)
            : questManager.GetScene(turn.SceneTransitionId);
        if (scene == null)
        {
            Debug.LogWarning(
                $"[QuestSceneTransitioner] Scene transition to '{turn.SceneTransitionId}' failed: scene not found");
            // Default spec: empty EnvironmentId, so RunEnvironmentTransition does nothing.
            return default;
        }

        EnvironmentTransitionSpec spec = EnterScene(scene, arrivalNarrated);
        // On a place change into the destination, move the newcomers' records
        // there and stage the arrivals.
        SceneRuntimeState runtime = questManager.SceneRuntimeState;
        // Arrivals are moved only when EnterScene really switched to this scene; a same-scene or
        // failed entry returns a default spec and skips them.
        if (spec.IsPlaceChange && runtime?.CurrentSceneId == scene.Id)
        {
            // Records move from the turn's scene into the destination before arrivals are staged.
            runtime.MoveArrivals(turn.NewcomerIds, turn.SceneId, scene.Id);
            runtime.StageArrivals(turn.ArrivalCast);
        }
        return spec;
    }

    /// <summary>
    /// Move the party from the current scene to the newScene and set the current scene.
    ///
    /// Scene transitions are logged as developer-role messages in the narrator's
    /// message log, so the AI knows these are not dialogue from the player.
    /// </summary>
    public EnvironmentTransitionSpec EnterScene(QuestScene newScene, bool arrivalNarrated = false)
    {
        var runtimeState = questManager.SceneRuntimeState;

        // Re-entering the current scene, matched case-insensitively, does nothing: no history
        // marker, no intro, default spec.
        if (newScene == null || string.Equals(newScene.Id, runtimeState?.CurrentSceneId, StringComparison.OrdinalIgnoreCase))
        {
            return default;
        }

        string priorSceneId = runtimeState?.CurrentSceneId;
        var priorScene = questManager.GetScene(priorSceneId);
        var priorConnection = priorScene?.GetConnectionTo(newScene.Id);

        // firstVisit snapshots the knowledge BEFORE InitializeForScene adds
        // this scene to the visited scenes below.
        bool firstVisit =
            !(runtimeState?.HasVisitedScene(newScene.Id) ?? false);

        Debug.Log($"[QuestSceneTransitioner] Scene transition: {priorSceneId} -> {newScene.Id}");

        // Initialize runtime state for new scene
        runtimeState?.InitializeForScene(newScene);

        // Log scene transition as developer-role message (visible to player, marked OOC for AI)
        var narratorInteractor = narrator();
        // Falls back to the raw id, then to "unknown", so the marker is never built from null.
        string priorSceneName = priorScene?.DisplayName ?? priorSceneId ?? "unknown";
        narratorInteractor.AddMessageToHistory(
            AIPromptConfig.FormatSceneTransitionMarker(priorSceneName, newScene.DisplayName),
            AIRole.Developer
        );

        if (firstVisit && newScene.HasIntroMessages)
        {
            NarrativeMessage introMessage = QuestSceneTransitionPlanner.IntroOpening(
                newScene,
                arrivalNarrated,
                // This character has met the party or is dead.
                id => runtimeState != null
                      && (runtimeState.HasMet(id) || runtimeState.IsCharacterDead(id)));

            if (introMessage != null)
            {
                // Logged only when skipped intro pages moved the opening forward.
                if (!ReferenceEquals(introMessage, newScene.GetFirstIntroMessage()))
                    Debug.Log(
                        $"[QuestSceneTransitioner] {newScene.Id}'s intro opens on '{introMessage.Id}': its introductions are behind the party");
                // true floats the intro to the order phase, as in QuestCommitter.
                narratorInteractor.SetCurrentMessage(introMessage, true);
                prefetchIntroTts?.Invoke(newScene, introMessage);
                narratorInteractor.AddMessageToHistory(introMessage.narrative, AIRole.Assistant);
            }
        }

        return EnvironmentTransitionSpec.FromConnection(
            newScene.EnvironmentId,
            priorConnection,
            newScene.SetEnvironmentDrawings,
            true);
    }

    /// <summary>
    /// Animate the environment change for a scene transition.
    /// </summary>
    public IEnumerator RunEnvironmentTransition(
        EnvironmentTransitionSpec transitionSpec,
        bool showPromptAfterTransition,
        bool hideNarrator,
        bool applyEnvironmentDrawings = false,
        Action onBackgroundReady = null)
    {
        if (string.IsNullOrEmpty(transitionSpec.EnvironmentId) || uiManager.EnvironmentManager == null)
        {
            yield break;
        }

        // Custom instantiated backgrounds hide the prompt for the whole transition; the prompt is
        // shown again only if requested.
        bool hidePromptDuringTransition = EnvironmentManager2D.UsesCustomInstantiatedBackground(transitionSpec.EnvironmentId);
        if (hidePromptDuringTransition)
        {
            uiManager.HidePrompt();
        }

        if (hideNarrator)
        {
            this.hideNarrator?.Invoke();
        }

        // Scene signs are stateless: the arriving scene replaces whatever the
        // departing one showed, sign-less scenes included.
        Action onReady = ApplyEnvironmentSigns;
        if (applyEnvironmentDrawings)
            onReady += ApplyEnvironmentDrawings;
        if (onBackgroundReady != null)
            onReady += onBackgroundReady;

        uiManager.EnvironmentManager.TransitionToEnvironment(transitionSpec, onReady);

        // Wait for transition to complete
        float waitedSecondsTransition = 0f;
        // Gives up after 5 unscaled seconds so a transition that never ends cannot hang the
        // coroutine; unscaled time keeps counting when timeScale is 0.
        while (uiManager.EnvironmentManager.IsTransitioning && waitedSecondsTransition < 5f)
        {
            waitedSecondsTransition += Time.unscaledDeltaTime;
            yield return null;
        }

        if (hidePromptDuringTransition && showPromptAfterTransition)
        {
            uiManager.ShowPrompt();
        }
    }

    /// <summary>
    /// Place the current scene's authored signs over the live background - the
    /// complete state for THIS scene (stateless application).
    /// </summary>
    public void ApplyEnvironmentSigns()
    {
        var instance = uiManager.backgroundManager?
            .GetCurrentCustomBackgroundInstance();
        var slots = instance != null
            ? instance.GetComponentInChildren<QuestEnvironmentSignSlots>(true)
            : null;
        // Backgrounds without sign slots are left as they are.
        if (slots == null) return;
        QuestScene scene = questManager.CurrentScene;
        string questId = questManager.ActiveQuest?.QuestId;
        // Each sign label is looked up by a localization key built from the
        // quest, scene and slot ids.
        slots.Show(
            scene?.Signs,
            slotId => questId == null || scene == null
                ? null
                : QuestLocalizationKey.Sign(
                    QuestLocalizationKey.Scene(questId, scene.Id), slotId));
    }
    /// <summary>
    /// Apply quest drawing handles to the current background's drawing slots.
    /// Called after a custom background has instantiated so its slots exist.
    /// </summary>
    public void ApplyEnvironmentDrawings()
    {
        var drawings = this.drawings?.Invoke();
        if (drawings == null)
        {
            // No logging here as this is expected for quests without drawings
            return;
        }

        var instance = uiManager.backgroundManager?.GetCurrentCustomBackgroundInstance();
        if (instance == null)
        {
            Debug.LogWarning("[QuestSceneTransitioner] Cannot apply drawings - no custom background instance");
            return;
        }

        // Unlike signs, drawing slots are read only from the background root, not its children.
        var drawingSlots = instance.GetComponent<QuestEnvironmentDrawingSlots>();
        if (drawingSlots == null)
        {
            Debug.LogWarning("[QuestSceneTransitioner] Current background has no QuestEnvironmentDrawingSlots component");
            return;
        }

        // Apply the named drawing for every slot.
        int appliedCount = 0;
        foreach (var slotId in drawingSlots.GetSlotIds())
        {
            // The result of the lookup is ignored, so a slot with no named drawing is still passed
            // to TrySetDrawing with the default value.
            drawings.TryGetNamedDrawing(slotId, out var drawing);
            if (drawingSlots.TrySetDrawing(slotId, drawing))
            {
                appliedCount++;
            }
        }

        Debug.Log($"[QuestSceneTransitioner] Successfully applied {appliedCount} drawings to environment slots");
    }

    /// <summary>
    /// Set up the quest and scene characters for the current scene and apply
    /// which of them are visible.
    /// </summary>
    public void SetupCharactersForCurrentScene(IReadOnlyList<string> fallbackVisibleIds = null)
    {
        var activeQuest = questManager.ActiveQuest;
        if (activeQuest == null)
        {
            return;
        }

        var runtimeState = questManager.SceneRuntimeState;
        var currentScene = questManager.CurrentScene;
        var questCharacters = QuestCastBuilder.MergeQuestAndSceneCharacters(activeQuest, currentScene, runtimeState);

        if (questCharacters.Count > 0)
        {
            // Dead ids are passed so setup can treat those characters as dead.
            uiManager.EnvironmentManager?.SetupQuestCharacters(questCharacters, runtimeState?.DeadCharacterIds);
        }

        System.Collections.Generic.HashSet<string> revived = ResolvedRevivals();
        // The opening intro page's cast if the current message is one, else the
        // roster persisted on the runtime state.
        List<string> openingCast = OpeningCastOf(currentScene);
        // An intro page's cast takes priority over the persisted roster.
        var visibleCharacters = openingCast
            ?? runtimeState?.CurrentlyVisibleCharacterIds;

        if (visibleCharacters == null || visibleCharacters.Count == 0)
        {
            // No visible characters in current scene - use the fallback list if given.
            if (fallbackVisibleIds != null && fallbackVisibleIds.Count > 0)
            {
                uiManager.EnvironmentManager?.ApplyVisibleCharacters(
                    new List<string>(fallbackVisibleIds), null, revived);
            }
            // With nothing visible and no fallback, visibility is left unchanged.
            return;
        }

        uiManager.EnvironmentManager?.ApplyVisibleCharacters(visibleCharacters, null, revived);
    }

    /// <summary>
    /// The roster a scene's intro page stands on, or null when the narrator's
    /// current message is not one of the scene's intro messages.
    /// </summary>
    List<string> OpeningCastOf(QuestScene scene)
        => QuestSceneTransitionPlanner.IntroCast(
            scene, narrator()?.currentMessage, questManager.SceneRuntimeState?.CurrentlyVisibleCharacterIds);

    /// <summary>
    /// Show the cast of <paramref name="message"/>: the intro cast for a scene
    /// intro page, else the message's own VisibleCharacters, then each of its
    /// speakers.
    /// </summary>
    public void ShowCastOf(AIChatMessage message)
    {
        var envManager = uiManager.EnvironmentManager;
        if (message == null || envManager == null) return;

        // Registered first so runtime-only characters exist before they are shown.
        RegisterRunCast();

        var revived = ResolvedRevivals();

        List<string> cast = QuestSceneTransitionPlanner.IntroCast(
                                questManager.CurrentScene, message,
                                questManager.SceneRuntimeState?.CurrentlyVisibleCharacterIds)
                            ?? message.VisibleCharacters;
        // A message with no cast leaves current visibility, but its speakers are still shown
        // below.
        if (cast != null) envManager.ApplyVisibleCharacters(cast, null, revived);

        foreach (string character in QuestSceneTransitionPlanner.Speakers(message.DialogueLines))
        {
            Debug.Log($"[QuestSceneTransitioner] Showing character: {character}");
            // Each speaker is shown, flagged when the resolved turn revived them.
            envManager.ShowCharacter(character, revived.Contains(character));
        }
    }

    /// <summary>
    /// Re-register the current scene's runtime cast with the environment
    /// manager without a full roster rebuild.
    /// </summary>
    public void RegisterRunCast()
    {
        var env = uiManager.EnvironmentManager;
        var runtime = questManager.SceneRuntimeState;
        if (env == null || runtime == null) return;
        foreach (var character in runtime.RuntimeCastIn(runtime.CurrentSceneId))
            env.RegisterCharacter(character);
    }

    /// <summary>
    /// The characters revived by the resolved turn behind the narrator's last
    /// structured response. Empty when there is none.
    /// </summary>
    public HashSet<string> ResolvedRevivals()
    {
        var revived = new HashSet<string>();
        // Only a RemoteAIInteractor carries a structured response; any other narrator yields an
        // empty set.
        var remote = narrator() as RemoteAIInteractor;
        if (remote != null && questManager.TryGetResolvedEnvironmentTurn(remote.LastStructuredResponse, out var turn)
            && turn.RevivedCharacters != null)
            revived.UnionWith(turn.RevivedCharacters);
        return revived;
    }

}
