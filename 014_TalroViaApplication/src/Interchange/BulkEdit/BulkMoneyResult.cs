using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;

namespace TalroVia.Application.Interchange.BulkEdit;

/// <summary>
/// The outcome of editing one money column value.
/// </summary>
[EditionFeature(Feature.BulkProductEdit)]
public sealed record BulkMoneyResult(
    Money? Value,
    bool HeldAtMrp,
    bool LeftUnchanged,
    bool Skipped);
