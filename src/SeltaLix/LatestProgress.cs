namespace SeltaLix;

/// <summary>
/// Progress sink for one launcher operation that keeps only the newest report. The worker
/// replaces it on every Report and the UI timer takes it, so a fast worker never queues updates.
/// Both sides swap one reference atomically, so no lock is needed.
/// </summary>
internal sealed class LatestProgress : IProgress<LauncherProgress>
{
    internal sealed record Update(int Operation, LauncherProgress Value);
    private readonly int operation;
    private Update? latest;

    internal LatestProgress(int operation) => this.operation = operation;

    public void Report(LauncherProgress value) => Volatile.Write(ref latest, new Update(operation, value));

    /// <summary>Returns the newest report tagged with its operation number and clears it; null when none is waiting.</summary>
    internal Update? Take() => Interlocked.Exchange(ref latest, null);
}
