/*
 * Holds the void dialog's keys as static readonly ResourceKey fields. Every string sits under
 * orders.returns.void, a branch of the returns history prefix, so none of them collides with a
 * history key of the same field name.
 */
namespace TalroVia.Presentation.Localisation;

/// <summary>String keys for the return void dialog text.</summary>
public static class ReturnVoidStringKeys
{
    /// <summary>The void dialog's title line.</summary>
    public static readonly ResourceKey Label = ResourceKey.For("orders.returns.void.label");
    /// <summary>
    /// Note and ReasonLabel are separate keys, note and reason_label, under the void branch.
    /// </summary>
    public static readonly ResourceKey Note = ResourceKey.For("orders.returns.void.note");
    public static readonly ResourceKey ReasonLabel = ResourceKey.For("orders.returns.void.reason_label");
    public static readonly ResourceKey Confirm = ResourceKey.For("orders.returns.void.confirm");
    public static readonly ResourceKey Cancel = ResourceKey.For("orders.returns.void.cancel");
    public static readonly ResourceKey Done = ResourceKey.For("orders.returns.void.done");
    /// <summary>
    /// The consequence keys share the consequence_ prefix, with the endings cash, other, goods,
    /// account and voucher. The class holds no rule for choosing between them.
    /// </summary>
    public static readonly ResourceKey ConsequenceCash = ResourceKey.For("orders.returns.void.consequence_cash");

    /// <summary>The same consequence for the non-cash settlements.</summary>
    public static readonly ResourceKey ConsequenceOther = ResourceKey.For("orders.returns.void.consequence_other");

    /// <summary>The consequence for goods that came back.</summary>
    public static readonly ResourceKey ConsequenceGoods = ResourceKey.For("orders.returns.void.consequence_goods");
    /// <summary>
    /// ConsequenceAccount and ConsequenceVoucher carry no summary comments. Their strings are
    /// consequence_account and consequence_voucher.
    /// </summary>
    public static readonly ResourceKey ConsequenceAccount = ResourceKey.For("orders.returns.void.consequence_account");
    public static readonly ResourceKey ConsequenceVoucher = ResourceKey.For("orders.returns.void.consequence_voucher");
    public static readonly ResourceKey Notice = ResourceKey.For("orders.returns.void.notice");
    /// <summary>
    /// Denied through AlreadyReplaced sit directly under the void branch with no further grouping.
    /// Each has its own distinct string.
    /// </summary>
    public static readonly ResourceKey Denied = ResourceKey.For("orders.returns.void.denied");
    public static readonly ResourceKey ReasonRequired = ResourceKey.For("orders.returns.void.reason_required");
    public static readonly ResourceKey UnknownReturn = ResourceKey.For("orders.returns.void.unknown_return");
    public static readonly ResourceKey AlreadyVoided = ResourceKey.For("orders.returns.void.already_voided");
    public static readonly ResourceKey AlreadyReplaced = ResourceKey.For("orders.returns.void.already_replaced");

    public static readonly ResourceKey IsExchange = ResourceKey.For("orders.returns.void.is_exchange");
    public static readonly ResourceKey StoreCreditSpent = ResourceKey.For("orders.returns.void.store_credit_spent");

    /// <summary>
    /// StoreCreditNeedsProfessional is a separate key from StoreCreditSpent above it.
    /// </summary>
    public static readonly ResourceKey StoreCreditNeedsProfessional = ResourceKey.For("orders.returns.void.store_credit_needs_professional");

    /// <summary>
    /// DeviceMovedOn, LotShort and StockShort are three distinct keys. LotShort and StockShort
    /// differ only by their first word.
    /// </summary>
    public static readonly ResourceKey DeviceMovedOn = ResourceKey.For("orders.returns.void.device_moved_on");
    public static readonly ResourceKey LotShort = ResourceKey.For("orders.returns.void.lot_short");
    public static readonly ResourceKey StockShort = ResourceKey.For("orders.returns.void.stock_short");

    /// <summary>
    /// NoOpenSession is orders.returns.void.no_open_session. Failed below is the void branch's own
    /// failed key, distinct from the history class's Failed.
    /// </summary>
    public static readonly ResourceKey NoOpenSession = ResourceKey.For("orders.returns.void.no_open_session");

    /// <summary>The failed copy.</summary>
    public static readonly ResourceKey Failed = ResourceKey.For("orders.returns.void.failed");
}
