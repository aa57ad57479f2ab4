// Stand-in for the Unity engine: Application (paths from environment variables, platform, version, log events, Quit).
using System;
using System.IO;

namespace UnityEngine
{
    public enum RuntimePlatform
    {
        OSXEditor = 0, OSXPlayer = 1, WindowsPlayer = 2, WindowsEditor = 7, IPhonePlayer = 8, Android = 11, LinuxPlayer = 13, LinuxEditor = 16,
        WebGLPlayer = 17, WSAPlayerX86 = 18, WSAPlayerX64 = 19, WSAPlayerARM = 20, PS4 = 25, XboxOne = 27, tvOS = 31, Switch = 32,
        Stadia = 34, GameCoreXboxSeries = 36, GameCoreXboxOne = 37, PS5 = 38, EmbeddedLinuxArm64 = 39, LinuxServer = 43, WindowsServer = 44, OSXServer = 45,
        VisionOS = 47
    }

    public enum SystemLanguage
    {
        Afrikaans, Arabic, Basque, Belarusian, Bulgarian, Catalan, Chinese, Czech, Danish, Dutch, English, Estonian, Faroese, Finnish, French,
        German, Greek, Hebrew, Hugarian, Icelandic, Indonesian, Italian, Japanese, Korean, Latvian, Lithuanian, Norwegian, Polish, Portuguese,
        Romanian, Russian, SerboCroatian, Slovak, Slovenian, Spanish, Swedish, Thai, Turkish, Ukrainian, Vietnamese, ChineseSimplified,
        ChineseTraditional, Hindi, Unknown, Hungarian = 18
    }

    public enum NetworkReachability { NotReachable, ReachableViaCarrierDataNetwork, ReachableViaLocalAreaNetwork }
    public enum ApplicationInstallMode { Unknown, Store, DeveloperBuild, Adhoc, Enterprise, Editor }
    public enum ApplicationSandboxType { Unknown, NotSandboxed, Sandboxed, SandboxBroken }
    public enum ThreadPriority { Low, BelowNormal, Normal, High = 4 }
    public enum ApplicationMemoryUsage { Unknown, Low, Medium, High, Critical }

    public partial struct ApplicationMemoryUsageChange
    {
        public ApplicationMemoryUsage memoryUsage { get; private set; }
        public ApplicationMemoryUsageChange(ApplicationMemoryUsage usage) { memoryUsage = usage; }
    }

    public partial class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public delegate void LowMemoryCallback();
        public delegate void MemoryUsageChangedCallback(in ApplicationMemoryUsageChange usage);
        public delegate void AdvertisingIdentifierCallback(string advertisingId, bool trackingEnabled, string errorMsg);

        public static event LogCallback logMessageReceived;
        public static event LogCallback logMessageReceivedThreaded;
        public static event LowMemoryCallback lowMemory;
        public static event MemoryUsageChangedCallback memoryUsageChanged;
        public static event Action quitting;
        public static event Action unloading;
        public static event Func<bool> wantsToQuit;
        public static event Action<bool> focusChanged;
        public static event Action<string> deepLinkActivated;

        private static string Env(string name, string fallback)
        {
            string v = Environment.GetEnvironmentVariable(name);
            return string.IsNullOrEmpty(v) ? fallback : v;
        }

        private static string BaseDir => AppContext.BaseDirectory.TrimEnd('/', '\\');

