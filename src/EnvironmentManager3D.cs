using System;
using System.Collections;
using Sirenix.OdinInspector;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.ResourceManagement.ResourceProviders;
using UnityEngine.SceneManagement;

/// <summary>
/// Manages 3D location scenes: full-scene Addressable Scenes activated one at a
/// time. Each scene brings along its own background actors.
/// </summary>
public class EnvironmentManager3D : MonoBehaviour, IEnvironmentManager
{
    // Addresses are source paths: "{ADDRESSABLE_ROOT}/EnvironmentScenes/{id}.unity".
    private const string ADDRESSABLE_ROOT = "Assets/MelsaVik/Addressable Groups";
    private const string ENVIRONMENT_SCENES_FOLDER = "EnvironmentScenes";
    
    private const float DefaultTotalTransitionDuration = 1.25f;
    
    [SerializeField] CanvasGroup fadeOverlay;
    
    public bool IsEnvironmentActive => environmentActive;
    public bool IsTransitioning => transitionInFlight;

    /// <summary>
    /// Loads cancelled mid-flight whose completion handler has not yet released the scene.
    /// </summary>
    internal int CancelledLoadsAwaitingRelease => cancelledLoadsAwaitingRelease;

    /// <summary>True while an Addressables scene load is in flight, regardless of who owns it.</summary>
    internal bool IsSceneLoadPending =>
        pendingLoadHandle.HasValue && pendingLoadHandle.Value.IsValid();

    /// <summary>
    /// True when the last teardown cancelled a scene load that was still in flight.
    /// </summary>
    internal bool LastUnloadCancelledALoad { get; private set; }
    
    public Scene? LoadedScene => loadedSceneHandle?.IsValid() == true
        ? loadedSceneHandle.Value.Result.Scene
        : (Scene?)null;
    
    private bool environmentActive;
    private string currentEnvironmentId;
    private AsyncOperationHandle<SceneInstance>? loadedSceneHandle;

    // The load currently awaiting completion, kept so unloading while it is still in flight
    // can cancel it. Once the load completes this clears to null.
    private AsyncOperationHandle<SceneInstance>? pendingLoadHandle;
    
    private Coroutine transitionCoroutine;
    private bool transitionInFlight;
    
    /// <summary>
    /// Target environment id of the in-flight transition, used for dedupe.
    /// </summary>
    private string transitionTargetId;
    
    /// <summary>
    /// Callback fired once when the background behind the fade is ready.
    /// </summary>
    private Action pendingBackgroundReady;

    private int cancelledLoadsAwaitingRelease;
    
    /// <summary>
    /// Starts a faded transition to the spec's environment. <paramref name="onBackgroundReady"/>
    /// fires once the new scene has loaded (or failed to load); it never fires when no transition
    /// was needed.
    /// </summary>
    public void TransitionToEnvironment(EnvironmentTransitionSpec spec, Action onBackgroundReady = null)
    {
        // No callback fires on this path, so a caller must not wait on one for a same-environment
        // request.
        if (string.IsNullOrEmpty(spec.EnvironmentId) || spec.EnvironmentId == currentEnvironmentId)
        {
            // Already in target environment (or no valid id); do NOT fire onBackgroundReady
            // here. A transition that early-returns has no pending background to cover.
            return;
        }
        
        // Dedupe: a matching in-flight transition keeps running and fires this callback too.
        if (transitionInFlight && spec.EnvironmentId == transitionTargetId)
        {
            // Callbacks are combined so each caller waiting on the same target is notified once.
            pendingBackgroundReady += onBackgroundReady;
            return;
        }
        
        // Cancel existing transition; its callback is replaced below.
        if (transitionCoroutine != null)
        {
            StopCoroutine(transitionCoroutine);
            transitionCoroutine = null;
            // Abandon the load that was in flight too, so its scene is released once it
            // completes rather than left loaded and unreferenced.
            AbandonPendingLoad();
        }
        
        // The replaced transition's callback is dropped without firing.
        pendingBackgroundReady = onBackgroundReady;
        transitionInFlight = true;
        transitionTargetId = spec.EnvironmentId;
        
        var started = StartCoroutine(TransitionRoutine(spec.EnvironmentId));
        // An inactive object gets null back from StartCoroutine, so the flags are reset here.
        if (started == null)
        {
            // StartCoroutine returns null when the object is inactive; do not strand
            // the manager with a permanent transition flag.
            transitionInFlight = false;
            pendingBackgroundReady = null;
            return;
        }
        
        // A routine that already ran to completion has cleared the flag; keep the handle
        // only while a transition is in flight.
        if (transitionInFlight) transitionCoroutine = started;
    }
    
