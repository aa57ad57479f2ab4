using System;
using System.IO;
using System.Text;
using UnityEngine;

namespace Syretec.Diagnostics
{
    /// <summary>
    /// Uniform session log for the player-error-report path.
    /// Every <c>UnityEngine.Debug.Log*</c> entry from boot on is captured into a capped rolling
    /// ring, and a file mirror of the same text is rotated at launch so even a hard crash
    /// leaves <c>session-previous.log</c> for the next run to attach.
    ///
    /// Scope: text + stack traces only.
    /// </summary>
    public static class SessionLog
    {
        /// <summary>Stack traces are capped per entry so one deep exception can't dominate the buffer.</summary>
        public const int MaxStackChars = 2000;

        /// <summary>
        /// Rotated into the previous-session name at the next launch, so only one live file exists
        /// per run.
        /// </summary>
        public const string MirrorFileName = "session-live.log";
        public const string PreviousMirrorFileName = "session-previous.log";
        /// <summary>
        /// Marker kept in Logs/ once a previous-session log has been uploaded, so the
        /// same stale log isn't attached to every later report.
        /// </summary>
        public const string PreviousUploadMarkerFileName = "session-previous.uploaded";

        /// <summary>
        /// One lock guards the buffer reference, the mirror writer and the hook flag; file writes
        /// happen under it so lines from different threads never interleave.
        /// </summary>
        readonly static object Gate = new object();
        static SessionLogBuffer buffer = new SessionLogBuffer();
        static System.IO.StreamWriter mirror;
        static bool hooked;
        static DateTime startedAtUtc = DateTime.UtcNow;

        public static SessionLogBuffer Buffer
        {
            get
            {
                lock (Gate)
                {
                    return buffer;
                }
            }
        }

        /// <summary>Path of the live file mirror, or null when mirroring failed/never started.</summary>
        public static string MirrorPath { get; private set; }

        /// <summary>
        /// BeforeSceneLoad so entries logged while the first scene loads are already captured.
        /// </summary>
        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Hook()
        {
            lock (Gate)
            {
                // Unhook clears this flag on quit, which lets a later Hook register again.
                if (hooked) return; // never register twice
                hooked = true;
                startedAtUtc = DateTime.UtcNow;
            }

            // The mirror is opened before subscribing, so the first captured line has a file to go
            // to.
            StartMirror(System.IO.Path.Combine(PersistentStorage.RootPath, "Logs"));
            // The threaded callback can fire from any thread, which is why capture goes through
            // the locks.
            Application.logMessageReceivedThreaded += OnLogMessage;
            Application.quitting += Unhook;
        }

        static void Unhook()
        {
            Application.logMessageReceivedThreaded -= OnLogMessage;
            Application.quitting -= Unhook;
            lock (Gate)
            {
                hooked = false;
                StopMirror();
            }
        }

        /// <summary>
        /// Moves any previous <c>session-live.log</c> to <c>session-previous.log</c> (so a hard
        /// crash's log survives the next launch) and opens a fresh live mirror. Rotation here is
        /// the cleanup policy: Logs/ holds at most one previous + one live file.
        /// </summary>
        public static void StartMirror(string directory)
        {
            lock (Gate)
            {
                // Closing any open writer first keeps a second call from leaking the old handle or
                // fighting over the live file.
                StopMirror();
                try
                {
                    System.IO.Directory.CreateDirectory(directory);
                    var live = System.IO.Path.Combine(directory, MirrorFileName);
                    var previous = System.IO.Path.Combine(directory, PreviousMirrorFileName);
                    if (System.IO.File.Exists(live))
                    {
                        // File.Move throws when the target exists, so the old previous log is
                        // deleted first.
                        if (System.IO.File.Exists(previous)) System.IO.File.Delete(previous);
                        System.IO.File.Move(live, previous);
                        // A fresh previous log is eligible for attachment again.
                        var marker = System.IO.Path.Combine(directory, PreviousUploadMarkerFileName);
                        if (System.IO.File.Exists(marker)) System.IO.File.Delete(marker);
                    }

                    // FileShare.ReadWrite lets a report path read the live file while this writer
                    // holds it open.
                    mirror = new System.IO.StreamWriter(new System.IO.FileStream(
                        live, System.IO.FileMode.Create, System.IO.FileAccess.Write, System.IO.FileShare.ReadWrite),
                        new UTF8Encoding(false))
                    {
                        AutoFlush = true
                    };
                    // The header goes in before any entry, so the file opens the same way a report
                    // does.
                    mirror.Write(Header());
                    MirrorPath = live;
                }
                catch (Exception)
                {
                    // Mirroring is best-effort: the ring buffer still carries the session.
                    mirror = null;
                    MirrorPath = null;
                }
            }
        }

