using TalroVia.Application.Reporting;
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Finance;

namespace TalroVia.Application.StaffPay;

/// <summary>One staff member's pay position over a period — the five movements tied to the wages
/// ledger account, with the commission line excluded so it is never double counted.</summary>
[EditionFeature(Feature.StaffPay)]
public sealed record PayRegisterLine(
    Guid StaffUid,
    Money Earned,
    Money Additions,
    Money Deductions,
    Money Recovered,
    Money Paid,
    Money Balance,
    Money? CommissionSettled = null)
{
    /// <summary>Wages posted to the ledger account in the period — earnings plus credited
    /// additions, less the deductions that reduced what was earned. Commission is the sixth line of
    /// the posted entry but stays out of this figure; reporting it here too would count it twice.</summary>
    public Money WagesBooked => Earned + Additions - Deductions;

    /// <summary>Commission settled in the period — a display line only. Zero when the period had none;
    /// its half of an advance settled by commission never appears: the advances and loans lines carry
    /// it, so counting it again would let one amount stand in for itself twice.</summary>
    public Money Commission => CommissionSettled ?? Money.Zero(Earned.Currency);
}

/// <summary>The register's totals row sits beside the per-staff lines, so it is this same shape.</summary>
[EditionFeature(Feature.StaffPay)]
public sealed record PayRegisterFigures(IReadOnlyList<PayRegisterLine> Lines, PayRegisterLine Total, int Payslips);

/// <summary>One staff member's advances and loans over the period, with what was settled against
/// them. <see cref="Instalment"/> is the lognote attribution — an advance repaid off the payslip
/// also reduces Paid and Balance, so that one belongs to both its advance and its salary.</summary>
[EditionFeature(Feature.StaffPay)]
public sealed record AdvanceLoanLine(
    Guid StaffUid,
    Money Advance,
    Money Loan,
    Money Instalment);

/// <summary>
/// The period's advances and loans, one line per staff member, with Advance and Loan figures
/// carried beside the lines. Unlike the pay register, the totals are two bare amounts rather than a
/// line of the same shape, so there is no instalment total here. A maintainer adding one should
/// keep in mind that an instalment taken off the payslip already reduces Paid and Balance in the
/// pay register.
/// </summary>
[EditionFeature(Feature.StaffPay)]
public sealed record AdvanceLoanFigures(
    IReadOnlyList<AdvanceLoanLine> Lines,
    Money Advance,
    Money Loan);

/// <summary>Request for the salaries and wages summary over a report range.</summary>
[EditionFeature(Feature.StaffPay)]
public readonly record struct SalariesAndWagesRequest(ReportRange Range);
