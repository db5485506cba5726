/*
 * Reports a no-receipt review's verdict, line index, today's price, total and optional approval
 * facts.
 */
using TalroVia.Core.Monetary;
using TalroVia.Domain.Sales;

namespace TalroVia.Application.Sales;

public readonly record struct NoReceiptReviewOutcome(
    ReturnVerdict Verdict,
    int LineIndex,
    Money TodaysPrice,
    NoReceiptApprovalFacts? Facts,
    Money Total);
