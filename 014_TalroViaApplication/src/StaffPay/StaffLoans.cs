namespace TalroVia.Application.StaffPay;

using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Finance;

/// <summary>
/// One advance a staff member has been handed.
///
/// <para>Whose name is on it, which account it came from, who handed
/// it — a cashier who has been removed since is still the answer
/// to who did it on that day, so the names travel with the row
/// rather than being joined in later where they would quietly
/// change.</para></summary>
[EditionFeature(Feature.StaffPayroll)]
public sealed record StaffLoanRecord(
    Guid Uid,
    string DocumentNumber,
    Guid StaffUid,
    string StaffName,
    Guid AccountUid,
    string AccountName,
    Money Amount,
    Money Instalment,
    DateOnly StartsOn,
    string Note,
    string GivenByName,
    DateTimeOffset MadeAt,
    DateOnly BusinessDay);

/// <summary>
/// One payslip, in the words a finance register would use for it.
///
/// <para>A payslip covers the days from <see cref="From"/> to
/// <see cref="To"/>; <see cref="BusinessDay"/> is the day it was
/// made on, not the period it pays for.</para></summary>
[EditionFeature(Feature.StaffPayroll)]
public sealed record PayslipRecord(
    Guid Uid,
    string DocumentNumber,
    Guid StaffUid,
    string StaffName,
    DateOnly From,
    DateOnly To,
    Money Earned,
    Money Corrections,
    Money Additions,
    Money Deductions,
    Money Net,
    Money Recovered,
    Money Instalment,
    Money Paid,
    string MadeByName,
    DateTimeOffset MadeAt,
    DateOnly BusinessDay,
    PayslipVoidRecord? Void,
    Money? CommissionSettled = null)
{
    /// <summary>The salesman commission folded into these
    /// earnings; zero when none was owed.</summary>
    public Money Commission => CommissionSettled ?? Money.Zero(Net.Currency);

    /// <summary>
    /// A payslip stands only while it carries no void record; once voided it no longer counts,
    /// though the row itself is kept with its figures.
    /// </summary>
    public bool Stands => Void is null;
}
