/*
 * Captures Unity editor Play-mode diagnostics (rooms, function calls, AI traffic, errors and perf
 * windows) and keeps them as indented JSON files in one folder per run. The static PlaySessionLog
 * hooks Unity's log, quitting and PerfMonitor events after the first scene loads, creates a single
 * PlaySessionRecorder and forwards every event to it. The recorder holds all records in memory
 * under one lock and marks the affected file names dirty. Nothing reaches disk until the first
 * room calls BeginSession; anything recorded earlier is written then. After that, a hidden
 * PlaySessionLogFlusher rewrites dirty files about once a second and ends the session when Play
 * mode stops.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using MelsaVik.FirebaseRest;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace Syretec.Diagnostics
{
    /// <summary>
    /// Editor-only request/response diagnostics for playtests.
    ///
    /// Each logged Play-mode run gets its own dated, per-second subfolder so ordinary ordered
    /// file reads still reconstruct one run:
    /// Assets/../../RenraVo-PlayLogs/MM-dd/HH-mm-ss/{Session,RemoteAILogs,FunctionCalls,Errors,Performance}.json.
    ///
    /// The writer is intentionally independent of Unity component lifetime: coroutines
    /// and in-flight AI requests can finish after a room/session object has been torn down.
    /// </summary>
    public static class PlaySessionLog
    {
        /// <summary>
        /// Because ResolveRootDirectory climbs two levels from the Assets folder, this folder sits
        /// next to the project folder rather than inside it.
        /// </summary>
        public const string RootFolderName = "RenraVo-PlayLogs";

        /// <summary>
        /// These are the only values ModeFor produces; NoteCampaignRunStarted may later overwrite a
        /// room's Party with Campaign.
        /// </summary>
        public const string PartyMode = "Party";
        public const string CampaignMode = "Campaign";

        /// <summary>
        /// The lock guards only the hooked flag, so Hook and Unhook each run their body once per
        /// state change; the recorder field is read without it, which is why callers copy it to a
        /// local first.
        /// </summary>
        private static readonly object Gate = new object();
        /// <summary>
        /// Null in player builds and before Hook runs; every public entry point below does nothing
        /// while it is null.
        /// </summary>
        private static PlaySessionRecorder recorder;
        private static string rootDirectory;
        /// <summary>
        /// Taken when Play mode is hooked, not when the first room starts, so the folder name
        /// reflects the start of the run even if the first room begins minutes later.
        /// </summary>
        private static DateTime playStartedAt;
        private static bool hooked;

        public static bool IsEnabled => recorder != null;

        public static PlaySessionRecorder Recorder => recorder;

        /// <summary>The date-organized root folder for this Unity project. Null outside editor hook.</summary>
        public static string RootDirectory => rootDirectory;

        /// <summary>The concrete folder for the current in-memory session, possibly not created yet.</summary>
        public static string SessionDirectory => recorder?.Directory;

        /// <summary>
        /// SubsystemRegistration runs before the AfterSceneLoad Hook, so handlers and the recorder
        /// left by a previous Play run are cleared and Hook can install fresh ones.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            Unhook();
            recorder = null;
            rootDirectory = null;
        }

        /// <summary>
        /// Captures error messages for the whole Play-mode session, including messages emitted before the
        /// first AI room begins. No file is created until the first room actually exists.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Hook()
        {
            // Outside the editor nothing is hooked and the recorder stays null, which turns all
            // logging off.
            if (!Application.isEditor) return;
            // The check-and-set happens under the lock so only the first caller proceeds; the rest
            // of setup runs outside it.
            lock (Gate)
            {
                if (hooked) return;
                hooked = true;
            }

            playStartedAt = DateTime.Now;
            rootDirectory = ResolveRootDirectory(Application.dataPath);
            // The recorder is configured before being assigned to the static field, so code
            // reading the field sees it only after its environment is set.
            var created = new PlaySessionRecorder();
            created.SetEnvironment(
                Application.version,
                Application.unityVersion,
                FunctionsBaseUrlOrNull());
            recorder = created;

            // The threaded variant can fire from any thread, which is why the recorder guards its
            // state with its own lock.
            Application.logMessageReceivedThreaded += OnLogMessage;
            Application.quitting += OnQuitting;
            PerfMonitor.WindowFlushed += OnPerfWindow;
            PerfMonitor.SummaryWritten += OnPerfSummary;

            // The host's flusher provides the periodic disk flush, and its OnDestroy ends the
            // session when Play mode stops.
            var host = new GameObject("~PlaySessionLog");
            host.AddComponent<PlaySessionLogFlusher>();
        }

        /// <summary>
        /// Removing the handlers after flipping the flag makes a second call a no-op; the host
        /// object and the recorder are left as they are.
        /// </summary>
        private static void Unhook()
        {
            lock (Gate)
            {
                if (!hooked) return;
                hooked = false;
            }
            Application.logMessageReceivedThreaded -= OnLogMessage;
            Application.quitting -= OnQuitting;
            PerfMonitor.WindowFlushed -= OnPerfWindow;
            PerfMonitor.SummaryWritten -= OnPerfSummary;
        }

        /// <summary>Records a room start; the session folder is created with the first room.</summary>
        public static void BeginRoom(
            string roomCode,
            string packId,
            bool gridFlowPack,
            bool gridRunActive)
        {
            // A local copy keeps the check and the use on the same instance even if ResetStatics
            // clears the field meanwhile.
            var current = recorder;
            if (current == null) return;

            // Only the first room opens the folder and logs its path; later rooms join the same
            // folder.
            if (!current.HasSession)
            {
                current.BeginSession(SessionFolderFor(rootDirectory, playStartedAt));
                Debug.Log($"[PlayLogs] Writing this run's logs to {current.Directory}");
            }

            // The settings are copied from GameSettings at this moment, so later setting changes
            // do not alter this stored room.
            current.AddRoom(new PlayRoomRecord
            {
                RoomCode = roomCode,
                PackId = packId,
                Mode = ModeFor(gridFlowPack, gridRunActive),
                Model = GameSettings.RemoteAIModelId,
                ContentRating = GameSettings.ContentRating.ToWireValue(),
                Locale = Language.ToCode(GameSettings.Language),
                TurnLimit = GameSettings.TurnLimit,
                PlayerLimit = GameSettings.PlayerLimit,
                EnableCombat = GameSettings.EnableCombat,
                UseAITTS = GameSettings.UseAITTS,
            });
        }

        public static void NoteCampaignRunStarted()
        {
            recorder?.NoteCampaignRunStarted();
        }

        public static void EndSession(string reason)
        {
            recorder?.EndSession(reason);
        }

        public static void FlushIfDirty()
        {
            recorder?.FlushIfDirty();
        }

        /// <summary>
        /// Returns the inner requester unchanged when logging is off or inner is null, so callers
        /// can always pass their requester through here.
        /// </summary>
        public static IWebRequester WrapRequester(IWebRequester inner)
        {
            var current = recorder;
            return current == null || inner == null ? inner : new LoggingWebRequester(inner, current);
        }

        public static void RecordFunctionCall(
            string function,
            string url,
            DateTime startedAt,
            long durationMs,
            bool ok,
            long status,
            string error,
            long requestBytes,
            long responseBytes)
        {
            var current = recorder;
            if (current == null) return;

            // Elapsed seconds are shifted back to when the call started.
            current.RecordFunctionCall(new FunctionCallRecord
            {
                Timestamp = current.FormatTimestamp(startedAt),
                ElapsedSeconds = Math.Max(0, current.ElapsedSeconds - durationMs / 1000.0),
                Function = function,
                DurationMs = durationMs,
                Ok = ok,
                Status = status,
                Error = ok ? null : error,
                RequestBytes = requestBytes,
                ResponseBytes = responseBytes,
                Url = url,
            });
        }

        public static string ModeFor(bool gridFlowPack, bool gridRunActive)
        {
            // Either flag gives Campaign; only both false gives Party.
            return gridFlowPack || gridRunActive ? CampaignMode : PartyMode;
        }

        public static string ResolveRootDirectory(string dataPath)
        {
            // Example: a data path of /work/Game/Assets resolves to /work/RenraVo-PlayLogs.
            return Path.GetFullPath(Path.Combine(dataPath, "..", "..", RootFolderName));
        }

        /// <summary>Pure path policy: MM-dd / HH-mm-ss under the playtest root.</summary>
        public static string SessionFolderFor(string root, DateTime startedAt)
        {
            // The hour uses the 24-hour clock, so a run started at 2:05:09 PM lands in a folder
            // named 14-05-09 under its month-day folder.
            return Path.Combine(
                root,
                startedAt.ToString("MM-dd"),
                startedAt.ToString("HH-mm-ss"));
        }

        /// <summary>
        /// Returns the newest session directory, preferring the latest date and then the latest run in that
        /// date.
        /// </summary>
        public static string FindLatestSessionDirectory(string root)
        {
            // Returns null for a null, empty or missing root.
            if (string.IsNullOrEmpty(root) || !Directory.Exists(root)) return null;

            // Names are zero-padded, so ordinal descending order puts the latest month-day first,
            // and within it the latest time; date folders with no runs are skipped.
            foreach (var dateDir in Directory.GetDirectories(root)
                         .OrderByDescending(Path.GetFileName, StringComparer.Ordinal))
            {
                var runs = Directory.GetDirectories(dateDir);
                if (runs.Length == 0) continue;
                return runs
                    .OrderByDescending(Path.GetFileName, StringComparer.Ordinal)
                    .First();
            }
            return null;
        }

        /// <summary>
        /// Any exception from building the config becomes null, so a missing or broken config never
        /// stops Hook.
        /// </summary>
        private static string FunctionsBaseUrlOrNull()
        {
            try
            {
                return FirebaseRestConfig.CreateDefault().FunctionsBaseUrl;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// The flusher's OnApplicationQuit sends the same reason; whichever arrives second is
        /// ignored while the session is ended.
        /// </summary>
        private static void OnQuitting()
        {
            EndSession("application quit");
        }

        /// <summary>
        /// Every log message is forwarded; the recorder keeps only errors, exceptions and asserts.
        /// </summary>
        private static void OnLogMessage(string condition, string stackTrace, LogType type)
        {
            recorder?.RecordError(type, condition, stackTrace);
        }

        /// <summary>
        /// The timestamp is when this handler runs, while WindowSeconds carries the window's own
        /// length.
        /// </summary>
        private static void OnPerfWindow(PerfMonitor.WindowReport window)
        {
            var current = recorder;
            if (current == null) return;
            current.RecordPerfWindow(new PerfWindowRecord
            {
                Timestamp = current.FormatTimestamp(current.Now),
                ElapsedSeconds = current.ElapsedSeconds,
                Index = window.Index,
                WindowSeconds = window.ElapsedSeconds,
                Frames = window.Frames,
                P50Ms = window.P50Ms,
                P95Ms = window.P95Ms,
                P99Ms = window.P99Ms,
                WorstMs = window.WorstMs,
                Hitches = window.Hitches,
                HitchPercent = window.HitchPercent,
                GcCollections = window.GcCollections,
                MainThreadMs = window.Stats.MainThreadMs,
                BusyMs = window.Stats.BusyMs,
                GpuMs = window.Stats.GpuMs,
                Verdict = window.Verdict,
                Line = window.Line,
            });
        }

        /// <summary>
        /// Each summary replaces the previous one in Performance.json.
        /// </summary>
        private static void OnPerfSummary(string summaryText, string summaryPath)
        {
            recorder?.RecordPerfSummary(summaryText, summaryPath);
        }
    }

    /// <summary>
    /// Low-frequency disk flush, with a final flush when Play mode ends (hidden host destroyed).
    /// Not a focus kill switch: AI and long TTS can legitimately be minutes apart.
    /// </summary>
    [AddComponentMenu("")]
    public sealed class PlaySessionLogFlusher : MonoBehaviour
    {
        /// <summary>
        /// Unscaled time keeps flushing going while timeScale is zero, and the interval bounds disk
        /// writes to about one attempt per second.
        /// </summary>
        public const float IntervalSeconds = 1.0f;

        /// <summary>
        /// Starts at zero, so the first Update flushes at once.
        /// </summary>
        private float nextFlushTime;

        private void Awake()
        {
            // Surviving scene loads keeps OnDestroy from ending the session on an ordinary scene
            // change.
            DontDestroyOnLoad(gameObject);
        }

        private void Update()
        {
            if (Time.unscaledTime < nextFlushTime) return;
            nextFlushTime = Time.unscaledTime + IntervalSeconds;
            PlaySessionLog.FlushIfDirty();
        }

        private void OnApplicationQuit()
        {
            // EndSession takes the first reason it receives, so a quit is recorded as an
            // application quit rather than the later play-mode end.
            PlaySessionLog.EndSession("application quit");
        }

        private void OnDestroy()
        {
            PlaySessionLog.EndSession("play mode ended");
        }
    }

    /// <summary>In-memory state for a single play session.</summary>
    public sealed class PlaySessionRecorder
    {
        public const string SessionFileName = "Session.json";
        public const string RemoteAILogsFileName = "RemoteAILogs.json";
        public const string FunctionCallsFileName = "FunctionCalls.json";
        public const string ErrorsFileName = "Errors.json";
        public const string PerformanceFileName = "Performance.json";

        /// <summary>
        /// Caps distinct entries only; repeats of the last entry are still counted after the cap is
        /// reached.
        /// </summary>
        public const int MaxErrorEntries = 1000;
        /// <summary>
        /// Stacks are cut before duplicate comparison, so traces differing only beyond this length
        /// collapse together.
        /// </summary>
        public const int MaxStackChars = 4000;
        /// <summary>
        /// After EndSession, records are still accepted for this long and written at once, so
        /// requests that finish after teardown are kept; one arriving 45 s after the end is stored,
        /// one at 61 s is dropped.
        /// </summary>
        public const double LateRecordWindowSeconds = 60.0;

        /// <summary>
        /// Wall-clock source for timestamps and the late-record window; elapsed seconds come from
        /// the stopwatch instead.
        /// </summary>
        private readonly Func<DateTime> now;
        private readonly Stopwatch clock = Stopwatch.StartNew();
        private readonly PlaySessionInfo info = new PlaySessionInfo();
        private readonly List<FunctionCallRecord> functionCalls = new List<FunctionCallRecord>();
        private readonly List<RemoteAIRecord> remoteAI = new List<RemoteAIRecord>();
        private readonly List<ErrorRecord> errors = new List<ErrorRecord>();
        private readonly PerformanceFile performance = new PerformanceFile();
        /// <summary>
        /// A set, so many records between flushes still cause one rewrite per file.
        /// </summary>
        private readonly HashSet<string> dirty = new HashSet<string>();
        private int droppedErrors;
        private string directory;
        private bool ended;
        private DateTime endedAt;
        /// <summary>
        /// Only the first failed write logs a warning; later failures stay silent for this
        /// recorder.
        /// </summary>
        private bool writeFailureReported;
        private readonly object gate = new object();

        public PlaySessionRecorder(Func<DateTime> clock = null)
        {
            // The constructor parameter shadows the stopwatch field name; without it the wall
            // clock is DateTime.Now.
            now = clock ?? (() => DateTime.Now);
        }

        public string Directory
        {
            get { lock (gate) return directory; }
        }

        /// <summary>
        /// Goes through Directory, so it takes the lock.
        /// </summary>
        public bool HasSession => Directory != null;

        public bool HasEnded
        {
            get { lock (gate) return ended; }
        }

        public DateTime Now => now();

        public double ElapsedSeconds => clock.Elapsed.TotalSeconds;

        public IReadOnlyList<FunctionCallRecord> FunctionCalls
        {
            // The list getters return array snapshots taken under the lock, so callers can
            // enumerate while other threads keep adding.
            get { lock (gate) return functionCalls.ToArray(); }
        }

        public IReadOnlyList<RemoteAIRecord> RemoteAICalls
        {
            get { lock (gate) return remoteAI.ToArray(); }
        }

        public IReadOnlyList<ErrorRecord> Errors
        {
            get { lock (gate) return errors.ToArray(); }
        }

        public PlaySessionInfo Info
        {
            get { lock (gate) return info; }
        }

        /// <summary>
        /// Marks Session.json dirty; nothing is written until a folder exists.
        /// </summary>
        public void SetEnvironment(string appVersion, string unityVersion, string functionsBaseUrl)
        {
            lock (gate)
            {
                info.AppVersion = appVersion;
                info.UnityVersion = unityVersion;
                info.FunctionsBaseUrl = functionsBaseUrl;
                dirty.Add(SessionFileName);
            }
        }

        /// <summary>Opens the exclusive session folder and writes the bootstrap files exactly once.</summary>
        public void BeginSession(string sessionDirectory)
        {
            // Null or empty throws before the lock is taken.
            if (string.IsNullOrEmpty(sessionDirectory)) throw new ArgumentException("session directory required", nameof(sessionDirectory));
            lock (gate)
            {
                // Only the first call counts, so the folder and StartedAt are fixed by it.
                if (directory != null) return;
                directory = sessionDirectory;
                info.Folder = sessionDirectory;
                info.StartedAt = FormatTimestamp(now());
                // All five files are marked so each exists from the start, even with empty lists,
                // and records gathered before the folder existed, such as early errors, are
                // written now.
                dirty.Add(SessionFileName);
                dirty.Add(RemoteAILogsFileName);
                dirty.Add(FunctionCallsFileName);
                dirty.Add(ErrorsFileName);
                dirty.Add(PerformanceFileName);
                WriteDirtyLocked();
            }
        }

        /// <summary>
        /// Null throws here, unlike the Record methods, which ignore null.
        /// </summary>
        public void AddRoom(PlayRoomRecord room)
        {
            if (room == null) throw new ArgumentNullException(nameof(room));
            lock (gate)
            {
                // A caller-supplied StartedAt is kept, while ElapsedSeconds is always overwritten
                // with recorder time.
                room.StartedAt = room.StartedAt ?? FormatTimestamp(now());
                room.ElapsedSeconds = ElapsedSeconds;
                info.Rooms.Add(room);
                // A room after a previous EndSession means the session is alive again.
                ended = false;
                // With ended false, AcceptingLocked no longer checks the late-record window and
                // writes go back to the periodic flush.
                info.EndedAt = null;
                info.EndReason = null;
                AfterRecordLocked(SessionFileName);
            }
        }

        /// <summary>
        /// Marks the latest room as a campaign and stamps when its campaign run started, once.
        /// </summary>
        public void NoteCampaignRunStarted()
        {
            lock (gate)
            {
                // With no rooms there is nothing to mark.
                if (info.Rooms.Count == 0) return;
                // Only the most recent room changes; Mode is set on every call but the start time
                // only once.
                var room = info.Rooms[info.Rooms.Count - 1];
                room.Mode = PlaySessionLog.CampaignMode;
                room.CampaignRunStartedAt = room.CampaignRunStartedAt ?? FormatTimestamp(now());
                AfterRecordLocked(SessionFileName);
            }
        }

        public void RecordFunctionCall(FunctionCallRecord record)
        {
            // Null records are ignored, and records past the late window are dropped.
            if (record == null) return;
            lock (gate)
            {
                if (!AcceptingLocked()) return;
                functionCalls.Add(record);
                AfterRecordLocked(FunctionCallsFileName);
            }
        }

        public void RecordRemoteAI(RemoteAIRecord record)
        {
            if (record == null) return;
            lock (gate)
            {
                if (!AcceptingLocked()) return;
                remoteAI.Add(record);
                AfterRecordLocked(RemoteAILogsFileName);
            }
        }

        public void RecordError(LogType type, string message, string stackTrace)
        {
            // Only these three types are kept.
            switch (type)
            {
                case LogType.Error:
                case LogType.Exception:
                case LogType.Assert:
                    break; // the signal the playtest is meant to capture
                default:
                    return; // Warning / Log would ordinarily drown out the signal
            }

            // The stamp is taken before the lock, so it reflects when the message arrived.
            var stamp = FormatTimestamp(now());
            lock (gate)
            {
                if (!AcceptingLocked()) return;

                // The dominant cost during play is one repeated exception every frame; collapse the run.
                var typeName = type.ToString();
                var stack = Truncate(stackTrace, MaxStackChars);
                // Only consecutive duplicates collapse: A, A, A becomes one entry with RepeatCount
                // 3, while A, B, A stays three entries.
                if (errors.Count > 0)
                {
                    var last = errors[errors.Count - 1];
                    if (last.Type == typeName && last.Message == message && last.StackTrace == stack)
                    {
                        last.RepeatCount++;
                        last.LastTimestamp = stamp;
                        AfterRecordLocked(ErrorsFileName);
                        return;
                    }
                }

                // Past the cap new distinct errors are only counted, and RenderErrorsLocked
                // reports the count.
                if (errors.Count >= MaxErrorEntries)
                {
                    droppedErrors++;
                    return;
                }

                errors.Add(new ErrorRecord
                {
                    Timestamp = stamp,
                    LastTimestamp = stamp,
                    ElapsedSeconds = ElapsedSeconds,
                    Type = typeName,
                    Message = message,
                    StackTrace = stack,
                });
                AfterRecordLocked(ErrorsFileName);
            }
        }

        /// <summary>One record per PerfMonitor window, so a frame-by-frame history is recoverable.</summary>
        public void RecordPerfWindow(PerfWindowRecord record)
        {
            if (record == null) return;
            lock (gate)
            {
                if (!AcceptingLocked()) return;
                performance.Windows.Add(record);
                AfterRecordLocked(PerformanceFileName);
            }
        }

        /// <summary>
        /// The summary is replaced, not appended, so only the latest one is kept.
        /// </summary>
        public void RecordPerfSummary(string text, string summaryPath)
        {
            lock (gate)
            {
                if (!AcceptingLocked()) return;
                performance.Summary = new PerfSummaryRecord
                {
                    Timestamp = FormatTimestamp(now()),
                    SummaryPath = summaryPath,
                    Text = text,
                };
                AfterRecordLocked(PerformanceFileName);
            }
        }

        /// <summary>
        /// The first call wins; a later call changes nothing until AddRoom reopens the session.
        /// </summary>
        public void EndSession(string reason)
        {
            lock (gate)
            {
                if (ended) return;
                ended = true;
                endedAt = now();
                info.EndedAt = FormatTimestamp(endedAt);
                info.EndReason = reason;
                dirty.Add(SessionFileName);
                // Written at once because the flusher may already be gone; with no folder yet (no
                // room ever started) nothing is written.
                WriteDirtyLocked();
            }
        }

        /// <summary>Periodic low-frequency flush for in-flight requests; not a focus-driven abort switch.</summary>
        public bool FlushIfDirty()
        {
            lock (gate)
            {
                if (directory == null || dirty.Count == 0) return false;
                WriteDirtyLocked();
                return true;
            }
        }

        public string FormatTimestamp(DateTime time)
        {
            // Invariant culture keeps the format stable: full date, 24-hour time with
            // milliseconds, and the offset produced by zzz.
            return time.ToString("yyyy-MM-ddTHH:mm:ss.fffzzz", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// "https://host/api/attestLogin?x=1" → "attestLogin". Drops the query and trailing slashes and
        /// returns the last path segment.
        /// </summary>
        public static string FunctionNameFromUrl(string url)
        {
            // Null or empty gives an empty string; a string with no slash is returned whole after
            // the query is cut.
            if (string.IsNullOrEmpty(url)) return string.Empty;
            var path = url;
            var query = path.IndexOf('?');
            if (query >= 0) path = path.Substring(0, query);
            path = path.TrimEnd('/');
            var slash = path.LastIndexOf('/');
            return slash < 0 ? path : path.Substring(slash + 1);
        }

        /// <summary>
        /// URL-derived infrastructure naming boundary. Unknown functions remain AI/model requests by default.
        /// </summary>
        public static bool IsRemoteAIFunction(string functionName)
        {
            // An empty name is never AI; matching is case-insensitive, so "TTSV2" counts as
            // infrastructure and any name not listed counts as AI.
            return !string.IsNullOrEmpty(functionName) && !InfrastructureFunctions.Contains(functionName);
        }

        private static readonly HashSet<string> InfrastructureFunctions =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                // AuthSession / billing / room lifecycle.
                "GenerateRoomCode", "DeleteRoom", "getCreditsByUid",
                "steamLogin", "appStoreLogin", "appAttestLogin", "uploadDiagnosticLog",
                // Text-to-speech / audio only, not model JSON.
                "ttsV2", "textToSpeechStream", "fetchTextToSpeech", "fetchTextToSpeechStream",
                // Social / linking.
                "linkTwitch", "unlinkTwitch",
            };

        /// <summary>
        /// The JSON value to store for a body: the parsed JSON token when it is JSON, otherwise a JSON-encoded
        /// string.
        /// </summary>
        public static JToken ParseJsonOrText(string text)
        {
            // Null stays null; "{\"a\":1}" becomes a JSON object, while "hello" fails to parse and
            // is stored as a JSON string.
            if (text == null) return null;
            try
            {
                return JToken.Parse(text);
            }
            catch (JsonException)
            {
                return new JValue(text);
            }
        }

        private static string Truncate(string text, int maxChars)
        {
            // Example: a 5000-character trace with a cap of 4000 becomes the first 4000 characters
            // plus an ellipsis, 4001 in all.
            if (string.IsNullOrEmpty(text) || text.Length <= maxChars) return text;
            return text.Substring(0, maxChars) + "…";
        }

        private bool AcceptingLocked()
        {
            // While live every record is accepted; after the end it depends on wall-clock seconds
            // since endedAt.
            if (!ended) return true;
            return (now() - endedAt).TotalSeconds <= LateRecordWindowSeconds;
        }

        /// <summary>
        /// While the session is live, writes wait for the flusher; once ended, the flusher may be
        /// gone, so the file is written at once.
        /// </summary>
        private void AfterRecordLocked(string fileName)
        {
            dirty.Add(fileName);
            if (directory != null && ended)
            {
                WriteDirtyLocked();
            }
        }

        /// <summary>
        /// Does nothing until BeginSession has set a folder, so records pile up in memory until
        /// then.
        /// </summary>
        private void WriteDirtyLocked()
        {
            if (directory == null || dirty.Count == 0) return;
            try
            {
                // Called on every write, so a deleted folder is recreated.
                System.IO.Directory.CreateDirectory(directory);
                foreach (var file in dirty)
                {
                    WriteAtomic(Path.Combine(directory, file), RenderLocked(file));
                }
                // Cleared only when all files succeed; after a failure every file stays dirty and
                // is retried on the next flush.
                dirty.Clear();
            }
            catch (Exception e)
            {
                // Persistence failing must never take the game (or its coroutines) down with it.
                if (!writeFailureReported)
                {
                    writeFailureReported = true;
                    Debug.LogWarning($"[PlayLogs] could not write {directory}: {e.Message}");
                }
            }
        }

        /// <summary>
        /// The full list is serialised on every write, so each file is rewritten whole and the cost
        /// grows with the session.
        /// </summary>
        private string RenderLocked(string fileName)
        {
            object payload;
            switch (fileName)
            {
                case SessionFileName: payload = info; break;
                case RemoteAILogsFileName: payload = remoteAI; break;
                case FunctionCallsFileName: payload = functionCalls; break;
                case ErrorsFileName: payload = RenderErrorsLocked(); break;
                case PerformanceFileName: payload = performance; break;
                default: throw new ArgumentOutOfRangeException(nameof(fileName), fileName, "not a play-log file");
            }
            return JsonConvert.SerializeObject(payload, Formatting.Indented);
        }

        private List<ErrorRecord> RenderErrorsLocked()
        {
            // With no drops the live list is serialised directly, which is fine because the caller
            // holds the lock.
            if (droppedErrors == 0) return errors;
            var output = new List<ErrorRecord>(errors);
            // The marker exists only in this copy and is never stored; example: 25 dropped errors
            // add an entry reading "25 further error(s) were not kept (cap 1000)" with RepeatCount
            // 25.
            output.Add(new ErrorRecord
            {
                Type = "Truncated",
                Message = $"{droppedErrors} further error(s) were not kept (cap {MaxErrorEntries})",
                RepeatCount = droppedErrors,
            });
            return output;
        }

        private static void WriteAtomic(string path, string contents)
        {
            // If writing the temporary file fails, the target keeps its previous contents; after
            // the copy the temporary file is removed.
            var temporary = path + ".tmp";
            File.WriteAllText(temporary, contents);
            File.Copy(temporary, path, overwrite: true);
            File.Delete(temporary);
        }
    }

    /// <summary>
    /// Session.json shape; EndedAt and EndReason are null while the session is live and are cleared
    /// again by AddRoom.
    /// </summary>
    public sealed class PlaySessionInfo
    {
        [JsonProperty("folder")]
        public string Folder;

        [JsonProperty("startedAt")]
        public string StartedAt;

        [JsonProperty("endedAt")]
        public string EndedAt;

        [JsonProperty("endReason")]
        public string EndReason;

        [JsonProperty("appVersion")]
        public string AppVersion;

        [JsonProperty("unityVersion")]
        public string UnityVersion;

        [JsonProperty("functionsBaseUrl")]
        public string FunctionsBaseUrl;

        [JsonProperty("rooms")]
        public List<PlayRoomRecord> Rooms = new List<PlayRoomRecord>();

        /// <summary>
        /// Fixed sibling file names, so a reader of Session.json can find the other files in the
        /// same folder.
        /// </summary>
        [JsonProperty("files")]
        public PlaySessionFiles Files = new PlaySessionFiles();
    }

    public sealed class PlaySessionFiles
    {
        [JsonProperty("remoteAILogs")]
        public string RemoteAILogs = PlaySessionRecorder.RemoteAILogsFileName;

        [JsonProperty("functionCalls")]
        public string FunctionCalls = PlaySessionRecorder.FunctionCallsFileName;

        [JsonProperty("errors")]
        public string Errors = PlaySessionRecorder.ErrorsFileName;

        [JsonProperty("performance")]
        public string Performance = PlaySessionRecorder.PerformanceFileName;
    }

    /// <summary>
    /// One entry per BeginRoom call; ElapsedSeconds counts from recorder creation, not from the
    /// session folder's start.
    /// </summary>
    public sealed class PlayRoomRecord
    {
        [JsonProperty("roomCode")]
        public string RoomCode;

        [JsonProperty("packId")]
        public string PackId;

        [JsonProperty("mode")]
        public string Mode;

        /// <summary>When the room was started.</summary>
        [JsonProperty("startedAt")]
        public string StartedAt;

        [JsonProperty("elapsedSeconds")]
        public double ElapsedSeconds;

        /// <summary>When the campaign run started, if this is a campaign record.</summary>
        [JsonProperty("campaignRunStartedAt")]
        public string CampaignRunStartedAt;

        [JsonProperty("model")]
        public string Model;

        [JsonProperty("contentRating")]
        public string ContentRating;

        [JsonProperty("locale")]
        public string Locale;

        [JsonProperty("turnLimit")]
        public int TurnLimit;

        [JsonProperty("playerLimit")]
        public int PlayerLimit;

        [JsonProperty("enableCombat")]
        public bool EnableCombat;

        [JsonProperty("useAITTS")]
        public bool UseAITTS;
    }

    /// <summary>
    /// Timestamp and ElapsedSeconds mark when the call started, not when it was recorded.
    /// </summary>
    public sealed class FunctionCallRecord
    {
        [JsonProperty("timestamp")]
        public string Timestamp;

        [JsonProperty("elapsedSeconds")]
        public double ElapsedSeconds;

        [JsonProperty("function")]
        public string Function;

        [JsonProperty("durationMs")]
        public long DurationMs;

        [JsonProperty("ok")]
        public bool Ok;

        [JsonProperty("status")]
        public long Status;

        [JsonProperty("error")]
        public string Error;

        [JsonProperty("requestBytes")]
        public long RequestBytes;

        [JsonProperty("responseBytes")]
        public long ResponseBytes;

        [JsonProperty("url")]
        public string Url;
    }

    /// <summary>
    /// Request and Response are tokens so JSON bodies nest as JSON rather than as escaped strings;
    /// ParseJsonOrText builds them from raw text.
    /// </summary>
    public sealed class RemoteAIRecord
    {
        [JsonProperty("timestamp")]
        public string Timestamp;

        [JsonProperty("elapsedSeconds")]
        public double ElapsedSeconds;

        [JsonProperty("function")]
        public string Function;

        [JsonProperty("durationMs")]
        public long DurationMs;

        [JsonProperty("ok")]
        public bool Ok;

        [JsonProperty("status")]
        public long Status;

        [JsonProperty("error")]
        public string Error;

        [JsonProperty("request")]
        public JToken Request;

        [JsonProperty("response")]
        public JToken Response;
    }

    /// <summary>
    /// RepeatCount starts at 1 and grows as consecutive duplicates arrive; LastTimestamp is the
    /// latest repeat. The truncation marker has no timestamps.
    /// </summary>
    public sealed class ErrorRecord
    {
        [JsonProperty("timestamp")]
        public string Timestamp;

        [JsonProperty("elapsedSeconds")]
        public double ElapsedSeconds;

        [JsonProperty("type")]
        public string Type;

        [JsonProperty("message")]
        public string Message;

        [JsonProperty("stackTrace")]
        public string StackTrace;

        [JsonProperty("lastTimestamp")]
        public string LastTimestamp;

        [JsonProperty("repeatCount")]
        public int RepeatCount = 1;
    }

    /// <summary>Performance.json: one record per PerfMonitor window plus a closing summary.</summary>
    public sealed class PerformanceFile
    {
        [JsonProperty("summary")]
        public PerfSummaryRecord Summary;

        [JsonProperty("windows")]
        public List<PerfWindowRecord> Windows = new List<PerfWindowRecord>();
    }

    /// <summary>
    /// Copies one PerfMonitor window; ElapsedSeconds is session time at receipt, while
    /// WindowSeconds is the window's own length.
    /// </summary>
    public sealed class PerfWindowRecord
    {
        [JsonProperty("timestamp")]
        public string Timestamp;

        [JsonProperty("elapsedSeconds")]
        public double ElapsedSeconds;

        [JsonProperty("index")]
        public int Index;

        [JsonProperty("windowSeconds")]
        public float WindowSeconds;

        [JsonProperty("frames")]
        public int Frames;

        [JsonProperty("p50Ms")]
        public float P50Ms;

        [JsonProperty("p95Ms")]
        public float P95Ms;

        [JsonProperty("p99Ms")]
        public float P99Ms;

        [JsonProperty("worstMs")]
        public float WorstMs;

        [JsonProperty("hitches")]
        public int Hitches;

        [JsonProperty("hitchPercent")]
        public float HitchPercent;

        [JsonProperty("gcCollections")]
        public int GcCollections;

        [JsonProperty("mainThreadMs")]
        public float MainThreadMs;

        [JsonProperty("busyMs")]
        public float BusyMs;

        [JsonProperty("gpuMs")]
        public float GpuMs;

        [JsonProperty("verdict")]
        public string Verdict;

        [JsonProperty("line")]
        public string Line;
    }

    /// <summary>
    /// Only the latest summary is kept, with the text and path passed in by PerfMonitor.
    /// </summary>
    public sealed class PerfSummaryRecord
    {
        [JsonProperty("timestamp")]
        public string Timestamp;

        [JsonProperty("summaryPath")]
        public string SummaryPath;

        [JsonProperty("text")]
        public string Text;
    }
}
