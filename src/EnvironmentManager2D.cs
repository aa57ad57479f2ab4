using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using DG.Tweening;
using Syretec;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.UI;

/// <summary>
/// Controls:
/// - Background container - Backgrounds are separate prefabs assigned as scene assets
/// - Defaults to the Tavern prefab at startup.
/// - Black overlay - Handles transitions to black and back
///
/// Also manages roster-based character visuals, both in-scene slots of the environment prefab
/// and the character canvas.
/// </summary>
public class EnvironmentManager2D : MonoBehaviour, IEnvironmentManager
{
    public const string BUILTIN_ENVIRONMENT_ID_NONE = "None";
    public const string BUILTIN_ENVIRONMENT_ID_TAVERN = "Tavern";
    public const string BUILTIN_ENVIRONMENT_ID_BLACK = "Black";

    private const string ADDRESSABLE_ROOT = "Assets/MelsaVik/Addressable Groups";
    // Environment backgrounds live with the other scenes/levels.
    private const string BACKGROUNDS_FOLDER = "EnvironmentScenes";
    private const float DefaultTotalTransitionDuration = 1.25f;
    #region Environment Fields and Events
    [SerializeField]
    private GameObject defaultTavernBackgroundContainer; // This container holds the prefab instantiated from Tavern.prefab
    [SerializeField]
    private GameObject customInstantiatedBackgroundContainer; // This container holds the currently instantiated background prefab
    [SerializeField]
    private Image blackOverlay; // full-screen black Image used for environment transitions

    private GameObject currentCustomBackgroundInstance; // The instance we've loaded from addressables holder
    private AsyncOperationHandle<GameObject>? currentPrefabHandle; // Kept so the loaded prefab can be released
    private Coroutine transitionCoroutine;                // guards against overlapping
    public bool isUsingCustomBackground = false;
    private string currentEnvironmentId = BUILTIN_ENVIRONMENT_ID_TAVERN;

    // events for fade completion or background swap
    public event Action BackgroundSwapped;
    public event Action<bool> TransitionEnded;
    public event Action CastChanged;

    public bool IsTransitioning => transitionCoroutine != null;
    public GameObject TavernBackground => defaultTavernBackgroundContainer;
    public GameObject CustomBackground => customInstantiatedBackgroundContainer;
    public GameObject CanvasCharacters => characterCanvasPresenter != null ? characterCanvasPresenter.gameObject : null;
    public Image BlackOverlay => blackOverlay;

    #endregion
    #region 2D Characters Fields

    [Header("Character Dialogue")]
    [SerializeField] private CharacterCanvasPresenter characterCanvasPresenter;
    #endregion

    #region roster fields
    // All quest characters known to this environment, keyed by QuestCharacter.Id
    private Dictionary<string, QuestCharacter> characterRoster = new Dictionary<string, QuestCharacter>();

    // Active cast (Other-type and In-Scene characters)
    private readonly HashSet<string> visibleCharacterIds = new HashSet<string>();

    // Characters marked dead by the latest cast snapshots.
    private readonly HashSet<string> deadCharacterIds = new HashSet<string>();

    // In-scene slots of the current environment prefab, keyed by the character id they present
    private Dictionary<string, CharacterRepresentationSlot> inSceneSlots = new Dictionary<string, CharacterRepresentationSlot>();

    // death visuals still playing - the slot is untracked immediately, the hide lands once the clip ends
    private readonly Dictionary<string, InSceneDeath> pendingInSceneDeaths = new Dictionary<string, InSceneDeath>();

    private sealed class InSceneDeath
    {
        public SpineUICharacterRepresentation Rig;
        public Coroutine Routine;
        public Tween Fade;
        public float AlphaBefore;
    }
    #endregion

