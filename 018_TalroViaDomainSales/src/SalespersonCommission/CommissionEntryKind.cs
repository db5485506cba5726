using TalroVia.Core.Editions;

namespace TalroVia.Domain.Sales.SalespersonCommission;

/// <summary>
/// What a <see cref="CommissionEntry"/> records. Earning is written when the seller's bill
/// commits; the other three only ever correct what an earning wrote, and each names
/// its cause so a report explains every figure it shows.
/// </summary>
[EditionFeature(Feature.SalespersonCommission)]
public enum CommissionEntryKind
{
    /// <summary>Commission on the credited base of a committed invoice.</summary>
    Earned = 1,

    /// <summary>Commission taken back by returned items.</summary>
    ReversedByReturn = 2,

    /// <summary>Commission taken back by a voided invoice.</summary>
    ReversedByVoid = 3,

    /// <summary>
    /// Commission restored by a returned unit the company accepted back into stock — cancelling
    /// part of the reversal the return wrote, computed for that unit's sale rather than
    /// described by an operator. Explained on the same statement as the other three, so an
    /// agent's balance moves only by entries that say why.
    /// </summary>
    RestoredByCorrection = 4,
}