        public static string dataPath => Env("UNITY_DATA_PATH", Path.Combine(BaseDir, "Data"));
        public static string streamingAssetsPath => Env("UNITY_STREAMING_ASSETS_PATH", Path.Combine(dataPath, "StreamingAssets"));
        public static string persistentDataPath
        {
            get
            {
                string p = Env("UNITY_PERSISTENT_DATA_PATH", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify) is string s && s.Length > 0 ? s : Path.GetTempPath(), companyName, productName));
                try { Directory.CreateDirectory(p); } catch { }
                return p;
            }
        }
        public static string temporaryCachePath
        {
            get
            {
                string p = Env("UNITY_TEMPORARY_CACHE_PATH", Path.Combine(Path.GetTempPath(), companyName, productName));
                try { Directory.CreateDirectory(p); } catch { }
                return p;
            }
        }
        public static string consoleLogPath => "";
        public static string absoluteURL => "";

        public static string productName => Env("UNITY_PRODUCT_NAME", "RenraVo");
        public static string companyName => Env("UNITY_COMPANY_NAME", "DefaultCompany");
        public static string identifier => Env("UNITY_APP_IDENTIFIER", "com." + companyName + "." + productName);
        public static string version => Env("UNITY_APP_VERSION", "1.0");
        public static string unityVersion => "2022.3.0f1";
        public static string buildGUID => "";
        public static string cloudProjectId => "";
        public static bool genuine => true;
        public static bool genuineCheckAvailable => false;
        public static ApplicationInstallMode installMode => ApplicationInstallMode.Unknown;
        public static ApplicationSandboxType sandboxType => ApplicationSandboxType.NotSandboxed;

        /// <summary>
        /// This stub always reports LinuxPlayer whatever the host, unlike Unity, which reports the
        /// platform actually running.
        /// </summary>
        public static RuntimePlatform platform => RuntimePlatform.LinuxPlayer;
        public static bool isEditor => false;
        public static bool isPlaying => true;
        public static bool isBatchMode => Environment.GetEnvironmentVariable("UNITY_BATCH_MODE") == "1";
        public static bool isMobilePlatform => false;
        public static bool isConsolePlatform => false;
        /// <summary>
        /// Always true in this stub, unlike Unity, which follows the real window focus.
        /// </summary>
        public static bool isFocused => true;
        public static bool runInBackground { get; set; } = true;
        public static int targetFrameRate { get; set; } = -1;
        public static ThreadPriority backgroundLoadingPriority { get; set; } = ThreadPriority.Normal;
        public static NetworkReachability internetReachability => NetworkReachability.ReachableViaLocalAreaNetwork;
        /// <summary>
        /// This stub reads the language from UNITY_SYSTEM_LANGUAGE and falls back to English,
        /// unlike Unity, which asks the operating system.
        /// </summary>
        public static SystemLanguage systemLanguage
        {
            get
            {
                string v = Environment.GetEnvironmentVariable("UNITY_SYSTEM_LANGUAGE");
                if (!string.IsNullOrEmpty(v) && Enum.TryParse(v, true, out SystemLanguage l)) return l;
                return SystemLanguage.English;
            }
        }

        public static bool isQuitting => EngineLoop.QuitRequested;

        public static void Quit() => Quit(0);
        public static void Quit(int exitCode) => EngineLoop.RequestQuit(exitCode);

        /// <summary>
        /// This stub only logs the URL, unlike Unity, which hands it to the system's default
        /// handler.
        /// </summary>
        public static void OpenURL(string url) => Debug.Log("Application.OpenURL: " + url);
        public static void Unload() { }
        public static bool CanStreamedLevelBeLoaded(string levelName) => SceneManagement.SceneManager.HasBuilder(levelName);
        public static bool CanStreamedLevelBeLoaded(int levelIndex) => levelIndex >= 0 && levelIndex < SceneManagement.SceneManager.sceneCountInBuildSettings;
        public static bool HasUserAuthorization(UserAuthorization mode) => false;
        public static AsyncOperation RequestUserAuthorization(UserAuthorization mode) { var op = new AsyncOperation(); op.MarkDoneNow(); return op; }
        public static StackTraceLogType GetStackTraceLogType(LogType logType) => StackTraceLogType.ScriptOnly;
        /// <summary>
        /// The setting is dropped in this stub and the getter always gives ScriptOnly, unlike
        /// Unity, which keeps it per log type.
        /// </summary>
        public static void SetStackTraceLogType(LogType logType, StackTraceLogType stackTraceType) { }

        internal static void RaiseLog(string condition, string stackTrace, LogType type)
        {
            try { logMessageReceivedThreaded?.Invoke(condition, stackTrace, type); } catch { }
            if (logMessageReceived == null) return;
            if (EngineLoop.OnMainThread)
            {
                try { logMessageReceived?.Invoke(condition, stackTrace, type); } catch { }
            }
            else EngineLoop.Post(() => logMessageReceived?.Invoke(condition, stackTrace, type));
        }

        internal static bool AskWantsToQuit()
        {
            Func<bool> w = wantsToQuit;
            if (w == null) return true;
            foreach (Func<bool> f in w.GetInvocationList())
            {
                try { if (!f()) return false; } catch (Exception e) { Debug.LogException(e); }
            }
            return true;
        }

        internal static void RaiseQuitting() { try { quitting?.Invoke(); } catch (Exception e) { Debug.LogException(e); } }
        internal static void RaiseUnloading() { try { unloading?.Invoke(); } catch (Exception e) { Debug.LogException(e); } }
        internal static void RaiseLowMemory() { lowMemory?.Invoke(); memoryUsageChanged?.Invoke(new ApplicationMemoryUsageChange(ApplicationMemoryUsage.Low)); }
        internal static void RaiseFocus(bool f) => focusChanged?.Invoke(f);
        internal static void RaiseDeepLink(string url) => deepLinkActivated?.Invoke(url);

        internal static void ResetEvents()
        {
            logMessageReceived = null; logMessageReceivedThreaded = null; lowMemory = null; memoryUsageChanged = null;
            quitting = null; unloading = null; wantsToQuit = null; focusChanged = null; deepLinkActivated = null;
        }
    }

    public enum UserAuthorization { WebCam = 1, Microphone = 2 }
}