    private void EndTransition(bool overlayStaysBlack)
    {
        transitionCoroutine = null;
        TransitionEnded?.Invoke(overlayStaysBlack);
    }
    #region Loading / Releasing Environments
    private IEnumerator TransitionRoutine(string environmentId,
                                      SceneTransitionDirection? exitDirection,
                                      SceneTransitionDirection? enterDirection,
                                      Action onBackgroundReady)
    {
        isUsingCustomBackground = UsesCustomInstantiatedBackground(environmentId);

        if (blackOverlay == null)
        {
            Debug.LogError("[EnvironmentManager2D] blackOverlay is not assigned!");
            yield break;
        }

        // With the travel cover already up, the swap happens without any fades, and the overlay is
        // set straight to its final state.
        if (SceneHandoffSequencer.IsHoldingBlackCover)
        {
            // Arriving already on black following a travel fade - wait one frame for the new
            // scene's Awake() to finish loading state, then swap quietly behind the cover.
            yield return null;

            // The cast is reset the same way as in the faded path, so listeners see an empty cast
            // before the new background appears.
            characterCanvasPresenter?.ClearAllSlots();
            characterCanvasPresenter?.SlideBackOnScreen(0f);
            // Stop pending death visuals before the swap
            CancelAllPendingInSceneDeaths();
            visibleCharacterIds.Clear();
            CastChanged?.Invoke();
            yield return SwapBackgroundsRoutine(environmentId);
            GetQuestEnvironment(currentCustomBackgroundInstance)?.EnterEnvironment(enterDirection);
            onBackgroundReady?.Invoke();

            // Only the Black environment leaves the overlay up; any other id ends the transition
            // fully transparent with the overlay disabled.
            bool staysBlack = environmentId == BUILTIN_ENVIRONMENT_ID_BLACK;
            blackOverlay.SetAlphaExtension(staysBlack ? 1f : 0f);
            blackOverlay.gameObject.SetActive(staysBlack);
            EndTransition(staysBlack);
            yield break;
        }

        // 1) Make sure overlay is visible & fully transparent to begin
        blackOverlay.gameObject.SetActive(true); // Always start from a clean point before transition
        blackOverlay.SetAlphaExtension(0f);                 // Always start transparent - durations live on the environments

        var outgoingBackground = currentCustomBackgroundInstance;
        var outgoingQuestEnvironment = GetQuestEnvironment(outgoingBackground);

        // Outgoing background exits with the direction the new one enters from.
        outgoingQuestEnvironment?.ExitEnvironment(exitDirection);

        // CHARACTERS CANVAS - slide the canvas characters off before fading
        characterCanvasPresenter?.SlideOffScreenBelow(0.3f);

        float delayBeforeFade =
            outgoingQuestEnvironment != null ? outgoingQuestEnvironment.exitingDelayBeforeFadeToBlack : 0f;

        if (delayBeforeFade > 0f)
            yield return new WaitForSeconds(delayBeforeFade);

        // 2) FADE TO BLACK
        float exitDuration =
            outgoingQuestEnvironment != null ? outgoingQuestEnvironment.exitingFadeOutToBlackDuration : DefaultTotalTransitionDuration * 0.5f;

        yield return blackOverlay
            .DOFade(1f, exitDuration)
            .SetEase(Ease.InSine)
            .WaitForCompletion();

        // 2.5) SWAP BACKGROUND WHILE BLACK
        characterCanvasPresenter?.ClearAllSlots();
        characterCanvasPresenter?.SlideBackOnScreen(0f);
        // Pending deaths are cancelled before the swap destroys their slots, so no routine runs on
        // the old background.
        CancelAllPendingInSceneDeaths();
        visibleCharacterIds.Clear();
        CastChanged?.Invoke();

        yield return SwapBackgroundsRoutine(environmentId);

        var incomingBackground = currentCustomBackgroundInstance;
        var incomingQuestEnvironment = GetQuestEnvironment(incomingBackground);

        incomingQuestEnvironment?.EnterEnvironment(enterDirection);

        // Called after EnterEnvironment and before the fade-in, so callers can set up the new
        // scene while it is still hidden.
        onBackgroundReady?.Invoke();

        // Panel-only load: the screen simply stays black.
        if (environmentId == BUILTIN_ENVIRONMENT_ID_BLACK)
        {
            EndTransition(true);
            yield break;
        }

        // 3) FADE INTO NEW BACKGROUND
        float enterDuration =
            incomingQuestEnvironment != null ? incomingQuestEnvironment.enteringFadeInFromBlackDuration : DefaultTotalTransitionDuration * 0.5f;

        yield return blackOverlay
            .DOFade(0f, enterDuration)
            .SetEase(Ease.OutSine)
            .WaitForCompletion();

        // overlay gets hidden at the very end
        blackOverlay.gameObject.SetActive(false);

        // The extra wait runs after the overlay is hidden, so IsTransitioning stays true while the
        // new environment finishes entering.
        float enterAdditionalDuration =
            incomingQuestEnvironment != null ? incomingQuestEnvironment.enteringAdditionalDuration : 0f;

        if (enterAdditionalDuration > 0f)
            yield return new WaitForSeconds(enterAdditionalDuration);

        EndTransition(false);
    }

