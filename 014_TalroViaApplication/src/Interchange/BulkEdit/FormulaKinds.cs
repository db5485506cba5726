using TalroVia.Core.Editions;

namespace TalroVia.Application.Interchange.BulkEdit;

/// <summary>What is wrong with a formula.</summary>
[EditionFeature(Feature.JsonImportExport)]
public enum FormulaFaultKind
{
    /// <summary>
    /// Unreadable is 0 and so the default fault.
    /// </summary>
    Unreadable = 0,
    UnknownColumn,
}

/// <summary>How a span of a formula reads.</summary>
[EditionFeature(Feature.JsonImportExport)]
public enum FormulaSpanKind
{
    /// <summary>
    /// Resolved is 0 and the default. Unknown and Broken mark spans a formula cannot use.
    /// </summary>
    Resolved = 0,
    Unknown,
    Broken,
}
