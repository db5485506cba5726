using TalroVia.Core.Editions;
using TalroVia.Domain.Customers;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// One per <see cref="CreditBreachPolicy"/>, carrying its display name. <see cref="ToString"/> is
/// what the picker shows.
/// </summary>
[EditionFeature(Feature.CreditAccounts)]
public sealed record CreditBreachChoice(CreditBreachPolicy Policy, string Name)
{
    /// <summary>
    /// The picker shows the display name, not the record's generated text.
    /// </summary>
    public override string ToString() => Name;
}
