using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;

namespace TalroVia.Application.Interchange.BulkEdit;

/// <summary>
/// What a bulk edit does to an editable money column.
/// </summary>
[EditionFeature(Feature.BulkProductEdit)]
public sealed record BulkMoneyRequest(
    BulkMoneyOperation Operation,
    decimal Operand,
    BulkEditColumnKey? CopyFrom,
    BulkPriceRounding Rounding,
    RoundOffDirection Direction,
    MrpOverflow Overflow);
