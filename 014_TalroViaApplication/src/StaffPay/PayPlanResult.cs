using TalroVia.Core.Editions;
using TalroVia.Domain.Finance.StaffPay;

namespace TalroVia.Application.StaffPay;

/// <summary>
/// A resolution attempt, either a proof or the precise reason for refusing one.
/// </summary>
[EditionFeature(Feature.Payroll)]
public readonly record struct PayPlanResult(PayVerdict? Refusal, PayPlan? Plan);
