using TalroVia.Core.Editions;

namespace TalroVia.Application.StaffPay;

/// <summary>
/// Pay what is owed – one staff member's owed balance, out of an
/// account.
/// </summary>
[EditionFeature(Feature.StaffPay)]
public sealed record PayOwed(
    Guid StaffUid,
    Core.Monetary.Money Amount,
    Guid AccountUid,
    Guid RequestUid = default);

/// <summary>
/// One row of a pay-everyone sweep – the staff uid and optional
/// overrides.
/// </summary>
/// <remarks>
/// The amounts and the account default to absent; <see cref="IncludeNotMarkedDays"/>
/// defaults on.
/// </remarks>
[EditionFeature(Feature.StaffPay)]
public sealed record PayEveryoneRow(Guid StaffUid)
{
    /// <summary>
    /// Null means no cash is paid on this row; the same for the other amounts below, which stay
    /// absent unless set.
    /// </summary>
    public Core.Monetary.Money? PayNow { get; init; }

    /// <summary>
    /// The account the cash comes out of, absent by default like the amounts.
    /// </summary>
    public Guid? AccountUid { get; init; }

    public Core.Monetary.Money? RecoverAdvance { get; init; }

    public Core.Monetary.Money? LoanInstalment { get; init; }

    /// <summary>
    /// Defaults on, as in MakePayslip, so unmarked register days count unless a row turns this off.
    /// </summary>
    public bool IncludeNotMarkedDays { get; init; } = true;
}
