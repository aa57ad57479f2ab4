/*
 * Starts the ReadSpeaker engine: on Windows, when a game data path contains non-ASCII characters,
 * it repeats the engine's setup by hand with ASCII 8.3 short paths; otherwise it calls TTS.Init.
 * Private TTS members are reached by reflection and checked first, and the native rsgame entry
 * points are called directly. The ASCII route converts the voice folder, prepares a config folder,
 * writes the config file, and tries each library folder until the native initializer returns 0. It
 * then sets the private fields itself. Each way that route returns false is logged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using ReadSpeaker;
using UnityEngine;
using Debug = UnityEngine.Debug;

public static class ReadSpeakerBootstrap
{
    public const int DefaultLoggingLevel = 6;
    private const BindingFlags PrivateStatic = BindingFlags.Static | BindingFlags.NonPublic;

    /// <summary>
    /// Looked up once when the class loads; each is null when TTS has no private static member of
    /// that name, which MissingVendorMembers reports.
    /// </summary>
    private static readonly FieldInfo isInitializedField = typeof(TTS).GetField("isInitialized", PrivateStatic);
    private static readonly FieldInfo currentConvertersField = typeof(TTS).GetField("currentConverters", PrivateStatic);
    private static readonly FieldInfo defaultSpeakerField = typeof(TTS).GetField("defaultSpeaker", PrivateStatic);
    private static readonly FieldInfo logCallbackField = typeof(TTS).GetField("logCallback", PrivateStatic);
    private static readonly MethodInfo createDefaultSpeakerMethod = typeof(TTS).GetMethod("CreateDefaultSpeaker", PrivateStatic);

    /// <summary>
    /// Reports true when the flag field is absent, so only a present field holding false reads as
    /// not started.
    /// </summary>
    public static bool IsInitialized =>
        isInitializedField == null || (bool)isInitializedField.GetValue(null);

    // Only Windows needs the ASCII route, and only when a path the engine opens is not ASCII.
    public static bool NeedsAsciiRoute =>
        IsWindows && NeedsAsciiPaths(Application.persistentDataPath, Application.streamingAssetsPath, Application.dataPath);

    private static bool IsWindows =>
        Application.platform == RuntimePlatform.WindowsPlayer ||
        Application.platform == RuntimePlatform.WindowsEditor;

    public static bool Initialize(int loggingLevel = DefaultLoggingLevel)
    {
        // A call after success returns at once; a failed ASCII attempt leaves the flag false, so
        // calling again reruns the whole route.
        if (isInitializedField != null && IsInitialized) return true;

        // Everywhere else ReadSpeaker's own initialization is kept.
        if (!NeedsAsciiRoute)
        {
            // The result is read back from the private flag rather than returned by TTS.Init.
            TTS.Init(loggingLevel);
            return IsInitialized;
        }

        // Reflection and native calls can throw, for example when the rsgame library cannot be
        // loaded; any exception becomes a warning and false.
        try
        {
            return InitializeWithAsciiPaths(loggingLevel);
        }
        catch (Exception exception)
        {
            Debug.LogWarning($"[{nameof(ReadSpeakerBootstrap)}] Could not start ReadSpeaker from ASCII paths: {exception}");
            return false;
        }
    }

    // Everything the ASCII route touches, so a vendor update that renames any of it is
    // caught by a check rather than by a shipped game.
    public static List<string> MissingVendorMembers()
    {
        // Each entry names one member that is absent or has another type or signature; an empty
        // list lets the ASCII route run.
        List<string> missing = new List<string>();

        if (isInitializedField == null || isInitializedField.FieldType != typeof(bool))
            missing.Add($"{nameof(TTS)}.isInitialized (bool)");
        if (currentConvertersField == null ||
            currentConvertersField.FieldType != typeof(Dictionary<string, TTSConverter>))
            missing.Add($"{nameof(TTS)}.currentConverters (Dictionary<string, TTSConverter>)");
        if (defaultSpeakerField == null || defaultSpeakerField.FieldType != typeof(TTSSpeaker))
            missing.Add($"{nameof(TTS)}.defaultSpeaker ({nameof(TTSSpeaker)})");
        if (logCallbackField == null || !typeof(Delegate).IsAssignableFrom(logCallbackField.FieldType))
            missing.Add($"{nameof(TTS)}.logCallback (delegate)");
        if (createDefaultSpeakerMethod == null || createDefaultSpeakerMethod.GetParameters().Length != 0 ||
            createDefaultSpeakerMethod.ReturnType != typeof(TTSSpeaker))
            missing.Add($"{nameof(TTS)}.CreateDefaultSpeaker()");

        return missing;
    }

    public static bool NeedsAsciiPaths(params string[] paths)
    {
        foreach (string path in paths)
            if (!IsAscii(path)) return true;
        return false;
    }

    public static bool IsAscii(string text)
    {
        // Null counts as ASCII, so a missing path never forces the ASCII route; any char above 127
        // does, e.g. 'é' (233).
        if (text == null) return true;
        foreach (char c in text)
            if (c > 127) return false;
        return true;
    }

    // null when no equivalent ASCII path is obtainable -- 8.3 names can be disabled per volume.
    public static string ToAsciiPath(string path, Func<string, string> shortPathOf)
    {
        // Null or empty input gives null, which callers treat as having no ASCII path.
        if (string.IsNullOrEmpty(path)) return null;
        if (IsAscii(path)) return path;

        string shortPath = shortPathOf(path);
        // The converter's answer is rejected unless it is itself ASCII, so a returned long path
        // that still has non-ASCII parts yields null.
        if (string.IsNullOrEmpty(shortPath) || !IsAscii(shortPath)) return null;

        return shortPath;
    }

    private static bool InitializeWithAsciiPaths(int loggingLevel)
    {
        // Checked before anything is written, so a changed vendor layout leaves TTS untouched.
        List<string> missing = MissingVendorMembers();
        if (missing.Count > 0)
        {
            Debug.LogWarning($"[{nameof(ReadSpeakerBootstrap)}] ReadSpeaker changed ({string.Join(", ", missing)}); " +
                             "cannot start it from ASCII paths.");
            return false;
        }

        // Voice data is only read, so no folder is created; the folder must already exist for
        // ShortPath to find a short name.
        string voiceFolder = Application.streamingAssetsPath + "/ReadSpeaker/WinLinux";
        string asciiVoiceFolder = ToAsciiPath(voiceFolder, cope => ShortPath(cope));
        if (asciiVoiceFolder == null) return Fail($"the voice data folder has no ASCII path: {voiceFolder}");

        // The voice config needs an ASCII folder too; the fallback is used when the persistent one has none.
        string desktopDataFolder = Application.persistentDataPath + "/ReadSpeaker/WinLinux";
        // The persistent folder is tried first; the folder under common application data is tried
        // only when the first cannot be created or has no ASCII path.
        string asciiDataFolder =
            PrepareAsciiFolder(desktopDataFolder) ??
            PrepareAsciiFolder(Path.Combine(FallbackDataFolder, DesktopVoiceFolderName));
        if (asciiDataFolder == null)
            return Fail($"no ASCII folder for the voice config (tried {desktopDataFolder} and {FallbackDataFolder})");

        // A nonzero result is only logged; the native initializer below decides success.
        int fileResult = RSGame_CreateConfFile(asciiVoiceFolder, asciiDataFolder);
        if (fileResult != 0)
            Debug.LogWarning($"[{nameof(ReadSpeakerBootstrap)}] RSGame_CreateConfFile({asciiVoiceFolder}, {asciiDataFolder}) returned {fileResult}.");

        // Replaced with a new empty table on each attempt that gets this far.
        currentConvertersField.SetValue(null, new Dictionary<string, TTSConverter>());

        // The engine's own log delegate goes to the native side; it stays reachable through the
        // static field, so the pointer stays usable. A null delegate throws here, which Initialize
        // catches.
        IntPtr logCallback = Marshal.GetFunctionPointerForDelegate(
            (Delegate)logCallbackField.GetValue(null));

        int result = -1;
        string usedLibrary = null;

        // Candidates without an ASCII path are skipped, and the first folder the initializer
        // accepts with 0 ends the loop; in a player, a nonzero result from Plugins\x86_64 moves on
        // to Plugins.
        foreach (string candidate in LibraryFolderCandidates())
        {
            usedLibrary = ToAsciiPath(candidate, cope => ShortPath(cope));
            if (usedLibrary == null) continue;

            result = RSGame_InitializeWLog(usedLibrary, asciiDataFolder, logCallback, loggingLevel);
            if (result == 0) break;
        }

        if (result != 0)
            return Fail($"RSGame_InitializeWLog returned {result} (last library folder: {usedLibrary ?? "none with an ASCII path"})");

        // Outside play mode no default speaker is created, and an existing one is kept.
        if (Application.isPlaying && defaultSpeakerField.GetValue(null) == null)
            defaultSpeakerField.SetValue(null, createDefaultSpeakerMethod.Invoke(null, null));

        // Set last, so IsInitialized turns true only after the native start returned 0.
        isInitializedField.SetValue(null, true);
        Debug.Log($"[{nameof(ReadSpeakerBootstrap)}] ReadSpeaker started from ASCII paths " +
                  $"(config {asciiDataFolder}, voices {asciiVoiceFolder}) because a path it " +
                  $"opens contains non-ASCII characters.");
        return true;
    }

    private const string DataFolderName = "ReadSpeaker";
    private const string DesktopVoiceFolderName = "WinLinux";

    // A folder under the common application data, used when the persistent data folder has no ASCII path.
    public static string FallbackDataFolder
    {
        get
        {
            // Only the Windows route reaches this; other platforms get null.
            if (!IsWindows) return null;

            string userData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            return Path.Combine(userData, Application.companyName, Application.productName, DataFolderName);
        }
    }

    private static IEnumerable<string> LibraryFolderCandidates()
    {
        // Backslashes throughout, as the candidates go to GetShortPathNameW and the native library
        // as Windows paths.
        string dataPath = Application.dataPath.Replace('/', '\\');
        if (Application.isEditor)
        {
            yield return Path.Combine(dataPath, "Plugins", DataFolderName, "bin", "Platforms", "Windows", "x64");
            yield break;
        }

        // A built player tries the x86_64 subfolder first when it exists, then Plugins itself.
        string libraryFolder = Path.Combine(dataPath, "Plugins", "x86_64");
        if (Directory.Exists(libraryFolder)) yield return libraryFolder;
        yield return Path.Combine(dataPath, "Plugins");
    }

    private static string PrepareAsciiFolder(string folder)
    {
        try
        {
            // A short name exists only for a folder that exists.
            Directory.CreateDirectory(folder);
            // The folder unchanged when already ASCII, its short name otherwise, or null when it
            // has none.
            return ToAsciiPath(folder, cope => ShortPath(cope));
        }
        catch (Exception exception)
        {
            Debug.LogWarning($"[{nameof(ReadSpeakerBootstrap)}] Could not prepare '{folder}': {exception.Message}");
            return null;
        }
    }

    // The 8.3 name for a long path, or null when there is none.
    private static string ShortPath(string path)
    {
        string windowsPath = path.Replace('/', '\\');

        // Called first with no buffer to learn the size needed, terminating null included; 0 means
        // the call failed, e.g. for a path that does not exist.
        uint needed = GetShortPathNameW(windowsPath, null, 0);
        if (needed == 0) return null;

        var shortPath = new StringBuilder((int)needed);
        uint written = GetShortPathNameW(windowsPath, shortPath, needed);
        // On success the count written excludes the terminating null, so needed 20 gives written
        // 19; a count at or above needed means the buffer was too small, and null is returned.
        if (written == 0 || written >= needed) return null;

        return shortPath.ToString();
    }

    /// <summary>
    /// These strings use the default ANSI marshalling, so the ASCII paths prepared above pass
    /// through unchanged.
    /// </summary>
    [DllImport("rsgame", SetLastError = true)]
    private static extern int RSGame_CreateConfFile(string directoryPath, string confFilePath);

    [DllImport("rsgame", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    private static extern int RSGame_InitializeWLog(string libraryPath, string confFilePath, IntPtr logCallback, int level);

    [DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern uint GetShortPathNameW(string longPath, StringBuilder shortPath, uint bufferLength);

    /// <summary>
    /// Always false, so a caller can log the reason and return in one statement.
    /// </summary>
    private static bool Fail(string reason)
    {
        Debug.LogWarning($"[{nameof(ReadSpeakerBootstrap)}] ReadSpeaker not started: {reason}.");
        return false;
    }
}