    /// <summary>
    /// The old background is always released first; on a failed load the id falls back to Tavern so
    /// currentEnvironmentId matches what is shown.
    /// </summary>
    private IEnumerator SwapBackgroundsRoutine(string environmentId)
    {
        // unload previous environment
        ReleaseCurrentBackground();

        if (environmentId == BUILTIN_ENVIRONMENT_ID_NONE)
        {
            if (defaultTavernBackgroundContainer != null)
                defaultTavernBackgroundContainer.SetActive(false);
        }
        else if (environmentId == BUILTIN_ENVIRONMENT_ID_TAVERN ||
                 environmentId == BUILTIN_ENVIRONMENT_ID_BLACK)
        {
            if (defaultTavernBackgroundContainer != null)
                defaultTavernBackgroundContainer.SetActive(true);
        }
        else
        {
            if (defaultTavernBackgroundContainer != null)
                defaultTavernBackgroundContainer.SetActive(false);

            string address = ResolveBackgroundAddress(environmentId);
            AsyncOperationHandle<GameObject> handle = Addressables.LoadAssetAsync<GameObject>(address);
            yield return handle;

            if (handle.Status == AsyncOperationStatus.Succeeded && handle.Result != null)
            {
                // The handle is kept only on success; a failed handle is released here and never
                // stored.
                currentPrefabHandle = handle;
                // Keep prefab-local scale, position, and rotation so backgrounds can author their own layout.
                currentCustomBackgroundInstance = Instantiate(
                    handle.Result,
                    customInstantiatedBackgroundContainer.transform
                );
                currentCustomBackgroundInstance.SetActive(true);

                // Slots are found again for the new instance, which also auto-shows the quest-wide
                // in-scene characters it holds.
                DiscoverInSceneSlots();
            }
            else
            {
                Debug.LogWarning($"[EnvironmentManager2D] Failed to load background '{address}'. Falling back to default tavern background.");

                if (handle.IsValid())
                    Addressables.Release(handle);

                if (defaultTavernBackgroundContainer != null)
                    defaultTavernBackgroundContainer.SetActive(true);

                environmentId = BUILTIN_ENVIRONMENT_ID_TAVERN;
            }
        }

        currentEnvironmentId = environmentId;
        BackgroundSwapped?.Invoke();
    }

    // Releases the loaded environment background
    private void ReleaseCurrentBackground()
    {
        // Slot references point into the instance destroyed below, so they are dropped first.
        inSceneSlots.Clear();

        if (currentCustomBackgroundInstance != null)
        {
            Destroy(currentCustomBackgroundInstance);
            currentCustomBackgroundInstance = null;
        }

        if (currentPrefabHandle != null)
        {
            // The handle is cleared only when it was still valid.
            if (currentPrefabHandle.Value.IsValid())
            {
                Addressables.Release(currentPrefabHandle.Value);
                currentPrefabHandle = null;
            }
        }
    }

    public static bool UsesCustomInstantiatedBackground(string environmentId)
    {
        return !string.IsNullOrEmpty(environmentId) &&
               environmentId != BUILTIN_ENVIRONMENT_ID_NONE &&
               environmentId != BUILTIN_ENVIRONMENT_ID_TAVERN &&
               environmentId != BUILTIN_ENVIRONMENT_ID_BLACK;
    }

    public static string ResolveBackgroundAddress(string environmentId)
    {
        // Example: "Forest" resolves to Assets/MelsaVik/Addressable
        // Groups/EnvironmentScenes/Forest.prefab.
        return $"{ADDRESSABLE_ROOT}/{BACKGROUNDS_FOLDER}/{environmentId}.prefab";
    }
    public GameObject GetCurrentCustomBackgroundInstance()
    {
        return currentCustomBackgroundInstance;
    }
    public string GetCurrentEnvironmentId() { return currentEnvironmentId; }

