using TalroVia.Core.Editions;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// One credit limit mode, carrying its display name. <see cref="HasLimit"/> says whether the mode
/// carries a limit figure.
/// </summary>
[EditionFeature(Feature.CreditAccounts)]
public sealed record CreditLimitModeChoice(CreditLimitMode Mode, string Name)
{
    /// <summary>
    /// Only Fixed carries a limit figure; every other mode hides the figure field.
    /// </summary>
    public bool HasLimit => Mode == CreditLimitMode.Fixed;

    public override string ToString() => Name;
}
