using TalroVia.Core.Editions;

namespace TalroVia.Application.Interchange;

/// <summary>How an import or export ended.</summary>
[EditionFeature(Feature.JsonImportExport)]
public enum InterchangeVerdict
{
    Done = 1,
    RefusedHeader,
    /// <summary>
    /// This differs from RefusedRowsFailed: the file held no rows at all, rather than rows that
    /// failed.
    /// </summary>
    RefusedEmpty,
    RefusedRowsFailed,
    RefusedFile,
    /// <summary>
    /// Moved sits apart from the Refused group, since the run did not end in a refusal.
    /// </summary>
    Moved,
}

/// <summary>What a checked import row turned out to be.</summary>
[EditionFeature(Feature.JsonImportExport)]
public enum RowVerdict
{
    Valid = 1,
    /// <summary>
    /// Duplicate is kept apart from Error, so a row already present is not reported as faulty.
    /// </summary>
    Duplicate,
    Error,
}
