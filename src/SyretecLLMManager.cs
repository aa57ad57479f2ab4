/*
 * Downloads LLMUnity model files and brings the scene's local LLM component to a started state
 * before a session. StartLLMDownload raises IsDownloading and records progress, which
 * EnsureLocalLLMReady polls to drive the lobby progress bar. EnsureLocalLLMReady then resolves the
 * model file, restarts the LLM inside a NativeStartupGuard breadcrumb for the local-LLM stage, and
 * waits for setup and start. If the start does not succeed, StepDownLocalLLM retries with a
 * smaller context and batch size. Problems surface as localized error messages and a false result
 * rather than as thrown exceptions.
 */
using UnityEngine;
using System;
using System.Threading;
using System.Threading.Tasks;
using LLMUnity;

/// <summary>
/// Syretec-side wrapper for LLM model lifecycle management.
/// Handles download, setup, and start-time readiness checks.
/// </summary>
public class SyretecLLMManager : MonoBehaviour
{
    /// <summary>
    /// Set by the first instance to run Awake; any later instance destroys its own GameObject
    /// instead.
    /// </summary>
    public static SyretecLLMManager Instance { get; private set; }

    /// <summary>True while a model is being downloaded.</summary>
    public bool IsDownloading { get; private set; }

    /// <summary>
    /// Holds the last value from LLMUnity's progress callback, which EnsureLocalLLMReady reads
    /// while it waits for a download.
    /// </summary>
    public float CurrentDownloadProgress { get; private set; }

    public void Awake()
    {
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }

