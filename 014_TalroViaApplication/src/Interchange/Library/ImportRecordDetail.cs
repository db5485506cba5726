namespace TalroVia.Application.Interchange.Library;

using TalroVia.Core.Editions;

/// <summary>Everything one uncommitted draft holds: its summary plus the product UIDs Commit will reference.</summary>
[EditionFeature(Feature.ImportStaging)]
public sealed record ImportRecordDetail(
    ImportRecordSummary Record,
    IReadOnlyList<Guid> ProductUids,
    int ProductCount);
