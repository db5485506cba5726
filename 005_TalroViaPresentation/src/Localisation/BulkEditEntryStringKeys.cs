namespace TalroVia.Presentation.Localisation;

/// <summary>
/// The bulk-edit entry screen's own words.
/// </summary>
public static class BulkEditEntryStringKeys
{
    /// <summary>
    /// The list entry's label.
    /// </summary>
    public static readonly ResourceKey List = ResourceKey.For("bulk_edit.entry.list");

    /// <summary>
    /// The document entry's label.
    /// </summary>
    public static readonly ResourceKey Document = ResourceKey.For("bulk_edit.entry.document");
}