        Instance = this;
    }

    /// <summary>
    /// Downloads a model file via LLMUnity's setup API.
    /// </summary>
    public async Task StartLLMDownload(string filename, string url)
    {
        try
        {
            // Raised before the await so EnsureLocalLLMReady keeps waiting; the finally lowers it
            // again even if DownloadFile throws.
            IsDownloading = true;

            string savePath = LLMUnitySetup.GetDownloadAssetPath(filename);

            await LLMUnitySetup.DownloadFile(
                url,
                savePath,
                false,
                new Callback<string>(OnLLMUnitySetupDownloadCompleted),
                new Callback<float>(OnLLMUnitySetupDownloadProgress)
            );

            // Registers the file only after DownloadFile returns without throwing; an exception
            // skips this and reaches the caller once the finally has run.
            LLMManager.modelEntries.Add(new ModelEntry(savePath, false, filename, url));
        }
        finally
        {
            IsDownloading = false;
            LLMManager.downloadProgress = 0;
        }
    }

    private void OnLLMUnitySetupDownloadProgress(float progress)
    {
        CurrentDownloadProgress = progress;
    }

    private void OnLLMUnitySetupDownloadCompleted(string savePath)
    {
    }

    /// <summary>
    /// Ensures a local LLM model is present, started, and ready to accept requests.
    /// </summary>
    public async Task<bool> EnsureLocalLLMReady(CancellationToken token, GameUIManager activeUIManager)
    {
        try
        {
            // 1?? wait for pending download
            while (IsDownloading)
            {
                // A cancellation during the download wait ends up in the
                // OperationCanceledException handler, which returns false without showing a UI
                // error.
                token.ThrowIfCancellationRequested();

                float progress = CurrentDownloadProgress;
                // Progress is shown as a truncated percentage, so 0.427 displays as "42".
                activeUIManager?.LobbyMenuPresenter?.UpdateSessionProgress(
                    progress,
                    Syretec.Localization.T("llm.downloadingLlm", ("progress", ((int)(progress * 100)).ToString()))
                );

                await Task.Delay(100, token);
            }

            // 2?? locate local LLM component
            LLM llm = FindObjectOfType<LLM>();
            if (llm == null)
            {
                activeUIManager?.ShowErrorMessage(Syretec.Localization.T("llm.llmNotFound"), 0f);
                return false;
            }

            // 3?? validate selected local model file
            string selectedModelId = GameSettings.LocalAIModelId;
            if (string.IsNullOrEmpty(selectedModelId))
            {
                activeUIManager?.ShowErrorMessage(Syretec.Localization.T("llm.selectModel"), 0f);
                return false;
            }

            // The download folder is checked first and LLMManager's asset path second; modelPath
            // becomes whichever file exists.
            string modelPath = LLMUnitySetup.GetDownloadAssetPath(selectedModelId);

            if (!System.IO.File.Exists(modelPath))
            {
                string assetPath = LLM.GetLLMManagerAsset(selectedModelId);
                if (!System.IO.File.Exists(assetPath))
                {
                    activeUIManager?.ShowErrorMessage(Syretec.Localization.T("llm.modelNotFound"), 3f);
                    return false;
                }
                modelPath = assetPath;
            }

            // 4?? map settings  and start / restart LLM
            bool needsRestart = !llm.started || string.IsNullOrEmpty(llm.model) || !llm.model.EndsWith(selectedModelId);

            // A restart is needed when the LLM has not started, has no model, or its model path
            // does not end with the selected id, e.g. "a.gguf" is loaded while "b.gguf" is
            // selected.
            if (needsRestart)
            {
                // Native llama.cpp start is the risky call — don't re-enter it after a
                // previous crash on this same app version.
                if (!NativeStartupGuard.TryBeginAttempt(NativeStartupGuard.StageLocalLlm))
                {
                    // A skipped attempt leaves the old breadcrumb in place, so this stays blocked
                    // on the same app version.
                    activeUIManager?.ShowErrorMessage(Syretec.Localization.T("llm.startFailed"), 0f);
                    return false;
                }

                // The sequence Destroy, then SetModel, then Awake re-runs the component's startup
                // with the newly chosen model file.
                llm.Destroy();
                llm.SetModel(modelPath);

                llm.Awake();
            }

            // 5?? wait stepwise while LLM initializes safely on main thread
            try
            {
                // Setup progress is ignored, and cancellation is only checked after this await
                // completes.
                bool modelSetupReady = await LLM.WaitUntilModelSetup((float modelSetupProgress) =>
                {
                    // Setup progress is not surfaced in the UI.
                });
                token.ThrowIfCancellationRequested();

                if (!modelSetupReady)
                {
                    activeUIManager?.ShowErrorMessage(Syretec.Localization.T("llm.setupFailed"), 0f);
                    return false;
                }

                float waited = 0f;
                // Polls every 100 ms for at most 60 seconds of accumulated delay, which is about
                // 600 iterations; only the delays are counted toward that limit.
                while (!llm.started && !llm.failed && waited < 60f)
                {
                    token.ThrowIfCancellationRequested();
                    // Update UI showing "Initializing LLM..." percentage on this range
                    float start = GameUIManager.SESSION_PROGRESS_BAR_PERCENTAGE_LLM_DOWNLOAD;
                    float range = GameUIManager.SESSION_PROGRESS_BAR_PERCENTAGE_LLM_INITIALIZE;

                    // The bar fills linearly across the initialize range, e.g. after 30 seconds it
                    // shows start plus half of range.
                    float finalBarProgress = start + (range * (waited / 60.0f));
                    activeUIManager?.LobbyMenuPresenter?.UpdateSessionProgress(
                        finalBarProgress,
                        Syretec.Localization.T("llm.initializingLlm")
                    );

                    await Task.Delay(100, token);
                    waited += 0.1f;
                }
            }
            finally
            {
                // The breadcrumb is cleared only when this call wrote it, and also on cancellation
                // or exception, because the process survived to reach managed code.
                if (needsRestart)
                {
                    NativeStartupGuard.CompleteAttempt(NativeStartupGuard.StageLocalLlm);
                }
            }

            // 6?? validate startup ended successfully
            if (llm.failed || !llm.started)
            {
                // Try stepping down automatically before failing.
                bool recovered = await StepDownLocalLLM(llm, modelPath);
                // Only after the step-down retry also fails does the user see the start-failed
                // message.
                if (!recovered)
                {
                    activeUIManager?.ShowErrorMessage(Syretec.Localization.T("llm.startFailed"), 0f);
                    return false;
                }
            }

            return true;
        }
        catch (System.OperationCanceledException)
        {
            UnityEngine.Debug.Log("EnsureLocalLLMReady canceled (via cancellation token).");
            return false;
        }
        catch (Exception e)
        {
            // Any other exception is logged and shown to the user with its message, and the method
            // returns false.
            Debug.LogError("EnsureLocalLLMReady exception: " + e.Message);
            activeUIManager?.ShowErrorMessage(Syretec.Localization.T("llm.errorPreparing", ("error", e.Message)), 0f);
            return false;
        }
    }

    /// <summary>
    /// Attempt a safe step-down (reduce context and batch sizes) and try starting the LLM again.
    /// </summary>
    private async Task<bool> StepDownLocalLLM(LLM llm, string modelPath)
    {
        // Picks smaller settings and restarts the LLM once under the same guard stage, returning
        // whether it started.
        try
        {
            int origContext = llm.contextSize;
            int origBatch = llm.batchSize;

            // Define sensible fallbacks (tiers)
            int[] contextTiers = new int[] { 32768, 8192, 4096 };

            // Takes the first tier strictly below the current context. For example, 16384 becomes
            // 8192, 40000 becomes 32768, and 4096 or less stays unchanged.
            int targetContext = origContext;
            foreach (int tier in contextTiers)
            {
                if (origContext > tier)
                {
                    targetContext = tier;
                    break;
                }
            }

            // Batch sizes step down as follows: 1024 becomes 512 and then 256, 300 becomes 256,
            // 200 becomes 128, and 128 or less stays unchanged.
            int targetBatch = origBatch;
            if (origBatch > 512)
            {
                targetBatch = 512;
            }
            if (targetBatch > 256)
            {
                targetBatch = 256;
            }
            else if (targetBatch > 128)
            {
                targetBatch = 128;
            }

            Debug.LogWarning($"EnsureLocalLLMReady: initial start failed; stepping down local LLM (context {origContext}->{targetContext}, batch {origBatch}->{targetBatch})");

            // If no change, still attempt a restart with the same parameters to retry (sometimes transient failures)
            if (targetContext == origContext && targetBatch == origBatch)
            {
                Debug.LogWarning("StepDownLocalLLM: no effective reduction possible; retrying start with current settings");
            }

            // EnsureLocalLLMReady's finally has already cleared this stage's breadcrumb, so within
            // the same session this normally proceeds.
            if (!NativeStartupGuard.TryBeginAttempt(NativeStartupGuard.StageLocalLlm))
            {
                Debug.LogWarning("StepDownLocalLLM: retry skipped by crash guard.");
                return false;
            }

            float waited = 0f;
            const float timeoutSeconds = 20f;
            try
            {
                // Apply reduced params and try to restart.
                llm.Destroy();
                llm.contextSize = targetContext;
                llm.batchSize = targetBatch;
                llm.SetModel(modelPath);
                llm.Awake();

                Debug.Log($"StepDownLocalLLM: reattempting local start for '{modelPath}' with context={targetContext}, batch={targetBatch}");

                // Wait a shorter timeout for the retry
                while (!llm.started && !llm.failed && waited < timeoutSeconds)
                {
                    // This delay takes no cancellation token, so the retry always runs until it
                    // starts, fails, or reaches the 20-second limit (about 200 polls).
                    await Task.Delay(100);
                    waited += 0.1f;
                }
            }
            finally
            {
                // Cleared even if the restart throws, so only a native hard crash leaves the
                // breadcrumb behind.
                NativeStartupGuard.CompleteAttempt(NativeStartupGuard.StageLocalLlm);
            }

            if (llm.started)
            {
                Debug.Log("StepDownLocalLLM: local LLM started successfully after stepping down.");
                return true;
            }

            // The log distinguishes an explicit failure from a timeout; both cases return false.
            if (llm.failed)
            {
                Debug.LogWarning("StepDownLocalLLM: local LLM failed after step-down (failed flag set)");
            }
            else
            {
                Debug.LogWarning($"StepDownLocalLLM: local LLM start timed out after step-down ({waited:0.0}s)");
            }

            return false;
        }
        catch (Exception e)
        {
            // Exceptions are swallowed, and the false return makes the caller show the
            // start-failed message.
            Debug.LogWarning("StepDownLocalLLM exception: " + e.Message);
            return false;
        }
    }
}
