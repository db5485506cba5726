using TalroVia.Core.Editions;

namespace TalroVia.Application.StaffPay;

/// <summary>
/// Everything a wages screen needs, read in one snapshot: every payslip, every
/// staff payment, and every advance and loan.
/// </summary>
[EditionFeature(Feature.Salary)]
public sealed record PayRegister(
    IReadOnlyList<PayslipRecord> Payslips,
    IReadOnlyList<StaffPaymentRecord> Payments,
    IReadOnlyList<StaffAdvanceRecord> Advances,
    IReadOnlyList<StaffLoanRecord> Loans);
