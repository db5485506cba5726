namespace TalroVia.Presentation.Localisation;

using TalroVia.Core.Editions;

/// <summary>
/// The reorder worklist's string keys.
/// Projection.Reorder only; real text in <c>Resources/Strings/Strings.en.axaml</c>.
/// </summary>
[EditionFeature(Feature.Inventory)]
public static class ReorderPageStringKeys
{
    /// <summary>
    /// "Search" — the page search box's marker. Its contents are
    /// caller-owned product text the worklist filters the lines by, the one on
    /// the page.
    /// </summary>
    public static readonly ResourceKey Search = ResourceKey.For("reorder.page.search");

    /// <summary>
    /// "Search by name" — the page search's watermark, centred
    /// and dim inside the one lighter-grey field.
    /// </summary>
    public static readonly ResourceKey SearchName = ResourceKey.For("reorder.page.search-name");

    /// <summary>
    /// "Clear" — the page search's accessible name: the field's
    /// ever-present x collapses to nothing once its text clears.
    /// </summary>
    public static readonly ResourceKey SearchClear = ResourceKey.For("reorder.page.search-clear");

    /// <summary>
    /// "Esc" — the key chip of the in-page Close badge, and its accessible name
    /// (read as the key, not as the act Escape performs).
    /// </summary>
    public static readonly ResourceKey KeyEscape = ResourceKey.For("reorder.key.escape");

    /// <summary>
    /// "Print" — the page's print action: the same filtered lines the export
    /// writes, as a printed PDF on the page's printing seam.
    /// </summary>
    public static readonly ResourceKey Print = ResourceKey.For("reorder.page.print");

    /// <summary>
    /// "Set levels" — the set-levels action that opens the batch panel: one modal over the filtered rows where minimums and points are
    /// set in bulk, then saved in one step.
    /// </summary>
    public static readonly ResourceKey SetLevels = ResourceKey.For("reorder.page.set-levels");

    /// <summary>"Low on stock" — the low tile's label.</summary>
    public static readonly ResourceKey TileLow = ResourceKey.For("reorder.tile.low");

    /// <summary>"{0} product(s) at or below the level they were asked to be kept above" — the hint line.</summary>
    public static readonly ResourceKey TileLowLine = ResourceKey.For("reorder.tile.low-line");

    /// <summary>"Out of stock" — the out tile's label.</summary>
    public static readonly ResourceKey TileOut = ResourceKey.For("reorder.tile.out");

    /// <summary>"{0} product(s) that are tracked and showing zero" — the hint line.</summary>
    public static readonly ResourceKey TileOutLine = ResourceKey.For("reorder.tile.out-line");

    /// <summary>"With a reorder level" — the label of the tile that counts the listed products.</summary>
    public static readonly ResourceKey TileLevels = ResourceKey.For("reorder.tile.levels");

    /// <summary>"{0} product(s) with a point to reorder at" — the hint line.</summary>
    public static readonly ResourceKey TileLevelsLine = ResourceKey.For("reorder.tile.levels-line");

    /// <summary>"Show" — the filter chips' label.</summary>
    public static readonly ResourceKey Chips = ResourceKey.For("reorder.chips");

    /// <summary>"All" — the show-everything chip.</summary>
    public static readonly ResourceKey ChipAll = ResourceKey.For("reorder.chip.all");

    /// <summary>"Low" — the low chip.</summary>
    public static readonly ResourceKey ChipLow = ResourceKey.For("reorder.chip.low");

    /// <summary>"Out" — the out chip.</summary>
    public static readonly ResourceKey ChipOut = ResourceKey.For("reorder.chip.out");

    /// <summary>"Product" — the product column's header.</summary>
    public static readonly ResourceKey ColumnProduct = ResourceKey.For("reorder.column.product");

    /// <summary>"On hand" — the on-hand column's header.</summary>
    public static readonly ResourceKey ColumnOnHand = ResourceKey.For("reorder.column.on-hand");

    /// <summary>"Min" — the minimum column's header.</summary>
    public static readonly ResourceKey ColumnMinimum = ResourceKey.For("reorder.column.minimum");

    /// <summary>"Reorder at" — the reorder point column's header.</summary>
    public static readonly ResourceKey ColumnReorderPoint = ResourceKey.For("reorder.column.reorder-point");

    /// <summary>"Reorder by" — the reorder quantity column's header.</summary>
    public static readonly ResourceKey ColumnReorderQuantity = ResourceKey.For("reorder.column.reorder-quantity");

    /// <summary>"Suggested order" — the suggested order column's header.</summary>
    public static readonly ResourceKey ColumnSuggested = ResourceKey.For("reorder.column.suggested");

    /// <summary>"Supplier" — the supplier column's header.</summary>
    public static readonly ResourceKey ColumnSupplier = ResourceKey.For("reorder.column.supplier");

    /// <summary>"SKU" — the SKU column's header, shown on wide screens only.</summary>
    public static readonly ResourceKey ColumnSku = ResourceKey.For("reorder.column.sku");

    /// <summary>"Unit" — the unit column's header.</summary>
    public static readonly ResourceKey ColumnUnit = ResourceKey.For("reorder.column.unit");

