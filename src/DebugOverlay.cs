/*
 * Collects Unity log messages into a capped in-memory list and draws them as a full-screen IMGUI
 * overlay that a key toggles. Messages logged on the main thread arrive through logMessageReceived
 * and go straight into the list. Messages from other threads are queued under a lock, and Update
 * moves them into the list on a later frame. OnGUI and the copy action both read the list through
 * EnumerateVisible, which applies the type toggles and the search text; saving writes every entry
 * regardless of filters. A static instance field keeps one live overlay, and the component removes
 * itself when BuildFlavors.HasDiagnostics is false.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using UnityEngine;
using Debug = UnityEngine.Debug;
using Syretec;

/// <summary>
/// On-device debug console that captures Debug.Log/Warning/Error and shows them in a toggleable overlay.
/// </summary>
public class DebugOverlay : MonoBehaviour
{
    [Header("Toggle Keys")]
    public KeyCode toggleKey = KeyCode.BackQuote; // ~ on most keyboards
    public KeyCode altToggleKey = KeyCode.F9;

    [Header("Behavior")]
    public bool startOpenInEditor = true;
    public bool dontDestroyOnLoad = true;
    /// <summary>
    /// Upper bound on _entries; once it is exceeded, the oldest entries are dropped first.
    /// </summary>
    [Range(100, 10000)] public int maxEntries = 2000;
    public float fontSize = 13f;

    /// <summary>
    /// The timestamp is taken when the entry is built, so an entry from a worker thread keeps the
    /// time it was logged rather than the time Update drained it.
    /// </summary>
    struct LogEntry
    {
        public readonly string time;
        public readonly string message;
        public readonly string stack;
        public readonly LogType type;
        public LogEntry(string msg, string st, LogType t)
        {
            time    = DateTime.Now.ToString("HH:mm:ss.fff");
            message = msg;
            stack   = st;
            type    = t;
        }
    }

    private readonly List<LogEntry> _entries = new List<LogEntry>(1024);
    /// <summary>
    /// Shared between logging threads and the main thread; every Enqueue and Dequeue on it happens
    /// inside lock(_threadedQueue).
    /// </summary>
    private readonly Queue<LogEntry> _threadedQueue = new Queue<LogEntry>(256);
    private Vector2 _scroll;
    private bool _autoScroll = true;
    private bool _showLog = true, _showWarn = true, _showErr = true;
    private string _search = "";
    private bool _open;
    private bool _pause;
    private static DebugOverlay _instance;
    private string _status;
    /// <summary>
    /// Compared against Time.unscaledTime, so status text still expires while Time.timeScale is
    /// zero.
    /// </summary>
    private float _statusUntil;
    /// <summary>
    /// Captured in Awake so HandleLogThreaded can skip calls that arrive on the main thread.
    /// </summary>
    private int _mainThreadId;

#region Unity lifecycle
    void Awake()
    {
        // Destroy(this) removes only this component and leaves the GameObject; returning here
        // means no log handlers are ever registered.
        if (!BuildFlavors.HasDiagnostics)
        {
            Destroy(this);
            return;
        }

        // A second overlay destroys its whole GameObject before subscribing, so its OnDestroy has
        // nothing to undo.
        if (_instance != null && _instance != this)
        {
            Destroy(gameObject);
            return;
        }
        _instance = this;

        if (dontDestroyOnLoad)
        {
            DontDestroyOnLoad(gameObject);
        }
        // Outside the editor the overlay always starts closed.
        _open = Application.isEditor && startOpenInEditor;

        _mainThreadId = Thread.CurrentThread.ManagedThreadId;
        Application.logMessageReceived += HandleLogMain;
        Application.logMessageReceivedThreaded += HandleLogThreaded;
    }

    void OnDestroy()
    {
        // Only the registered instance unsubscribes and clears the static slot, so destroying a
        // rejected duplicate leaves the live overlay working.
        if (_instance == this)
        {
            Application.logMessageReceived -= HandleLogMain;
            Application.logMessageReceivedThreaded -= HandleLogThreaded;
            _instance = null;
        }
    }

    void Update()
    {
        // Move any threaded logs into the main buffer
        if (_threadedQueue.Count > 0)
        {
            // The Count check outside the lock is only a cheap pre-check. A message added after it
            // is picked up on the next frame, and Enqueue still drops drained entries while
            // paused.
            lock (_threadedQueue)
            {
                while (_threadedQueue.Count > 0)
                {
                    Enqueue(_threadedQueue.Dequeue());
                }
            }
        }

        if (Input.GetKeyDown(toggleKey) || Input.GetKeyDown(altToggleKey))
        {
            _open = !_open;
        }

        // Optional keyboard helpers when overlay is open
        if (_open && Input.GetKeyDown(KeyCode.Escape))
        {
            _open = false;
        }

        // Ctrl+L = Clear, Ctrl+S = Save, Ctrl+C = Copy
        if (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl))
        {
            if (Input.GetKeyDown(KeyCode.L)) Clear();
            if (Input.GetKeyDown(KeyCode.S)) SaveToFile();
            if (Input.GetKeyDown(KeyCode.C)) CopyVisibleToClipboard();
        }
    }

    void OnGUI()
    {
        if (!_open)
        {
            return;
        }

        // Base font size
        int oldFont = GUI.skin.label.fontSize;
        // The label skin is global, so the previous size is restored at the end of OnGUI.
        GUI.skin.label.fontSize = Mathf.RoundToInt(fontSize);

        int w = Screen.width, h = Screen.height;

        // Dark background
        var prev = GUI.color;
        GUI.color = new Color(0, 0, 0, 0.65f);
        GUI.DrawTexture(new Rect(0, 0, w, h), Texture2D.whiteTexture);
        GUI.color = prev;

        GUILayout.BeginArea(new Rect(10, 10, w - 20, h - 20), GUI.skin.box);
        GUILayout.BeginHorizontal();

        GUILayout.Label("Debug Log", GUILayout.Width(100));
        GUILayout.Space(10);

        _showLog  = GUILayout.Toggle(_showLog,  "Log",  GUILayout.Width(60));
        _showWarn = GUILayout.Toggle(_showWarn, "Warn", GUILayout.Width(60));
        _showErr  = GUILayout.Toggle(_showErr,  "Error",GUILayout.Width(70));

        GUILayout.Space(10);
        GUILayout.Label("Search:", GUILayout.Width(55));
        _search = GUILayout.TextField(_search ?? "", GUILayout.MinWidth(140), GUILayout.ExpandWidth(true));

        _autoScroll = GUILayout.Toggle(_autoScroll, "Auto", GUILayout.Width(60));
        _pause      = GUILayout.Toggle(_pause,      "Pause",GUILayout.Width(70));

        if (GUILayout.Button("Clear", GUILayout.Width(70))) Clear();
        if (GUILayout.Button("Copy",  GUILayout.Width(70))) CopyVisibleToClipboard();
        if (GUILayout.Button("Save",  GUILayout.Width(70))) SaveToFile();

        GUILayout.Space(10);
        if (GUILayout.Button("✕ Close", GUILayout.Width(90))) _open = false;

        GUILayout.EndHorizontal();
        GUILayout.Space(6);

        _scroll = GUILayout.BeginScrollView(_scroll, GUI.skin.box, GUILayout.ExpandHeight(true));

        foreach (var e in EnumerateVisible())
        {
            var prevColor = GUI.contentColor;

            switch (e.type)
            {
                case LogType.Warning:
                    GUI.contentColor = new Color(0.95f, 0.80f, 0.30f);
                    break;
                case LogType.Error:
                case LogType.Exception:
                case LogType.Assert:
                    GUI.contentColor = new Color(1f, 0.45f, 0.45f);
                    break;
                default:
                    GUI.contentColor = Color.white;
                    break;
            }

            GUILayout.Label($"[{e.time}] {e.type}: {e.message}");

            // Show stack for warnings/errors/exceptions only (exclude regular logs)
            if (!string.IsNullOrEmpty(e.stack) && e.type != LogType.Log)
            {
                GUI.contentColor = new Color(0.8f, 0.8f, 0.8f);
                GUILayout.Label(e.stack);
            }

            GUI.contentColor = prevColor;
        }

        // Pinning only during Repaint keeps the scroll view at the bottom without fighting user
        // drags in layout or input events; Enqueue sets the same value.
        if (_autoScroll && Event.current.type == EventType.Repaint)
        {
            _scroll.y = float.MaxValue; // pin to bottom when auto-scrolling
        }
        GUILayout.EndScrollView();

        GUILayout.BeginHorizontal();
        // Max guards against a zero delta. For example, a smoothDeltaTime of 0.02 shows 50 FPS.
        // CountVisible scans the whole list again on each OnGUI pass.
        GUILayout.Label($"Shown: {CountVisible()} / Total: {_entries.Count}  |  FPS: {Mathf.RoundToInt(1f / Mathf.Max(Time.smoothDeltaTime, 0.0001f))}");
        if (!string.IsNullOrEmpty(_status) && Time.unscaledTime < _statusUntil)
        {
            GUILayout.FlexibleSpace();
            GUILayout.Label(_status);
        }
        GUILayout.EndHorizontal();

        GUILayout.EndArea();

        GUI.skin.label.fontSize = oldFont;
    }
#endregion

#region Log plumbing
    private void HandleLogMain(string condition, string stackTrace, LogType type)
    {
        Enqueue(new LogEntry(condition, stackTrace, type));
    }

    private void HandleLogThreaded(string condition, string stackTrace, LogType type)
    {
        // Main-thread logs already arrive through HandleLogMain.
        if (Thread.CurrentThread.ManagedThreadId == _mainThreadId) return;

        // Called off the main thread; marshal to our queue.
        lock (_threadedQueue)
        {
            _threadedQueue.Enqueue(new LogEntry(condition, stackTrace, type));
        }
    }

    private void Enqueue(LogEntry e)
    {
        // While paused, entries are discarded rather than buffered.
        if (_pause) return;

        _entries.Add(e);
        if (_entries.Count > maxEntries)
        {
            // The trim removes every entry above the cap in one call. For example, if maxEntries
            // is lowered to 100 while 2000 entries are stored, the next add removes the oldest
            // 1901.
            _entries.RemoveRange(0, _entries.Count - maxEntries);
        }
        if (_autoScroll) _scroll.y = float.MaxValue;
    }

    private IEnumerable<LogEntry> EnumerateVisible()
    {
        // The search text is trimmed, so a search of only spaces shows every entry that passes the
        // type filters.
        var filter = _search?.Trim();
        bool hasFilter = !string.IsNullOrEmpty(filter);

        for (int i = 0; i < _entries.Count; i++)
        {
            var e = _entries[i];

            // Type filters
            if (e.type == LogType.Log     && !_showLog)  continue;
            if (e.type == LogType.Warning && !_showWarn) continue;
            // Together with the two lines above, these checks cover all five LogType values.
            if ((e.type == LogType.Error || e.type == LogType.Exception || e.type == LogType.Assert) && !_showErr) continue;

            // Search filter
            if (hasFilter)
            {
                // When message or stack is null, the lifted comparison null >= 0 is false, so that
                // field never matches.
                bool match =
                    (e.message?.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0) ||
                    (e.stack?.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0);
                if (!match) continue;
            }

            yield return e;
        }
    }

    private int CountVisible()
    {
        int c = 0;
        // Counting runs the same filters as drawing, so the count always matches the rows shown.
        foreach (var _ in EnumerateVisible()) c++;
        return c;
    }
#endregion

#region Actions
    /// <summary>
    /// Only the main list is cleared; entries still waiting in _threadedQueue appear after the next
    /// Update.
    /// </summary>
    private void Clear()
    {
        _entries.Clear();
        Status("Cleared", 2f);
    }

    private void CopyVisibleToClipboard()
    {
        var sb = new StringBuilder(8 * 1024);
        foreach (var e in EnumerateVisible())
        {
            // Unlike the overlay, the copied text includes stack traces for plain Log entries too.
            sb.Append('[').Append(e.time).Append("] ").Append(e.type).Append(": ").AppendLine(e.message);
            if (!string.IsNullOrEmpty(e.stack))
            {
                sb.AppendLine(e.stack);
            }
        }
        GUIUtility.systemCopyBuffer = sb.ToString();
        Status("Copied", 2f);
    }

    private void SaveToFile()
    {
        try
        {
            string root = PersistentStorage.RootPath;
            string folder = System.IO.Path.Combine(root, "Logs");
            System.IO.Directory.CreateDirectory(folder);

            // The name has one-second resolution, and WriteAllText replaces an existing file, so
            // two saves within the same second leave only the later one.
            string path = System.IO.Path.Combine(folder, $"log_{DateTime.Now:yyyyMMdd_HHmmss}.txt");
            var sb = new StringBuilder(8 * 1024);
            sb.AppendLine($"{Application.productName} {Application.version} - {SystemInfo.operatingSystem}");
            sb.AppendLine($"Unity {Application.unityVersion} - {SystemInfo.deviceModel}");
            sb.AppendLine($"Saved at {DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}");
            sb.AppendLine(new string('-', 80));

            // Save everything (not only filtered) so you don’t lose context
            foreach (var e in _entries)
            {
                sb.Append('[').Append(e.time).Append("] ").Append(e.type).Append(": ").AppendLine(e.message);
                if (!string.IsNullOrEmpty(e.stack)) sb.AppendLine(e.stack);
            }

            System.IO.File.WriteAllText(path, sb.ToString());
            Status($"Saved: {path}", 2f);
        }
        catch (Exception e)
        {
            // Any exception from resolving the path, creating the folder or writing the file
            // becomes a status line shown for four seconds instead of two.
            Status($"Save failed: {e.Message}", 4f);
        }
    }
#endregion

#region Status
    private void Status(string msg, float seconds = 2f)
    {
        _status = msg;
        // Each call replaces the previous message and its expiry, so only the latest status is
        // shown.
        _statusUntil = Time.unscaledTime + seconds;
    }
#endregion
}
