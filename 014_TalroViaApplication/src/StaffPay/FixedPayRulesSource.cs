using TalroVia.Core.Editions;
using TalroVia.Domain.Finance.StaffPay;

namespace TalroVia.Application.StaffPay;

/// <summary>A source that reports the rules it was given, regardless of what the settings say.
/// Settable, so a host can replace the value without rebuilding the service graph around it;
/// it raises no change notification.</summary>
[EditionFeature(Feature.StaffPay)]
public sealed class FixedPayRulesSource : IPayRulesSource
{
    /// <summary>
    /// The rules stay as given until a host assigns Current again.
    /// </summary>
    public FixedPayRulesSource(PayRules rules) => Current = rules;

    /// <summary>
    /// Readers see a new value only on their next read, since nothing is notified.
    /// </summary>
    public PayRules Current { get; set; }
}