    /// <summary>"LOW" — a low row's badge.</summary>
    public static readonly ResourceKey RowLow = ResourceKey.For("reorder.row.low");

    /// <summary>"OUT" — an out row's badge.</summary>
    public static readonly ResourceKey RowOut = ResourceKey.For("reorder.row.out");

    /// <summary>"{0} (owed)" — a row's on-hand figure for stock already sold into the red.</summary>
    public static readonly ResourceKey RowBelowZero = ResourceKey.For("reorder.row.below-zero");

    /// <summary>"Not set" — a point, minimum or suggestion nobody has decided.</summary>
    public static readonly ResourceKey RowNotSet = ResourceKey.For("reorder.row.not-set");

    /// <summary>"No supplier" — a suggestion nobody can act on yet.</summary>
    public static readonly ResourceKey RowNoSupplier = ResourceKey.For("reorder.row.no-supplier");

    /// <summary>"SKU:" — prefixes a product's barcode in its name cell,
    /// rendered in the mono face, so the worklist carries no second column and the
    /// batch levels dialog stays unchanged.</summary>
    public static readonly ResourceKey RowNoSku = ResourceKey.For("reorder.row.no-sku");

    /// <summary>
    /// "Reorder by {0}" — the quantity the page adds to refill. Every frontier
    /// shape — counted, weighed, by volume — stocks and purchases in one unit,
    /// the packaging size above it: a fractional bag on the page is
    /// misleading, as the order screen would say in ITEMS — the same "word, not
    /// noun with offsets" rule the order screen's `decrement word` follows.
    /// </summary>
    public static readonly ResourceKey RowByQuantity = ResourceKey.For("reorder.row.by-quantity");

    /// <summary>
    /// "Reorder to {0}" — the stock the page buys up to: above zero, so the shelf
    /// that ran out is back on sale rather than exactly empty again.
    /// </summary>
    public static readonly ResourceKey RowToReach = ResourceKey.For("reorder.row.to-reach");

    /// <summary>The select provider's accessible name, rendered only on signed-in surfaces.</summary>
    public static readonly ResourceKey RowSelect = ResourceKey.For("reorder.row.select");

    /// <summary>"The lines you have refilled now, though some sold while they were away." — the export's caption line.</summary>
    public static readonly ResourceKey Caption = ResourceKey.For("reorder.page.caption");

    /// <summary>The empty state a worklist with no needs shows ("all" chip).</summary>
    public static readonly ResourceKey EmptyAll = ResourceKey.For("reorder.empty.all");

    /// <summary>The empty state a worklist with no low lines shows ("low" chip).</summary>
    public static readonly ResourceKey EmptyLow = ResourceKey.For("reorder.empty.low");

    /// <summary>The empty state a worklist with no out lines shows ("out" chip).</summary>
    public static readonly ResourceKey EmptyOut = ResourceKey.For("reorder.empty.out");

    /// <summary>The empty state a filter text matching nothing leaves, beneath the page's filter row.</summary>
    public static readonly ResourceKey EmptySearch = ResourceKey.For("reorder.empty.search");

    /// <summary>The worklist empty state's heading ("everything is on hand").</summary>
    public static readonly ResourceKey NoneHeading = ResourceKey.For("reorder.none.heading");

    /// <summary>The empty state's explanation.</summary>
    public static readonly ResourceKey NoneText = ResourceKey.For("reorder.none.text");

    /// <summary>The empty state's action: opens the stock section the page lives under.</summary>
    public static readonly ResourceKey NoneOpenStock = ResourceKey.For("reorder.none.open-stock");

    /// <summary>"You are not permitted to view this report." — shown in place of the worklist.</summary>
    public static readonly ResourceKey NotPermitted = ResourceKey.For("reorder.refused.view");

    // ── Export ────────────────────────────────────────────────

    /// <summary>The headline a page export carries: "Stock to reorder".</summary>
    public static readonly ResourceKey ListTitle = ResourceKey.For("reorder.list.title");

    /// <summary>Label before a page export's filter settings: "Filters: ".</summary>
    public static readonly ResourceKey ExportFilters = ResourceKey.For("reorder.export.filters");

    /// <summary>The search filter's word, used inside the export's settings line: "Search: {0}".</summary>
    public static readonly ResourceKey ExportFiltersSearch = ResourceKey.For("reorder.export.filters-search");

    /// <summary>"Saved {0}. Open it?" — a page export completed; the Files host opens it.</summary>
    public static readonly ResourceKey ExportDone = ResourceKey.For("reorder.export.done");

    /// <summary>"You are not permitted to export this report." — missing export.report capability.</summary>
    public static readonly ResourceKey ExportRefused = ResourceKey.For("reorder.export.refused");

    /// <summary>"The file could not be written, so nothing was exported." — an IO failure when writing the export.</summary>
    public static readonly ResourceKey ExportFileFailed = ResourceKey.For("reorder.export.file-failed");

    /// <summary>"{0} column(s) have no heading this file format can carry, and were left out." — the columns a reader would lose with their headings; replaces "You are not permitted to export this report." for the note.</summary>
    public static readonly ResourceKey ExportUnrepresentable = ResourceKey.For("reorder.export.unrepresentable");

