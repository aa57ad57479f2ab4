using System.Collections.Generic;
using UnityEngine;

namespace MelsaVik.FirebaseRest
{
    /// <summary>
    /// App-wide registry of open SSE streams. An idle stream cannot notice that the
    /// machine went to sleep, so the app watches the wall clock and application pause
    /// and asks every stream living in it to drop and reopen through the normal
    /// failure path.
    /// </summary>
    public static class SseStreamLifecycle
    {
        private static readonly object Gate = new();
        private static readonly HashSet<FirebaseStreamClient> Active = new();

        internal static void Register(FirebaseStreamClient client)
        {
            lock (Gate) Active.Add(client);
        }

        internal static void Unregister(FirebaseStreamClient client)
        {
            lock (Gate) Active.Remove(client);
        }

        public static int ActiveCount
        {
            get { lock (Gate) return Active.Count; }
        }

        /// <summary>
        /// Asks every open stream to drop its connection and reopen through the normal
        /// connect path (see <see cref="FirebaseStreamClient.RequestReconnect"/>). Safe to
        /// call speculatively: a stream whose connection is still alive pays one
        /// reconnect round-trip.
        /// </summary>
        public static void ForceReconnectAll(string reason)
        {
            FirebaseStreamClient[] snapshot;
            lock (Gate)
            {
                // Returns before logging when no streams are open.
                if (Active.Count == 0) return;
                snapshot = new FirebaseStreamClient[Active.Count];
                // Reconnect requests run on a copy, so streams can unregister during the loop
                // without changing the set under enumeration.
                Active.CopyTo(snapshot);
            }

            GameLogger.LogWarning("SSE", $"forcing reconnect of {snapshot.Length} stream(s): {reason}");
            foreach (FirebaseStreamClient stream in snapshot)
                stream.RequestReconnect();
        }
    }

    /// <summary>
    /// Detects lifecycle discontinuities a read-idle timeout cannot see:
    /// - application pause/resume;
    /// - a wall-clock jump between frames (OS sleep/hibernate, debugger breakpoint,
    ///   long main-thread stall). A jump that exceeds the clock jump threshold means every open
    ///   SSE body is suspect.
    /// </summary>
    public sealed class SseLifecycleMonitor : MonoBehaviour
    {
        private const double LongPauseSeconds = 5d;
        private const double ClockJumpSeconds = 10d;

        private System.DateTime lastUpdateUtc;
        private System.DateTime pausedAtUtc;

        /// <summary>
        /// Runs once after the first scene loads; DontDestroyOnLoad keeps the monitor alive across
        /// scene changes.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Install()
        {
            GameObject host = new GameObject("SseLifecycleMonitor");
            Object.DontDestroyOnLoad(host);
            host.AddComponent<SseLifecycleMonitor>();
        }

        private void OnEnable()
        {
            lastUpdateUtc = System.DateTime.UtcNow;
        }

        private void Update()
        {
            System.DateTime now = System.DateTime.UtcNow;
            double elapsed = (now - lastUpdateUtc).TotalSeconds;
            // Frame gaps measure wall time, so a gap of more than 10s, for example waking from
            // sleep, forces a reconnect of all streams.
            if (elapsed > ClockJumpSeconds)
            {
                SseStreamLifecycle.ForceReconnectAll(
                    $"wall clock jumped {elapsed:F0}s (system sleep or app freeze)");
            }
            lastUpdateUtc = now;
        }

        private void OnApplicationPause(bool paused)
        {
            if (paused)
            {
                pausedAtUtc = System.DateTime.UtcNow;
                return;
            }

            // A resume with no recorded pause is ignored.
            if (pausedAtUtc == default) return;
            double pausedFor = (System.DateTime.UtcNow - pausedAtUtc).TotalSeconds;
            pausedAtUtc = default;
            // The clock baseline is reset so the next Update does not count the pause a second
            // time as a clock jump.
            lastUpdateUtc = System.DateTime.UtcNow;

            // Pauses of 5s or less keep the streams; longer ones reconnect them.
            if (pausedFor > LongPauseSeconds)
                SseStreamLifecycle.ForceReconnectAll($"resumed after {pausedFor:F0}s pause");
        }
    }
}