    /// <summary>
    /// True while a custom instantiated background is in use.
    /// </summary>
    public bool IsEnvironmentActive => isUsingCustomBackground;

    /// <summary>
    /// Starts the black-overlay fade and swaps backgrounds at full black
    /// </summary>
    /// <param name="environmentId"></param>
    public void TransitionToEnvironment(string environmentId)
    {
        TransitionToEnvironment(new EnvironmentTransitionSpec { EnvironmentId = environmentId });
    }

    public void TransitionToEnvironment(EnvironmentTransitionSpec spec, Action onBackgroundReady = null)
    {
        // A null or empty id means Tavern.
        string targetEnvironmentId = string.IsNullOrEmpty(spec.EnvironmentId)
            ? BUILTIN_ENVIRONMENT_ID_TAVERN
            : spec.EnvironmentId;

        // Already showing that place
        if (SkipsTransition(targetEnvironmentId, currentEnvironmentId, spec.IsPlaceChange))
        {
            onBackgroundReady?.Invoke();
            return;
        }
        
        // A newer request stops the running routine mid-way; the new routine resets the overlay
        // itself, and EndTransition is not called for the stopped one.
        if (transitionCoroutine != null)
            StopCoroutine(transitionCoroutine);

        transitionCoroutine = StartCoroutine(
            TransitionRoutine(targetEnvironmentId, spec.ExitDirection, spec.EnterDirection, onBackgroundReady)
        );
    }
    /// <summary>
    /// Nothing to transition to when the target environment is already the one
    /// showing, unless the move is explicit to change a new place
    /// (<see cref="EnvironmentTransitionSpec.IsPlaceChange"/>)
    /// </summary>
    internal static bool SkipsTransition(string targetId, string currentId, bool placeChange) =>
        targetId == currentId && !placeChange;


    private static QuestEnvironment GetQuestEnvironment(GameObject backgroundInstance)
    {
        if (backgroundInstance == null)
            return null;

        return backgroundInstance.GetComponentInChildren<QuestEnvironment>(true);
    }

    /// <summary>
    /// Returns to the default tavern background.
    /// </summary>
    public void UnloadEnvironment()
    {
        TransitionToEnvironment(BUILTIN_ENVIRONMENT_ID_TAVERN);
    }

    private void OnDestroy()
    {
        if (transitionCoroutine != null)
        {
            StopCoroutine(transitionCoroutine);
            transitionCoroutine = null;
        }

        ReleaseCurrentBackground();
    }
    #endregion

    public IStageCastDecorator CastDecorator
    {
        get => castDecorator;
        set
        {
            // Null is replaced by the shared no-op decorator so Decorate and IsPinned can be
            // called without checks.
            castDecorator = value ?? NullStageCastDecorator.Instance;
            if (characterCanvasPresenter != null)
                characterCanvasPresenter.CastDecorator = castDecorator;
        }
    }

    private IStageCastDecorator castDecorator = NullStageCastDecorator.Instance;

    #region 2D Character System

    /// <summary>
    /// Registers the quest's characters and marks the dead ones, then shows the quest-wide
    /// in-scene characters of the current environment.
    /// </summary>
    public void SetupQuestCharacters(List<QuestCharacter> characters,
                                     IReadOnlyCollection<string> deadCharacterIds = null)
    {
        // Setup starts from an empty roster, cast and dead set; dead ids passed in are added after
        // the clear.
        ClearOrDisableAllCharacters();

        if (deadCharacterIds != null)
            this.deadCharacterIds.UnionWith(deadCharacterIds);

        if (characters == null)
            return;

        foreach (var character in characters)
            characterRoster[character.Id] = character;

        DiscoverInSceneSlots();
        Debug.Log($"[EnvironmentManager2D] Set up {characterRoster.Count} quest characters");
    }

