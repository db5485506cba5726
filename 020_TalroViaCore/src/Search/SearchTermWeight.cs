namespace TalroVia.Core.Search;

/// <summary>
/// The field a search term was filed from, and how strongly it speaks for its product: a higher
/// value is a stronger weight.
/// </summary>
/// <remarks>
/// <para>
/// The value is what the index stores and what a <see cref="SearchWeightMask"/> bit addresses. The
/// word catalogue packs a weight into three bits, so every weight lies in 0 to 7; the words it
/// reads are filed at <see cref="Pack"/>, <see cref="Tag"/>, <see cref="Reference"/>,
/// <see cref="Name"/> and <see cref="Facet"/>, while codes and barcodes are looked up in the index.
/// </para>
/// <para>
/// The names after the eight are the same weights under the names the catalogue, the library and
/// the search modes give them.
/// </para>
/// </remarks>
public enum SearchTermWeight
{
    /// <summary>A packing-unit word: it finds the product without adding to its rank.</summary>
    Pack = 0,

    /// <summary>A tag, or a word that describes the product weakly.</summary>
    Tag = 1,

    /// <summary>A category, brand, generic name or composition.</summary>
    Reference = 2,

    /// <summary>A SKU or product code.</summary>
    Code = 3,

    /// <summary>A barcode.</summary>
    Barcode = 4,

    /// <summary>A word of the product's own name.</summary>
    Name = 5,

    /// <summary>An option value, such as a colour or a size: a second beside the main word.</summary>
    Facet = 6,

    /// <summary>A packing-unit word held on its own in the index; it scores as <see cref="Pack"/>.</summary>
    BarePack = 7,

    /// <summary>No weight: a word that only finds.</summary>
    None = Pack,

    /// <summary>A pack word, as the product is also known.</summary>
    Aka = Pack,

    /// <summary>A live attribute word the product is still found by.</summary>
    Attribute = Pack,

    /// <summary>A descriptor word matched at its end.</summary>
    DescriptorSuffix = Pack,

    /// <summary>A weak word.</summary>
    Weak = Tag,

    /// <summary>A descriptor word matched at its front.</summary>
    DescriptorPrefix = Tag,

    /// <summary>A middling word.</summary>
    Medium = Reference,

    /// <summary>A descriptor word matched whole.</summary>
    DescriptorExact = Reference,

    /// <summary>A SKU.</summary>
    Sku = Code,

    /// <summary>The suffix key of a code.</summary>
    Suffix = Code,

    /// <summary>A strong word.</summary>
    Strong = Name,

    /// <summary>A word of the title.</summary>
    Title = Name,

    /// <summary>A word of the primary name.</summary>
    PrimaryName = Name,

    /// <summary>A word of a secondary name.</summary>
    SecondaryName = Facet,

    /// <summary>A word of an alternate name.</summary>
    AlternateName = Facet,
}
