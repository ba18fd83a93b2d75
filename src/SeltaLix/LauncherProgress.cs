namespace SeltaLix;

/// <summary>
/// Progress callback for launcher download/verify operations. Message, Done and Total are positional;
/// every other field is init-only and defaulted.
/// An operation may also report the current pipeline phase and that phase's own position.
/// </summary>
public sealed record LauncherProgress(string Message, long Done, long Total)
{
    /// <summary>Which pipeline stage this update belongs to.</summary>
    public LauncherPhase Phase { get; init; }

    /// <summary>Count within the current phase. Unknown -1.</summary>
    public long PhaseDone { get; init; } = -1;

    /// <summary>Phase total. Unknown -1.</summary>
    public long PhaseTotal { get; init; } = -1;

    /// <summary>1-based index of the item currently being worked in the active phase.
    /// 0 when not on a specific item.</summary>
    public int Item { get; init; }

    /// <summary>Total items in the current phase's list.</summary>
    public int Items { get; init; }
}
