// Stand-in for the Unity engine: the main-thread SynchronizationContext, so await continuations started in the engine's
// frames (Start, Update, coroutines, scene building) come back on the frame loop as in the engine.
using System;
using System.Threading;

namespace UnityEngine
{
    internal sealed class EngineSynchronizationContext : SynchronizationContext
    {
        internal static readonly EngineSynchronizationContext Instance = new EngineSynchronizationContext();

        public override void Post(SendOrPostCallback d, object state) => EngineLoop.Post(() => d(state));

        public override void Send(SendOrPostCallback d, object state)
        {
            if (EngineLoop.OnMainThread) { d(state); return; }
            using (var done = new ManualResetEventSlim(false))
            {
                Exception error = null;
                EngineLoop.Post(() =>
                {
                    try { d(state); } catch (Exception e) { error = e; }
                    finally { done.Set(); }
                });
                done.Wait();
                if (error != null) throw error;
            }
        }

        public override SynchronizationContext CreateCopy() => this;

        /// <summary>Installs the engine's context on this thread until disposed (then puts the previous one back).</summary>
        internal static Scope Enter() => new Scope(Current);

        internal readonly struct Scope : IDisposable
        {
            private readonly SynchronizationContext m_Previous;
            internal Scope(SynchronizationContext previous)
            {
                m_Previous = previous;
                SetSynchronizationContext(Instance);
            }
            public void Dispose() => SetSynchronizationContext(m_Previous);
        }
    }
}
