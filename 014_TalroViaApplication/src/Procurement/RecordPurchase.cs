using System;
using System.Collections.Generic;
using System.Linq;
using TalroVia.Core.Auditing;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Inventory;
using TalroVia.Domain.Procurement;

namespace TalroVia.Application.Procurement;

/// <summary>Record a supplier delivery: the supplier's bill, its discount
/// and, if the trader pays then, the amount paid along with it.
///
/// <para>The payment is optional. Where there IS a payment,
/// <see cref="PaymentMethodName"/> says what it was, and for cash
/// <see cref="PaidFromCashDrawer"/> says whether the money actually left the
/// drawer.</para>
///
/// <para>Serial/IMEI entries: when <paramref name="Devices"/> is set, each
/// entry holds the per-unit entries of the line at the same index. A line
/// that fulfils a supplier order instead passes that order's UID and the
/// order line's UID in <paramref name="OrderLineUids"/>.</para>
/// </summary>
public sealed record RecordPurchase(
    Guid SupplierUid,
    Guid LocationUid,
    string SupplierBillNumber,
    string DeliveryReference,
    IReadOnlyList<PurchaseLine> Lines,
    Money BillDiscount,
    Money AmountPaid,
    Guid? AccountUid,
    DateTimeOffset? ReceivedAtUtc,
    string Note,
    Guid? ClientKey = null,
    // String key for the payment method. Empty = none.
    string PaymentMethodName = "",
    // Only meaningful when the payment is cash: true means the money left
    // the drawer; false means it was recorded without opening the drawer.
    bool PaidFromCashDrawer = false,
    // Serial/IMEI decomposition per line, by line index. Null, or no entry
    // for a line, means no per-unit entries for that line.
    IReadOnlyList<IReadOnlyList<DeviceUnitEntry>>? Devices = null,
    // Null, or no entry for a line, means that line fulfils no order.
    Guid? OrderUid = null,
    IReadOnlyList<Guid?>? OrderLineUids = null,
    // Explicit override that lets a shortage be accepted instead of refused.
    // Defaults off so callers opt in only deliberately.
    bool AllowOverdraft = false)
{
    // Builds the audit events for the outcome of the purchase.
    public Func<PurchaseOutcome, IReadOnlyList<AuditEvent>>? AuditWithin { get; init; }

    /// <summary>Which order line (if any) line <paramref name="line"/> fulfils --
    /// null for a plain line or an out-of-range index, so a malformed command
    /// can't fail the way a raw index would.</summary>
    public Guid? OrderLineOf(int line) =>
        OrderLineUids is { } uids && line >= 0 && line < uids.Count ? uids[line] : null;

    /// <summary>The per-unit entries a line was received with, or null if none
    /// (also null for an out-of-range index, mirroring <see cref="OrderLineOf"/>'s
    /// defensive shape).</summary>
    public IReadOnlyList<DeviceUnitEntry>? DevicesOf(int line) =>
        Devices is { } rows && line >= 0 && line < rows.Count && rows[line] is { Count: > 0 } units
            ? units
            : null;

    /// <summary>True when at least one line carried per-unit entries.</summary>
    public bool HasDevices => Devices?.Any(each => each is { Count: > 0 }) == true;
}
