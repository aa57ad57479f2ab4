/*
 * Implements the App Attest bridge for this build by reporting no support: IsSupported is false
 * and each operation fails with PlatformNotSupportedException. Because the operations are async
 * methods, the exception is stored in the returned task and appears when that task is awaited, not
 * at the call. The class also holds a static table of pending requests under one lock. Register
 * hands out increasing ids, OnNativeResult completes and removes an entry, and WithTimeout removes
 * an entry whose answer came too late.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using AOT;
using UnityEngine;

namespace MelsaVik.AppAttest
{
    /// <summary>
    /// Native bridge used when App Attest is requested. In this build every call answers
    /// unsupported without touching DeviceCheck.
    /// </summary>
    public sealed class NativeAppAttestBridge : IAppAttestBridge
    {
        private static readonly object Gate = new object();
        private static readonly System.Collections.Generic.Dictionary<int, TaskCompletionSource<string>> Pending
            = new System.Collections.Generic.Dictionary<int, TaskCompletionSource<string>>();
        private static int nextRequestId = 1;
        // Held in a static field so the delegate handed to native code stays alive.
        private static readonly AppAttestCallback Callback = OnNativeResult;

        public bool IsSupported
        {
            get
            {
                return false;
            }
        }

        public async Task<AppAttestKeyPayload> GenerateKeyAsync(TimeSpan timeout)
        {
            await Task.CompletedTask;
            throw new PlatformNotSupportedException("App Attest is only available in a tvOS/iOS player.");
        }

        public async Task<AppAttestBlobPayload> AttestKeyAsync(string keyId, byte[] clientDataHash, TimeSpan timeout)
        {
            await Task.CompletedTask;
            throw new PlatformNotSupportedException("App Attest is only available in a tvOS/iOS player.");
        }

        public async Task<AppAttestBlobPayload> GenerateAssertionAsync(string keyId, byte[] clientDataHash, TimeSpan timeout)
        {
            await Task.CompletedTask;
            throw new PlatformNotSupportedException("App Attest is only available in a tvOS/iOS player.");
        }

        private static int Register(out TaskCompletionSource<string> tcs)
        {
            // Continuations run asynchronously so that completing the task from a native callback
            // does not run awaiting code inline on that callback's thread.
            tcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            lock (Gate)
            {
                // Ids start at 1 and increase under the lock, so two concurrent registrations
                // never share an id.
                var requestId = nextRequestId++;
                Pending[requestId] = tcs;
                return requestId;
            }
        }

        [MonoPInvokeCallback(typeof(AppAttestCallback))]
        private static void OnNativeResult(int requestId, string json)
        {
            TaskCompletionSource<string> tcs;
            lock (Gate)
            {
                // An id that is unknown, already answered or removed after a timeout is ignored,
                // so a late or duplicate native answer has no effect.
                if (!Pending.TryGetValue(requestId, out tcs))
                {
                    return;
                }
                Pending.Remove(requestId);
            }
            // Completion happens outside the lock. A null payload becomes an empty string, so
            // awaiters never receive null.
            tcs.TrySetResult(json ?? string.Empty);
        }

        private static async Task<string> WithTimeout(int requestId, Task<string> task, TimeSpan timeout)
        {
            var winner = await Task.WhenAny(task, Task.Delay(timeout));
            if (winner != task)
            {
                lock (Gate)
                {
                    // The pending entry is dropped before throwing, so a native answer arriving
                    // later finds nothing and is discarded.
                    Pending.Remove(requestId);
                }
                throw new TimeoutException($"App Attest did not answer within {timeout.TotalSeconds:0}s.");
            }
            return await task;
        }

        private delegate void AppAttestCallback(int requestId, string json);
    }
}
