namespace TalroVia.Application.Network;

/// <summary>
/// The work riding on a terminal, as it states it: whether something may be lost by removing the till, and
/// how much that something is.
/// </summary>
[TalroVia.Core.Editions.EditionFeature(TalroVia.Core.Editions.Feature.BranchPairing)]
public readonly record struct TillHoldings(
    /// <summary>
    /// Work in flight on the terminal: records taken at the till or accepted from a peer, recorded, not yet
    /// received by the master.
    /// </summary>
    long UnreceivedOperations,

    /// <summary>
    /// Baskets set aside at the terminal.
    /// </summary>
    int HeldBaskets,

    /// <summary>
    /// Whether the terminal actually answered the question. A silent peer cannot prove it is empty, so a
    /// terminal that did not answer must never read as a clean removal.
    /// </summary>
    bool EvidenceIsComplete = true)
{
    /// <summary>
    /// Nothing held, nothing known.
    /// </summary>
    public static TillHoldings Nothing { get; } = new TillHoldings(0, 0, false);

    /// <summary>
    /// Whether removing the till as it stands would lose work.
    /// </summary>
    public bool IsHolding => this.UnreceivedOperations > 0 || this.HeldBaskets > 0;
}
