namespace TalroVia.Application.Finance;

using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;

/// <summary>
/// What a statement's totals rest on: whether the ledger <see cref="Balances"/>, the residual <see cref="Difference"/>,
/// and the <see cref="UnclassifiedCodes"/> that no statement line covers.
/// </summary>
[EditionFeature(Feature.AdvancedReporting)]
public readonly record struct StatementCoverage(
    bool Balances,
    Money Difference,
    IReadOnlyList<int> UnclassifiedCodes)
{
    /// <summary>True when nothing is out of scope: the totals are the whole ledger, balanced.</summary>
    public bool IsClean => this.Balances && this.UnclassifiedCodes.Count == 0;
}