    /// <summary>"Save anyway" — keeps the export on the note's refusal, committing the export with the note's lines as its own outcome.</summary>
    public static readonly ResourceKey ExportSaveAnyway = ResourceKey.For("reorder.export.save-anyway");

    /// <summary>The export panel's amended close: a single-word "Cancel" rather than the hand's "Not now", matching the shared card's family.</summary>
    public static readonly ResourceKey Cancel = ResourceKey.For("reorder.cancel");

    // -- Set-reorder-levels panel ---------------------------

    /// <summary>"Set reorder levels" — the batch panel's title.</summary>
    public static readonly ResourceKey LevelsTitle = ResourceKey.For("reorder.levels.title");

    /// <summary>"Strikes zero with the hand. f. p is refused" — the hint the field carries at rest.</summary>
    public static readonly ResourceKey LevelsSubtitle = ResourceKey.For("reorder.levels.subtitle");

    /// <summary>"These are the lines the filter shows. Anything you leave out stays as it is." — the standing lead-in.</summary>
    public static readonly ResourceKey LevelsLead = ResourceKey.For("reorder.levels.lead");

    /// <summary>"Close" — the panel's tappable escape chrome and its key chip's name.</summary>
    public static readonly ResourceKey LevelsClose = ResourceKey.For("reorder.levels.close");

    /// <summary>"Add" — the controls' heading.</summary>
    public static readonly ResourceKey LevelsAdd = ResourceKey.For("reorder.levels.add");

    /// <summary>"enter f. p" — the controls' placeholder, the archetype's word-not-noun hint.</summary>
    public static readonly ResourceKey LevelsAddPlaceholder = ResourceKey.For("reorder.levels.add-placeholder");

    /// <summary>"Add one" — the Add button's face.</summary>
    public static readonly ResourceKey LevelsAddOne = ResourceKey.For("reorder.levels.add-one");

    /// <summary>"Add none" — the Add button's face when nothing has been ticked yet.</summary>
    public static readonly ResourceKey LevelsAddNone = ResourceKey.For("reorder.levels.add-none");

    /// <summary>"on hand {0}" — a line's secondary, in the quieter tone.</summary>
    public static readonly ResourceKey LevelsOnHand = ResourceKey.For("reorder.levels.on-hand");

    /// <summary>" · " — the line's secondary separator between points and minimum.</summary>
    public static readonly ResourceKey LevelsHintSeparator = ResourceKey.For("reorder.levels.hint-separator");

    /// <summary>"Not set" — a level the line does not carry.</summary>
    public static readonly ResourceKey LevelsNoneYet = ResourceKey.For("reorder.levels.none-yet");

    /// <summary>The tappable bare x's name ("Remove"); carries the control's key chip.</summary>
    public static readonly ResourceKey LevelsRemove = ResourceKey.For("reorder.levels.remove");

    /// <summary>Auto-name prefix carried by every movable panel: lets a host wrap one in a movable window without knowing it is one.</summary>
    public static readonly ResourceKey LevelsBoxName = ResourceKey.For("reorder.levels.box-name");

    /// <summary>"<em>{0}</em> is not a level I can read." — names the text the controls could not read, so nothing is saved behind the reader's back (a UI refusal rule, so a literal per the punctuation convention of the archetype).</summary>
    public static readonly ResourceKey LevelsUnreadable = ResourceKey.For("reorder.levels.unreadable");

    /// <summary>"{0} — {1}" — a saved row's line: the product's code and what was done to it.</summary>
    public static readonly ResourceKey LevelsRowSaved = ResourceKey.For("reorder.levels.row-saved");

    /// <summary>"Unnamed" — a badge for a product with no code.</summary>
    public static readonly ResourceKey LevelsRowUnknown = ResourceKey.For("reorder.levels.row-unknown");

    /// <summary>"Nothing was saved." — the panel's headline when its save saved nothing.</summary>
    public static readonly ResourceKey LevelsNothingSaved = ResourceKey.For("reorder.levels.nothing-saved");

    /// <summary>"Enter a figure for at least one product first." — a nothing-entered refusal.</summary>
    public static readonly ResourceKey LevelsEmpty = ResourceKey.For("reorder.levels.empty");

    /// <summary>"{0} done, and {1} not." — a save that half refused: the saved lines stand, the not-saved stay listed so the levels dialog is never both half-finished and lost.</summary>
    public static readonly ResourceKey LevelsPartly = ResourceKey.For("reorder.levels.partly");

    /// <summary>"{0} done. Nothing else was changed." — every line ticked applied cleanly.</summary>
    public static readonly ResourceKey LevelsSaved = ResourceKey.For("reorder.levels.saved");

    /// <summary>"You are not permitted to set reorder levels." — the desk refused.</summary>
    public static readonly ResourceKey LevelsNotPermitted = ResourceKey.For("reorder.levels.refused");

    /// <summary>"Save {0}" — the save button, named for what one production does.</summary>
    public static readonly ResourceKey LevelsSave = ResourceKey.For("reorder.levels.save");
}
