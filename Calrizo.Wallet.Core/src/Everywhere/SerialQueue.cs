namespace Calrizo.Wallet.Everywhere;

/// <summary>
/// Runs posted work one piece at a time, in the order it was posted, on the thread pool. Each
/// piece, including the awaited part of an asynchronous one, ends before the next begins.
/// </summary>
public sealed class SerialQueue(Action<Exception>? onError = null)
{
    private readonly object _gate = new();
    private Task _tail = Task.CompletedTask;

    public Task Post(Action work) => Post(() =>
    {
        work();
        return Task.CompletedTask;
    });

    /// <summary>
    /// The task ends when the work has run. A failure goes to the error handler and does not stop
    /// the queue, so the task never faults.
    /// </summary>
    public Task Post(Func<Task> work)
    {
        lock (_gate)
        {
            _tail = _tail.ContinueWith(_ => RunAsync(work), CancellationToken.None,
                TaskContinuationOptions.None, TaskScheduler.Default).Unwrap();
            return _tail;
        }
    }

    private async Task RunAsync(Func<Task> work)
    {
        try
        {
            await work().ConfigureAwait(false);
        }
        catch (Exception e)
        {
            onError?.Invoke(e);
        }
    }
}
