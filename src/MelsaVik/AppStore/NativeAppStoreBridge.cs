/*
 * Stands in for the StoreKit bridge in this build: IsAvailable is false and both fetches fail with
 * PlatformNotSupportedException inside their returned tasks. Each kind of request has one static
 * pending completion slot. A Complete method takes the slot, clears it and then sets the result,
 * so only the first answer after a slot is set is delivered.
 */
using System;
using System.Threading.Tasks;
using AOT;
using UnityEngine;

namespace MelsaVik.AppStore
{
    public sealed class NativeAppStoreBridge : IAppStoreBridge
    {
        private static TaskCompletionSource<string> pendingAppTransaction;
        private static TaskCompletionSource<string> pendingEntitlements;

        public bool IsAvailable => false;

        public async Task<AppStoreAppTransactionPayload> FetchAppTransactionAsync(bool refresh, TimeSpan timeout)
        {
            await Task.CompletedTask;
            throw new PlatformNotSupportedException("StoreKit is only available in a tvOS/iOS player.");
        }

        public async Task<AppStoreEntitlementsPayload> FetchEntitlementsAsync(TimeSpan timeout)
        {
            await Task.CompletedTask;
            throw new PlatformNotSupportedException("StoreKit is only available in a tvOS/iOS player.");
        }

        internal static void CompleteAppTransaction(string json)
        {
            // Clearing the slot before completing means a second call finds null and does nothing.
            var tcs = pendingAppTransaction;
            pendingAppTransaction = null;
            tcs?.TrySetResult(json ?? string.Empty);
        }

        internal static void CompleteEntitlements(string json)
        {
            var tcs = pendingEntitlements;
            pendingEntitlements = null;
            tcs?.TrySetResult(json ?? string.Empty);
        }

        private static async Task<string> WithTimeout(Task<string> task, TimeSpan timeout, Action onTimeout)
        {
            var winner = await Task.WhenAny(task, Task.Delay(timeout));
            if (winner != task)
            {
                // onTimeout runs before the TimeoutException is thrown, which lets a caller clear
                // its pending slot so that a late answer is dropped.
                onTimeout?.Invoke();
                throw new TimeoutException($"StoreKit did not answer within {timeout.TotalSeconds:0}s.");
            }

            return await task;
        }
    }
}
