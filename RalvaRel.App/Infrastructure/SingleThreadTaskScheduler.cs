using System.Collections.Concurrent;

namespace RalvaRel.App.Infrastructure;

/// <summary>
/// Runs every task on one dedicated thread in the order queued, for native libraries that must
/// only ever be called from a single thread.
/// </summary>
public sealed class SingleThreadTaskScheduler : TaskScheduler, IDisposable
{
    private readonly BlockingCollection<Task> _queue = new();
    private readonly Thread _thread;

    public SingleThreadTaskScheduler(string threadName)
    {
        _thread = new Thread(Run) { Name = threadName, IsBackground = true };
        _thread.Start();
    }

    public override int MaximumConcurrencyLevel => 1;

    /// <summary>
    /// Throws once disposed, which TaskFactory reports as a TaskSchedulerException.
    /// </summary>
    protected override void QueueTask(Task task) => _queue.Add(task);

    // Inlining on another thread would break the single-thread guarantee.
    protected override bool TryExecuteTaskInline(Task task, bool taskWasPreviouslyQueued)
        => Thread.CurrentThread == _thread && TryExecuteTask(task);

    protected override IEnumerable<Task> GetScheduledTasks() => _queue.ToArray();

    private void Run()
    {
        foreach (var task in _queue.GetConsumingEnumerable())
            TryExecuteTask(task);
        _queue.Dispose();
    }

    /// <summary>
    /// Work already queued still runs. From any other thread this waits for it; on the worker
    /// itself (an await continuing inline there) it returns at once, and the thread ends after the
    /// current task.
    /// </summary>
    public void Dispose()
    {
        try { _queue.CompleteAdding(); }
        catch (ObjectDisposedException) { return; }
        if (Thread.CurrentThread != _thread)
            _thread.Join();
    }
}
