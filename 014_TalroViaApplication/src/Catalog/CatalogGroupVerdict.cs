namespace TalroVia.Application.Catalog;

/// <summary>What a category or brand command came to.</summary>
public enum CatalogGroupVerdict
{
    /// <summary>The change was written.</summary>
    Applied,

    /// <summary>Nothing differed from what is stored.</summary>
    NoChange,

    /// <summary>No category or brand has the uid.</summary>
    Unknown,

    /// <summary>The name is empty.</summary>
    NameRequired,

    /// <summary>Another category or brand already has the name.</summary>
    DuplicateName,

    /// <summary>The category would sit deeper than the tree allows.</summary>
    TooDeep,

    /// <summary>The category still holds products.</summary>
    HoldsProducts,
}
