using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;

namespace TalroVia.Domain.Procurement;

/// <summary>
/// One row from a supplier bill, carrying what can still go back out against it.
/// </summary>
/// <remarks>
/// <para>
/// Returnable is <c>Received − AlreadyReturned</c>, in the base unit of <see cref="Received"/>.
/// <see cref="BillLineTotal"/> and <see cref="AlreadyCredited"/> may be null.
/// </para>
/// <para>
/// Two shapes, distinguished by <see cref="Units"/>. <b>Qty-only</b> (<c>Units</c> null):
/// no separate units, so Returnable is the arithmetic remainder. <b>Unit-backed</b>
/// (<c>Units</c> non-null, possibly empty): the bill line carries unit identities and the
/// return is by unit.
/// </para>
/// </remarks>
public readonly record struct ReturnableLine(
    Guid BillLineUid,
    Guid ProductUid,
    string ProductName,
    Quantity Received,
    Quantity AlreadyReturned,
    Money UnitCost,
    Money? BillLineTotal = null,
    Money? AlreadyCredited = null,
    string? PackUnitCode = null,
    long PackFactor = 1,
    decimal? PackQuantity = null,
    Unit? OwnUnit = null,
    Guid? BatchUid = null,
    bool TracksLots = false,
    IReadOnlyList<ReturnableUnit>? Units = null)
{
    /// <summary><c>Received − AlreadyReturned</c>, floored at zero, in the base unit of
    /// <see cref="Received"/>. Callers must pass a line of one base commodity.</summary>
    public Quantity Returnable
    {
        get
        {
            // Both sides go to base units first, so a line received in packs and partly returned
            // in singles subtracts like for like. The raw difference is negative when more has
            // been recorded as returned than received.
            long units = Received.ToBase().ScaledUnits - AlreadyReturned.ToBase().ScaledUnits;

            // A negative or zero remainder becomes an empty quantity, so CanReturn stays false
            // rather than going below zero. The result takes the base unit of Received, not of
            // AlreadyReturned.
            return Quantity.FromScaledUnits(units <= 0 ? 0 : units, Received.ToBase().Unit);
        }
    }

    /// <summary>Whether anything is left to send back.</summary>
    public bool CanReturn => Returnable.ScaledUnits > 0;

    /// <summary>True when the bill line carries unit identities and the return is by unit.</summary>
    public bool TracksUnits => Units != null;
}
