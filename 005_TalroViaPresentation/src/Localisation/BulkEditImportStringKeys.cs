namespace TalroVia.Presentation.Localisation;

/// <summary>
/// The import source words the bulk-edit Choose screen shows.
/// </summary>
public static class BulkEditImportStringKeys
{
    /// The source kind's heading.
    public static readonly ResourceKey Kind = ResourceKey.For("bulk_edit.choose.kind.import");

    /// A single import source's own term.
    public static readonly ResourceKey KindDetail = ResourceKey.For("bulk_edit.choose.kind.import_detail");

    /// Lead of the sentence that names the import being used.
    public static readonly ResourceKey Lead = ResourceKey.For("bulk_edit.choose.lead.import");

    /// The search box's placeholder over the sources list.
    public static readonly ResourceKey Search = ResourceKey.For("bulk_edit.choose.import_search");

    /// The Kind filter's placeholder over the sources list.
    public static readonly ResourceKey Filter = ResourceKey.For("bulk_edit.choose.import_filter");

    // The Kind filter's options.
    public static readonly ResourceKey KindAll = ResourceKey.For("bulk_edit.choose.import_kind_all");
    /// <summary>
    /// The files option of the Kind filter; the library option follows it, and KindAll above shows
    /// every source.
    /// </summary>
    public static readonly ResourceKey KindFiles = ResourceKey.For("bulk_edit.choose.import_kind_files");
    public static readonly ResourceKey KindLibrary = ResourceKey.For("bulk_edit.choose.import_kind_library");

    /// The import permission is missing.
    public static readonly ResourceKey Denied = ResourceKey.For("bulk_edit.choose.import_denied");
    /// There are no imports to choose from.
    public static readonly ResourceKey None = ResourceKey.For("bulk_edit.choose.import_none");

    // A source row's secondary line and its note.
    public static readonly ResourceKey Row = ResourceKey.For("bulk_edit.choose.import_row");
    /// <summary>
    /// The note shown under a source row, apart from its secondary line.
    /// </summary>
    public static readonly ResourceKey Note = ResourceKey.For("bulk_edit.choose.import_note");

    /// An import's history line.
    public static readonly ResourceKey History = ResourceKey.For("bulk_edit.choose.import_history");

    /// The line naming the import a screen is using.
    public static readonly ResourceKey Source = ResourceKey.For("bulk_edit.choose.source_import");
}
