using System;
using TalroVia.Core.Quantities;

namespace TalroVia.Application.Sales;

/// <summary>
/// How a returned line is priced.
/// </summary>
public readonly record struct ReturnPricingResolution(
    LinePricingVerdict Verdict, CartEntryRequest? Request,
    Quantity Quantity, Guid TaxGroupUid, int TaxRateBasisPoints);
