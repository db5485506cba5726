using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Features.StaffPay;

/// <summary>What the pay page reads from outside the pay books: the accounts pay may come from, and wages already entered as expenses.</summary>
[EditionFeature(Feature.StaffPay)]
public interface IStaffPayPageSources
{
    /// <summary>The accounts pay may be paid from, cash first, each with its balance.</summary>
    IReadOnlyList<PayAccountOption> Accounts();

    /// <summary>Salaries already entered as expenses this month up to <paramref name="day"/>; null when there are none.</summary>
    PayDoubleCount? DoubleCount(DateOnly day);
}
