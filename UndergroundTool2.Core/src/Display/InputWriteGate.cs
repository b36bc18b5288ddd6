namespace UndergroundTool2.Core.Display;

/// <summary>
/// Serialises fire-and-forget writes down an <see cref="InputSession"/> with at most one message
/// started at a time and none queued: a write either starts now or is declined.
///
/// <para>
/// <paramref name="bound"/> caps how long one write may hold the gate. Without it a wedged write would
/// hold the gate shut for the whole life of the session, and since <see cref="TryWrite"/> declines
/// rather than blocks, every later write would be a silent no-op. A write that outlives the bound is
/// still observed, so a late failure is reported rather than left unobserved.
/// </para>
/// </summary>
public sealed class InputWriteGate(TimeSpan bound)
{
    private int _inFlight;

    /// <summary>
    /// Starts <paramref name="write"/> unless one is already running, and returns whether it did.
    ///
    /// The write is <i>started</i> here, synchronously, so a caller that begins its next write directly
    /// after this one already finds the gate taken.
    ///
    /// If the write is still outstanding after the bound, the gate is released and the write observed by
    /// continuation: a late failure still reaches <paramref name="onFailure"/>.
    /// </summary>
    public bool TryWrite(Func<Task> write, Action<Exception>? onFailure = null)
    {
        // A write already in flight makes this call decline at once; there is never a queue.
        if (Interlocked.CompareExchange(ref _inFlight, 1, 0) == 1)
        {
            return false;
        }

        _ = RunAsync(write, onFailure);
        return true;
    }

    private async Task RunAsync(Func<Task> write, Action<Exception>? onFailure)
    {
        try
        {
            // write() runs synchronously on the caller's thread until its first await, which is
            // what makes the gate taken before TryWrite returns.
            var started = write();
            try
            {
                // The wait on the write is bounded; an unbounded await would keep the gate shut
                // for as long as the write stays wedged.
                await started.WaitAsync(bound).ConfigureAwait(false);
                return;
            }
            catch (TimeoutException)
            {
                // Observe failures only; a write that finishes late and succeeds, or is cancelled,
                // reports nothing.
                Observe(started, onFailure);
                return;
            }
        }
        catch (Exception ex)
        {
            onFailure?.Invoke(ex);
        }
        finally
        {
            // The gate reopens on success, on failure and on timeout alike, even while an
            // abandoned write may still be running.
            Interlocked.Exchange(ref _inFlight, 0);
        }
    }

    private static void Observe(Task abandoned, Action<Exception>? onFailure) =>
        abandoned.ContinueWith(
            finished => onFailure?.Invoke(finished.Exception!.GetBaseException()),
            CancellationToken.None,
            TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);
}
