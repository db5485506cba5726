using TalroVia.Core.Editions;
using TalroVia.Domain.Finance.StaffPay;

namespace TalroVia.Application.StaffPay;

/// <param name="StaffUid">The person's immutable identity.</param>
/// <param name="Name">Display name — what the payroll-set UI shows beside the toggle.</param>
/// <param name="Profile">The staff settings record (pay type, rate/salary, rounding).</param>
/// <param name="Rules">The branch attendance rules.</param>
/// <param name="From">Inclusive UTC+7 period start.</param>
/// <param name="To">Inclusive UTC+7 period end.</param>
/// <param name="Days">This person's InService day facts for the period, one per in-service date (no repeats).</param>
[EditionFeature(Feature.StaffPayroll)]
public sealed record PayInput(
    Guid StaffUid,
    string Name,
    PersonPayProfile Profile,
    PayRules Rules,
    DateOnly From,
    DateOnly To,
    IReadOnlyList<DayFact> Days);
