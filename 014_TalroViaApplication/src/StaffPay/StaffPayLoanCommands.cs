using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;

namespace TalroVia.Application.StaffPay;

/// <summary>Record an extra repayment of a staff loan into an account.</summary>
[EditionFeature(Feature.StaffPay)]
public sealed record RepayLoan(
    Guid StaffUid,
    Money Amount,
    Guid AccountUid,
    string Note = "",
    Guid RequestUid = default);

/// <summary>Change the instalment of a staff loan.</summary>
[EditionFeature(Feature.StaffPay)]
public sealed record ChangeInstalment(Guid StaffUid, Guid LoanUid, Money Instalment, Guid RequestUid = default);

/// <summary>Write off a staff owing or advance.</summary>
[EditionFeature(Feature.StaffPay)]
public sealed record WriteOff(
    Guid StaffUid,
    WriteOffKind Kind,
    Money Amount,
    string Reason,
    Guid RequestUid = default);

/// <summary>Bring in what a staff member already owes, is advanced and owes on a loan, when StaffPay is first set up.</summary>
[EditionFeature(Feature.StaffPay)]
public sealed record EnterOpeningBalances(
    Guid StaffUid,
    Money Owed,
    Money Advance,
    Money Loan,
    Money Instalment,
    Guid RequestUid = default);

/// <summary>Void a payslip.</summary>
[EditionFeature(Feature.StaffPay)]
public sealed record VoidPayslip(Guid PayslipUid, string Reason);
