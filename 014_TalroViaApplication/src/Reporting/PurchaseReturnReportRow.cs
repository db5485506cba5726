using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;

namespace TalroVia.Application.Reporting;

/// <summary>
/// One row of the purchase-return report: one purchase return, the supplier it went back to,
/// the bill it returns against, and a fixed line preview — the first line's
/// <see cref="FirstProductName"/> and <see cref="FirstQuantity"/>, plus a count of the
/// remaining lines in <see cref="OtherLines"/>.
/// </summary>
/// <remarks>
/// <see cref="MadeBy"/> is the display name of the user who recorded the return.
/// </remarks>
[EditionFeature(Feature.PurchaseReports)]
public readonly record struct PurchaseReturnReportRow(
    Guid SupplierUid,
    string SupplierName,
    Guid ReturnUid,
    string DocumentNumber,
    Guid BillUid,
    string BillDocumentNumber,
    DateOnly BusinessDay,
    string Reason,
    Money Total,
    string MadeBy,
    string FirstProductName,
    Quantity FirstQuantity,
    int OtherLines);
