using TalroVia.Core.Monetary;
using TalroVia.Domain.Finance.StaffPay;
using TalroVia.Core.Editions;

namespace TalroVia.Application.StaffPay;

/// <summary>
/// The one settlement a leaving employee's file gets.
/// </summary>
[EditionFeature(TalroVia.Core.Editions.Feature.StaffPayroll)]
public sealed record FinalPay(
    Guid StaffUid,
    DateOnly LastDay,
    Guid RequestUid = default)
{
    /// <summary>
    /// Extra earnings paid on the final payslip; empty by default, so a settlement can carry none.
    /// </summary>
    public IReadOnlyList<PayLineInput> Additions { get; init; } = [];
    /// <summary>
    /// Extra deductions taken on the final payslip; empty by default, like the additions.
    /// </summary>
    public IReadOnlyList<PayLineInput> Deductions { get; init; } = [];

    /// <summary>Advance left, recovered as a deduction on the final payslip.</summary>
    public Money? RecoverAdvance { get; init; }

    /// <summary>Final loan instalment.</summary>
    public Money? LoanInstalment { get; init; }

    /// <summary>Where cash leaves from.</summary>
    public Guid? AccountUid { get; init; }

    /// <summary>
    /// Advance left. Default <see cref="FinalPayChoice.LeaveOwed"/>.
    /// </summary>
    public FinalPayChoice AdvanceChoice { get; init; } = FinalPayChoice.LeaveOwed;

    /// <summary>Loan left. Default <see cref="FinalPayChoice.LeaveOwed"/>.</summary>
    public FinalPayChoice LoanChoice { get; init; } = FinalPayChoice.LeaveOwed;

    /// <summary>Required when either balance is written off.</summary>
    public string WriteOffReason { get; init; } = "";
}

/// <summary>
/// What the final pay left: the advance still recoverable, the loan principal
/// left outstanding.
/// </summary>
[EditionFeature(TalroVia.Core.Editions.Feature.StaffPayroll)]
public sealed record FinalPayRecord(
    Guid Uid,
    DateOnly LastDay,
    Money AdvanceLeft,
    Money LoanLeft);