        public static void StopMirror()
        {
            lock (Gate)
            {
                // Dispose errors are swallowed because shutdown must not throw from the quit
                // callback.
                try { mirror?.Dispose(); } catch (Exception) { }
                mirror = null;
                MirrorPath = null;
            }
        }

        static void OnLogMessage(string message, string stackTrace, LogType type)
        {
            Capture(message, stackTrace, type, DateTime.UtcNow);
        }

        /// <summary>Capture path, factored out of the Unity callback so tests can drive it deterministically.</summary>
        public static void Capture(string message, string stackTrace, LogType type, DateTime utcNow)
        {
            string line = Format(message, stackTrace, type, utcNow);
            // The ring gets the line even when the mirror is down, so the report survives file
            // errors.
            Buffer.Append(line);

            lock (Gate)
            {
                if (mirror == null) return;
                // A failed write drops the mirror for the rest of the session rather than retrying
                // on every entry.
                try { mirror.WriteLine(line); }
                catch (Exception) { mirror = null; MirrorPath = null; }
            }
        }

        public static string Format(string message, string stackTrace, LogType type, DateTime utcNow)
        {
            // 64 extra characters leave room for the timestamp and type prefix before any stack
            // trace.
            var sb = new StringBuilder(64 + (message?.Length ?? 0));
            sb.Append('[').Append(utcNow.ToString("HH:mm:ss.fff")).Append("] ")
              .Append(type).Append(": ").Append(message ?? string.Empty);

            // Only Error/Exception/Assert entries carry their stack trace.
            if ((type == LogType.Error || type == LogType.Exception || type == LogType.Assert)
                && !string.IsNullOrEmpty(stackTrace))
            {
                // Unity stack traces end in newlines; trimming keeps the entry from leaving a
                // blank line in the output.
                var st = stackTrace.TrimEnd('\n', '\r');
                // For example, a 5000-char trace keeps its first 2000 characters plus an ellipsis,
                // so the throwing frames stay.
                if (st.Length > MaxStackChars) st = st.Substring(0, MaxStackChars) + "…";
                sb.Append('\n').Append(st);
            }

            return sb.ToString();
        }

        /// <summary>Version/device header every report opens with.</summary>
        public static string Header()
        {
            var sb = new StringBuilder(256);
            sb.Append(Application.productName).Append(' ').Append(Application.version)
              .Append(" — ").Append(Application.platform).Append(" — ").Append(PlatformCapabilities.Current.Name).Append('\n');
            sb.Append("Device: ").Append(SystemInfo.deviceModel)
              .Append(" — OS: ").Append(SystemInfo.operatingSystem)
              .Append(" — Unity ").Append(Application.unityVersion).Append('\n');
            // The start time is set by Hook; an export later in the session shows both times so
            // the length of the session is visible.
            sb.Append("Session started ").Append(startedAtUtc.ToString("yyyy-MM-dd HH:mm:ss"))
              .Append(" UTC; exported ").Append(DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss")).Append(" UTC\n");
            sb.Append(new string('-', 72)).Append('\n');
            return sb.ToString();
        }

        public static string Report() => Header() + Buffer.Render();

        public static string Tail(int maxChars) => Buffer.Tail(maxChars);

        /// <summary>Writes the current buffer to a timestamped file under Logs/ and returns its path.</summary>
        public static string SaveToFile()
        {
            var dir = System.IO.Path.Combine(PersistentStorage.RootPath, "Logs");
            System.IO.Directory.CreateDirectory(dir);
            // Local time, down to the second, in the file name; two saves in the same second write
            // to the same path.
            var path = System.IO.Path.Combine(dir, $"session_{DateTime.Now:yyyyMMdd_HHmmss}.log");
            System.IO.File.WriteAllText(path, Report());
            return path;
        }

        /// <summary>Test hook: swap the shared ring so capture tests don't depend on ordering.</summary>
        public static void SetBufferForTests(SessionLogBuffer replacement)
        {
            lock (Gate)
            {
                // Null resets to a fresh default-capacity ring, so Buffer never returns null.
                buffer = replacement ?? new SessionLogBuffer();
            }
        }
    }
}
