namespace TalroVia.Presentation.ViewModels.Locations;

using TalroVia.Core.Editions;

/// <summary>
/// One value in the Location-kind picker. Pairs a
/// location kind's numeric value with its localised name. Exposed so the XAML data
/// template can resolve the record member accessors.
/// </summary>
/// <param name="Kind">The numeric value of the kind this entry represents.</param>
/// <param name="Name">The human-readable name shown in the picker.</param>
[EditionFeature(Feature.MultiLocation)]
public readonly record struct LocationKindChoiceViewModel(int Kind, string Name);
