using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;

namespace TalroVia.Application.StaffPay;

/// <summary>Staff-pay persisted; pass the read-back to the printer.</summary>
[EditionFeature(Feature.Payroll)]
public sealed record StaffPaymentRecord(
    Guid Uid, string DocumentNumber,
    Guid? PayslipUid, string? PayslipNumber,
    Guid StaffUid, string StaffName,
    Guid AccountUid, string AccountName,
    Money Amount, Money TowardOwed, Money BecameAdvance,
    string PaidByName, DateTimeOffset MadeAt, DateOnly BusinessDay);

/// <summary>General-cash-out persisted (no payslip); pass the read-back to the printer.</summary>
[EditionFeature(Feature.Payroll)]
public sealed record StaffAdvanceRecord(
    Guid Uid, string DocumentNumber,
    Guid StaffUid, string StaffName,
    Guid AccountUid, string AccountName,
    Money Amount, string Note,
    string GivenByName, DateTimeOffset MadeAt, DateOnly BusinessDay);
