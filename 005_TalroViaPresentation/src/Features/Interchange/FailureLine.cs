namespace TalroVia.Presentation.Features.Interchange;

using TalroVia.Core.Editions;

/// <summary>One failed row in the preview's failure panel.</summary>
/// <param name="Row">Row label text, verbatim, e.g. <c>Row 5 · bin C-2-4</c>.</param>
/// <param name="What">What is wrong with the row, as the panel's second line.</param>
/// <param name="Fix">How to fix it, as the panel's third line.</param>
/// <param name="Pill">Short status word at the right of the row (e.g. Unknown, Retired,
/// Duplicate SKU). Empty when the row has no status word.</param>
[EditionFeature(Feature.BulkImportExport)]
public sealed record FailureLine(string Row, string What, string Fix, string Pill)
{
    /// <summary>True when the row carries a status word (and therefore gets a pill at all).</summary>
    public bool HasPill => Pill.Length > 0;
}