    /// <summary>
    /// Re-scan for slot containers after the background prefab loads
    /// </summary>
    private void DiscoverInSceneSlots()
    {
        inSceneSlots.Clear();

        if (currentCustomBackgroundInstance == null)
            return;

        foreach (var slot in currentCustomBackgroundInstance.GetComponentsInChildren<CharacterRepresentationSlot>(true))
        {
            string slotName = slot.gameObject.name;
            // A slot is matched by its GameObject name, which must equal a roster character id;
            // other slots are ignored.
            if (characterRoster.ContainsKey(slotName))
            {
                inSceneSlots[slotName] = slot;
                Debug.Log($"[EnvironmentManager2D] Discovered InScene slot: {slotName}");
            }
        }

        AutoShowQuestWideInSceneCharacters();
    }

    private void AutoShowQuestWideInSceneCharacters()
    {
        foreach (var entry in inSceneSlots)
        {
            string characterId = entry.Key;
            CharacterRepresentationSlot slot = entry.Value;
            // Only quest-wide, in-scene, not-dead characters with a loaded representation are
            // shown, and none of them twice.
            if (!IsAutoShownQuestWideCharacter(characterId) || !slot.HasValidLoadedCharacter())
                continue;
            if (visibleCharacterIds.Contains(characterId))
                continue;

            visibleCharacterIds.Add(characterId);
            ShowInSceneCharacter(characterId, characterRoster[characterId]);
            CastChanged?.Invoke();
            Debug.Log($"[EnvironmentManager2D] Auto-showed quest-wide character: {characterId}");
        }
    }

    /// <summary>
    /// Shows a character in the current environment scene cast.
    /// </summary>
    public void ShowCharacter(string characterId, bool revived = false)
    {
        if (!characterRoster.TryGetValue(characterId, out QuestCharacter character))
        {
            Debug.LogWarning($"[EnvironmentManager2D] ShowCharacter: unknown character '{characterId}'");
            return;
        }

        // Showing a visible character again does nothing, so no second appear reaction plays.
        if (visibleCharacterIds.Contains(characterId))
            return;

        visibleCharacterIds.Add(characterId);

        // An in-scene character with no usable slot in the current background goes to the
        // character canvas.
        if (ShouldPresentInScene(character, characterId))
            ShowInSceneCharacter(characterId, character, revived);
        else
            characterCanvasPresenter?.AddCharacter(character, revived);

        CastChanged?.Invoke();
    }

    /// <summary>
    /// Hides a character from the saved cast, with no death ritual.
    /// </summary>
    public void HideCharacter(string characterId)
    {
        HideCharacter(characterId, withDeath: false);
    }

    private void HideCharacter(string characterId, bool withDeath)
    {
        if (!visibleCharacterIds.Contains(characterId))
            return;

        visibleCharacterIds.Remove(characterId);

        if (characterRoster.TryGetValue(characterId, out QuestCharacter character))
        {
            if (ShouldPresentInScene(character, characterId))
            {
                // A death without a playable clip falls back to an instant hide.
                if (!withDeath || !TryStartInSceneDeath(characterId))
                    HideInSceneCharacter(characterId);
            }
            else
                characterCanvasPresenter?.RemoveCharacter(characterId, withDeath);
        }

        CastChanged?.Invoke();
    }

    public void RegisterCharacter(QuestCharacter character)
    {
        characterRoster[character.Id] = character;
    }

    public void AddSceneCharacter(QuestCharacter character)
    {
        RegisterCharacter(character);
        ShowCharacter(character.Id);
    }

    public void RenameCharacter(string characterId, string displayName)
    {
        if (!characterRoster.TryGetValue(characterId, out QuestCharacter character))
            return;

        character.DisplayName = displayName;
        characterCanvasPresenter?.RefreshNameplate(characterId);
        CastChanged?.Invoke();
    }

    public void SetSpeaking(string characterId, bool speaking)
    {
        if (!characterRoster.TryGetValue(characterId, out QuestCharacter character))
            return;

        if (ShouldPresentInScene(character, characterId))
        {
            if (inSceneSlots.TryGetValue(characterId, out CharacterRepresentationSlot slot) &&
                slot.HasValidLoadedCharacter())
            {
                if (speaking)
                    slot.loadedCharacterRepresentation.responseHandler.ActivateResponse(CharacterRepresentation.RESPONSE_STATE_TALKING);
                else
                    slot.loadedCharacterRepresentation.ActivateAppropriateIdleResponse();
            }
        }
        else
            characterCanvasPresenter?.SetSpeaking(characterId, speaking);
    }

