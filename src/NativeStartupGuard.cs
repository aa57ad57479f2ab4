using UnityEngine;
using System;
using System.Collections.Generic;

/// <summary>
/// Prevents a native-crash startup loop. A native crash (access violation inside
/// native code — llama.cpp, a TTS runtime DLL…) never unwinds into C#, and
/// `Application.quitting` does not reliably fire when the whole game process
/// dies, so ordinary exit-time cleanup can't record that a *native* startup call
/// was in flight. If the player restarts expecting a fix, the same crash repeats
/// forever with no way out. This guard fills the gap: a breadcrumb holding the
/// current app version is written immediately *before* a risky native call and
/// cleared right after a managed completion point. Only a true native
/// hard-crash leaves the breadcrumb behind; if the *same* stage finds its
/// breadcrumb still present on a later startup on the *same app version*, that
/// call is skipped instead of repeated. Because the stored value is the app
/// version, installing an update immediately invalidates any old breadcrumb —
/// a new build always gets a clean chance to succeed.
///
/// The breadcrumb is cleared on managed completion rather than on the result of
/// the native call itself: native code can crash after returning (e.g. llama.cpp
/// unloading a device/library), sometimes before Unity's quit hook can run.
/// </summary>
public static class NativeStartupGuard
{
    /// <summary>Starting or restarting the local LLM (model load and llama.cpp
    /// device init).</summary>
    public const string StageLocalLlm = "LOCAL_LLM_START";

    /// <summary>Initialising the native TTS engine.</summary>
    public const string StageTtsInit = "TTS_INIT";

    /// <summary>
    /// Breadcrumb keys are this prefix plus the stage name, e.g.
    /// "NATIVE_STARTUP_GUARD_LOCAL_LLM_START".
    /// </summary>
    const string KeyPrefix = "NATIVE_STARTUP_GUARD_";

    // Per-engine breadcrumb prefix for native TTS engines; see TtsEngineStage.
    const string TtsEngineStagePrefix = "TTS_ENGINE_LOAD:";

    /// <summary>Stage name for a specific TTS engine (prefix plus engine name),
    /// so callers reuse the exact same breadcrumb key across restarts.</summary>
    public static string TtsEngineStage(string engineName)
    {
        return TtsEngineStagePrefix + engineName;
    }

    // Installed once on first use so abnormal exits still clean up stale markers.
    static bool quitHookInstalled;

    // One store for the whole process, resolved once. In the Editor an
    // in-memory store is used, and tests can swap it via ResetForTest.
    //
    // A regular field (not `static readonly`) purely so ResetForTest can
    // restore it; nothing outside this class but ResetForTest reassigns it.
    static readonly IPrefsStore defaultStore = DefaultStoreFor(Application.isEditor);
    /// <summary>
    /// In the Editor the store lives in memory, so breadcrumbs there never outlast the process.
    /// </summary>
    static IPrefsStore store = defaultStore;

    /// <summary>The version stored in the breadcrumb and compared on startup.
    /// Defaults to the real build's <c>Application.version</c>.</summary>
    public static Func<string> VersionProvider = () => Application.version;
    static readonly HashSet<string> inFlight = new HashSet<string>();

    internal static IPrefsStore DefaultStoreFor(bool isEditor)
    {
        return isEditor ? (IPrefsStore)new InMemoryPrefsStore() : PlayerPrefsStore.Instance;
    }

    /// <summary>True if a previous session on this app version crashed while
    /// inside this stage and we should therefore skip it this time.</summary>
    public static bool ShouldSkip(string stage)
    {
        // A stage already begun in this process is never skipped, because its breadcrumb is this
        // run's own and not a leftover from a crash.
        if (inFlight.Contains(stage))
        {
            return false;
        }

        string lastAttempted = store.GetString(Key(stage), null);
        // A breadcrumb from another version fails this match, so after an update the stage runs
        // again.
        return lastAttempted == VersionProvider();
    }

    /// <summary>If this version is allowed to attempt <paramref name="stage"/>,
    /// marks it as in-flight, writes the breadcrumb and returns true. Otherwise
    /// leaves the existing breadcrumb from the previous attempt untouched and
    /// returns false.</summary>
    public static bool TryBeginAttempt(string stage)
    {
        if (ShouldSkip(stage))
        {
            UnityEngine.Debug.LogWarning(
                "[NativeStartupGuard] Skipping '" + stage +
                "': a previous session on version '" + VersionProvider() +
                "' crashed during this native call.");
            return false;
        }

        InstallQuitHook();
        // Marked in flight before the breadcrumb is saved, so a ShouldSkip call inside the same
        // process sees it as this run's own.
        inFlight.Add(stage);
        store.SetString(Key(stage), VersionProvider());
        // Saved at once so the breadcrumb is on disk before the native call can crash the process.
        store.Save();
        return true;
    }

    /// <summary>Clears the in-progress breadcrumb once the risky call has actually
    /// returned. We do *not* infer success/failure from the boolean the call
    /// returned: a native crash can be delayed (e.g. llama.cpp tearing down a
    /// GPU device asynchronously after an allocation error), in which case the
    /// error is observed by managed code but the process still dies a moment
    /// later.</summary>
    public static void CompleteAttempt(string stage)
    {
        inFlight.Remove(stage);
        // Deleted without checking whether the stage was in flight, so calling this twice does no
        // harm.
        store.DeleteKey(Key(stage));
        store.Save();
    }

    /// <summary>Convenience wrapper: runs <paramref name="riskyNativeCall"/> and
    /// clears the in-progress breadcrumb afterwards even if the call throws
    /// (a genuine native *hard crash* still leaves the breadcrumb behind,
    /// because the process dies mid-call inside native code — that's the one
    /// thing `finally` can't intercept). Call `CompleteAttempt` directly instead
    /// of using this when the call spans several frames (e.g. a coroutine).
    /// Returns false, without running anything, if ShouldSkip trips.</summary>
    public static bool RunGuarded(string stage, Action riskyNativeCall)
    {
        if (!TryBeginAttempt(stage))
        {
            return false;
        }

        try
        {
            riskyNativeCall();
        }
        finally
        {
            CompleteAttempt(stage);
        }
        return true;
    }

    static string Key(string stage)
    {
        return KeyPrefix + stage;
    }

    static void InstallQuitHook()
    {
        if (quitHookInstalled)
        {
            return;
        }
        quitHookInstalled = true;

        // Standard/expected process exits and managed shutdown should not block
        // the next run. A true native hard crash can still leave the breadcrumb
        // behind, by design.
        Application.quitting += () =>
        {
            // Iterates over a copy because CompleteAttempt removes entries from inFlight.
            foreach (string stage in new List<string>(inFlight))
            {
                CompleteAttempt(stage);
            }
        };
    }

    internal static void ResetForTest(IPrefsStore testStore)
    {
        // A null argument restores the store chosen at startup.
        store = testStore ?? defaultStore;
        inFlight.Clear();
    }
}
