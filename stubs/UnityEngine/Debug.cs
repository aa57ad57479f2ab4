// Stand-in for the Unity engine: Debug (log to the console and Application.logMessageReceived), ILogger.
using System;
using System.Diagnostics;

namespace UnityEngine
{
    public enum LogType { Error, Assert, Warning, Log, Exception }
    public enum LogOption { None, NoStacktrace }
    public enum StackTraceLogType { None, ScriptOnly, Full }

    public partial interface ILogHandler
    {
        void LogFormat(LogType logType, Object context, string format, params object[] args);
        void LogException(Exception exception, Object context);
    }

    public partial interface ILogger : ILogHandler
    {
        ILogHandler logHandler { get; set; }
        bool logEnabled { get; set; }
        LogType filterLogType { get; set; }
        bool IsLogTypeAllowed(LogType logType);
        void Log(LogType logType, object message);
        void Log(LogType logType, object message, Object context);
        void Log(LogType logType, string tag, object message);
        void Log(object message);
        void Log(string tag, object message);
        void LogWarning(string tag, object message);
        void LogError(string tag, object message);
        void LogException(Exception exception);
        void LogFormat(LogType logType, string format, params object[] args);
    }

    internal sealed class DebugLogHandler : ILogHandler
    {
        public void LogFormat(LogType logType, Object context, string format, params object[] args)
            => Debug.Write(logType, args == null || args.Length == 0 ? format : string.Format(format, args), null);
        public void LogException(Exception exception, Object context)
            => Debug.Write(LogType.Exception, exception.GetType().Name + ": " + exception.Message, exception.ToString());
    }

    public partial class Logger : ILogger
    {
        public Logger(ILogHandler logHandler) { this.logHandler = logHandler; logEnabled = true; filterLogType = LogType.Log; }
        public ILogHandler logHandler { get; set; }
        public bool logEnabled { get; set; }
        public LogType filterLogType { get; set; }
        public bool IsLogTypeAllowed(LogType logType)
        {
            if (!logEnabled) return false;
            if (logType == LogType.Exception) return filterLogType != LogType.Exception || true;
            // With filterLogType set to Exception, this stub lets every log type through, whereas
            // Unity then passes only exceptions.
            return filterLogType == LogType.Exception || logType <= filterLogType;
        }
        private static string S(object o) => o == null ? "Null" : o.ToString();
        public void Log(LogType logType, object message) { if (IsLogTypeAllowed(logType)) logHandler.LogFormat(logType, null, "{0}", S(message)); }
        public void Log(LogType logType, object message, Object context) { if (IsLogTypeAllowed(logType)) logHandler.LogFormat(logType, context, "{0}", S(message)); }
        public void Log(LogType logType, string tag, object message) { if (IsLogTypeAllowed(logType)) logHandler.LogFormat(logType, null, "{0}: {1}", tag, S(message)); }
        public void Log(LogType logType, string tag, object message, Object context) { if (IsLogTypeAllowed(logType)) logHandler.LogFormat(logType, context, "{0}: {1}", tag, S(message)); }
        public void Log(object message) => Log(LogType.Log, message);
        public void Log(string tag, object message) => Log(LogType.Log, tag, message);
        public void Log(string tag, object message, Object context) => Log(LogType.Log, tag, message, context);
        public void LogWarning(string tag, object message) => Log(LogType.Warning, tag, message);
        public void LogWarning(string tag, object message, Object context) => Log(LogType.Warning, tag, message, context);
        public void LogError(string tag, object message) => Log(LogType.Error, tag, message);
        public void LogError(string tag, object message, Object context) => Log(LogType.Error, tag, message, context);
        public void LogException(Exception exception) { if (logEnabled) logHandler.LogException(exception, null); }
        public void LogException(Exception exception, Object context) { if (logEnabled) logHandler.LogException(exception, context); }
        public void LogFormat(LogType logType, string format, params object[] args) { if (IsLogTypeAllowed(logType)) logHandler.LogFormat(logType, null, format, args); }
        public void LogFormat(LogType logType, Object context, string format, params object[] args) { if (IsLogTypeAllowed(logType)) logHandler.LogFormat(logType, context, format, args); }
    }

    public partial class Debug
    {
        private static readonly object s_Lock = new object();
        public static ILogger unityLogger { get; } = new Logger(new DebugLogHandler());
        public static ILogger logger => unityLogger;
        /// <summary>
        /// Always false in this stub, while Unity reports true in the editor and in development
        /// builds.
        /// </summary>
        public static bool isDebugBuild => false;
        public static bool developerConsoleVisible { get; set; }
        public static bool developerConsoleEnabled { get; set; }

