using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;

namespace TalroVia.Application.Procurement;

/// <summary>
/// One row of the return archive, with <see cref="BillNumber"/> and <see cref="SupplierName"/>
/// already read off the parent bill.
/// </summary>
[EditionFeature(Feature.PurchaseBilling)]
public sealed record PurchaseReturnRow(
    Guid ReturnUid,
    string DocumentNumber,
    Guid SupplierUid,
    string SupplierName,
    Guid BillUid,
    string BillNumber,
    string Reason,
    DateTimeOffset PostedAtUtc,
    Money Total,
    string ByName,
    int LineCount,
    string FirstProductName,
    Quantity FirstQuantity,
    int OtherLines);
