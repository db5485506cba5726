/*
 * Holds the resource keys for refused cart rows and their toasts as static read-only fields, each
 * built once by ResourceKey.For. Every string is under sales.refused except SerialNoPriceYet,
 * which sits under sales.serial. The row keys group by a middle segment: lead, reason, where, ask
 * and action. The toast keys sit under sales.refused.toast.
 */
namespace TalroVia.Presentation.Localisation;

/// <summary>The wording the unsellable queue's rows carry, the cart's refusal toasts, and the device's serial note when no price is
/// known yet.</summary>
public static class SalesRefusedRowStringKeys
{
    /// <summary>
    /// The lead, where and reason keys each include product and device forms. Lead adds other, and
    /// where adds product_data. Reason uses no_price with device_no_price as its device form, and
    /// adds unit_missing and tax_missing.
    /// </summary>
    public static readonly ResourceKey LeadProduct = ResourceKey.For("sales.refused.lead.product");
    public static readonly ResourceKey LeadDevice = ResourceKey.For("sales.refused.lead.device");
    public static readonly ResourceKey LeadOther = ResourceKey.For("sales.refused.lead.other");
    public static readonly ResourceKey ReasonNoPrice = ResourceKey.For("sales.refused.reason.no_price");
    public static readonly ResourceKey ReasonDeviceNoPrice = ResourceKey.For("sales.refused.reason.device_no_price");
    public static readonly ResourceKey ReasonUnitMissing = ResourceKey.For("sales.refused.reason.unit_missing");
    public static readonly ResourceKey ReasonTaxMissing = ResourceKey.For("sales.refused.reason.tax_missing");
    public static readonly ResourceKey WhereProduct = ResourceKey.For("sales.refused.where.product");
    public static readonly ResourceKey WhereDevice = ResourceKey.For("sales.refused.where.device");
    public static readonly ResourceKey WhereProductData = ResourceKey.For("sales.refused.where.product_data");
    public static readonly ResourceKey AskPrice = ResourceKey.For("sales.refused.ask.price");
    public static readonly ResourceKey AskFix = ResourceKey.For("sales.refused.ask.fix");
    /// <summary>
    /// PayBlockedLine and PayBlockedToast share the pay_blocked stem but end in _line and _toast,
    /// and both sit directly under sales.refused, not under toast.
    /// </summary>
    public static readonly ResourceKey PayBlockedLine = ResourceKey.For("sales.refused.pay_blocked_line");
    public static readonly ResourceKey ActionOpenProduct = ResourceKey.For("sales.refused.action.open_product");
    public static readonly ResourceKey Remove = ResourceKey.For("sales.refused.remove");
    public static readonly ResourceKey Amount = ResourceKey.For("sales.refused.amount");
    public static readonly ResourceKey RowLabel = ResourceKey.For("sales.refused.row_label");
    public static readonly ResourceKey PayBlockedToast = ResourceKey.For("sales.refused.pay_blocked_toast");
    /// <summary>
    /// Dropped and DroppedSeparator are siblings directly under sales.refused; the second differs
    /// only by its _separator suffix.
    /// </summary>
    public static readonly ResourceKey Dropped = ResourceKey.For("sales.refused.dropped");
    public static readonly ResourceKey DroppedSeparator = ResourceKey.For("sales.refused.dropped_separator");
    public static readonly ResourceKey ToastNoLot = ResourceKey.For("sales.refused.toast.no_lot");
    public static readonly ResourceKey ToastLotExpired = ResourceKey.For("sales.refused.toast.lot_expired");
    public static readonly ResourceKey ToastLabelQuantity = ResourceKey.For("sales.refused.toast.label_quantity");
    public static readonly ResourceKey ToastQuantity = ResourceKey.For("sales.refused.toast.quantity");
    public static readonly ResourceKey ToastNoVariant = ResourceKey.For("sales.refused.toast.no_variant");
    public static readonly ResourceKey SerialNoPriceYet = ResourceKey.For("sales.serial.no_price_yet");
}
