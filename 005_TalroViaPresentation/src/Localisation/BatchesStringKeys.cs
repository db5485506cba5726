/*
 * Holds the batch tracker's resource keys as static read-only fields, each built once, when the
 * class is initialised, by passing a dotted string to ResourceKey.For. The middle segment of each
 * string groups the keys by part of the screen: page, key, tile, chip, view, column, status, row,
 * empty, nothing, refused and trace. The EditionFeature attribute ties the whole class to
 * BatchTracking. Callers read the fields directly, and the class has no other state or behaviour.
 */
namespace TalroVia.Presentation.Localisation;

/// <summary>
/// The Products-page batch tracker's resource keys: the page and the dialog behind a batch's trace.
/// The tracker needs the batch tracking edition, so the surface is its edition's.
/// </summary>
[TalroVia.Core.Editions.EditionFeature(TalroVia.Core.Editions.Feature.BatchTracking)]
public static class BatchesStringKeys
{
    // ---- The page --------------------------------------------------------------
    public static readonly ResourceKey Search = ResourceKey.For("batches.page.search");
    /// <summary>
    /// The string given to ResourceKey.For, not the field name, is the key. Renaming a field keeps
    /// its key, but editing a string makes a different key.
    /// </summary>
    public static readonly ResourceKey SearchName = ResourceKey.For("batches.page.search_name");
    public static readonly ResourceKey SearchClear = ResourceKey.For("batches.page.search_clear");
    /// <summary>
    /// This key sits with the page's keys but is filed under batches.key, not batches.page. A
    /// prefix search over page keys will miss it.
    /// </summary>
    public static readonly ResourceKey KeyEscape = ResourceKey.For("batches.key.escape");
    public static readonly ResourceKey WindowLead = ResourceKey.For("batches.page.window_lead");
    public static readonly ResourceKey WindowText = ResourceKey.For("batches.page.window_text");

    // ---- The two tiles ---------------------------------------------------------
    public static readonly ResourceKey TileExpired = ResourceKey.For("batches.tile.expired");
    /// <summary>
    /// Each tile has three keys: a label, a value and a count. The label, its value text and its
    /// count text are therefore looked up and worded separately.
    /// </summary>
    public static readonly ResourceKey TileNear = ResourceKey.For("batches.tile.near");
    public static readonly ResourceKey TileExpiredValue = ResourceKey.For("batches.tile.expired_value");
    public static readonly ResourceKey TileExpiredCount = ResourceKey.For("batches.tile.expired_count");
    public static readonly ResourceKey TileNearValue = ResourceKey.For("batches.tile.near_value");
    public static readonly ResourceKey TileNearCount = ResourceKey.For("batches.tile.near_count");

    // ---- The filter and the two views ------------------------------------------
    public static readonly ResourceKey Chips = ResourceKey.For("batches.chip.group");
    /// <summary>
    /// Chips and Views name their groups with strings ending in .group, which sets them apart from
    /// the chip and view members beside them.
    /// </summary>
    public static readonly ResourceKey ChipNeeds = ResourceKey.For("batches.chip.needs");
    public static readonly ResourceKey ChipExpired = ResourceKey.For("batches.chip.expired");
    public static readonly ResourceKey ChipNear = ResourceKey.For("batches.chip.near");
    public static readonly ResourceKey ChipAll = ResourceKey.For("batches.chip.all");
    public static readonly ResourceKey Views = ResourceKey.For("batches.view.group");
    public static readonly ResourceKey ViewDate = ResourceKey.For("batches.view.date");
    /// <summary>
    /// ViewBatch and ColumnBatch are distinct strings, so the view's name and the column heading
    /// can be worded differently.
    /// </summary>
    public static readonly ResourceKey ViewBatch = ResourceKey.For("batches.view.batch");

    // ---- The list's columns ----------------------------------------------------
    public static readonly ResourceKey ColumnProduct = ResourceKey.For("batches.column.product");
    /// <summary>
    /// List columns live under batches.column. The trace dialog's columns live under
    /// batches.trace.column_*, so ColumnWhen and its neighbours never share a string with these.
    /// </summary>
    public static readonly ResourceKey ColumnBatch = ResourceKey.For("batches.column.batch");
    public static readonly ResourceKey ColumnExpires = ResourceKey.For("batches.column.expires");
    public static readonly ResourceKey ColumnTimeLeft = ResourceKey.For("batches.column.time_left");
    public static readonly ResourceKey ColumnLocation = ResourceKey.For("batches.column.location");
    public static readonly ResourceKey ColumnOnHand = ResourceKey.For("batches.column.on_hand");
    public static readonly ResourceKey ColumnValue = ResourceKey.For("batches.column.value");
    public static readonly ResourceKey ColumnStatus = ResourceKey.For("batches.column.status");

    // ---- A row's status beat (coloured, and worded for the colourblind) --------
    public static readonly ResourceKey StatusExpired = ResourceKey.For("batches.status.expired");
    /// <summary>
    /// StatusNoDate (batches.status.no_date) and the row's NoDate (batches.row.no_date) are
    /// separate keys. The status word and the meter's text for a batch without a date can differ.
    /// </summary>
    public static readonly ResourceKey StatusNear = ResourceKey.For("batches.status.near");
    public static readonly ResourceKey StatusFresh = ResourceKey.For("batches.status.fresh");
    public static readonly ResourceKey StatusNoDate = ResourceKey.For("batches.status.no_date");

