/*
 * Answers whether a no-receipt return could be recorded as it stands. It runs the shared
 * preparation with no replacement total and reviewOnly set to true, then turns the result into a
 * NoReceiptReviewOutcome. A refusal passes through its verdict, line index and today's price.
 * Otherwise the approval reasons in the prepared facts choose the verdict.
 */
using TalroVia.Application.Security;
using TalroVia.Core.Auditing;

namespace TalroVia.Application.Sales;

/// <summary>
/// The operator's decision surface. It runs the same preparation as the commit and reports
/// whether the return can be recorded as it stands or needs approval. Nothing is journaled,
/// booked or restocked.
/// </summary>
public sealed class ReviewNoReceiptReturnOperation
    : GuardedOperation<NoInvoiceReturn, NoReceiptReviewOutcome>
{
    private readonly NoReceiptPreparation preparation;

    internal ReviewNoReceiptReturnOperation(
        NoReceiptPreparation sharedPreparation, IAuditWriter audit,
        Guid branchUid, Guid? registerUid)
        : base(audit, branchUid, registerUid)
    {
        preparation = sharedPreparation;
    }

    protected override PermissionKey RequiredPermission => Permissions.SalesReturn;

    protected override OriginationClass Originates => OriginationClass.None;

    protected override bool BlockedWhileLocked => true;

    protected override AuditEntityType RefusedEntityType => AuditEntityType.ReturnDocument;

    protected override Task<NoReceiptReviewOutcome> ExecuteAsync(
        UserActor actor, NoInvoiceReturn request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);

        var prepared = preparation.Prepare(actor, request, replacementTotal: null, reviewOnly: true);
        if (prepared.Refusal is { } refused)
            return Task.FromResult(new NoReceiptReviewOutcome(refused.Verdict,
                refused.LineIndex, refused.TodaysPrice, null, prepared.Total));
        // Facts is assumed to be present whenever no refusal came back, and the null-forgiving
        // operator depends on that.
        var facts = prepared.Facts!;
        // Any reason flag, such as OverDayLimit alone, gives NoReceiptNeedsApproval. A line index
        // of -1 and a default price mean no single line is at fault.
        return Task.FromResult(new NoReceiptReviewOutcome(
            facts.Reasons == NoReceiptApprovalReasons.None
                ? ReturnVerdict.Recorded : ReturnVerdict.NoReceiptNeedsApproval,
            -1, default, facts, prepared.Total));
    }
}
