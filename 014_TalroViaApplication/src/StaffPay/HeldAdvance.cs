using TalroVia.Core.Monetary;
using TalroVia.Domain.Finance.StaffPay;
using TalroVia.Core.Editions;

namespace TalroVia.Application.StaffPay;

/// <summary>
/// One advance not yet recovered from a payslip, shown for the advance pool.
/// </summary>
[EditionFeature(TalroVia.Core.Editions.Feature.StaffPayroll)]
public sealed record HeldAdvance(
    string DocumentNumber,
    DateOnly Day,
    string Note,
    Money Amount);
