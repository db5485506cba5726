namespace TalroVia.Presentation.ViewModels;

/// <summary>What a row in the combined search list is.</summary>
public enum SearchRowKind
{
    /// <remarks>One sellable thing, or one that still has to be added from the catalogue.</remarks>
    Product,

    /// <remarks>A product that has options — shown by family name, expanding to its options.</remarks>
    Family,

    /// <remarks>An option of an expanded family, shown as its own sellable row.</remarks>
    Option,

    /// <remarks>Starts a group of rows that match how someone typically finds them.</remarks>
    Divider,

    /// <remarks>End of the shortlist, shown when the full screen has more behind it.</remarks>
    ShowAll
}
