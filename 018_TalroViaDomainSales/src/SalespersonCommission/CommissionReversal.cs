using TalroVia.Core.Editions;

namespace TalroVia.Domain.Sales.SalespersonCommission;

/// <summary>
/// What a reversal takes back: the base and the commission. The base is what an audit reads
/// ("reversed 40,000.0000 of base"); the amount is what the till and the company account move.
/// </summary>
[EditionFeature(Feature.SalespersonCommission)]
public readonly record struct CommissionReversal(long BaseE4, long AmountE4, long RoundingE4)
{
    /// <summary>True when the reversal takes back nothing — no history, or nothing left to take.</summary>
    public bool IsEmpty => AmountE4 == 0;
}
