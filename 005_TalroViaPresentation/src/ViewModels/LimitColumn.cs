using TalroVia.Core.Editions;

namespace TalroVia.Presentation.ViewModels;

/// <summary>One limit column, by name.</summary>
[EditionFeature(Feature.SpecialCustomers)]
public sealed record LimitColumn(string Name)
{
    /// <summary>The column's name.</summary>
    public string Name { get; init; } = Name;
}
