/*
 * Allows only one status check at a time, using the client's check unless another is supplied. A
 * call that overlaps a running check returns null at once.
 */
namespace SeltaLix;

/// <summary>Single-flight poller: an overlapping poll returns null.</summary>
internal sealed class ServerStatusPoller
{
    private readonly Func<CancellationToken, Task<ServerAvailability>> check;
    private int active;

    internal ServerStatusPoller(
        Func<CancellationToken, Task<ServerAvailability>>? check = null)
    {
        this.check = check ?? ServerStatusClient.CheckAsync;
    }

    internal async Task<ServerAvailability?> PollAsync(
        CancellationToken cancellation)
    {
        cancellation.ThrowIfCancellationRequested();
        if (Interlocked.CompareExchange(ref active, 1, 0) != 0)
        {
            return null;
        }
        try
        {
            return await check(cancellation).ConfigureAwait(false);
        }
        finally
        {
            // The flag is cleared even when the check throws or is cancelled, so the next poll can
            // run.
            Volatile.Write(ref active, 0);
        }
    }
}
