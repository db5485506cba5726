using TalroVia.Core.Editions;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// One choice in a payment-type or bank-account selector, worded in the language being spoken.
/// </summary>
[EditionFeature(Feature.CustomerAccounts)]
public sealed record AccountOptionViewModel(int Value, string Name);
