namespace SeltaLix;

internal static partial class PreparedPlayTests
{
    /// <summary>
    /// The action must throw T (or a subtype). Returning normally fails the test; any other
    /// exception propagates.
    /// </summary>
    private static void Refuse<T>(Action action) where T : Exception
    {
        try { action(); }
        catch (T) { return; }
        Need(false);
    }
}