    /// <summary>
    /// A character making (or ending) their move in a choice undecided between several:
    /// animation, nameplate yielding to the prompt, and the stage spotlight taken and
    /// returned to the roleplay speaker - one gesture everywhere.
    /// </summary>
    public void CueSpeaker(string characterId, bool speaking)
    {
        if (characterId == null || !characterRoster.ContainsKey(characterId))
            return;

        SpeakerSpotlight.SetSpeaking(characterId, speaking);
        characterCanvasPresenter?.YieldNameplate(characterId, speaking);
    }

    StageSpeakerSpotlight speakerSpotlight;

    /// <summary>
    /// The one owner of the stage's speaker spotlight, built on first use and refreshed
    /// whenever the cast changes.
    /// </summary>
    private StageSpeakerSpotlight SpeakerSpotlight
    {
        get
        {
            if (speakerSpotlight != null)
                return speakerSpotlight;

            speakerSpotlight = new StageSpeakerSpotlight(
                id => StageSlotFor(id)?.Spine(),
                () => visibleCharacterIds,
                gameObject);
            // The spotlight is built lazily and subscribed to CastChanged once, so it refreshes on
            // every later cast change.
            CastChanged += speakerSpotlight.Refresh;
            return speakerSpotlight;
        }
    }

    /// <summary>
    /// Stage position of a visible character in this environment view - their scene slot or the
    /// presenter's canvas slot, wherever they live - for the places that anchor to someone
    /// (rails, reading plates, chronicle bubbles), not to a row of the cast strip.
    /// </summary>
    public CharacterRepresentationSlot StageSlotFor(string characterId)
    {
        if (characterId == null || !visibleCharacterIds.Contains(characterId) ||
            !characterRoster.TryGetValue(characterId, out QuestCharacter character))
            return null;

        // Safe to index: ShouldPresentInScene just confirmed the slot exists.
        return ShouldPresentInScene(character, characterId)
            ? inSceneSlots[characterId]
            : characterCanvasPresenter?.SlotFor(characterId);
    }

    /// <summary>
    /// Hides all character visuals and clears state. Used when leaving the environment.
    /// </summary>
    public void ClearOrDisableAllCharacters()
    {
        characterCanvasPresenter?.ClearAllSlots();
        CancelAllPendingInSceneDeaths();

        foreach (var slot in inSceneSlots.Values)
        {
            slot.loadedCharacterRepresentation?.SetVisualsContainerActive(false);
            slot.gameObject.SetActive(false);
        }

        characterRoster.Clear();
        visibleCharacterIds.Clear();
        inSceneSlots.Clear();
        deadCharacterIds.Clear();
        CastChanged?.Invoke();
    }

    public List<string> GetVisibleCharacterIds()
    {
        return visibleCharacterIds.ToList();
    }

    public List<QuestCharacter> GetVisibleCharacters()
    {
        return visibleCharacterIds.Where(characterRoster.ContainsKey).Select(id => characterRoster[id]).ToList();
    }

    public void SetCharacterEmotion(string characterId, CharacterEmotion emotion)
    {
        if (!characterRoster.TryGetValue(characterId, out QuestCharacter character))
            return;

        if (ShouldPresentInScene(character, characterId))
        {
            // Death routine owns the faces until the corpse is cleared
            if (pendingInSceneDeaths.ContainsKey(characterId))
                return;

            if (inSceneSlots.TryGetValue(characterId, out CharacterRepresentationSlot slot) &&
                slot.HasValidLoadedCharacter())
            {
                slot.loadedCharacterRepresentation.SetCharacterEmotion(emotion);
            }
        }
        else
            characterCanvasPresenter?.SetCharacterEmotion(characterId, emotion);
    }

