using System;
using System.Collections.Concurrent;
using System.Threading;

/// <summary>
/// The engine-off-the-main-thread arrangement the local narrator services share: workers load the
/// engine, take a line each and hand the finished result back through a queue, and the owning service's
/// main-thread pump turns results into clips — Unity's clip and pool APIs are main-thread-only, so the
/// handoff is the whole main-thread cost.
/// </summary>
public sealed class SynthesisWorkers<TLine, TResult>
{
    private readonly string threadName;
    private readonly Action load;
    private readonly Func<TLine, bool> isStale;
    private readonly Func<TLine, TResult> synthesize;
    private readonly Action unload;

    private readonly BlockingCollection<TLine> lines = new BlockingCollection<TLine>();
    private readonly ConcurrentQueue<TResult> results = new ConcurrentQueue<TResult>();
    // Counting, so "the last worker out" is still "the last one to drain the queue" once workers can
    // leave it at different times.
    private int running;
    private volatile bool started;
    private volatile bool loaded;
    private volatile bool stopped;
    private volatile string loadError;

    /// <param name="load">Runs on the first worker, before it takes anything — the engine is one copy.</param>
    /// <param name="isStale">Checked at take time: a flush while the queue was waiting skips the work.</param>
    /// <param name="synthesize">The whole job, thrown into the result as text — the caller holds the timers.</param>
    /// <param name="unload">Runs on the last worker out.</param>
    public SynthesisWorkers(int workers, string threadName, Action load, Func<TLine, bool> isStale, Func<TLine, TResult> synthesize, Action unload)
    {
        // Values below 1 become a single worker.
        Workers = Math.Max(1, workers);
        this.threadName = threadName;
        this.load = load;
        this.isStale = isStale;
        this.synthesize = synthesize;
        this.unload = unload;
    }

    public int Workers { get; }
    public bool Started => started;
    public bool Loaded => loaded;
    public string LoadError => loadError;
    public int Waiting => lines.Count;

    public void Start()
    {
        if (started)
        {
            return;
        }
        started = true;
        StartThread(LoadThenWork, number: 1);
    }

    public void Add(TLine line)
    {
        if (stopped)
        {
            return;
        }
        try
        {
            lines.Add(line);
        }
        catch (InvalidOperationException)
        {
            // The owner stopped between the check and the add; the line is moot anyway.
        }
    }

    public bool TryTakeResult(out TResult result) => results.TryDequeue(out result);

    public void Stop()
    {
        stopped = true;
        // CompleteAdding wakes workers blocked in Take; they return and the count falls toward
        // unload.
        lines.CompleteAdding();
    }

    private void LoadThenWork()
    {
        try
        {
            load();
        }
        catch (Exception e)
        {
            // On a load failure no other worker starts and loaded stays false, so waiters watch
            // loadError to stop.
            loadError = e.Message;
            return;
        }

        // The count is set to Workers before any extra thread starts, so an early worker exiting
        // cannot reach zero and unload while others still run.
        Interlocked.Exchange(ref running, Workers);
        loaded = true;
        for (int i = 2; i <= Workers; i++)
        {
            StartThread(Work, i);
        }
        // The loading thread becomes worker 1 itself.
        Work();
    }

    private void Work()
    {
        try
        {
            while (!stopped)
            {
                TLine line;
                try
                {
                    line = lines.Take();
                }
                catch (InvalidOperationException)
                {
                    return;
                }

                if (isStale(line))
                {
                    // A flush landed while the line was queued.
                    continue;
                }
                results.Enqueue(synthesize(line));
            }
        }
        finally
        {
            // Only the last worker to leave disposes the shared engine, so no other worker is
            // still using it.
            if (Interlocked.Decrement(ref running) == 0)
            {
                unload();
            }
        }
    }

    private void StartThread(ThreadStart body, int number) => new Thread(body)
    {
        Name = number == 1 ? threadName : threadName + " " + number,
        IsBackground = true
    }.Start();
}
