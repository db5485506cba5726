using System;
using TalroVia.Domain.Procurement;

namespace TalroVia.Application.Procurement;

/// <summary>A purchase bill with its lines and, where known, its lots; missing lists read as
/// empty.</summary>
public readonly record struct ReturnableBill(
    Guid BillUid,
    Guid SupplierUid,
    Guid LocationUid,
    string DocumentNumber,
    IReadOnlyList<ReturnableLine> Lines,
    IReadOnlyList<ReturnableLot>? Lots = null)
{
    /// <summary>
    /// A default struct or an omitted lot list reads as empty rather than null.
    /// </summary>
    public IReadOnlyList<ReturnableLot> LotRows => Lots ?? Array.Empty<ReturnableLot>();

    /// <summary>
    /// Lines can also be null in a default instance, so callers should read Rows rather than Lines.
    /// </summary>
    public IReadOnlyList<ReturnableLine> Rows => Lines ?? Array.Empty<ReturnableLine>();

    /// <summary>Whether any line of this bill can be returned.</summary>
    public bool HasAnythingReturnable =>
        Rows.Any(row => row.CanReturn);
}
