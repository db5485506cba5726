/*
 * Holds the catalogue keys for correcting a return. First come the confirmation's texts, then the
 * outcome texts, and last the replaced-by and replaces wordings, each made once through
 * ResourceKey.For under orders.returns.correct.
 */
namespace TalroVia.Presentation.Localisation;

/// <summary>
/// Catalogue keys for the return-correction confirmation and its outcomes.
/// </summary>
public static class ReturnCorrectionStringKeys
{
    public static readonly ResourceKey Label =
        ResourceKey.For("orders.returns.correct.label");

    public static readonly ResourceKey Note =
        ResourceKey.For("orders.returns.correct.note");

    /// <summary>
    /// Multi-word final segments here use underscores, as in reason_label, where the supplier
    /// report keys use hyphens. Keys compare ordinally, so reason-label would name a different
    /// entry.
    /// </summary>
    public static readonly ResourceKey ReasonLabel =
        ResourceKey.For("orders.returns.correct.reason_label");

    public static readonly ResourceKey Confirm =
        ResourceKey.For("orders.returns.correct.confirm");

    public static readonly ResourceKey Cancel =
        ResourceKey.For("orders.returns.correct.cancel");

    /// <summary>
    /// From Denied onward the identifiers name outcomes, not parts of the confirmation. The class
    /// supplies only the keys and maps no result to any of them.
    /// </summary>
    public static readonly ResourceKey Denied =
        ResourceKey.For("orders.returns.correct.denied");

    public static readonly ResourceKey CartNotEmpty =
        ResourceKey.For("orders.returns.correct.cart_not_empty");

    public static readonly ResourceKey Failed =
        ResourceKey.For("orders.returns.correct.failed");

    public static readonly ResourceKey ReasonRequired =
        ResourceKey.For("orders.returns.correct.reason_required");

    public static readonly ResourceKey UnknownReturn =
        ResourceKey.For("orders.returns.correct.unknown_return");

    public static readonly ResourceKey AlreadyReplaced =
        ResourceKey.For("orders.returns.correct.already_replaced");

    public static readonly ResourceKey AlreadyVoided =
        ResourceKey.For("orders.returns.correct.already_voided");

    public static readonly ResourceKey IsExchange =
        ResourceKey.For("orders.returns.correct.is_exchange");

    public static readonly ResourceKey WithoutInvoice =
        ResourceKey.For("orders.returns.correct.without_invoice");

    public static readonly ResourceKey IssuedStoreCredit =
        ResourceKey.For("orders.returns.correct.issued_store_credit");

    public static readonly ResourceKey SessionClosed =
        ResourceKey.For("orders.returns.correct.session_closed");

    public static readonly ResourceKey ReturnNotPermitted =
        ResourceKey.For("orders.returns.correct.return_not_permitted");

    public static readonly ResourceKey Conflict =
        ResourceKey.For("orders.returns.correct.conflict");

    /// <summary>
    /// ReplacedBy and Replaces differ only in their final segment and give the two opposite
    /// wordings of one replacement relation.
    /// </summary>
    public static readonly ResourceKey ReplacedBy =
        ResourceKey.For("orders.returns.correct.replaced_by");

    public static readonly ResourceKey Replaces =
        ResourceKey.For("orders.returns.correct.replaces");
}