    public void UnloadEnvironment()
    {
        // Captured before the flags are reset below, since both the overlay reset and the plan
        // depend on them.
        bool hadPendingTransition = transitionInFlight;
        bool pendingLoad = pendingLoadHandle.HasValue && pendingLoadHandle.Value.IsValid();
        
        // Release covers a loaded background and a load still in flight; an in-flight load
        // is cancelled here so its scene is released once it completes.
        var pending = ClassifyPendingLoad(hasValidHandle: pendingLoad, isDone: pendingLoad && pendingLoadHandle.Value.IsDone);
        var plan = DecideUnload(
            environmentActive,
            hadPendingTransition,
            pending);
        // Nothing loaded, loading or transitioning: return early without firing callbacks.
        if (plan == UnloadPlan.Nothing) return;
        
        if (transitionCoroutine != null) StopCoroutine(transitionCoroutine);
        transitionCoroutine = null;
        transitionInFlight = false;
        
        // Hide the fade overlay the interrupted transition was playing.
        if (hadPendingTransition) ResetFadeOverlay();
        
        // Only the pending-load plan abandons; a completed but not adopted load is also handed to
        // the release handler.
        bool cancelledLoad = plan == UnloadPlan.ReleaseLoadedAndPending && AbandonPendingLoad();
        // AbandonPendingLoad hands the scene to the cancelled load's completion handler. Forget
        // the active reference only after the handle has been abandoned or released.
        pendingLoadHandle = null;
        
        // Runs after the pending handle is cleared so only the adopted scene is unloaded here.
        ReleaseCurrentScene();
        currentEnvironmentId = null;
        environmentActive = false;
        LastUnloadCancelledALoad = cancelledLoad;
        
        Debug.Log(cancelledLoad
            ? "[EnvironmentManager3D] Environment unloaded (cancelled a scene load that was " +
              $"{pending}; released on completion)"
            : "[EnvironmentManager3D] Environment unloaded");

        // Waiting callers are released even though no background was produced.
        FireBackgroundReady();
    }

    internal void SetEnvironmentActiveForTests(bool active) => environmentActive = active;

    internal void BeginTransitionForTests(Action onBackgroundReady, string environmentId = null)
    {
        transitionInFlight = true;
        transitionTargetId = environmentId;
        pendingBackgroundReady = onBackgroundReady;
    }

    internal enum PendingSceneLoad
    {
        None = 0,
        Loading = 1,
        LoadedNotAdopted = 2,
    }

    internal enum UnloadPlan
    {
        Nothing = 0,
        ReleaseLoaded = 1,
        ReleaseLoadedAndPending = 2,
    }

    /// <summary>
    /// Classifies the in-flight load: none, still loading, or loaded but not yet adopted.
    /// </summary>
    internal static PendingSceneLoad ClassifyPendingLoad(bool hasValidHandle, bool isDone)
    {
        if (!hasValidHandle) return PendingSceneLoad.None;
        return isDone ? PendingSceneLoad.LoadedNotAdopted : PendingSceneLoad.Loading;
    }

