namespace TalroVia.Application.Procurement;

using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;

/// <summary>
/// One past purchase bill the clerk may tick, as the choice list shows it — identity, the supplier's
/// own bill number, the business day, and the profile-local total, so the page can render the choice
/// without loading the whole detail.
/// </summary>
/// <param name="BillUid">The bill's identity, the document the return may reference.</param>
/// <param name="DocumentNumber">The document number, the line the page shows.</param>
/// <param name="SupplierBillNumber">The supplier's own printed bill number, the reference the business knows it by.</param>
/// <param name="BusinessDay">The business day the bill was entered on.</param>
/// <param name="Total">The bill total in the profile-local currency.</param>
[EditionFeature(Feature.PurchaseReturns)]
public sealed record ReturnableBillChoice(
    Guid BillUid,
    string DocumentNumber,
    string SupplierBillNumber,
    DateOnly BusinessDay,
    Money Total);
