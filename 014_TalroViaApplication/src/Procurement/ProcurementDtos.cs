using TalroVia.Core.Editions;

namespace TalroVia.Application.Procurement;

/// <summary>One bill with its resolved place, lines, and all four money steps.</summary>
/// <remarks>
/// This is the whole bill detail in one object. <c>Entered</c> and
/// <c>Voided</c> are the dated acts recorded against the bill, and
/// <c>VoidReason</c> is the note the void was written with.
/// </remarks>
[EditionFeature(Feature.Procurement)]
public sealed record PurchaseBillDetail(
    PurchaseBillRow Row,
    Guid LocationUid,
    string Note,
    IReadOnlyList<PurchaseBillReceipt> Receipts,
    IReadOnlyList<PurchaseBillLineView> Lines,
    IReadOnlyList<PurchaseBillPayment> Payments,
    DocumentAct? Entered,
    DocumentAct? Voided,
    string? VoidReason,
    int DeviceCount = 0);

/// <summary>What the bills-to-pay screen asks its read for.</summary>
/// <remarks>
/// One record so that the summary tiles and the rows can be read with the
/// same date and the same search.
/// </remarks>
[EditionFeature(Feature.Procurement)]
public sealed record BillsToPayQuery(
    DateTimeOffset AsOfUtc,
    string Search = "");

/// <summary>One supplier owed money — the row of the bills-to-pay screen.</summary>
/// <remarks>
/// A supplier, their phone and city, how many bills, what is due, and the
/// oldest days late.
/// </remarks>
[EditionFeature(Feature.Procurement)]
public sealed record SupplierDueRow(
    Guid SupplierUid,
    string SupplierName,
    string Phone,
    string City,
    int BillCount,
    PayablesDue Due,
    int OldestDaysLate);

/// <summary>The whole of the bills-to-pay screen: summary tiles and one row per owing supplier.</summary>
[EditionFeature(Feature.Procurement)]
public sealed record BillsToPay(
    IReadOnlyList<SupplierDueRow> Rows,
    PayablesDue Tiles)
{
    /// <summary>
    /// Rows can still arrive as null despite its non-nullable type, for instance from a serializer
    /// or a caller passing null, so Items falls back to an empty list. Code that reads Items can
    /// loop over it without a null check, but Rows itself is left as given and may still be null.
    /// The fallback only replaces null, so an empty Rows list passes through unchanged.
    /// </summary>
    public IReadOnlyList<SupplierDueRow> Items => Rows ?? Array.Empty<SupplierDueRow>();
}
