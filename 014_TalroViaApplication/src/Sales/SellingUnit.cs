using TalroVia.Domain.Catalog;

namespace TalroVia.Application.Sales;

/// <summary>A unit a product is sold in: its class, abbreviation and optional name.</summary>
public readonly record struct SellingUnit(UnitClass Class, string Abbreviation)
{
    /// <summary>
    /// Defaults to empty rather than null when no name is given.
    /// </summary>
    public string Name { get; init; } = string.Empty;

    /// <summary>Whether the price is shown per unit - for weighed and measured units.</summary>
    public bool ShowsPricePerUnit => this.Class is UnitClass.Measurable;
}
