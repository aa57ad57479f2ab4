using UnityEngine;
using System.Diagnostics;

/// <summary>
/// Logging helper that adds a default category tag to grouped messages.
/// Lets us stop hand-writing "[TAG]" prefixes (a frequent typo source) at
/// every call site.
/// </summary>
public static class GameLogger
{
    /// <summary>
    /// Enables routine gameplay/debug traces. Warnings and errors stay active.
    /// </summary>
    public static bool VerboseEnabled;

    /// <summary>
    /// Unity log severity used by <see cref="LogError(string)"/>.
    /// </summary>
    public static LogType ErrorLogLevel = LogType.Error;

    /// <summary>
    /// Verbose traces compile out of builds without UNITY_EDITOR or SYRETEC_VERBOSE_LOG.
    /// </summary>
    [Conditional("UNITY_EDITOR"), Conditional("SYRETEC_VERBOSE_LOG")]
    public static void Verbose(string message)
    {
        // A runtime switch on top of the compile-time gate; both must be on for output.
        if (!VerboseEnabled)
        {
            return;
        }

        UnityEngine.Debug.Log(message);
    }

    /// <summary>
    /// Compile-time/runtime-gated verbose routine log with a category tag.
    /// </summary>
    [Conditional("UNITY_EDITOR"), Conditional("SYRETEC_VERBOSE_LOG")]
    public static void Verbose(string category, string message)
    {
        if (!VerboseEnabled)
        {
            return;
        }

        UnityEngine.Debug.Log(Format(category, message));
    }

    /// <summary>
    /// Logs a warning.
    /// </summary>
    public static void LogWarning(string message)
    {
        UnityEngine.Debug.LogWarning(message);
    }

    /// <summary>
    /// Logs a warning with a category tag.
    /// </summary>
    public static void LogWarning(string category, string message)
    {
        UnityEngine.Debug.LogWarning(Format(category, message));
    }

    /// <summary>
    /// Logs at the configured error severity. The stack/source behavior is
    /// Unity's normal Debug.Log* behavior; the severity is runtime-controlled.
    /// </summary>
    public static void LogError(string message)
    {
        // Only Warning and Log lower the severity; any other LogType, Assert and Exception
        // included, logs as an error.
        switch (ErrorLogLevel)
        {
            case LogType.Warning:
                UnityEngine.Debug.LogWarning(message);
                break;
            case LogType.Log:
                UnityEngine.Debug.Log(message);
                break;
            default:
                UnityEngine.Debug.LogError(message);
                break;
        }
    }

    /// <summary>
    /// Logs at the configured error severity with a category tag.
    /// </summary>
    public static void LogError(string category, string message)
    {
        LogError(Format(category, message));
    }

    /// <summary>
    /// A null or empty category leaves the message as it is, with no empty "[]" tag.
    /// </summary>
    private static string Format(string category, string message)
    {
        if (!string.IsNullOrEmpty(category))
        {
            return "[" + category + "] " + message;
        }
        return message;
    }
}
