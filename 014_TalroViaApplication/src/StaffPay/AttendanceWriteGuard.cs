using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Finance.StaffPay;

namespace TalroVia.Application.StaffPay;

/// <summary>
/// أثر تغيير حالة الحضور في مبلغ يوم.
/// </summary>
[EditionFeature(TalroVia.Core.Editions.Feature.StaffPayHR)]
public readonly record struct DayPayEffectRequest(
    Guid StaffUid, DateOnly Day, DayStatus? NewStatus);

/// <summary>
/// Breakdown of one day's pay effect; Salary is null where the basis has no salary figure, with
/// Divisor splitting it into a day rate (zero where there is none).
/// </summary>
[EditionFeature(TalroVia.Core.Editions.Feature.StaffPayHR)]
public sealed record DayPayEffect(
    DayPayEffectKind Kind, PayBasisKind Basis, Money Amount, int Minutes,
    Money Rate, decimal Multiplier, Money? Salary = null, int Divisor = 0);
