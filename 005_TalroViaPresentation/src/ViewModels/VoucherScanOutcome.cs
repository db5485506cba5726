using System;
using TalroVia.Core.Monetary;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// The outcome of scanning a voucher into a sale. A small record the
/// ticket can apply (or refuse) without knowing which voucher it was.
/// A refusal carries the reason to show; an applied scan carries the
/// remaining amount and the voucher's identity.
/// </summary>
public readonly record struct VoucherScanOutcome(
    bool Applied, string Message, Guid IssueUid, string Number, Money Remaining)
{
    /// <summary>The voucher's issued amount, to word the scan note.</summary>
    public Money Issued { get; init; }
    /// <summary>The last day it runs, to word the note.</summary>
    public DateOnly? LastDay { get; init; }

    /// <summary>A refusal, ready to show, applying nothing.</summary>
    public static VoucherScanOutcome Refused(string message, Money zero) =>
        new(false, message, Guid.Empty, string.Empty, zero);
}
