using TalroVia.Core.Quantities;
using TalroVia.Domain.Inventory;

namespace TalroVia.Application.Catalog;

/// <summary>One product a picker offers.</summary>
/// <param name="Variants">The family's variants when the picker lists them; null for a row that is no family.</param>
public sealed record ProductPick(
    Guid Uid,
    string Name,
    string ParentName,
    IReadOnlyList<string> OptionWords,
    string Code,
    string UnitCode,
    Quantity? OnHand,
    StockCondition? Condition,
    IReadOnlyList<ParentVariant>? Variants,
    bool IsArchived,
    SearchMatchTier MatchTier)
{
    /// <summary>The catalogue library item this row stands for, where the picker offers one.</summary>
    public LibraryPick? Library { get; init; }

    /// <summary>The typed code read as more than one GTIN form.</summary>
    public bool GtinFormsAmbiguous { get; init; }

    /// <summary>The typed text is this product's code exactly.</summary>
    public bool IsExactCode { get; init; }

    /// <summary>The product is the parent of variants.</summary>
    public bool HasVariants { get; init; }

    /// <summary>The pack level the typed code named, when it named one.</summary>
    public PackRow? Pack { get; init; }
}
