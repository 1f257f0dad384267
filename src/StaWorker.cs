using System.Collections.Concurrent;

namespace Lornenex;

/// <summary>
/// Single-threaded-apartment worker: queued work runs in order on one dedicated
/// background STA thread, and each result comes back as a task.
/// </summary>
internal sealed class StaWorker : IDisposable
{
    private readonly Thread thread;
    private readonly BlockingCollection<Action> queue = new();

    public StaWorker(string name)
    {
        thread = new Thread(() =>
        {
            // Blocks until work arrives and ends only after Dispose calls CompleteAdding and the
            // queue drains.
            foreach (var action in queue.GetConsumingEnumerable())
                action();
        })
        {
            IsBackground = true,
            Name = name,
        };
        // Must be set before Start; the apartment cannot change once the thread runs.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
    }

    public Task<T> Run<T>(Func<T> work)
    {
        // Continuations run off the STA thread, so an awaiting caller never blocks the next queued
        // item.
        var source = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        queue.Add(() =>
        {
            try { source.SetResult(work()); }
            catch (Exception ex) { source.SetException(ex); }
        });
        return source.Task;
    }

    /// <summary>
    /// Items already queued still run; calling Run after this throws because adding is closed.
    /// </summary>
    public void Dispose() => queue.CompleteAdding();
}
