namespace TalroVia.Application.Procurement;

using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;

/// <summary>
/// One bill a supplier payment reduced: the applied amount, and whether
/// that clears the bill.
/// </summary>
/// <param name="StillOwed">Outstanding after the allocation.</param>
[EditionFeature(Feature.Procurement)]
public sealed record SupplierPaymentBillLine(
    Guid BillUid,
    string BillNumber,
    DateOnly BillDay,
    Money BillTotal,
    Money Applied,
    bool ClearedInFull,
    Money StillOwed);
