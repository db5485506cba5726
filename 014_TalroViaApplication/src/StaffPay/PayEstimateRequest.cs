using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Finance.StaffPay;

namespace TalroVia.Application.StaffPay;

/// <summary>What one timekeeper's pay day would make them, up to a given date.</summary>
[EditionFeature(Feature.StaffPayInstalmentTracking)]
public sealed record PayEstimateRequest(Guid StaffUid, DateOnly To)
{
    /// <summary>
    /// Both lists default to empty, so a request that sets neither adds or deducts nothing beyond
    /// the computed pay.
    /// </summary>
    public IReadOnlyList<PayLineInput> Additions { get; init; } = [];
    public IReadOnlyList<PayLineInput> Deductions { get; init; } = [];

    /// <summary>
    /// Null leaves advance recovery unset.
    /// </summary>
    public Money? RecoverAdvance { get; init; }

    public Money? LoanInstalment { get; init; }

    /// <summary>
    /// Null leaves the pay-now amount unset.
    /// </summary>
    public Money? PayNow { get; init; }

    /// <summary>Whether days not yet marked are included; defaults to true.</summary>
    public bool IncludeNotMarkedDays { get; init; } = true;
}
