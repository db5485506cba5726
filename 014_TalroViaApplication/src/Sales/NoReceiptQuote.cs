using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;

namespace TalroVia.Application.Sales;

/// <summary>
/// One product, quoted at today's unit price for the no-receipt exchange. It carries the
/// pricing verdict, the unit price, one base unit, and the tax group and rate.
/// </summary>
public readonly record struct NoReceiptQuote(
    LinePricingVerdict Verdict,
    Money TodaysUnitPrice,
    Quantity One,
    Guid TaxGroupUid,
    int TaxRateBasisPoints);
