using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;

namespace TalroVia.Domain.Finance.StaffPay;

/// <summary>One period's slice of a monthly cost: what that period spends, and when it starts.</summary>
[EditionFeature(Feature.BasicPayroll)]
public readonly record struct PeriodShare(DateOnly PeriodStart, Money Amount);
