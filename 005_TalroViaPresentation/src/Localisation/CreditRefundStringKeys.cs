using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Localisation;

/// <summary>
/// The English strings the refund write actions share — the
/// input each of the three read screens opens on its own verb and their
/// confirmations. Registered in the English pack the app boots with.
/// </summary>
[EditionFeature(Feature.CreditMayGoOverLimit)]
public static class CreditRefundStringKeys
{
    /// <summary>
    /// Every key in this class is under credit.refund.*, so it cannot collide with the
    /// credit.receive.* names used in the payment form.
    /// </summary>
    public static readonly ResourceKey Title = ResourceKey.For("credit.refund.title");
    /// <summary>What the row's action says — "Give refund" from a sale it caused.</summary>
    public static readonly ResourceKey Button = ResourceKey.For("credit.refund.button");
    /// <summary>
    /// The amount and method labels mirror ReceiveAmount and ReceiveMethod but are separate keys,
    /// so refund wording can differ from payment wording.
    /// </summary>
    public static readonly ResourceKey Amount = ResourceKey.For("credit.refund.amount");
    public static readonly ResourceKey Method = ResourceKey.For("credit.refund.method");
    public static readonly ResourceKey Submit = ResourceKey.For("credit.refund.submit");
    /// <summary>
    /// As with ReceiveSubmitAmount, this is the submit label carrying the amount, kept apart from
    /// the plain Submit.
    /// </summary>
    public static readonly ResourceKey SubmitAmount = ResourceKey.For("credit.refund.submit-amount");

    /// <summary>The live preview — what after it will read as.</summary>
    public static readonly ResourceKey PreviewLeft = ResourceKey.For("credit.refund.preview.left");
    /// <summary>
    /// This is the preview's wording for a refund that takes the credit to nothing, next to
    /// PreviewLeft for a partial refund.
    /// </summary>
    public static readonly ResourceKey PreviewClears = ResourceKey.For("credit.refund.preview.clears");

    /// <summary>
    /// There is one refusal key per reason the refund can be turned down. A new reason needs its
    /// own key and pack entry, not a reuse.
    /// </summary>
    public static readonly ResourceKey RefusedNoCredit = ResourceKey.For("credit.refund.refused.no-credit");
    public static readonly ResourceKey RefusedExceeds = ResourceKey.For("credit.refund.refused.exceeds");
    public static readonly ResourceKey RefusedAmountRequired = ResourceKey.For("credit.refund.refused.amount-required");
    public static readonly ResourceKey RefusedDrawer = ResourceKey.For("credit.refund.refused.drawer");
    public static readonly ResourceKey RefusedApproval = ResourceKey.For("credit.refund.refused.approval");
    public static readonly ResourceKey RefusedSeries = ResourceKey.For("credit.refund.refused.series");
    public static readonly ResourceKey RefusedAccount = ResourceKey.For("credit.refund.refused.account");
    public static readonly ResourceKey RefusedNoMethod = ResourceKey.For("credit.refund.refused.no-method");
    /// <summary>
    /// This is the confirmation after a refund is written, declared after the refusals it replaces
    /// on success.
    /// </summary>
    public static readonly ResourceKey Done = ResourceKey.For("credit.refund.done");

    // ---- voiding a ledger entry from its caption

    public static readonly ResourceKey VoidTitle = ResourceKey.For("credit.refund.void.title");
    /// <summary>
    /// The void keys nest under credit.refund.void.*, so their refusals cannot collide with the
    /// refund refusals above.
    /// </summary>
    public static readonly ResourceKey VoidSubtitle = ResourceKey.For("credit.refund.void.subtitle");
    public static readonly ResourceKey VoidConfirm = ResourceKey.For("credit.refund.void.confirm");

    /// <summary>The credit note a refund occasion posts — one valued reason.</summary>
    public static readonly ResourceKey EntryVoided = ResourceKey.For("credit.refund.void.entry");

    /// <summary>
    /// Voiding a receipt is immediate and reversal-only — one sentence.
    /// </summary>
    public static readonly ResourceKey Voided = ResourceKey.For("credit.refund.void.done");

    /// <summary>
    /// The void's own refusals cover an entry already voided, one not found, and the series case.
    /// </summary>
    public static readonly ResourceKey VoidRefusedAlready = ResourceKey.For("credit.refund.void.refused.already");
    public static readonly ResourceKey VoidRefusedUnknown = ResourceKey.For("credit.refund.void.refused.unknown");
    public static readonly ResourceKey VoidRefusedSeries = ResourceKey.For("credit.refund.void.refused.series");
}
