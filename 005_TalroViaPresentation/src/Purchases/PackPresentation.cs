namespace TalroVia.Presentation.Purchases;

using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;
using TalroVia.Domain.Catalog;
using TalroVia.Presentation.Catalog;
using TalroVia.Presentation.Localisation;

/// <summary>One level of a product's unit ladder as a receipt presents it.</summary>
/// <param name="Level">The catalogue's packaging level.</param>
/// <param name="Abbreviation">The level's abbreviation.</param>
/// <param name="Name">The level's name.</param>
public sealed record ReceiptPackLevel(PackLevel Level, string Abbreviation, string Name);

/// <summary>
/// Everything a receipt's selector needs to present a product's ladder: the levels themselves, the naming
/// (locale base plus product override) and the source for a level's name override.
/// </summary>
/// <param name="Levels">The product's packaging levels.</param>
/// <param name="BaseNames">The base unit names, or <c>null</c> when none apply.</param>
/// <param name="ProductNames">The per-product unit names, or <c>null</c> when none apply.</param>
/// <param name="LevelNames">The source for per-level unit names, or <c>null</c> when none is given.</param>
public sealed record ReceiptPackSet(
    IReadOnlyList<ReceiptPackLevel> Levels,
    PackUnitNames? BaseNames = null,
    PackUnitNames? ProductNames = null,
    PackUnitNameSource? LevelNames = null)
{
    /// <summary>A set with no levels.</summary>
    public static ReceiptPackSet None { get; } = new([]);
}

/// <summary>
/// One displayable pack option: the unit it posts (<see cref="UnitCode"/>; <c>null</c> for the product's own unit)
/// and its presentation.
/// </summary>
/// <param name="UnitCode">The level's unit code, or <c>null</c> for the product's own unit.</param>
/// <param name="Abbreviation">The level's display abbreviation, also the option's text.</param>
/// <param name="Name">The level's name.</param>
/// <param name="Factor">The quantity of the next smaller level one unit of this level stands for.</param>
/// <param name="RootFactor">The base quantity one unit of this level stands for.</param>
/// <param name="EntryUnit">The unit quantities entered at this level are expressed in.</param>
/// <param name="LevelCost">The unit cost for this level, or <c>null</c> when none is known.</param>
/// <param name="IsDefaultBuy">Whether this is the product's default buying level.</param>
/// <param name="IsWithdrawn">Whether the level has been withdrawn.</param>
public sealed record PackChoice(
    string? UnitCode,
    string Abbreviation,
    string Name,
    long Factor,
    long RootFactor,
    Unit EntryUnit,
    Money? LevelCost,
    bool IsDefaultBuy,
    bool IsWithdrawn = false)
{
    /// <summary>Whether this option is the product's own unit, i.e. carries no <see cref="UnitCode"/>.</summary>
    public bool IsOwn => UnitCode is null;

    /// <summary>
    /// The abbreviation is returned because the selector shows an option by its text, as the
    /// Abbreviation parameter notes; returning Name or the record's default text would change what
    /// every pack option displays.
    /// </summary>
    public override string ToString() => Abbreviation;
}
