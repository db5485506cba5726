namespace TalroVia.Application.Network;

/// <summary>
/// What the branch learned about a terminal at the moment it was asked to disown it.
/// </summary>
[TalroVia.Core.Editions.EditionFeature(TalroVia.Core.Editions.Feature.BranchPairing)]
public readonly record struct TillRemovalOutcome(
    TillRemovalVerdict Verdict,
    string TillName,
    TillHoldings Holdings = default);
