using TalroVia.Core.Quantities;

namespace TalroVia.Application.Inventory;

/// <summary>
/// Where each box of a product stands, as one answer two places both read — the sale's
/// choice of which box next, and the list's own idea of what the shelf holds. One read
/// rather than two so there is one place a batch-held quantity is worked out at all.
/// Held stock only: Product_Stock minus what Reservation has claimed
/// — the same number the sale path's own hold check
/// (posting batch activity).
/// </summary>
public interface IBatchPositionQuery
{
    /// <summary>What one box currently holds at one location, held stock only; nothing when that box never stood there. The expiry review's return and discount lines read the stock to move from here rather than from the box's whole position, which on a box could be selling again would move stock the return never had. Not address-scoped, for the same reason posting a serial line is not: resolving through SERIAL semantics would let a device branch escape the caller's own main-warehouse limit.</summary>
    Quantity At(Guid batchUid, Guid locationUid, Unit baseUnit);

    /// <summary>Every box of a product that stands at one location at all — deliberately NOT narrowed to boxes still holding stock, unlike <see cref="At"/> for a single box: the lifecycle decision needs to see a box emptied there too, and that the product would otherwise fall back to ungoverned holding.</summary>
    IReadOnlyList<BatchStock> AtLocation(Guid productUid, Guid locationUid, Unit baseUnit);

    /// <summary>
    /// Who is left to be chosen, already in order: current
    /// second, then sellable, near expiry and unknown-expiry by earliest date, then
    /// resellable expired discount-only, returnable expired behind those — AND already
    /// narrowed to the boxes someone may still actually take unaided, so the screen that
    /// offers the next one and the sale that verifies the one named never disagree about
    /// which boxes are there at all. A box this asks to carry past its own expiry
    /// comes back Overridable rather than absent: it has an order value and can still be
    /// named outright, it just is not offered automatically. A box's own expiry is nullable
    /// — "no box chosen" is the CALLER's branch, never a row here. <paramref name="businessDay"/>
    /// and the two horizons carry the expiry window rule: a box expiring within
    /// `near_expiry_window` days is discounted at once rather than kept at full price until
    /// its expiry day, while `expiry_return_window` still applies before that window opens.
    /// Non-positive horizons disable the corresponding lifecycle rule entirely — an
    /// unconfigured shop keeps the earlier lifecycle, where every box is sellable up to
    /// the day it actually passes.
    /// </summary>
    IReadOnlyList<BatchChoice> FefoAt(Guid productUid, Guid locationUid, Unit baseUnit,
        DateOnly businessDay, int? returnDays, int? discountDays);
}
