using System;
using System.Threading.Tasks;
using MelsaVik.FirebaseRest;
using UnityEngine;

namespace Syretec.Diagnostics
{
    /// <summary>
    /// Uploads the previous run's session log at the start of the new one, fire-and-forget, for
    /// flavors whose build produces them. The launch never waits on this.
    /// </summary>
    public static class DiagnosticAutoUpload
    {
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Kick()
        {
            // Editor runs and non-TV platforms return before anything touches the logs directory,
            // so no PendingUploads folder is created there.
            if (!ShouldRun(BuildFlavors.HasDiagnostics, Application.isEditor, PlatformCapabilities.Current.IsTelevision)) return;
            // Fire-and-forget. The returned task is unobserved on purpose: failures are reported
            // inside RunAsync as warnings.
            RunAsync(System.IO.Path.Combine(PersistentStorage.RootPath, "Logs"), new DiagnosticLogUploader());
        }

        /// <summary>
        /// Diagnostics flavors on television platforms only, and never the editor.
        /// </summary>
        public static bool ShouldRun(bool hasDiagnostics, bool isEditor, bool isTelevision)
            => hasDiagnostics && !isEditor && isTelevision;

        /// <summary>
        /// Whether last run's log still needs uploading: it exists and no marker says it was
        /// uploaded.
        /// </summary>
        public static bool NeedsUpload(bool previousLogExists, bool markerExists)
            => previousLogExists && !markerExists;

        /// <summary>
        /// Parks the previous session log as one PendingUploads entry the instant it exists,
        /// then uploads whatever is parked, oldest first, marking each success and deleting each
        /// ticket. Returns the last code, or null when nothing was uploaded or an upload failed.
        /// </summary>
        public static async Task<string> RunAsync(string logsDirectory, IDiagnosticLogUploader uploader)
        {
            // Fixed names: a single previous log and a single marker per logs directory, shared by
            // every ticket uploaded in this run.
            string previousLog = System.IO.Path.Combine(logsDirectory, "session-previous.log");
            string marker = System.IO.Path.Combine(logsDirectory, "session-previous.uploaded");
            string pendingDirectory = System.IO.Path.Combine(logsDirectory, "PendingUploads");
            try
            {
                if (NeedsUpload(System.IO.File.Exists(previousLog), System.IO.File.Exists(marker)))
                {
                    System.IO.Directory.CreateDirectory(pendingDirectory);
                    // Zero-padded ticks + a Guid: lexicographic = chronological, collision-free.
                    string ticket = System.IO.Path.Combine(pendingDirectory,
                        string.Format("{0:D19}-{1:N}.log", DateTime.UtcNow.Ticks, Guid.NewGuid()));
                    // The move takes the log out of the way of the next session's rotation; once
                    // parked, a failed upload leaves the ticket in place to be retried at a later
                    // launch.
                    System.IO.File.Move(previousLog, ticket);
                }

                // No pending directory means nothing was ever parked, so there is nothing to
                // upload and no code to return.
                if (!System.IO.Directory.Exists(pendingDirectory)) return null;
                string[] tickets = System.IO.Directory.GetFiles(pendingDirectory, "*.log");
                // Ordinal sort over the zero-padded tick prefix gives oldest first; a
                // culture-aware comparer could reorder the digits and hyphens.
                Array.Sort(tickets, StringComparer.Ordinal);

                string lastCode = null;
                foreach (string pending in tickets)
                {
                    string body = System.IO.File.ReadAllText(pending);
                    // Uploads run one at a time; any exception leaves this ticket and every later
                    // one on disk and skips to the catch, so the method returns null even if
                    // earlier tickets succeeded.
                    string code = await uploader.UploadAsync("Previous session log (uploaded automatically at the next launch)\n", body);
                    // Marker first: if the app dies between the two, the worst case is one ticket
                    // uploaded again, never an uploaded log left unmarked.
                    System.IO.File.WriteAllText(marker, code);
                    // Deleted only after the marker is written, so a crash here repeats an upload
                    // rather than losing one.
                    System.IO.File.Delete(pending);
                    Debug.Log("[Diagnostics] previous session log uploaded as " + code + " (make fetch-log CODE=" + code + ")");
                    lastCode = code;
                }

                return lastCode;
            }
            catch (Exception exception)
            {
                // Only the message is logged, not the stack; the method never throws, so the
                // unobserved task in Kick cannot fault.
                Debug.LogWarning("[Diagnostics] previous session log upload failed, will retry at the next launch: " + exception.Message);
                return null;
            }
        }
    }
}
