// Stand-in for Steamworks.NET callbacks: Callback<T> (broadcast events) and CallResult<T> (the answer to one
// asynchronous call). Nothing is delivered on its own: what the stand-in Steam client posts is queued and handed
// out, in order, by SteamAPI.RunCallbacks (the game's SteamManager calls it every frame), as with the real client.
using System;
using System.Collections.Generic;

namespace Steamworks
{
    public sealed class Callback<T> where T : struct
    {
        public delegate void DispatchDelegate(T param);

        private static readonly List<Callback<T>> s_registered = new List<Callback<T>>();

        private readonly DispatchDelegate m_Func;

        public Callback(DispatchDelegate func)
        {
            if (func == null)
            {
                throw new ArgumentNullException(nameof(func));
            }

            m_Func = func;
            lock (SteamCallbackQueue.Gate)
            {
                // Nothing ever takes a handler off this list. The stub has no Unregister or
                // Dispose, and SteamCallbackQueue.Clear leaves the list alone, so the handler is
                // called for every later broadcast of T in the process. Steamworks.NET's
                // Callback<T> can be unregistered or disposed.
                s_registered.Add(this);
            }
        }

        public static Callback<T> Create(DispatchDelegate func)
        {
            return new Callback<T>(func);
        }

        internal static void Broadcast(T data)
        {
            Callback<T>[] targets;
            lock (SteamCallbackQueue.Gate)
            {
                targets = s_registered.ToArray();
            }

            foreach (Callback<T> target in targets)
            {
                SteamCallbackQueue.Guard(() => target.m_Func(data));
            }
        }
    }

    public sealed class CallResult<T> : IDisposable, ICallResultSink where T : struct
    {
        public delegate void APIDispatchDelegate(T param, bool bIOFailure);

        private APIDispatchDelegate m_Func;
        private SteamAPICall_t m_hAPICall = SteamAPICall_t.Invalid;

        public CallResult(APIDispatchDelegate func = null)
        {
            m_Func = func;
        }

        public static CallResult<T> Create(APIDispatchDelegate func = null)
        {
            return new CallResult<T>(func);
        }

        /// <summary>Waits for the answer to this call; a handle set earlier is dropped.</summary>
        public void Set(SteamAPICall_t hAPICall, APIDispatchDelegate func = null)
        {
            if (func != null)
            {
                m_Func = func;
            }

            if (m_Func == null)
            {
                throw new InvalidOperationException("CallResult function was null, you must either set it in the CallResult Constructor or via Set()");
            }

            SteamCallbackQueue.Unwatch(m_hAPICall, this);
            m_hAPICall = hAPICall;
            if (hAPICall != SteamAPICall_t.Invalid)
            {
                SteamCallbackQueue.Watch(hAPICall, this);
            }
        }

        public void Dispose()
        {
            SteamCallbackQueue.Unwatch(m_hAPICall, this);
            m_hAPICall = SteamAPICall_t.Invalid;
        }

        void ICallResultSink.Deliver(object payload, bool ioFailure)
        {
            m_hAPICall = SteamAPICall_t.Invalid;
            APIDispatchDelegate func = m_Func;
            SteamCallbackQueue.Guard(() => func((T)payload, ioFailure));
        }
    }

    internal interface ICallResultSink
    {
        void Deliver(object payload, bool ioFailure);
    }

    /// <summary>What the stand-in client has posted and not yet handed out.</summary>
    internal static class SteamCallbackQueue
    {
        internal static readonly object Gate = new object();

        private static readonly Queue<Action> s_pending = new Queue<Action>();
        private static readonly Dictionary<ulong, object> s_watchers = new Dictionary<ulong, object>();
        private static readonly Dictionary<ulong, (object payload, bool ioFailure)> s_unclaimed =
            new Dictionary<ulong, (object payload, bool ioFailure)>();
        private static ulong s_nextCall = 1;

        /// <summary>Posts a broadcast (Callback&lt;T&gt;) for the next RunCallbacks.</summary>
        internal static void Post<T>(T data) where T : struct
        {
            lock (Gate)
            {
                s_pending.Enqueue(() => Callback<T>.Broadcast(data));
            }
        }

        /// <summary>Starts an asynchronous call whose answer is handed out by the next RunCallbacks.</summary>
        internal static SteamAPICall_t Call<T>(Func<T> answer) where T : struct
        {
            SteamAPICall_t handle;
            lock (Gate)
            {
                handle = new SteamAPICall_t(s_nextCall++);
                s_pending.Enqueue(() => Complete(handle.m_SteamAPICall, answer(), false));
            }

            return handle;
        }

        private static void Complete(ulong handle, object payload, bool ioFailure)
        {
            object watcher;
            lock (Gate)
            {
                if (!s_watchers.TryGetValue(handle, out watcher))
                {
                    // Kept until a CallResult asks for this handle.
                    s_unclaimed[handle] = (payload, ioFailure);
                    return;
                }

                s_watchers.Remove(handle);
            }

            DeliverTo(watcher, payload, ioFailure);
        }

        internal static void Watch(SteamAPICall_t handle, object callResult)
        {
            lock (Gate)
            {
                s_watchers[handle.m_SteamAPICall] = callResult;
                if (s_unclaimed.TryGetValue(handle.m_SteamAPICall, out var done))
                {
                    s_unclaimed.Remove(handle.m_SteamAPICall);
                    s_pending.Enqueue(() => Complete(handle.m_SteamAPICall, done.payload, done.ioFailure));
                }
            }
        }

        internal static void Unwatch(SteamAPICall_t handle, object callResult)
        {
            lock (Gate)
            {
                if (s_watchers.TryGetValue(handle.m_SteamAPICall, out object current) && ReferenceEquals(current, callResult))
                {
                    s_watchers.Remove(handle.m_SteamAPICall);
                }
            }
        }

        private static void DeliverTo(object watcher, object payload, bool ioFailure)
        {
            ((ICallResultSink)watcher).Deliver(payload, ioFailure);
        }

        /// <summary>Hands out everything posted before this call, in order.</summary>
        internal static void RunAll()
        {
            Action[] batch;
            lock (Gate)
            {
                batch = s_pending.ToArray();
                s_pending.Clear();
            }

            foreach (Action action in batch)
            {
                action();
            }
        }

        internal static void Clear()
        {
            lock (Gate)
            {
                s_pending.Clear();
                s_watchers.Clear();
                s_unclaimed.Clear();
            }
        }

        /// <summary>A throwing handler is logged and does not stop the others, as in Steamworks.NET.</summary>
        internal static void Guard(Action action)
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                SteamStandIn.LogException(e);
            }
        }
    }
}
