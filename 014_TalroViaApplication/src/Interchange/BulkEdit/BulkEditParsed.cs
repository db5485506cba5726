using TalroVia.Core.Editions;

namespace TalroVia.Application.Interchange.BulkEdit;

/// <summary>The outcome of parsing one cell for one target pile of rows.</summary>
/// <remarks>
/// Parsing is advisory in the same way a manual save is: a value that will not parse is recorded as
/// skipped with its reason, so the run can refuse those cells and do the rest, or the operator can
/// fix the spreadsheet. A target no cell names is not an error - see
/// <see cref="BulkEditPlanner.Parse"/>.
/// </remarks>
[EditionFeature(Feature.BulkEditing)]
public sealed record BulkEditParsed(BulkEditValue Value, BulkEditRefusalReason? Error);
