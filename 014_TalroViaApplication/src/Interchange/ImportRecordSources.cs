using TalroVia.Core.Editions;

namespace TalroVia.Application.Interchange;

/// <summary>Stable source labels written on import headers for analysis.</summary>
[EditionFeature(Feature.LibraryImport)]
public static class ImportRecordSources
{
    /// <summary>
    /// The label is compared ordinally, so any change in case or spelling stops older headers from
    /// matching.
    /// </summary>
    public const string BulkCreate = "bulk-create";

    public static bool IsBulkCreate(string? sourceLabel) =>
        string.Equals(sourceLabel, BulkCreate, StringComparison.Ordinal);
}
