using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace MelsaVik.FirebaseRest
{
    /// <summary>
    /// Per-path serial, last-write-wins queue that every game write goes
    /// through. Nodes on the same path run one at a time in submission
    /// order; a newer node whose <see cref="WriteFootprint"/> covers an
    /// older queued one silently completes the older one before it ever
    /// reaches the network.
    /// </summary>
    public sealed class PathKeyedWriteQueue
    {
        private readonly Action<Exception> onWriteError;
        private readonly object gate = new();

        // Insertion order = submission order. A node runs only when no
        // earlier node overlaps its path.
        private readonly List<WriteNode> active = new();
        private long nextSeq;

        public PathKeyedWriteQueue(Action<Exception> onWriteError)
        {
            this.onWriteError = onWriteError ?? throw new ArgumentNullException(nameof(onWriteError));
        }

        /// <summary>Distinct lanes with at least one unfinished node (a write in flight counts).</summary>
        public int ActiveLaneCount
        {
            get
            {
                lock (gate)
                {
                    HashSet<string> paths = new();
                    foreach (WriteNode node in active) paths.Add(node.Path);
                    return paths.Count;
                }
            }
        }

        /// <summary>Superseded-able nodes still waiting for their turn on this exact path.</summary>
        public int PendingCount(string pathKey)
        {
            string path = Normalize(pathKey);
            lock (gate)
            {
                int count = 0;
                foreach (WriteNode node in active)
                    if (!node.Started && node.Path == path) count++;
                return count;
            }
        }

        /// <summary>
        /// Queues a write. The caller awaits the result; the queue drops an
        /// older unstarted node only when <paramref name="footprint"/> covers it.
        /// </summary>
        public Task Enqueue(string pathKey, WriteFootprint footprint,
            Func<Func<bool>, Task> write)
        {
            if (pathKey == null) throw new ArgumentNullException(nameof(pathKey));
            if (write == null) throw new ArgumentNullException(nameof(write));

            // A null footprint is treated as cover-all, so it supersedes every unstarted node on
            // its path and below.
            footprint = footprint ?? WriteFootprint.CoversAll;
            WriteNode node = new(Normalize(pathKey), footprint, write);
            List<WriteNode> superseded = null;

            lock (gate)
            {
                // Seq is assigned under the lock, so sequence order matches the order nodes enter
                // the active list.
                node.Seq = nextSeq++;

                // Anything queued and unstarted that this write covers dies
                // silently: same path with a covering footprint, OR an
                // ancestor path with a cover-all footprint.
                for (int i = active.Count - 1; i >= 0; i--)
                {
                    WriteNode queued = active[i];
                    // A started node is never removed here; it can only learn it was superseded
                    // through the callback passed to its write.
                    if (queued.Started || !Covers(node, queued)) continue;
                    (superseded ??= new List<WriteNode>()).Add(queued);
                    active.RemoveAt(i);
                }

                active.Add(node);
            }

            // Superseded callers are completed outside the lock, and their continuations run
            // asynchronously, so no awaiting code runs while the gate is held.
            if (superseded != null)
                foreach (WriteNode gone in superseded)
                    gone.Caller.TrySetResult(null);

            // This may start the new node at once when nothing earlier overlaps its path.
            StartReadyNodes();
            return node.Caller.Task;
        }

        private void StartReadyNodes()
        {
            List<WriteNode> toRun = null;
            lock (gate)
            {
                foreach (WriteNode node in active)
                {
                    // A node waits while any earlier node on an ancestor, descendant or equal path
                    // is unfinished, started or not.
                    if (node.Started || HasEarlierOverlappingLocked(node)) continue;
                    node.Started = true;
                    (toRun ??= new List<WriteNode>()).Add(node);
                }
            }

            if (toRun != null)
                foreach (WriteNode node in toRun)
                    _ = RunNodeAsync(node);
        }

        private async Task RunNodeAsync(WriteNode node)
        {
            Exception failure = null;
            try
            {
                // The write gets a probe it can call mid-flight to learn whether a later node now
                // covers it and its result no longer matters.
                await node.Write(() => RunningSuperseded(node));
            }
            catch (Exception ex)
            {
                failure = ex;
            }

            // The node is removed before its caller is completed, so a caller that re-enqueues
            // sees the lane free.
            lock (gate) active.Remove(node);
            if (failure != null)
            {
                // The error callback must not stop the caller from seeing the failure, so its own
                // exceptions are swallowed.
                try { onWriteError(failure); } catch { }
                node.Caller.TrySetException(failure);
                ObserveFault(node.Caller.Task);
            }
            else
            {
                node.Caller.TrySetResult(null);
            }
            // Finishing a node can unblock later nodes on overlapping paths.
            StartReadyNodes();
        }

        /// <summary>True if a node queued after <paramref name="running"/> covers it.</summary>
        private bool RunningSuperseded(WriteNode running)
        {
            lock (gate)
            {
                foreach (WriteNode node in active)
                    if (!ReferenceEquals(node, running) && node.Seq > running.Seq &&
                        Covers(node, running))
                        return true;
                return false;
            }
        }

        /// <summary>
        /// True when some node submitted before <paramref name="node"/> sits on
        /// the same path or an ancestor/descendant — it must run first.
        /// </summary>
        private bool HasEarlierOverlappingLocked(WriteNode node)
        {
            foreach (WriteNode other in active)
                if (!ReferenceEquals(other, node) && other.Seq < node.Seq &&
                    FirebaseTreeCache.PathsOverlap(other.Path, node.Path))
                    return true;
            return false;
        }

        /// <summary>
        /// Same path with a footprint that covers the older one, or an ancestor
        /// path written with a cover-all footprint.
        /// </summary>
        private static bool Covers(WriteNode newer, WriteNode older)
        {
            // On an equal path a keyed footprint can supersede, but a different path needs a
            // cover-all ancestor write.
            if (newer.Path == older.Path)
                return newer.Footprint.Covers(older.Footprint);

            return FirebaseTreeCache.IsAncestorOrEqual(newer.Path, older.Path) &&
                   newer.Footprint.IsCoversAll;
        }

        /// <summary>Both outcomes are owned here — no unobserved-task noise.</summary>
        private static void ObserveFault(Task task)
        {
            // Reading Exception marks the fault as observed when no caller awaits the task.
            task.ContinueWith(
                t => _ = t.Exception,
                System.Threading.CancellationToken.None,
                TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions.ExecuteSynchronously,
                TaskScheduler.Default);
        }

        /// <summary>
        /// Trailing slashes are trimmed so "a/b/" and "a/b" share a lane; null becomes the root
        /// lane.
        /// </summary>
        private static string Normalize(string path) => path == null ? string.Empty : path.TrimEnd('/');

        private sealed class WriteNode
        {
            public readonly string Path;
            public readonly WriteFootprint Footprint;
            public readonly Func<Func<bool>, Task> Write;
            public readonly TaskCompletionSource<object> Caller =
                new(TaskCreationOptions.RunContinuationsAsynchronously);
            public long Seq;
            public bool Started;

            public WriteNode(string path, WriteFootprint footprint, Func<Func<bool>, Task> write)
            {
                Path = path;
                Footprint = footprint;
                Write = write;
            }
        }
    }
}
