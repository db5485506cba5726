using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;

namespace TalroVia.Application.StaffPay;

/// <summary>
/// Make a payslip – a staff uid, the period's end date, lines and
/// choices.
/// </summary>
/// <remarks>
/// A default payslip (no lines) is legal.
/// </remarks>
[EditionFeature(Feature.StaffPay)]
public sealed record MakePayslip(
    Guid StaffUid,
    DateOnly To,
    Guid RequestUid = default)
{
    /// <summary>
    /// Lines added to gross. Defaults empty.
    /// </summary>
    public IReadOnlyList<PayLineInput> Additions { get; init; } = [];

    /// <summary>
    /// Lines taken off gross. Defaults empty, as <see cref="Additions"/>.
    /// </summary>
    public IReadOnlyList<PayLineInput> Deductions { get; init; } = [];

    /// <summary>
    /// How much advance is recovered on this payslip. Null when not
    /// given.
    /// </summary>
    public Core.Monetary.Money? RecoverAdvance { get; init; }

    /// <summary>
    /// How much loan is installed on this payslip. Null when not
    /// given.
    /// </summary>
    public Core.Monetary.Money? LoanInstalment { get; init; }

    /// <summary>
    /// What is paid now, in cash. Null when not given.
    /// </summary>
    public Core.Monetary.Money? PayNow { get; init; }

    /// <summary>Which account the cash comes out of.</summary>
    public Guid? AccountUid { get; init; }

    /// <summary>
    /// Whether days not marked in the register are included. Defaults on.
    /// </summary>
    public bool IncludeNotMarkedDays { get; init; } = true;
}

/// <summary>What a payslip did – its number and the verdict.</summary>
[EditionFeature(Feature.StaffPay)]
public readonly record struct PayOutcome(
    PayVerdict Verdict,
    Guid Uid = default,
    string DocumentNumber = "",
    Guid PaymentUid = default,
    string PaymentNumber = "",
    PaySettlement? Settlement = null,
    PayBalances? Balances = null,
    PayBalances? BalancesBefore = null,
    int CommissionEntries = 0,
    Core.Monetary.Money? CommissionAmount = null)
{
    /// <summary>Posted this time.</summary>
    public bool Applied => Verdict == PayVerdict.Applied;

    /// <summary>The same request arriving again.</summary>
    public bool Replayed => Verdict == PayVerdict.Replayed;

    /// <summary>Either of those – the payslip stands either way.</summary>
    public bool Succeeded =>
        Verdict is PayVerdict.Applied or PayVerdict.Replayed;

    /// <summary>A refusal, with nothing posted behind it.</summary>
    public static PayOutcome Refused(PayVerdict verdict) => new(verdict);
}
