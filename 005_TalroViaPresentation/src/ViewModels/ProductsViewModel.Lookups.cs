using TalroVia.Domain.Catalog;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// Uid is nullable so that one choice can stand for no category.
/// </summary>
public readonly record struct CategoryChoiceViewModel(Guid? Uid, string Name);

/// <summary>A product kind the switch offers: what it is called, and what clicking it chooses.</summary>
public readonly record struct ProductKindChoiceViewModel(ProductType Type, string Name);

/// <summary>One saved barcode: its label, and, for a label code, how many units it carries.</summary>
/// <param name="Value">The saved code.</param>
/// <param name="QuantityMultiplier">Units one scan sells.</param>
/// <param name="MultiplierText">"5x" - what the row shows beside the code.</param>
/// <param name="IsPending">Typed but not yet saved - the same kind of row, so the operator can tell
/// one asked for but not confirmed from one already on the product.</param>
public readonly record struct BarcodeChipViewModel(string Value, int QuantityMultiplier, string MultiplierText, bool IsPending = false, string PackText = "")
{
    /// <summary>
    /// An empty PackText means the barcode is not a pack barcode.
    /// </summary>
    public bool IsPackBarcode => !string.IsNullOrEmpty(PackText);
    /// <summary>
    /// A multiplier of 1 or less, or an empty text, shows nothing; a single unit needs no "1x".
    /// </summary>
    public bool ShowsMultiplier => QuantityMultiplier > 1 && MultiplierText.Length > 0;
}

/// <summary>One option the tile-colour picker offers.</summary>
/// <param name="Code">What the row saves - <see cref="string.Empty"/> for "no colour", the
/// same row without a swatch.</param>
/// <param name="BrushKey">The desktop resource for its swatch - null for the "none" row.</param>
/// <param name="Name">How the row is worded.</param>
public readonly record struct TileColourChoiceViewModel(string Code, string? BrushKey, string Name)
{
    /// <summary>The saved value with the built-in "none" represented by an empty code.</summary>
    public string StoredCode => Code ?? string.Empty;

    /// <summary>Whether there is a swatch to draw beside the name.</summary>
    public bool HasSwatch => !string.IsNullOrEmpty(BrushKey);
}
