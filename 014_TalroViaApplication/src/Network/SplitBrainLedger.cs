namespace TalroVia.Application.Network;

using TalroVia.Core.Editions;

/// <summary>
/// Holds the standing findings. Standing rather than fresh, because a returned answer is evidence of life
/// and nothing else about split brain: a master that stops answering must not delete the forked-ledger fact
/// until someone somewhere proves the ledgers agree.
/// </summary>
[EditionFeature(Feature.BranchPairing)]
public sealed class SplitBrainLedger : ISplitBrainReport
{
    /// <summary>
    /// Volatile so a reader on another thread sees the newest list without a lock; the list is
    /// swapped whole, never edited in place.
    /// </summary>
    private volatile IReadOnlyList<SplitBrainFinding> current = Array.Empty<SplitBrainFinding>();

    /// <inheritdoc/>
    public IReadOnlyList<SplitBrainFinding> Current() => this.current;

    public void Replace(IReadOnlyList<SplitBrainFinding> findings)
    {
        ArgumentNullException.ThrowIfNull(findings);

        // The caller's list is kept as given, so it must not be changed after handing it over.
        this.current = findings;
    }
}
