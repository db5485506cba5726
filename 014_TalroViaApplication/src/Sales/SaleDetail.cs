using System;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Sales;

namespace TalroVia.Application.Sales;

/// <summary>
/// The aggregate totals of one sale ("Aggregate totals and
/// settlement"). Money is signed, so a return reads back negated.
/// </summary>
/// <remarks>
/// <see cref="ItemDiscount"/> and <see cref="InvoiceDiscount"/> are unpacked
/// rather than handed over as the aggregate <c>Discount</c>, because the
/// retailer-reporting view splits item discount from invoice discount and the
/// two columns have different engine-computed meanings. <see cref="Discount"/>
/// is the sum, for the screen that wants the one figure.
/// </remarks>
public sealed record SaleTotals(
    Money Subtotal,
    Money ItemDiscount,
    Money InvoiceDiscount,
    Money Tax,
    Money Charges,
    Money RoundOff,
    Money Total)
{
    /// <summary>
    /// Derived on each read from the two parts, so it can never drift from them. For example, item
    /// −2.00 plus invoice −3.00 gives −5.00, and a return carries the negated figures.
    /// </summary>
    public Money Discount => ItemDiscount + InvoiceDiscount;
}

/// <summary>
/// Everything the detail view renders for one sale: the immutable
/// document, its frozen totals, its <b>mutable</b> settlement, and where it was
/// sold.
///
/// <para>
/// <b><see cref="Settlement"/> is a sibling, deliberately not a field of
/// <see cref="Document"/>.</b> The document is immutable yet
/// the settlement moves <i>after</i> it is stamped C2 — a return, an edit — so
/// bundling them would either put a mutable record inside an immutable
/// aggregate or force a fresh document every time a receipt stamp flips. They
/// are two values that change on two different jurisdictions, and this keeps
/// them honest as two.
/// </para>
///
/// <para>
/// Note what the engine pin corrects here: the original Spec-v2 drawing derived
/// display totals "client-side from the un-prorated base-units lines (price ×
/// qty, signed)". That is a legacy-path description and is
/// wrong on the new engine — which <b>prorates</b> invoice discounts across
/// lines, so a line's <i>invoice</i>-side share needs the engine's own math.
/// The display view therefore re-dispatches the persisted cart through
/// the invoice cart dispatcher and reads the engine's
/// <c>CartTotals</c>; re-dispatch is pure and byte-identical to finalisation,
/// so this is the engine's retained view of the sale, not an approximation.
/// </para>
/// </summary>
public sealed record SaleDetail(
    SaleHistoryDocument Document,
    SaleTotals Totals,
    SaleSettlement Settlement,
    Guid RegisterUid,
    Guid LocationUid);
