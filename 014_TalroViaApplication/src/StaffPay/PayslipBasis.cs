using TalroVia.Core.Monetary;
using TalroVia.Domain.Finance.StaffPay;
using TalroVia.Core.Editions;

namespace TalroVia.Application.StaffPay;

/// <summary>A basis row as the cashier reads it.</summary>
[EditionFeature(TalroVia.Core.Editions.Feature.StaffPayroll)]
public sealed record PayslipBasis(
    PayBasisKind Kind,
    Money Amount,
    DateOnly EffectiveFrom,
    decimal? OvertimeMultiplier,
    Money? OvertimePerHour);
