namespace TalroVia.Presentation.Localisation;

/// <summary>
/// The data screen's and file dialogs' strings: the class names, the result
/// sentences, the sawmill's reasons. The dryness sentences are never minted - they reach through the
/// chapter-2 keys so the wizard and the data screen speak in one voice -, and *recipe* is never an
/// operator word (3.6).
/// </summary>
public static class InterchangeStringKeys
{
    /// <summary>
    /// The names of the three kinds of data that can be imported and exported. A new kind needs its
    /// own key here.
    /// </summary>
    public static readonly ResourceKey ClassProducts = ResourceKey.For("data.class.products");
    public static readonly ResourceKey ClassCustomers = ResourceKey.For("data.class.customers");
    public static readonly ResourceKey ClassSuppliers = ResourceKey.For("data.class.suppliers");
    public static readonly ResourceKey MatchedOn = ResourceKey.For("data.matched-on");
    public static readonly ResourceKey Exported = ResourceKey.For("data.exported");
    public static readonly ResourceKey TemplateWritten = ResourceKey.For("data.template-written");
    public static readonly ResourceKey Previewed = ResourceKey.For("data.previewed");
    public static readonly ResourceKey Imported = ResourceKey.For("data.imported");
    /// <summary>
    /// The refusal keys for a whole file: nothing written, a bad header line, an empty file, or the
    /// file refused.
    /// </summary>
    public static readonly ResourceKey NothingWritten = ResourceKey.For("data.nothing-written");
    public static readonly ResourceKey HeaderRefused = ResourceKey.For("data.header-refused");
    public static readonly ResourceKey EmptyFile = ResourceKey.For("data.empty-file");
    public static readonly ResourceKey FileRefused = ResourceKey.For("data.file-refused");
    /// <summary>
    /// The "data.row." keys give the reason one row was refused, shown for each refused row, while
    /// the rest of the file is handled.
    /// </summary>
    public static readonly ResourceKey RowDuplicate = ResourceKey.For("data.row.duplicate");
    public static readonly ResourceKey RowNoName = ResourceKey.For("data.row.no-name");
    public static readonly ResourceKey RowUnknownUnit = ResourceKey.For("data.row.unknown-unit");
    public static readonly ResourceKey RowPrice = ResourceKey.For("data.row.price");
    public static readonly ResourceKey RowRefused = ResourceKey.For("data.row.refused");
}
