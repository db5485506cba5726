namespace TalroVia.Application.Finance;

using TalroVia.Core.Editions;

/// <summary>
/// A statement with its coverage, and the prior statement when compared. The coverage travels with the statement: a figure
/// never appears without saying what it omits.
/// </summary>
[EditionFeature(Feature.AdvancedReporting)]
public readonly record struct StatementResult<T>(T Statement, StatementCoverage Coverage, T? Prior = null)
    where T : class;
