using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Newtonsoft.Json;
using UnityEngine;

namespace Syretec.Dungeon.Save
{
    /// <summary>
    /// Filesystem-backed <see cref="ISaveStorage"/>. Layout under the root:
    ///   DlcSaves/&lt;gamePackId&gt;/_index.json
    ///   DlcSaves/&lt;gamePackId&gt;/&lt;slotId&gt;.json
    /// Slot files use the atomic-write pattern (temp + swap) so a crashed
    /// save never leaves a half-applied file behind. The index is rebuilt
    /// from disk when missing or malformed — see ListSlots.
    ///
    /// Threading: writes (Write/Delete/DeleteAll) are queued to a single
    /// background writer thread so the game thread doesn't block on disk
    /// I/O. Reads (Read/ListSlots) run synchronously after draining the
    /// queue. Callers can also call <see cref="Flush"/> to wait for the
    /// queue to drain.
    /// </summary>
    public class FileSaveStorage : ISaveStorage
    {
        private const string DlcRootFolder = "DlcSaves";
        private const string IndexFileName = "_index.json";

        private readonly string root;

        private System.Threading.Thread writerThread;
        private readonly object writeLock = new object();
        private readonly Queue<Action> writeQueue = new Queue<Action>();
        /// <summary>
        /// Volatile so the writer thread sees a dispose set on another thread without taking the
        /// lock.
        /// </summary>
        private volatile bool disposed;
        // Counts dequeued delegates that are still running. Flush waits on this
        // counter so "queue drained" is not taken as "disk work complete" before
        // the active item ends.
        private int inFlightWrites;

        /// <summary>
        /// Test seam: when non-null, <see cref="RunQueuedWork"/> wraps every
        /// queued delegate through this projection before invoking it, e.g.
        /// to insert a synthetic delay. Declared <c>internal</c> to keep it
        /// out of the public API.
        /// </summary>
        internal static Func<Action, Action> TestWorkWrapper;

        /// <summary>
        /// Only the root is checked; pack and slot ids go into Path.Combine as they are.
        /// </summary>
        public FileSaveStorage(string root)
        {
            if (string.IsNullOrEmpty(root)) throw new ArgumentException("root required", nameof(root));
            this.root = root;
        }

        public IReadOnlyList<DlcSaveMetadata> ListSlots(string gamePackId)
        {
            // Drain the writer before reading so a freshly saved slot appears in
            // the index.
            Flush();

            var indexPath = IndexPath(gamePackId);
            List<DlcSaveMetadata> parsed = null;

            if (File.Exists(indexPath))
            {
                try
                {
                    var json = File.ReadAllText(indexPath);
                    parsed = JsonConvert.DeserializeObject<List<DlcSaveMetadata>>(json);
                }
                catch (Exception ex)
                {
                    // Index is corrupt or half-written. Fall through to the rebuild
                    // path so a bad index doesn't permanently hide existing slot files.
                    Debug.LogWarning($"[FileSaveStorage] Index corrupt for pack '{gamePackId}', rebuilding: {ex.Message}");
                    parsed = null;
                }
            }

            // An empty index is also rebuilt, which rescans the pack folder on every listing while
            // the pack has no slots.
            if (parsed == null || parsed.Count == 0)
            {
                parsed = RebuildIndexFromSlotFiles(gamePackId);
            }

            // Newest first, which GetNewestSlot relies on when it picks the first row.
            parsed.Sort((a, b) => b.savedAtUtc.CompareTo(a.savedAtUtc));
            return parsed;
        }

        public DlcSaveData Read(string gamePackId, string slotId)
        {
            // Same drain-first reasoning as ListSlots: a read-after-write has to see
            // the queued write land.
            Flush();

            var path = SlotPath(gamePackId, slotId);
            // A missing file and an unreadable one both return null, so callers can't tell the two
            // apart.
            if (!File.Exists(path)) return null;
            try
            {
                var json = File.ReadAllText(path);
                return DlcSaveSerializer.FromJson(json);
            }
            catch (Exception ex)
            {
                Debug.LogError($"[FileSaveStorage] Failed to read slot '{slotId}' for pack '{gamePackId}': {ex.Message}");
                return null;
            }
        }

        public void Write(DlcSaveData data)
        {
            if (data?.metadata == null)
            {
                Debug.LogWarning("[FileSaveStorage] Write skipped: data or metadata is null");
                return;
            }

            // Serialize on the calling thread so the writer thread only sees the
            // state as it was at the moment Write was called.
            var slotJson = DlcSaveSerializer.ToJson(data, true);
            var metadata = data.metadata;
            var gamePackId = metadata.gamePackId;
            var slotId = metadata.slotId;
            // The metadata is serialized now, along with the slot, so later changes to data don't
            // reach the queued index row.
            var metadataJson = JsonConvert.SerializeObject(metadata, Formatting.Indented);

            Enqueue(() =>
            {
                try
                {
                    EnsureDirectoryExists(PackDirectory(gamePackId));
                    // The slot is written before the index. A crash in between leaves a slot file
                    // with a stale index, which the rebuild path cannot repair while the index is
                    // non-empty.
                    AtomicWriteText(SlotPath(gamePackId, slotId), slotJson);
                    // Update only the affected slot's metadata row instead of
                    // re-parsing every slot file in the pack on every save.
                    IncrementalIndexUpdate(gamePackId, slotId, metadataJson);
                }
                catch (Exception ex)
                {
                    Debug.LogError($"[FileSaveStorage] Background write failed for slot '{slotId}': {ex.Message}");
                }
            });
        }

