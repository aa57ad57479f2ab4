/*
 * Adapts the in-memory fake database to the REST client interface. Reads and pushes return
 * already-completed tasks. Put, patch and delete all go through Write, which asks the database's
 * WriteGate about the path. With no gate task, the change reaches the tree before the call
 * returns. Otherwise WriteAfter holds the change until the gate task finishes or the token is
 * cancelled.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace MelsaVik.FirebaseRest.Fakes
{
    /// <summary>
    /// Path-based <see cref="IFirebaseDatabaseRestClient"/> backed by the in-memory
    /// <see cref="FakeFirebaseDatabase"/>. Reads and writes complete synchronously unless a
    /// <see cref="FakeFirebaseDatabase.WriteGate"/> holds a write.
    /// </summary>
    public sealed class FakeFirebaseRestClient : IFirebaseDatabaseRestClient
    {
        readonly FakeFirebaseDatabase database;

        public FakeFirebaseRestClient(FakeFirebaseDatabase database)
        {
            this.database = database;
        }

        public Task<object> GetAsync(string path, CancellationToken cancellationToken = default)
            => Task.FromResult<object>(database.Get(path));

        public Task PutAsync(string path, object value, WriteDelivery delivery = WriteDelivery.BestEffort,
            CancellationToken cancellationToken = default)
        {
            return Write(path, cancellationToken, () => database.Put(path, value));
        }

        public Task PatchAsync(string path, IDictionary<string, object> updates,
            WriteDelivery delivery = WriteDelivery.BestEffort,
            CancellationToken cancellationToken = default)
        {
            return Write(path, cancellationToken, () => database.Patch(path, updates));
        }

        public Task DeleteAsync(string path, WriteDelivery delivery = WriteDelivery.BestEffort,
            CancellationToken cancellationToken = default)
        {
            return Write(path, cancellationToken, () => database.Delete(path));
        }

        // ---------------------------------------------------------------------------
        // Write-interleaving seam
        //
        // A write passes through FakeFirebaseDatabase.WriteGate when one is installed, so a
        // test can hold it and control the order in which writes reach the tree.
        // ---------------------------------------------------------------------------

        Task Write(string path, CancellationToken cancellationToken, Action write)
        {
            // The gate is asked once per write, with the path exactly as the caller passed it. A
            // null delegate and a null task both let the write go ahead at once.
            var gate = database.WriteGate?.Invoke(path);
            if (gate == null)
            {
                write();
                return Task.CompletedTask;
            }
            return WriteAfter(gate, cancellationToken, write);
        }

        static async Task WriteAfter(Task gate, CancellationToken cancellationToken, Action write)
        {
            var cancelled = new TaskCompletionSource<bool>();
            // Racing the gate against a token-completed source lets cancellation end the wait even
            // if the gate task never finishes. A faulted gate still counts as finished, because
            // WhenAny does not rethrow.
            using (cancellationToken.Register(() => cancelled.TrySetResult(true)))
                await Task.WhenAny(gate, cancelled.Task);
            // If the token was cancelled, the method throws before writing, even when the gate
            // finished first.
            cancellationToken.ThrowIfCancellationRequested();
            write();
        }

        /// <summary>
        /// Push never consults WriteGate, so a test cannot hold it.
        /// </summary>
        public Task<string> PushAsync(string path, object value, CancellationToken cancellationToken = default)
            => Task.FromResult(database.Push(path, value));
    }
}