        /// <summary>Writes one log line to the console and raises Application.logMessageReceived(+Threaded).</summary>
        internal static void Write(LogType type, string message, string stackTrace)
        {
            stackTrace = stackTrace ?? "";
            lock (s_Lock)
            {
                string prefix = type == LogType.Log ? "" : "[" + type + "] ";
                var w = (type == LogType.Error || type == LogType.Exception || type == LogType.Assert) ? Console.Error : Console.Out;
                if (!EngineLoop.QuietLog) w.WriteLine(prefix + message + (type == LogType.Exception && stackTrace.Length > 0 ? "\n" + stackTrace : ""));
            }
            Application.RaiseLog(message, stackTrace, type);
        }

        private static string S(object o) => o == null ? "Null" : o.ToString();

        public static void Log(object message) => unityLogger.Log(LogType.Log, message);
        public static void Log(object message, Object context) => unityLogger.Log(LogType.Log, message, context);
        public static void LogFormat(string format, params object[] args) => unityLogger.LogFormat(LogType.Log, format, args);
        public static void LogFormat(Object context, string format, params object[] args) => unityLogger.LogFormat(LogType.Log, context, format, args);
        /// <summary>
        /// logOptions is ignored in this stub, while Unity with NoStacktrace writes the entry
        /// without a stack trace.
        /// </summary>
        public static void LogFormat(LogType logType, LogOption logOptions, Object context, string format, params object[] args) => unityLogger.LogFormat(logType, context, format, args);
        public static void LogWarning(object message) => unityLogger.Log(LogType.Warning, message);
        public static void LogWarning(object message, Object context) => unityLogger.Log(LogType.Warning, message, context);
        public static void LogWarningFormat(string format, params object[] args) => unityLogger.LogFormat(LogType.Warning, format, args);
        public static void LogWarningFormat(Object context, string format, params object[] args) => unityLogger.LogFormat(LogType.Warning, context, format, args);
        public static void LogError(object message) => unityLogger.Log(LogType.Error, message);
        public static void LogError(object message, Object context) => unityLogger.Log(LogType.Error, message, context);
        public static void LogErrorFormat(string format, params object[] args) => unityLogger.LogFormat(LogType.Error, format, args);
        public static void LogErrorFormat(Object context, string format, params object[] args) => unityLogger.LogFormat(LogType.Error, context, format, args);
        public static void LogException(Exception exception) => unityLogger.LogException(exception, null);
        public static void LogException(Exception exception, Object context) => unityLogger.LogException(exception, context);
        public static void LogAssertion(object message) => unityLogger.Log(LogType.Assert, message);
        public static void LogAssertion(object message, Object context) => unityLogger.Log(LogType.Assert, message, context);
        public static void LogAssertionFormat(string format, params object[] args) => unityLogger.LogFormat(LogType.Assert, format, args);

        [Conditional("UNITY_ASSERTIONS")] public static void Assert(bool condition) { if (!condition) unityLogger.Log(LogType.Assert, (object)"Assertion failed"); }
        [Conditional("UNITY_ASSERTIONS")] public static void Assert(bool condition, object message) { if (!condition) unityLogger.Log(LogType.Assert, message); }
        [Conditional("UNITY_ASSERTIONS")] public static void Assert(bool condition, string message) { if (!condition) unityLogger.Log(LogType.Assert, (object)message); }
        [Conditional("UNITY_ASSERTIONS")] public static void Assert(bool condition, Object context) { if (!condition) unityLogger.Log(LogType.Assert, (object)"Assertion failed", context); }
        [Conditional("UNITY_ASSERTIONS")] public static void Assert(bool condition, object message, Object context) { if (!condition) unityLogger.Log(LogType.Assert, message, context); }
        [Conditional("UNITY_ASSERTIONS")] public static void AssertFormat(bool condition, string format, params object[] args) { if (!condition) unityLogger.LogFormat(LogType.Assert, format, args); }

        /// <summary>
        /// Draws nothing in this stub, while Unity shows the line in the editor's Scene view.
        /// </summary>
        public static void DrawLine(Vector3 start, Vector3 end) { }
        public static void DrawLine(Vector3 start, Vector3 end, Color color) { }
        public static void DrawLine(Vector3 start, Vector3 end, Color color, float duration) { }
        public static void DrawLine(Vector3 start, Vector3 end, Color color, float duration, bool depthTest) { }
        public static void DrawRay(Vector3 start, Vector3 dir) { }
        public static void DrawRay(Vector3 start, Vector3 dir, Color color) { }
        public static void DrawRay(Vector3 start, Vector3 dir, Color color, float duration) { }
        public static void DrawRay(Vector3 start, Vector3 dir, Color color, float duration, bool depthTest) { }
        /// <summary>
        /// Does nothing in this stub, while Unity pauses the editor.
        /// </summary>
        public static void Break() { }
        public static void ClearDeveloperConsole() { }
    }
}
