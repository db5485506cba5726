using System;
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;

namespace TalroVia.Application.Reporting;

/// <summary>
/// What the stock on hand is worth: quantity per product per location, valued at cost and at
/// retail price, with the margin between the two.
/// </summary>
[EditionFeature(Feature.StockMovementReports)]
public readonly record struct StockValuationRow(
    Guid ProductUid,
    string? ProductName,
    Guid LocationUid,
    string? LocationName,
    Quantity Quantity,
    Money? CostValue,
    Money? RetailValue,
    decimal? PotentialMargin);
