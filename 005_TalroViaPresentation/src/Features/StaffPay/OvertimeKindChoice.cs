using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Features.StaffPay;

/// <summary>One entry of the overtime list: paid as a multiple of the pay, or as a fixed amount each.</summary>
/// <param name="IsFixedAmount">True for a fixed amount each; false for a multiple of the pay.</param>
/// <param name="Label">The words the list shows.</param>
[EditionFeature(Feature.StaffPay)]
public sealed record OvertimeKindChoice(bool IsFixedAmount, string Label)
{
    /// <inheritdoc />
    public override string ToString() => Label;
}
