using TalroVia.Core.Editions;
using TalroVia.Domain.Finance.StaffPay;

namespace TalroVia.Application.StaffPay;

/// <summary>The source of commission a worker has EARNED, so the pay screens can read it without
/// learning where the results are stored.</summary>
[EditionFeature(Feature.Store)]
public interface IPayCommissionSource
{
    /// <summary>What <paramref name="staffUid"/> has EARNED that no settlement has paid yet, up to
    /// <paramref name="through"/>.</summary>
    IReadOnlyList<PayCommissionEntry> Unsettled(Guid staffUid, DateOnly through);

    /// <summary>What every person who has LEFT was owed in commission, up to
    /// <paramref name="through"/>.</summary>
    /// <remarks>Defaults to empty, so a source with nothing owed to leavers needs no override.</remarks>
    IReadOnlyList<PayCommissionOwed> OwedToLeavers(DateOnly through) => Array.Empty<PayCommissionOwed>();
}