    /// <summary>
    /// Applies a saved snapshot cast to the live character displays.
    /// </summary>
    public void ApplyVisibleCharacters(List<string> desiredVisible,
                                       IReadOnlyCollection<string> killed = null,
                                       IReadOnlyCollection<string> revived = null)
    {
        // Killed ids are added and revived ids removed before planning, so the auto-show check
        // already sees the new dead set.
        if (killed != null)
            deadCharacterIds.UnionWith(killed);
        if (revived != null)
            deadCharacterIds.ExceptWith(revived);

        CastVisibilityPlanner.Plan plan = CastVisibilityPlanner.Resolve(
            visibleCharacterIds,
            desiredVisible,
            killed,
            revived,
            IsAutoShownQuestWideCharacter,
            pinned: castDecorator.IsPinned);

        // Deaths run first, then hides, revivals and shows; a character both killed and shown is
        // handled by the planner's lists.
        foreach (string characterId in plan.Deaths)
            HideCharacter(characterId, withDeath: true);

        foreach (string characterId in plan.Hides)
            HideCharacter(characterId);

        foreach (string characterId in plan.Revivals)
            ShowCharacter(characterId, revived: true);

        foreach (string characterId in plan.Shows)
            ShowCharacter(characterId);
    }

    private bool IsAutoShownQuestWideCharacter(string characterId)
    {
        return characterRoster.TryGetValue(characterId, out QuestCharacter character) &&
               character.IsQuestWide &&
               character.Type == SceneCharacterType.InScene &&
               inSceneSlots.ContainsKey(characterId) &&
               !deadCharacterIds.Contains(characterId);
    }

    /// <summary>
    /// Replays the cast decorators - dialogue redecorates per line, so its choice of the
    /// moment is never lost to a late-settling cast.
    /// </summary>
    public void RedecorateCast()
    {
        // Only in-scene characters are redecorated here; the canvas presenter redecorates its own.
        foreach (string characterId in visibleCharacterIds)
            if (characterRoster.TryGetValue(characterId, out QuestCharacter character) &&
                ShouldPresentInScene(character, characterId))
                castDecorator.Decorate(inSceneSlots[characterId], StageCastPlacement.SceneInScene);

        characterCanvasPresenter?.RedecorateCast();
    }

    /// <summary>
    /// Slides the canvas characters off screen below.
    /// </summary>
    public void SlideAllCharactersOffscreenBelow(float duration = 0.5f)
    {
        characterCanvasPresenter?.SlideOffScreenBelow(duration);
    }

    public void SlideAllCharactersBackOnScreen(float duration = 0.5f)
    {
        characterCanvasPresenter?.SlideBackOnScreen(duration);
    }

    private bool ShouldPresentInScene(QuestCharacter character, string characterId)
    {
        // In-scene presentation needs the InScene type and a slot in the current background
        // holding a valid loaded character.
        return character.Type == SceneCharacterType.InScene &&
               inSceneSlots.TryGetValue(characterId, out CharacterRepresentationSlot slot) &&
               slot.HasValidLoadedCharacter();
    }

    private void ShowInSceneCharacter(string characterId, QuestCharacter character, bool revived = false)
    {
        if (!inSceneSlots.TryGetValue(characterId, out CharacterRepresentationSlot slot))
        {
            Debug.LogWarning($"[EnvironmentManager2D] No InScene slot for character '{characterId}' in the current environment prefab");
            return;
        }

        if (!slot.HasValidLoadedCharacter())
        {
            Debug.LogWarning($"[EnvironmentManager2D] InScene slot '{characterId}' has no loadedCharacterRepresentation — assign it in the environment prefab");
            return;
        }

        // A character shown again mid-death gets its routine stopped and its alpha and idle
        // restored before the slot is reactivated.
        CancelPendingInSceneDeath(characterId); // re-shown before the death visual finished
        slot.loadedCharacterRepresentation.SetVisualsContainerActive(true);
        slot.gameObject.SetActive(true);

        SpineUICharacterRepresentation stageRig = slot.Spine();
        stageRig?.ApplyAuthoredLook(character.AuthoredLook);
        castDecorator.Decorate(slot, StageCastPlacement.SceneInScene);

        Syretec.SceneCharacterShadow.Attach(stageRig);

        // Let the corpse come back to life
        if (revived && stageRig != null && stageRig.TryGetDeathClipSeconds(out _))
            stageRig.PlayRevivedEntrance();
        else // normal scene-appear reaction
            slot.loadedCharacterRepresentation.responseHandler?.ActivateResponse(CharacterRepresentation.RESPONSE_REACTION_SCENE_APPEAR);
    }