    // ---- The meter's words -----------------------------------------------------
    public static readonly ResourceKey NoDate = ResourceKey.For("batches.row.no_date");
    public static readonly ResourceKey NoSku = ResourceKey.For("batches.row.no_sku");
    public static readonly ResourceKey Today = ResourceKey.For("batches.row.today");
    /// <summary>
    /// Past and remaining days use two keys rather than one signed count. A batch on either side of
    /// its date reads from a different string.
    /// </summary>
    public static readonly ResourceKey DaysAgo = ResourceKey.For("batches.row.days_ago");
    public static readonly ResourceKey DaysLeft = ResourceKey.For("batches.row.days_left");
    public static readonly ResourceKey RowTrace = ResourceKey.For("batches.row.trace");
    /// <summary>
    /// RowWriteOff, TraceWriteOff and the refusal WriteOffUnavailable are three strings. Rewording
    /// one leaves the other two as they are.
    /// </summary>
    public static readonly ResourceKey RowWriteOff = ResourceKey.For("batches.row.write_off");

    // ---- The empty states ------------------------------------------------------
    public static readonly ResourceKey EmptyNeeds = ResourceKey.For("batches.empty.needs");
    /// <summary>
    /// Four keys match the four chips (needs, expired, near and all), and EmptySearch is kept apart
    /// from them.
    /// </summary>
    public static readonly ResourceKey EmptyExpired = ResourceKey.For("batches.empty.expired");
    public static readonly ResourceKey EmptyNear = ResourceKey.For("batches.empty.near");
    public static readonly ResourceKey EmptyAll = ResourceKey.For("batches.empty.all");
    public static readonly ResourceKey EmptySearch = ResourceKey.For("batches.empty.search");
    /// <summary>
    /// The Nothing keys sit under batches.nothing, a prefix separate from the per-chip empty states
    /// above.
    /// </summary>
    public static readonly ResourceKey NothingHeading = ResourceKey.For("batches.nothing.heading");
    public static readonly ResourceKey NothingText = ResourceKey.For("batches.nothing.text");
    public static readonly ResourceKey NothingOpenProducts = ResourceKey.For("batches.nothing.open_products");

    // ---- The refusals ------------------------------------------------
    public static readonly ResourceKey NotPermitted = ResourceKey.For("batches.refused.not_permitted");
    /// <summary>
    /// Refusals share the batches.refused prefix: one for permission, one for write-off and one for
    /// trace.
    /// </summary>
    public static readonly ResourceKey WriteOffUnavailable = ResourceKey.For("batches.refused.write_off");
    public static readonly ResourceKey TraceUnavailable = ResourceKey.For("batches.refused.trace");

    // ---- The dialog behind a batch's trace ---------------------------
    public static readonly ResourceKey TraceBack = ResourceKey.For("batches.trace.back");
    public static readonly ResourceKey TraceTitle = ResourceKey.For("batches.trace.title");
    // The expiry date on its own, in words, above the batch's one-line identity.
    public static readonly ResourceKey TraceDated = ResourceKey.For("batches.trace.dated");
    // Where it sits and, when it carries one, its SKU behind a divider.
    public static readonly ResourceKey TraceMeta = ResourceKey.For("batches.trace.meta");
    /// <summary>
    /// TraceExpired and TraceExpires differ by one letter in both field and string. Pick the one
    /// that matches the tense being shown.
    /// </summary>
    public static readonly ResourceKey TraceExpired = ResourceKey.For("batches.trace.expired");
    public static readonly ResourceKey TraceExpires = ResourceKey.For("batches.trace.expires");
    public static readonly ResourceKey TraceWriteOff = ResourceKey.For("batches.trace.write_off");
    public static readonly ResourceKey TraceFootnote = ResourceKey.For("batches.trace.footnote");

    // Its movement feed: its own heading and its columns.
    public static readonly ResourceKey TraceMovements = ResourceKey.For("batches.trace.movements");
    /// <summary>
    /// TraceMovementsLatest has its own string beside TraceMovements, so the feed's heading and its
    /// latest-entries wording are looked up apart.
    /// </summary>
    public static readonly ResourceKey TraceMovementsLatest = ResourceKey.For("batches.trace.movements_latest");
    public static readonly ResourceKey ColumnWhen = ResourceKey.For("batches.trace.column_when");
    public static readonly ResourceKey ColumnWhat = ResourceKey.For("batches.trace.column_what");
    public static readonly ResourceKey ColumnWhere = ResourceKey.For("batches.trace.column_where");
    public static readonly ResourceKey ColumnDocument = ResourceKey.For("batches.trace.column_document");
    public static readonly ResourceKey ColumnCustomer = ResourceKey.For("batches.trace.column_customer");
    /// <summary>
    /// ColumnQuantity closes the trace columns and, like them, uses the batches.trace prefix rather
    /// than batches.column.
    /// </summary>
    public static readonly ResourceKey ColumnQuantity = ResourceKey.For("batches.trace.column_quantity");
}
