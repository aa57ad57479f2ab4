using System.Collections.Generic;
using System.Threading;

namespace Tests
{
    /// <summary>A main-thread context like the engine's: posted work runs when the test pumps it.</summary>
    internal sealed class FrameContext : SynchronizationContext
    {
        private readonly Queue<(SendOrPostCallback, object)> posted = new Queue<(SendOrPostCallback, object)>();

        public override void Post(SendOrPostCallback d, object state)
        {
            lock (posted) posted.Enqueue((d, state));
        }

        /// <summary>Runs what was posted before this call; work posted meanwhile waits for the next one, as in a frame.</summary>
        public void RunPosted()
        {
            var batch = new List<(SendOrPostCallback, object)>();
            lock (posted)
            {
                batch.AddRange(posted);
                posted.Clear();
            }
            foreach (var (d, state) in batch) d(state);
        }
    }
}