        public void Delete(string gamePackId, string slotId)
        {
            Enqueue(() =>
            {
                try
                {
                    var path = SlotPath(gamePackId, slotId);
                    if (File.Exists(path)) File.Delete(path);
                    IncrementalIndexRemove(gamePackId, slotId);
                }
                catch (Exception ex)
                {
                    Debug.LogError($"[FileSaveStorage] Delete failed for slot '{slotId}': {ex.Message}");
                }
            });
        }

        public void DeleteAll(string gamePackId)
        {
            Enqueue(() =>
            {
                try
                {
                    var dir = PackDirectory(gamePackId);
                    // Removes the index and every slot file of the pack, including leftover .tmp
                    // and .bak files.
                    if (Directory.Exists(dir)) Directory.Delete(dir, true);
                }
                catch (Exception ex)
                {
                    Debug.LogError($"[FileSaveStorage] DeleteAll failed: {ex.Message}");
                }
            });
        }

        /// <summary>
        /// Block until any queued background Write/Delete/DeleteAll has finished.
        ///
        /// Each iteration either dequeues a pending item under
        /// <see cref="writeLock"/> and runs it on the calling thread, or, when
        /// work is still in flight, waits on the lock
        /// (up to 30s) until the writer thread signals that it finished.
        /// </summary>
        public void Flush()
        {
            while (true)
            {
                Action next = null;
                lock (writeLock)
                {
                    if (writeQueue.Count == 0 && inFlightWrites == 0)
                    {
                        return;
                    }
                    if (writeQueue.Count > 0 && inFlightWrites == 0)
                    {
                        // Pending items run on the calling thread, so Flush can finish work ahead
                        // of the writer thread; only one item runs at a time.
                        next = writeQueue.Dequeue();
                        Interlocked.Increment(ref inFlightWrites);
                    }
                    else
                    {
                        // An item is still running on another thread. The
                        // wait releases the lock, and the 30 s timeout makes the loop recheck even
                        // if no pulse arrives.
                        Monitor.Wait(writeLock, TimeSpan.FromSeconds(30));
                        continue;
                    }
                }
                RunQueuedWork(next);
            }
        }

        /// <summary>
        /// Tear the storage down: drain the queue then signal the writer
        /// thread to exit. The thread is a background thread so process exit
        /// won't hang on it even if this is never called.
        /// </summary>
        public void Dispose()
        {
            // Set before draining so the writer loop exits once the queue is empty instead of
            // idling.
            disposed = true;
            Flush();
            lock (writeLock)
            {
                // Wakes a writer thread blocked in Monitor.Wait so it sees disposed and exits.
                Monitor.PulseAll(writeLock);
            }
        }

        private void Enqueue(Action work)
        {
            lock (writeLock)
            {
                writeQueue.Enqueue(work);
                // The writer ends after 5 idle seconds, so each enqueue restarts it when needed.
                // It runs in the background so it never keeps the process alive.
                if (writerThread == null || !writerThread.IsAlive)
                {
                    writerThread = new Thread(WriterLoop) { Name = "DlcSaveWriter", IsBackground = true };
                    writerThread.Start();
                }
                Monitor.Pulse(writeLock);
            }
        }

        private void WriterLoop()
        {
            while (!disposed)
            {
                Action work;
                lock (writeLock)
                {
                    // Wait for work to become available or for dispose.
                    while ((writeQueue.Count == 0 || inFlightWrites > 0) && !disposed)
                    {
                        // Wait returns false on timeout. The queue is rechecked because an item
                        // can arrive just as the wait expires.
                        if (!Monitor.Wait(writeLock, TimeSpan.FromSeconds(5)))
                        {
                            // Idle for 5 s with an empty queue: let the thread end.
                            // The next Enqueue starts a fresh one.
                            if (writeQueue.Count == 0) return;
                        }
                    }
                    // The exit check happens under the lock; on dispose, any work still queued
                    // is finished by the draining Flush.
                    if (disposed && (writeQueue.Count == 0 || inFlightWrites > 0)) break;
                    work = writeQueue.Dequeue();
                    Interlocked.Increment(ref inFlightWrites);
                }
                RunQueuedWork(work);
            }
        }

        private void RunQueuedWork(Action work)
        {
            // The wrapper is read per item, so a test can install or clear it between writes.
            Action body = TestWorkWrapper != null ? TestWorkWrapper(work) : work;
            // The in-flight counter is raised under the lock at dequeue, before this runs.
            try
            {
                body();
            }
            catch (Exception ex)
            {
                Debug.LogError($"[FileSaveStorage] Writer thread error: {ex.Message}");
            }
            finally
            {
                Interlocked.Decrement(ref inFlightWrites);
                // Notify any Flush() waiter that we just finished a unit of work.
                lock (writeLock)
                {
                    Monitor.PulseAll(writeLock);
                }
            }
        }

