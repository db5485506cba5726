using System;
using System.Collections.Generic;
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;

namespace TalroVia.Application.Reporting;

/// <summary>
/// One product at one location: what the shelf held when the range opened, what moved through it
/// (broken down by reason), what it holds when the range closes, and the difference between the
/// two. A group's discrepancy is a product-location figure and never sums with another's.
/// </summary>
[EditionFeature(Feature.StockMovementReports)]
public readonly record struct StockFlowGroup(
    Guid ProductUid,
    string? ProductName,
    Guid LocationUid,
    string? LocationName,
    Quantity Opening,
    IReadOnlyList<StockFlowByReason>? Movements,
    Quantity Closing,
    Quantity Discrepancy,
    int UnknownReasonEntries,
    Money? OpeningValue,
    Money? ClosingValue)
{
    /// <summary>
    /// A default-constructed group carries a null list, so readers always get an empty list rather
    /// than null; an empty list means nothing moved, not that the movements were hidden.
    /// </summary>
    public IReadOnlyList<StockFlowByReason> ByReason => Movements ?? [];

    /// <summary>
    /// <c>true</c> when the count and the books agree to the smallest unit; <c>false</c> when they
    /// do not, and also when there is no count over this range - see <see cref="Discrepancy"/>.
    /// </summary>
    public bool Ties => Discrepancy.IsSpecified ? Discrepancy.ScaledUnits == 0 : false;
}