    internal static UnloadPlan DecideUnload(bool environmentActive, bool transitionInFlight, PendingSceneLoad pending)
    {
        // Any valid pending handle, loading or finished, wins over the other states so its scene
        // is never left loaded.
        if (pending != PendingSceneLoad.None) return UnloadPlan.ReleaseLoadedAndPending;
        if (environmentActive || transitionInFlight) return UnloadPlan.ReleaseLoaded;
        return UnloadPlan.Nothing;
    }

    private bool AbandonPendingLoad()
    {
        // The field is cleared before the validity check so an invalid handle is forgotten too.
        if (pendingLoadHandle is not { } handle) return false;
        pendingLoadHandle = null;
        if (!handle.IsValid()) return false;
        ReleaseWhenLoaded(handle);
        return true;
    }

    /// <summary>
    /// Release a scene's load once the load completes; counted until the completion
    /// handler runs.
    /// </summary>
    private void ReleaseWhenLoaded(AsyncOperationHandle<SceneInstance> handle)
    {
        // Incremented before the handler is attached; a handle already done runs the handler at
        // once, bringing the count straight back down.
        cancelledLoadsAwaitingRelease++;
        handle.Completed += completed =>
        {
            cancelledLoadsAwaitingRelease--;
            // An invalid handle means nothing is left to release.
            if (!completed.IsValid()) return;
            if (completed.Status == AsyncOperationStatus.Succeeded)
            {
                // A scene that finished loading holds its own open load hold until unloaded.
                Debug.Log("[EnvironmentManager3D] Releasing a scene whose load was cancelled mid-flight");
                Addressables.UnloadSceneAsync(completed);
            }
            else
            {
                // The failed load still holds a reference of its own; drop it so a
                // cancelled failure does not strand a retained handle.
                Addressables.Release(completed);
            }
        };
    }
    
    /// <summary>
    /// Fire the deferred background-ready callback exactly once. Both exits route here
    /// instead of invoking the callback directly, so neither can double or skip.
    /// </summary>
    private void FireBackgroundReady()
    {
        // Cleared before invoking so a callback that starts a new transition or unload cannot fire
        // itself again.
        var ready = pendingBackgroundReady;
        pendingBackgroundReady = null;
        ready?.Invoke();
    }
    
    private void ResetFadeOverlay()
    {
        if (fadeOverlay == null) return;
        
        fadeOverlay.alpha = 0f;
        fadeOverlay.gameObject.SetActive(false);
    }
    
    private IEnumerator TransitionRoutine(string environmentId)
    {
        // Each fade gets half, 1.25 s total gives 0.625 s out and 0.625 s back in.
        const float HalfDuration = DefaultTotalTransitionDuration * 0.5f;
        
        // The fade overlay is optional; it is skipped when absent so the load still happens.
        // The scene switch is a hard cut concealed by the fade; both the out and the
        // back-in run in full.
        if (fadeOverlay != null) yield return FadeOverlay(1f, HalfDuration);

        // The outgoing scene is released while it is concealed, before the replacement loads.
        ReleaseCurrentScene();
        currentEnvironmentId = null;
        environmentActive = false;

        string address = ResolveSceneAddress(environmentId);
        Debug.Log($"[EnvironmentManager3D] Loading Addressable scene '{address}'");

        // Release mode ties the handle's life to the scene, so unloading the scene also releases
        // the handle.
        AsyncOperationHandle<SceneInstance> handle = Addressables.LoadSceneAsync(
            address,
            LoadSceneMode.Additive,
            activateOnLoad: true,
            priority: 100,
            SceneReleaseMode.ReleaseSceneWhenSceneUnloaded);

        // Recorded before the wait so an unload mid-flight can release what this coroutine
        // is still awaiting.
        pendingLoadHandle = handle;
        yield return handle;
        // Cleared once the load completes so a later unload does not treat this handle as in
        // flight.
        pendingLoadHandle = null;

        if (handle.Status == AsyncOperationStatus.Succeeded)
        {
            loadedSceneHandle = handle;
            currentEnvironmentId = environmentId;
            environmentActive = true;
            Debug.Log($"[EnvironmentManager3D] Scene '{environmentId}' loaded");
        }
        else
        {
            Debug.LogError($"[EnvironmentManager3D] Failed to load scene '{environmentId}': {handle.OperationException}");
        }

        // Announce before the overlay lifts.
        FireBackgroundReady();

        if (fadeOverlay != null) yield return FadeOverlay(0f, HalfDuration);

        // These are only reached when the routine was not stopped, so an interrupted transition
        // leaves the reset to its interrupter.
        transitionCoroutine = null;
        transitionInFlight = false;
    }
    