        // Read-modify-write the index for a single (pack, slot) pair. Replaces the
        // existing row for that slotId if present, else appends.
        private void IncrementalIndexUpdate(string gamePackId, string slotId, string metadataJson)
        {
            // Re-parse the metadata into a typed row so the index stays a
            // strongly-typed list.
            var index = ReadIndexRaw(gamePackId);
            // A null row leaves the index unchanged even though the slot file was already written.
            var newRow = JsonConvert.DeserializeObject<DlcSaveMetadata>(metadataJson);
            if (newRow == null) return;
            bool replaced = false;
            for (int i = 0; i < index.Count; i++)
            {
                // Only the first row with this slotId is replaced; any duplicates already in the
                // index stay.
                if (index[i] != null && index[i].slotId == slotId)
                {
                    index[i] = newRow;
                    replaced = true;
                    break;
                }
            }
            if (!replaced) index.Add(newRow);
            WriteIndexRaw(gamePackId, index);
        }

        private void IncrementalIndexRemove(string gamePackId, string slotId)
        {
            var index = ReadIndexRaw(gamePackId);
            // Rewrites the index even when no row matched, which recreates the pack directory
            // after a DeleteAll.
            index.RemoveAll(m => m != null && m.slotId == slotId);
            WriteIndexRaw(gamePackId, index);
        }

        private List<DlcSaveMetadata> ReadIndexRaw(string gamePackId)
        {
            var path = IndexPath(gamePackId);
            if (!File.Exists(path)) return new List<DlcSaveMetadata>();
            try
            {
                return JsonConvert.DeserializeObject<List<DlcSaveMetadata>>(File.ReadAllText(path))
                       ?? new List<DlcSaveMetadata>();
            }
            catch
            {
                return RebuildIndexFromSlotFiles(gamePackId);
            }
        }

        private void WriteIndexRaw(string gamePackId, List<DlcSaveMetadata> index)
        {
            EnsureDirectoryExists(PackDirectory(gamePackId));
            AtomicWriteText(IndexPath(gamePackId), JsonConvert.SerializeObject(index, Formatting.Indented));
        }

        private List<DlcSaveMetadata> RebuildIndexFromSlotFiles(string gamePackId)
        {
            var dir = PackDirectory(gamePackId);
            var rows = new List<DlcSaveMetadata>();
            if (!Directory.Exists(dir)) return rows;

            foreach (var slotFile in Directory.GetFiles(dir, "*.json"))
            {
                // Skips the index file. Leftover .tmp and .bak names don't end in ".json", so the
                // "*.json" pattern never matches them.
                if (Path.GetFileName(slotFile) == IndexFileName) continue;
                try
                {
                    var data = DlcSaveSerializer.FromJson(File.ReadAllText(slotFile));
                    if (data?.metadata != null) rows.Add(data.metadata);
                }
                catch (Exception ex)
                {
                    Debug.LogWarning($"[FileSaveStorage] Skipping unreadable slot file '{slotFile}': {ex.Message}");
                }
            }

            // Nothing is written for an empty pack, so no empty index file is created.
            if (rows.Count > 0)
            {
                Debug.Log($"[FileSaveStorage] Rebuilt index for pack '{gamePackId}' from {rows.Count} slot files");
                WriteIndexRaw(gamePackId, rows);
            }

            return rows;
        }

        // Write the contents first to a sibling .tmp file, then swap the .tmp into
        // place, so an interrupted write never leaves a torn file at the target path.
        private static void AtomicWriteText(string path, string contents)
        {
            EnsureDirectoryExists(Path.GetDirectoryName(path));
            var tmpPath = path + ".tmp";
            File.WriteAllText(tmpPath, contents);

            // File.Replace swaps the file in place; if it fails, fall back to
            // delete + move.
            try
            {
                if (File.Exists(path))
                {
                    // The previous contents are left in a .bak file next to the target, and each
                    // replace overwrites it.
                    File.Replace(tmpPath, path, path + ".bak");
                }
                else
                {
                    File.Move(tmpPath, path);
                }
            }
            catch
            {
                try
                {
                    if (File.Exists(tmpPath))
                    {
                        // The fallback deletes first, so a crash between delete and move leaves
                        // only the .tmp file.
                        if (File.Exists(path)) File.Delete(path);
                        File.Move(tmpPath, path);
                    }
                }
                catch (Exception ex)
                {
                    Debug.LogError($"[FileSaveStorage] Atomic write fallback also failed for '{path}': {ex.Message}");
                }
            }
        }

        private string PackDirectory(string gamePackId)
        {
            return Path.Combine(root, DlcRootFolder, gamePackId);
        }

        private string SlotPath(string gamePackId, string slotId)
        {
            return Path.Combine(PackDirectory(gamePackId), slotId + ".json");
        }

        private string IndexPath(string gamePackId)
        {
            return Path.Combine(PackDirectory(gamePackId), IndexFileName);
        }

        private static void EnsureDirectoryExists(string dir)
        {
            if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
        }
    }
}
