using TalroVia.Core.Editions;
using TalroVia.Domain.Finance.StaffPay;

namespace TalroVia.Presentation.Features.StaffPay;

/// <summary>One entry of the pay basis list: how the person is paid and the words it shows.</summary>
/// <param name="Kind">How the person is paid.</param>
/// <param name="Label">The words the list shows.</param>
[EditionFeature(Feature.StaffPay)]
public sealed record PayBasisChoice(PayBasisKind Kind, string Label)
{
    /// <inheritdoc />
    public override string ToString() => Label;
}