    private IEnumerator FadeOverlay(float targetAlpha, float duration)
    {
        if (fadeOverlay == null) yield break;
        
        fadeOverlay.gameObject.SetActive(true);
        
        float startAlpha = fadeOverlay.alpha;
        float elapsed = 0f;
        
        // Frame-stepped; a duration of zero skips the loop and snaps to the target.
        while (elapsed < duration)
        {
            elapsed += Time.deltaTime;
            // A large frame step can overshoot 1 in the ratio; Lerp clamps it.
            fadeOverlay.alpha = Mathf.Lerp(startAlpha, targetAlpha, elapsed / duration);
            yield return null;
        }
        
        fadeOverlay.alpha = targetAlpha;
        
        if (targetAlpha <= 0f)
        {
            // Disabled once fully clear so the overlay does not keep blocking input.
            fadeOverlay.gameObject.SetActive(false);
        }
    }
    
    private void ReleaseCurrentScene()
    {
        // The handle may already be invalid after an external unload; then only the field is left
        // as it is.
        if (!loadedSceneHandle.HasValue || !loadedSceneHandle.Value.IsValid()) return;
        
        Debug.Log($"[EnvironmentManager3D] Releasing scene '{currentEnvironmentId}'");
        Addressables.UnloadSceneAsync(loadedSceneHandle.Value);
        loadedSceneHandle = null;
    }
    
    public static string ResolveSceneAddress(string environmentId)
        => $"{ADDRESSABLE_ROOT}/{ENVIRONMENT_SCENES_FOLDER}/{environmentId}.unity";
    
    private void OnDestroy()
    {
        // Release a load still in flight as well as the loaded scene.
        AbandonPendingLoad();
        // Cleared without firing, so destroying the manager never notifies waiting callers.
        pendingBackgroundReady = null;
        ReleaseCurrentScene();
    }
    
    // ----- Characters -----
    // Environment scenes bring along their own background actors, so the character API
    // of IEnvironmentManager is implemented as inert stubs.
    
    public void SetupQuestCharacters(System.Collections.Generic.List<QuestCharacter> characters,
        System.Collections.Generic.IReadOnlyCollection<string> deadCharacterIds = null) { }
    public void RegisterCharacter(QuestCharacter character) { }
    public void ShowCharacter(string characterId, bool revived = false) { }
    public void HideCharacter(string characterId) { }
    public void SetSpeaking(string characterId, bool speaking) { }
    public void CueSpeaker(string characterId, bool speaking) { }
    /// <summary>
    /// Null means no stage slot exists in the 3D path.
    /// </summary>
    public CharacterRepresentationSlot StageSlotFor(string characterId) => null;
    public void SetCharacterEmotion(string characterId, CharacterEmotion emotion) { }
    public void ClearOrDisableAllCharacters() { }
    public System.Collections.Generic.List<string> GetVisibleCharacterIds() => new();
    public void ApplyVisibleCharacters(
        System.Collections.Generic.List<string> desiredVisible,
        System.Collections.Generic.IReadOnlyCollection<string> killed = null,
        System.Collections.Generic.IReadOnlyCollection<string> revived = null) { }
    public void SlideAllCharactersOffscreenBelow(float duration = 0.5f) { }
    public void SlideAllCharactersBackOnScreen(float duration = 0.5f) { }
}
