using TalroVia.Core.Editions;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.Features.StaffPay;

/// <summary>One entry of a today row's day-status list: the status and the words it shows.</summary>
/// <param name="Status">The day's status.</param>
/// <param name="Label">The words the list shows.</param>
[EditionFeature(Feature.StaffPay)]
public sealed record DayStatusOption(DayStatusChoice Status, string Label)
{
    /// <inheritdoc />
    public override string ToString() => Label;
}