    private void HideInSceneCharacter(string characterId)
    {
        if (inSceneSlots.TryGetValue(characterId, out CharacterRepresentationSlot slot))
        {
            slot.loadedCharacterRepresentation?.SetVisualsContainerActive(false);
            slot.gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Plays the death ritual - the slot is untracked at once (so it can be refilled) but stays
    /// visible until the corpse has lain and faded; the hide lands when the routine says so.
    /// </summary>
    private bool TryStartInSceneDeath(string characterId)
    {
        if (!inSceneSlots.TryGetValue(characterId, out CharacterRepresentationSlot slot))
            return false;

        SpineUICharacterRepresentation stageRig = slot.Spine();
        // Returns false when there is no rig or no death clip; the caller then hides the slot at
        // once instead.
        if (stageRig == null || !stageRig.TryGetDeathClipSeconds(out float clipSeconds))
            return false;

        // A second death on the same character first stops the running one and restores its alpha,
        // so AlphaBefore is read from the restored rig rather than a half-faded one.
        CancelPendingInSceneDeath(characterId); // clicked again mid-death
        // The alpha is captured before the fade so that either the cancel path or the routine's
        // end can put it back.
        var death = new InSceneDeath { Rig = stageRig, AlphaBefore = stageRig.spineUIAnimationController.GetSkeletonAlpha() };
        pendingInSceneDeaths[characterId] = death;
        death.Routine = StartCoroutine(InSceneDeathRoutine(characterId, death, clipSeconds));
        return true;
    }

    private IEnumerator InSceneDeathRoutine(string characterId, InSceneDeath death, float clipSeconds)
    {
        // The controller is taken while the rig is alive, so the later steps can still use it
        // after checking the rig.
        SpineUIAnimationController spine = death.Rig.spineUIAnimationController;

        death.Rig.responseHandler.ActivateResponse(CharacterRepresentation.RESPONSE_STATE_DEAD);
        // The corpse lies for the death clip plus 1.2 s; with a 2 s clip the fade starts 3.2 s
        // after the death response.
        yield return new WaitForSeconds(clipSeconds + 1.2f); // let the corpse lie a short while

        if (death.Rig != null)
        {
            death.Fade = DOTween.To(spine.GetSkeletonAlpha, spine.SetSkeletonAlpha, 0f, 0.3f);
            yield return death.Fade.WaitForCompletion();
        }

        if (death.Rig != null)
        {
            // The rig is returned to idle before hiding, and the wait of one default mix lets the
            // blend settle.
            death.Rig.ActivateAppropriateIdleResponse(); // the slot's next inhabitant starts idle
            yield return new WaitForSeconds(spine.defaultMix);
        }

        // The entry is removed before the final hide, so a re-show arriving after this point no
        // longer cancels the routine and restores alpha itself.
        pendingInSceneDeaths.Remove(characterId);

        // Unity's overloaded null check makes this true once the rig has been destroyed; then
        // there is nothing left to hide or restore.
        if (death.Rig == null)
            yield break;

        HideInSceneCharacter(characterId);
        // Alpha goes back to its value from before the death only after the slot is hidden, so the
        // next show starts at full look and no faded frame is shown.
        spine.SetSkeletonAlpha(death.AlphaBefore);
    }

    private void CancelPendingInSceneDeath(string characterId)
    {
        if (!pendingInSceneDeaths.TryGetValue(characterId, out InSceneDeath death))
            return;

        pendingInSceneDeaths.Remove(characterId);

        if (death.Routine != null)
            StopCoroutine(death.Routine);

        death.Fade?.Kill();

        if(death.Rig == null)
            return;

        death.Rig.spineUIAnimationController.SetSkeletonAlpha(death.AlphaBefore);
        death.Rig.ActivateAppropriateIdleResponse();
    }

    private void CancelAllPendingInSceneDeaths()
    {
        // The keys are copied because each cancel removes its entry from the dictionary.
        foreach (string characterId in pendingInSceneDeaths.Keys.ToList())
            CancelPendingInSceneDeath(characterId);
    }

    private QuestCharacter GetRosterCharacter(string id)
    {
        return characterRoster[id];
    }
    #endregion

}
