/*
 * Holds the resource keys for the bulk-entry history as static fields, each built once by
 * ResourceKey.For. Every key begins with products.import.history. The fields are grouped by where
 * they appear: tabs, list columns and row kinds, list states, the detail panel, row actions, and
 * the stopped markers. Callers pass a field to ILocaliser rather than writing the dotted string.
 */
namespace TalroVia.Presentation.Localisation;

/// <summary>
/// The bulk-entry history's words: the tabs window, the list,
/// the panel, the row's actions, the client line. Vocabulary frozen chunk-level:
/// *import*, *added*, *edited*, *skipped*, *unit*; never *adjustment* for the stock sense.
/// </summary>
public static class ImportHistoryStringKeys
{
    /// <summary>
    /// These tab keys name the window and its two tabs. MainOnly shares the group.
    /// </summary>
    public static readonly ResourceKey TabsName = ResourceKey.For("products.import.history.tabs_name");
    public static readonly ResourceKey TabNew = ResourceKey.For("products.import.history.tab_new");
    public static readonly ResourceKey TabHistory = ResourceKey.For("products.import.history.tab_history");
    public static readonly ResourceKey MainOnly = ResourceKey.For("products.import.history.main_only");

    /// <summary>
    /// Each list column has its own header key. RowWhen sits with the columns under the same
    /// prefix.
    /// </summary>
    public static readonly ResourceKey ColImport = ResourceKey.For("products.import.history.col_import");
    public static readonly ResourceKey ColFile = ResourceKey.For("products.import.history.col_file");
    public static readonly ResourceKey ColAdded = ResourceKey.For("products.import.history.col_added");
    public static readonly ResourceKey ColLibrary = ResourceKey.For("products.import.history.col_library");
    public static readonly ResourceKey ColSkipped = ResourceKey.For("products.import.history.col_skipped");
    public static readonly ResourceKey ColAdjustment = ResourceKey.For("products.import.history.col_adjustment");
    public static readonly ResourceKey RowWhen = ResourceKey.For("products.import.history.row_when");
    /// <summary>
    /// Each kind of import has its own key, so the kind shown on a row is chosen by picking one of
    /// these fields. A new kind needs a new field here.
    /// </summary>
    public static readonly ResourceKey KindOwnFile = ResourceKey.For("products.import.history.kind_own_file");
    public static readonly ResourceKey KindBulkCreate = ResourceKey.For("products.import.history.kind_bulk_create");
    public static readonly ResourceKey KindCatalogue = ResourceKey.For("products.import.history.kind_catalogue");
    public static readonly ResourceKey KindAddFromLibrary = ResourceKey.For("products.import.history.kind_add_from_library");
    public static readonly ResourceKey KindAddAll = ResourceKey.For("products.import.history.kind_add_all");

    /// <summary>
    /// The list's states are separate keys: nothing in stock, none, empty, loading and failed. This
    /// lets each state be worded apart from the others.
    /// </summary>
    public static readonly ResourceKey NoStock = ResourceKey.For("products.import.history.no_stock");
    public static readonly ResourceKey None = ResourceKey.For("products.import.history.none");
    public static readonly ResourceKey Footnote = ResourceKey.For("products.import.history.footnote");
    public static readonly ResourceKey Empty = ResourceKey.For("products.import.history.empty");
    public static readonly ResourceKey Loading = ResourceKey.For("products.import.history.loading");
    public static readonly ResourceKey Failed = ResourceKey.For("products.import.history.failed");
    /// <summary>
    /// ClientNote is its own key among the list strings.
    /// </summary>
    public static readonly ResourceKey ClientNote = ResourceKey.For("products.import.history.client_note");

    /// <summary>
    /// Each section of the detail panel has its own heading key.
    /// </summary>
    public static readonly ResourceKey PanelProducts = ResourceKey.For("products.import.history.panel_products");
    public static readonly ResourceKey PanelLibrary = ResourceKey.For("products.import.history.panel_library");
    public static readonly ResourceKey PanelSkipped = ResourceKey.For("products.import.history.panel_skipped");
    public static readonly ResourceKey PanelCreated = ResourceKey.For("products.import.history.panel_created");
    /// <summary>
    /// PanelCreatedCount is separate from PanelCreated, and PanelAndMore is separate again. The
    /// panel can therefore have one wording for the heading and another for any count or overflow
    /// line.
    /// </summary>
    public static readonly ResourceKey PanelCreatedCount = ResourceKey.For("products.import.history.panel_created_count");
    public static readonly ResourceKey PanelAndMore = ResourceKey.For("products.import.history.panel_and_more");
    public static readonly ResourceKey PanelNoProducts = ResourceKey.For("products.import.history.panel_no_products");
    public static readonly ResourceKey PanelLinked = ResourceKey.For("products.import.history.panel_linked");
    public static readonly ResourceKey PanelAdjustmentText = ResourceKey.For("products.import.history.panel_adjustment_text");
    /// <summary>
    /// The panel keeps separate keys for the case with content and the case without it:
    /// PanelAdjustmentText and PanelNoAdjustment, and PanelHoldsNothing for a panel with nothing in
    /// it.
    /// </summary>
    public static readonly ResourceKey PanelNoAdjustment = ResourceKey.For("products.import.history.panel_no_adjustment");
    public static readonly ResourceKey PanelHoldsNothing = ResourceKey.For("products.import.history.panel_holds_nothing");

    /// <summary>
    /// These keys name the actions offered from a row, followed by the panel's hint and its
    /// accessible name.
    /// </summary>
    public static readonly ResourceKey ShowProducts = ResourceKey.For("products.import.history.show_products");
    public static readonly ResourceKey EditInBulk = ResourceKey.For("products.import.history.edit_in_bulk");
    public static readonly ResourceKey PrintLabels = ResourceKey.For("products.import.history.print_labels");
    public static readonly ResourceKey PanelHint = ResourceKey.For("products.import.history.panel_hint");
    public static readonly ResourceKey PanelName = ResourceKey.For("products.import.history.panel_name");

    /// <summary>
    /// The stopped state has one key for the list row and another for the panel, so the two places
    /// can word it differently.
    /// </summary>
    public static readonly ResourceKey RowStopped = ResourceKey.For("products.import.history.row_stopped");
    public static readonly ResourceKey PanelStopped = ResourceKey.For("products.import.history.panel_stopped");
}
