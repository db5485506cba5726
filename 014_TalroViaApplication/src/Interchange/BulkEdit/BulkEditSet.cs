/*
 * A loaded bulk edit for one location, with its rows, column specs, lookups and load time.
 */
using TalroVia.Core.Editions;

namespace TalroVia.Application.Interchange.BulkEdit;

[EditionFeature(Feature.BulkProductEditing)]
public sealed record BulkEditSet(
    Guid LocationUid,
    string LocationName,
    DateTimeOffset LoadedAt,
    IReadOnlyList<BulkEditRow> Rows,
    IReadOnlyList<BulkEditColumnSpec> Columns,
    BulkEditLookups Lookups);
