using System;
using System.IO;
using UnityEngine;

// Platforms with a local TTS engine refresh device-local TTS data after an app version change
// or after the previous process died in TTS startup.
public static class ReadSpeakerDataRefresh
{
    /// <summary>
    /// Holds the Application.version of the last refresh; a mismatch, including an absent key,
    /// counts as a version change.
    /// </summary>
    public const string StampKey = "READSPEAKER_DATA_VERSION";
    /// <summary>
    /// Crash-driven refreshes done under the current stamp; ignored and restarted whenever the
    /// version changes.
    /// </summary>
    public const string CrashRefreshCountKey = "READSPEAKER_CRASH_REFRESH_COUNT";
    public const string TtsStartupStage = "TTS_STARTUP";
    public const int MaxCrashRefreshesPerVersion = 3;
    const string FolderName = "ReadSpeaker";
    const string LegacyBackupFolderName = "ReadSpeaker-old";

    // Runs before the scene loads, so the folders are gone before the TTS data is opened.
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    public static void RefreshIfNeeded()
    {
        if (!Syretec.PlatformCapabilities.Current.SupportsLocalTtsEngine)
        {
            return;
        }

        try
        {
            string currentVersion = Application.version;
            bool versionChanged = PlayerPrefs.GetString(StampKey, null) != currentVersion;
            bool crashedInTtsStartup = NativeStartupGuard.ShouldSkip(TtsStartupStage);
            // After a version change the stored count belongs to the old version, so it is treated
            // as 0.
            int priorCrashCount = versionChanged ? 0 : PlayerPrefs.GetInt(CrashRefreshCountKey, 0);
            if (!ShouldRefresh(versionChanged, crashedInTtsStartup, priorCrashCount))
            {
                // Reached only when the cap is hit, since a crash under the cap or a version
                // change would have refreshed.
                if (crashedInTtsStartup)
                {
                    Debug.LogWarning("[ReadSpeakerDataRefresh] Previous run died in TTS startup but the "
                        + "crash-refresh cap for this version is reached; leaving data alone "
                        + "(crash-guard safe mode applies).");
                }
                return;
            }

            DeleteFolder(Path.Combine(Application.persistentDataPath, FolderName));
            DeleteFolder(Path.Combine(Application.persistentDataPath, LegacyBackupFolderName));
            string fallbackFolder = ReadSpeakerBootstrap.FallbackDataFolder;
            if (fallbackFolder != null)
            {
                DeleteFolder(fallbackFolder);
            }

            // Both startup stages are marked complete so the crash guard does not report this
            // run's deletion as another TTS crash.
            NativeStartupGuard.CompleteAttempt(TtsStartupStage);
            NativeStartupGuard.CompleteAttempt("TTS_INIT");
            // Stamp and count are written only after the folders are deleted, so an exception
            // above leaves the next launch to try again.
            PlayerPrefs.SetString(StampKey, currentVersion);
            PlayerPrefs.SetInt(
                CrashRefreshCountKey,
                NextCrashRefreshCount(versionChanged, crashedInTtsStartup, priorCrashCount));
            PlayerPrefs.Save();
            Debug.Log("[ReadSpeakerDataRefresh] Voice data deleted for regeneration "
                + $"(versionChanged={versionChanged}, crashedInTtsStartup={crashedInTtsStartup}).");
        }
        catch (Exception e)
        {
            Debug.LogWarning("[ReadSpeakerDataRefresh] Could not refresh voice data folder: " + e.Message);
        }
    }

    // Refresh on an app version change, or when the previous process died inside TTS startup
    // and the crash refreshes for this version are still under the cap.
    public static bool ShouldRefresh(bool versionChanged, bool crashedInTtsStartup, int crashRefreshCount)
    {
        // Example with the cap of 3: counts 0, 1 and 2 still refresh after a crash; at 3 a crash
        // alone no longer does.
        return versionChanged
            || (crashedInTtsStartup && crashRefreshCount < MaxCrashRefreshesPerVersion);
    }

    // A clean run resets the count to 0; a crash after a version change starts it at 1,
    // otherwise a crash increments it.
    public static int NextCrashRefreshCount(
        bool versionChanged, bool crashedInTtsStartup, int priorCount)
    {
        if (!crashedInTtsStartup)
        {
            return 0;
        }
        // Example: stored count 2 and another crash under the same version gives 3, which blocks
        // further crash refreshes until the version changes.
        return versionChanged ? 1 : priorCount + 1;
    }

    /// <summary>
    /// Failures are logged per folder, so one undeletable folder does not stop the others from
    /// being removed.
    /// </summary>
    static void DeleteFolder(string path)
    {
        try
        {
            if (Directory.Exists(path))
            {
                // Recursive delete, since the voice data folder is not expected to be empty.
                Directory.Delete(path, true);
            }
        }
        catch (Exception e)
        {
            Debug.LogWarning($"[ReadSpeakerDataRefresh] Could not delete '{path}': {e.Message}");
        }
    }
}
