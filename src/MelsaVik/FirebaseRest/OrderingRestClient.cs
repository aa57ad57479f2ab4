using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

namespace MelsaVik.FirebaseRest
{
    // Per-INSTANCE ordering of the database's own writes. See PathKeyedWriteQueue for why
    // the ordering lives here rather than in the shared REST layer.
    public sealed class OrderingRestClient : IFirebaseDatabaseRestClient
    {
        private readonly IFirebaseDatabaseRestClient inner;
        private readonly PathKeyedWriteQueue queue;
        private readonly WriteRetryPolicy retry;
        private readonly Action<string> onAttemptTimedOut;

        public OrderingRestClient(
            IFirebaseDatabaseRestClient inner,
            Action<Exception> onWriteError,
            WriteRetryPolicy retryPolicy = null,
            Action<string> onAttemptTimedOut = null)
        {
            this.inner = inner ?? throw new ArgumentNullException(nameof(inner));
            queue = new PathKeyedWriteQueue(onWriteError);
            retry = retryPolicy ?? new WriteRetryPolicy(DefaultIsRetryable);
            this.onAttemptTimedOut = onAttemptTimedOut;
        }

        public Task<object> GetAsync(string path, CancellationToken cancellationToken = default)
        {
            // Reads are not queued: a queued read could deadlock behind the very write
            // being awaited. The seam is write-only by contract.
            return inner.GetAsync(path, cancellationToken);
        }

        public Task PutAsync(string path, object value, WriteDelivery delivery = WriteDelivery.BestEffort,
                             CancellationToken cancellationToken = default)
        {
            bool durable = delivery == WriteDelivery.Durable;

            // The inner call is always BestEffort. Durability is handled only by the retry policy,
            // so it is not retried twice.
            return queue.Enqueue(path, WriteFootprint.CoversAll,
                isSuperseded => retry.ExecuteAsync(
                    ct => inner.PutAsync(path, value, WriteDelivery.BestEffort, ct),
                    cancellationToken, isSuperseded, durable, TimeoutReporter("PUT", path)));
        }

        public Task PatchAsync(string path, IDictionary<string, object> updates,
                               WriteDelivery delivery = WriteDelivery.BestEffort,
                               CancellationToken cancellationToken = default)
        {
            bool durable = delivery == WriteDelivery.Durable;

            // A patch claims only its keys, so writes to sibling paths are not superseded by it.
            return queue.Enqueue(path, WriteFootprint.FromKeys(updates?.Keys),
                isSuperseded => retry.ExecuteAsync(
                    ct => inner.PatchAsync(path, updates, WriteDelivery.BestEffort, ct),
                    cancellationToken, isSuperseded, durable, TimeoutReporter("PATCH", path)));
        }

        public Task DeleteAsync(string path, WriteDelivery delivery = WriteDelivery.BestEffort,
                                CancellationToken cancellationToken = default)
        {
            bool durable = delivery == WriteDelivery.Durable;

            // A recursive delete yields the whole subtree, so it supersedes everything
            // below the path.
            return queue.Enqueue(path, WriteFootprint.CoversAll,
                isSuperseded => retry.ExecuteAsync(
                    ct => inner.DeleteAsync(path, WriteDelivery.BestEffort, ct),
                    cancellationToken, isSuperseded, durable, TimeoutReporter("DELETE", path)));
        }

        public async Task<string> PushAsync(string path, object value,
                                            CancellationToken cancellationToken = default)
        {
            // The key is generated here (deterministic ordering) and the write is
            // serialized as an ordinary PUT.
            string key = FirebasePushId.Generate();
            // Trailing slashes are trimmed so the child path has exactly one separator before the
            // key.
            string childPath = string.IsNullOrEmpty(path) ? key : path.TrimEnd('/') + "/" + key;

            await queue.Enqueue(childPath, WriteFootprint.CoversAll,
                _ => retry.ExecuteAsync(
                    ct => inner.PutAsync(childPath, value, WriteDelivery.BestEffort, ct),
                    cancellationToken, null, false, TimeoutReporter("PUT", childPath)));

            return key;
        }

        private Action<TimeoutException> TimeoutReporter(string verb, string path)
        {
            if (onAttemptTimedOut == null)
            {
                return null;
            }

            // The verb and path are captured so a timeout message names the write that stalled.
            return timedOut => onAttemptTimedOut(verb + " " + path + ": " + timedOut.Message);
        }

        // Retry only failures the server never acknowledged: connection failures and 5xx.
        // 4xx is a definitive rejection — retrying it cannot succeed and would spin
        // silently against an unwritable path.
        public static bool DefaultIsRetryable(Exception ex)
        {
            // Exceptions of any other type count as not retryable.
            return ex is FirebaseDatabaseRestException rest
                && (rest.IsConnectionFailure || rest.StatusCode >= 500);
        }
    }
}
