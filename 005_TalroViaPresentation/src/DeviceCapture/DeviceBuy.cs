using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;

namespace TalroVia.Presentation.DeviceCapture;

/// <summary>A second-hand device buy going on the buying ledger: the lines bought, what was paid and how, at one
/// location, with one single-use client key.</summary>
[EditionFeature(Feature.DeviceRetail)]
public sealed record DeviceBuy(
    Guid ClientKey,
    Guid SupplierUid,
    Guid LocationUid,
    string SupplierBillNumber,
    string Note,
    IReadOnlyList<DeviceBuyLine> Lines,
    Money AmountPaid,
    Guid? AccountUid,
    string PaymentMethodName,
    bool PaidFromCashDrawer,
    // The linked order to settle -- null for a plain spot buy.
    Guid? OrderUid = null,
    bool AllowOverdraft = false);
