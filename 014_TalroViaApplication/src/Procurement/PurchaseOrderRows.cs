using TalroVia.Core.Monetary;
using TalroVia.Domain.Procurement;

namespace TalroVia.Application.Procurement;

/// <summary>One purchase order, as a row in the list.</summary>
public sealed record PurchaseOrderRow(
    Guid OrderUid,
    string DocumentNumber,
    Guid SupplierUid,
    string SupplierName,
    // The location the receipt lands in.
    Guid LocationUid,
    DateOnly OrderDate,
    DateOnly? ExpectedDate,
    PurchaseOrderStatus Status,
    Money Total,
    Money StillToCome,
    int LineCount,
    int DaysLate,
    // Set once sent to the supplier.
    DateTimeOffset? SharedAtUtc,
    // Number of lines without a price.
    int UnpricedLines = 0)
{
    /// <summary>True for a supplier-less draft — a demand list whose supplier
    /// has not been chosen yet.</summary>
    public bool IsDemandList => SupplierUid == Guid.Empty;
}

/// <summary>The numbers along the top, each the answer to "what should I do now?".</summary>
public sealed record PurchaseOrderTiles(
    int Waiting,
    Money StillToArrive,
    int Late,
    int Drafts,
    Money DraftValue,
    int DemandLists = 0,
    int CostsToConfirm = 0,
    int StillToArriveUnpriced = 0,
    int DraftUnpriced = 0);

/// <summary>
/// A page of the list: Rows holds only this page, while TotalCount counts every matching order, so
/// paging controls read TotalCount rather than Rows.Count.
/// </summary>
public sealed record PurchaseOrderListPage(
    IReadOnlyList<PurchaseOrderRow> Rows,
    int TotalCount,
    PurchaseOrderTiles Tiles)
{
    /// <summary>
    /// Gives callers an empty list when Rows is null, so they can enumerate without a null check;
    /// Rows itself still returns null in that case.
    /// </summary>
    public IReadOnlyList<PurchaseOrderRow> Items => Rows ?? [];
}

/// <summary>
/// One act taken on a document: who, what that act was, and when.
/// </summary>
public sealed record DocumentAct(Guid UserUid, string Name, DateTimeOffset AtUtc);
