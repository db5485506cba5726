using System;
using System.Collections.Generic;
using TalroVia.Application.Security;
using TalroVia.Domain.Procurement;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// The words on the purchase-order surfaces for the conditions the screens MAKE. A static, like
/// <see cref="SellingText"/>: each order VERDICT, guard refusal, approval refusal and status maps to one localised
/// sentence, and each status to one pill tone, so the same problem reads the same on every screen.
/// </summary>
public static class PurchaseOrdersText
{
    /// <summary>
    /// <para>
    /// The one sentence a purchase-order VERDICT reads as, so the screen keeps no words of its own. Unknown verdicts
    /// fall to a DEFAULT arm.
    /// </para>
    /// <para>
    /// An out-of-stock verdict names the product when one is given; without it, the generic sentence is used.
    /// </para>
    /// </summary>
    public static string Verdict(ILocaliser localiser, PurchaseOrderVerdict verdict, string product = "")
    {
        ArgumentNullException.ThrowIfNull(localiser);
        return verdict == PurchaseOrderVerdict.PackNotAvailable && product.Length > 0
            ? localiser.Text(PurchasePackStringKeys.VNotAvailable, new Dictionary<string, string>(StringComparer.Ordinal) { ["product"] = product })
            : verdict switch
            {
                PurchaseOrderVerdict.PackNotAvailable => localiser.Text(PurchasePackStringKeys.VNotAvailableAny),
                PurchaseOrderVerdict.PackInvalid => localiser.Text(PurchasePackStringKeys.VInvalid),
                PurchaseOrderVerdict.LineTotalInvalid => localiser.Text(PurchasePackStringKeys.VTotal),

                // NOT FOUND AND NOT TO THIS COMPANY BOTH - nothing of the order's is named.
                PurchaseOrderVerdict.UnknownSupplier or PurchaseOrderVerdict.SupplierRequired
                    => localiser.Text(PurchaseOrdersStringKeys.VerdictSupplier),
                PurchaseOrderVerdict.NoLines => localiser.Text(PurchaseOrdersStringKeys.VerdictNoLines),
                PurchaseOrderVerdict.QuantityNotPositive => localiser.Text(PurchaseOrdersStringKeys.ProblemQuantity),
                PurchaseOrderVerdict.CostNegative => localiser.Text(PurchaseOrdersStringKeys.ProblemCost),
                PurchaseOrderVerdict.UnknownProduct => localiser.Text(PurchaseOrdersStringKeys.ProblemUnknownProduct),
                PurchaseOrderVerdict.LineIsNotStocked => localiser.Text(PurchaseOrdersStringKeys.ProblemNotStocked),
                PurchaseOrderVerdict.QuantityNotInBaseUnit => localiser.Text(PurchaseOrdersStringKeys.ProblemUnit),
                PurchaseOrderVerdict.ExpectedBeforeOrderDate => localiser.Text(PurchaseOrdersStringKeys.VerdictExpected),
                PurchaseOrderVerdict.NoNumberingSeries => localiser.Text(PurchaseOrdersStringKeys.VerdictNumbering),

                // Both wrong-status stories share one sentence.
                PurchaseOrderVerdict.WrongStatus
                    => localiser.Text(PurchaseOrdersStringKeys.VerdictWrongStatus),
                PurchaseOrderVerdict.CreatorCannotApprove => localiser.Text(PurchaseOrdersStringKeys.VerdictCreator),
                PurchaseOrderVerdict.ApproverNotEntitled => localiser.Text(PurchaseOrdersStringKeys.VerdictApprover),
                PurchaseOrderVerdict.HasReceipts => localiser.Text(PurchaseOrdersStringKeys.VerdictHasReceipts),
                _ => localiser.Text(PurchaseOrdersStringKeys.VerdictOther),
            };
    }

    /// <summary>The sentence a guard refusal reads as.</summary>
    public static string GuardRefusal(ILocaliser localiser, GuardVerdict verdict)
    {
        ArgumentNullException.ThrowIfNull(localiser);
        return localiser.Text(verdict == GuardVerdict.LicenceLocked
            ? AccessStringKeys.LockedBackOffice
            : PurchaseOrdersStringKeys.NotPermitted);
    }

    /// <summary>
    /// The sentence a SPECIFIC-APPROVAL refusal wears; the cancelled and the generic refusal name the order number.
    /// </summary>
    public static string ApprovalRefusal(ILocaliser localiser, ApprovalVerdict verdict, string number)
    {
        ArgumentNullException.ThrowIfNull(localiser);
        Dictionary<string, string> args = new(StringComparer.Ordinal) { ["number"] = number };
        return verdict switch
        {
            ApprovalVerdict.Cancelled => localiser.Text(PurchaseOrdersStringKeys.ApprovalCancelled, args),
            ApprovalVerdict.RefusedUnavailable => localiser.Text(ApprovalStringKeys.RefusedUnknown),
            ApprovalVerdict.RefusedApproverLacksPermission => localiser.Text(ApprovalStringKeys.RefusedPermission),
            ApprovalVerdict.RefusedApproverLimitTooLow => localiser.Text(ApprovalStringKeys.RefusedLimit),
            ApprovalVerdict.RefusedSelfApproval => localiser.Text(ApprovalStringKeys.RefusedSelfApproval),
            _ => localiser.Text(PurchaseOrdersStringKeys.ApprovalRefused, args),
        };
    }

    /// <summary>The one status WORD for an order, LOCALISED.</summary>
    public static string StatusWord(ILocaliser localiser, PurchaseOrderStatus status)
    {
        ArgumentNullException.ThrowIfNull(localiser);
        return localiser.Text(status switch
        {
            PurchaseOrderStatus.Draft => PurchaseOrdersStringKeys.StatusDraft,
            PurchaseOrderStatus.Sent => PurchaseOrdersStringKeys.StatusSent,
            PurchaseOrderStatus.PartReceived => PurchaseOrdersStringKeys.StatusPart,
            PurchaseOrderStatus.Received => PurchaseOrdersStringKeys.StatusReceived,
            PurchaseOrderStatus.Closed => PurchaseOrdersStringKeys.StatusClosed,
            PurchaseOrderStatus.Cancelled => PurchaseOrdersStringKeys.StatusCancelled,
            _ => throw new ArgumentOutOfRangeException(nameof(status), status, "Not an order status."),
        });
    }

    /// <summary>
    /// The STATUS PILL TONE for an order. Draft is NEUTRAL; Sent is INFO; Part is WARN, so "waiting on goods" never
    /// reads as done; Received is POSITIVE green; Closed, Cancelled and anything else are NEUTRAL.
    /// </summary>
    public static StatusTone ToneOf(PurchaseOrderStatus status) => status switch
    {
        PurchaseOrderStatus.Draft => StatusTone.Neutral,
        PurchaseOrderStatus.Sent => StatusTone.Info,
        PurchaseOrderStatus.PartReceived => StatusTone.Warn,
        PurchaseOrderStatus.Received => StatusTone.Positive,
        _ => StatusTone.Neutral,
    };
}
