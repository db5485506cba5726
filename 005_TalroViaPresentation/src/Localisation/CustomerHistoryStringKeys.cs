using TalroVia.Presentation.Localisation;

namespace TalroVia.Presentation.Localisation;

/// <summary>
/// The keys for the customer's own history — what you sold him, what he brought
/// back, what you took from him, and the devices he owns — wearing one outfit
/// with four tabs and a search box into every field.
/// </summary>
public static class CustomerHistoryStringKeys
{
    // ═══ The tabs — written headings a counter reads by eye, never icons ═══

    public static readonly ResourceKey TabSoldTo = ResourceKey.For("customer-history.tab.sold-to");
    /// <summary>
    /// Every field here is a static readonly key built once from its id string. The id, not the
    /// field name, is what a translation bundle is looked up by. Renaming a field is local, but
    /// editing an id string orphans every translated entry under it.
    /// </summary>
    public static readonly ResourceKey TabReturns = ResourceKey.For("customer-history.tab.returns");
    public static readonly ResourceKey TabBoughtFrom = ResourceKey.For("customer-history.tab.bought-from");
    /// <summary>
    /// The four tab keys share the "customer-history.tab." prefix. A fifth tab needs its own id
    /// here and in every bundle, or it shows no translated text.
    /// </summary>
    public static readonly ResourceKey TabDevices = ResourceKey.For("customer-history.tab.devices");
    /// <summary>The tabs control's name for assistive technology.</summary>
    public static readonly ResourceKey TabsName = ResourceKey.For("customer-history.tabs.name");

    // ═══ Seeing the history — a reader who cannot reach the button also sees
    //     a word on his way out (the action is not only the cursor) ═══

    public static readonly ResourceKey SeeHistory = ResourceKey.For("customer-history.see-history");

    // ═══ The search box — one shape into every field of whichever document is
    //     on screen, a counter that says how many were shown and how many
    //     there are, and a label that names the field. The four tabs read in
    //     the machine's wording (TalroVia is the machine): the external
    //     pharmacist's vocabulary in one place only. ═══

    public static readonly ResourceKey SearchLabel = ResourceKey.For("customer-history.search.label");
    /// <summary>
    /// One search key per tab, in the same order as the tab keys above. A view that picks the key
    /// by tab must keep the two lists in step.
    /// </summary>
    public static readonly ResourceKey SearchSoldTo = ResourceKey.For("customer-history.search.sold-to");
    public static readonly ResourceKey SearchReturns = ResourceKey.For("customer-history.search.returns");
    public static readonly ResourceKey SearchBoughtFrom = ResourceKey.For("customer-history.search.bought-from");
    public static readonly ResourceKey SearchDevices = ResourceKey.For("customer-history.search.devices");
    /// <summary>
    /// This id is distinct from CustomerPageStringKeys.SearchClear ("customers.page.search.clear").
    /// Each screen's bundle entry can be translated on its own, so the two must not be folded into
    /// one key.
    /// </summary>
    public static readonly ResourceKey SearchClear = ResourceKey.For("customer-history.search.clear");

    // ═══ The columns — one header per column, so a screen reader names the
    //     table and a low-vision operator reads the header _ over the value._ ═══

    public static readonly ResourceKey ColumnDate = ResourceKey.For("customer-history.column.date");
    /// <summary>
    /// The column ids sit under "customer-history.column." and are separate from the account
    /// statement's "customers.page.account.column." ids. A Date header on each screen resolves
    /// through different entries.
    /// </summary>
    public static readonly ResourceKey ColumnSale = ResourceKey.For("customer-history.column.sale");
    public static readonly ResourceKey ColumnReturn = ResourceKey.For("customer-history.column.return");
    public static readonly ResourceKey ColumnBill = ResourceKey.For("customer-history.column.bill");
    public static readonly ResourceKey ColumnItems = ResourceKey.For("customer-history.column.items");
    public static readonly ResourceKey ColumnPaidWith = ResourceKey.For("customer-history.column.paid-with");
    public static readonly ResourceKey ColumnTotal = ResourceKey.For("customer-history.column.total");
    public static readonly ResourceKey ColumnOnAccount = ResourceKey.For("customer-history.column.on-account");
    public static readonly ResourceKey ColumnStatus = ResourceKey.For("customer-history.column.status");
    /// <summary>
    /// Against, HandedBack, ToAccount, Paid and StillOwed serve the return and bought-from tables.
    /// They carry no "sold-to" or "returns" segment, so nothing in the id ties them to one tab.
    /// </summary>
    public static readonly ResourceKey ColumnAgainst = ResourceKey.For("customer-history.column.against");
    public static readonly ResourceKey ColumnHandedBack = ResourceKey.For("customer-history.column.handed-back");
    public static readonly ResourceKey ColumnToAccount = ResourceKey.For("customer-history.column.to-account");
    public static readonly ResourceKey ColumnPaid = ResourceKey.For("customer-history.column.paid");
    public static readonly ResourceKey ColumnStillOwed = ResourceKey.For("customer-history.column.still-owed");
    /// <summary>
    /// Device and Code head the Devices tab; WhatHappened, Document and Amount follow in the same
    /// group. Each is its own entry even where two tabs show similar words.
    /// </summary>
    public static readonly ResourceKey ColumnDevice = ResourceKey.For("customer-history.column.device");
    public static readonly ResourceKey ColumnCode = ResourceKey.For("customer-history.column.code");
    public static readonly ResourceKey ColumnWhatHappened = ResourceKey.For("customer-history.column.what-happened");
    public static readonly ResourceKey ColumnDocument = ResourceKey.For("customer-history.column.document");
    /// <summary>
    /// Amount is the last column id in this group. A new column goes here with the same
    /// "customer-history.column." prefix.
    /// </summary>
    public static readonly ResourceKey ColumnAmount = ResourceKey.For("customer-history.column.amount");

    /// <summary>The one-line bill's close — "+2 more" — plus the count the row is hiding.</summary>
    public static readonly ResourceKey ItemsMore = ResourceKey.For("customer-history.items.more");

    /// <summary>Open the bill on the Sales page — the whole row is also activatable.</summary>
    public static readonly ResourceKey Open = ResourceKey.For("customer-history.open");

    /// <summary>Open a named bill on the Sales page — "Open bill SB-2026-00083."</summary>
    public static readonly ResourceKey OpenNamed = ResourceKey.For("customer-history.open.named");

    /// <summary>Expand a bill's own lines in place.</summary>
    public static readonly ResourceKey Expand = ResourceKey.For("customer-history.expand");

    /// <summary>Fold a bill's lines away.</summary>
    public static readonly ResourceKey Collapse = ResourceKey.For("customer-history.collapse");

    /// <summary>One bill line's quantity and unit price — "2 × 18,000.00".</summary>
    public static readonly ResourceKey LineQuantityPrice = ResourceKey.For("customer-history.line.quantity-price");

    // ═══ The pills — the same words a receipt and the Payments tab already carry ═══

    public static readonly ResourceKey StatusReplaced = ResourceKey.For("customer-history.status.replaced");
    /// <summary>On a correction bill — "Correction — fixes SB-00083".</summary>
    public static readonly ResourceKey StatusCorrection = ResourceKey.For("customer-history.status.correction");
    /// <summary>The correction bill's own status line — "Correction — fixes SB-2026-00083."</summary>
    public static readonly ResourceKey StatusCorrectionOf = ResourceKey.For("customer-history.status.correction-of");
    /// <summary>
    /// The status and pill keys mix two prefixes, "customer-history.status." and
    /// "customer-history.pill.". StatusTradeIn and PillTradeIn are different ids with different
    /// uses and are not interchangeable.
    /// </summary>
    public static readonly ResourceKey PillNoReceipt = ResourceKey.For("customer-history.pill.no-receipt");
    /// <summary>On a bill the two sides owe each other — it is a trade.</summary>
    public static readonly ResourceKey PillTradeIn = ResourceKey.For("customer-history.pill.trade-in");
    /// <summary>On a return that handed out a device bought back — "trade-in".</summary>
    public static readonly ResourceKey StatusTradeIn = ResourceKey.For("customer-history.status.trade-in");
    /// <summary>
    /// This key has no doc comment; its id is "customer-history.pill.devices".
    /// </summary>
    public static readonly ResourceKey PillDevices = ResourceKey.For("customer-history.pill.devices");
    /// <summary>A chip's count caption — "12 bought" beside the number, not above it.</summary>
    public static readonly ResourceKey DirectionBought = ResourceKey.For("customer-history.direction.bought");
    /// <summary>
    /// Sold and Returned complete the three direction captions begun by DirectionBought, all under
    /// "customer-history.direction.".
    /// </summary>
    public static readonly ResourceKey DirectionSold = ResourceKey.For("customer-history.direction.sold");
    /// <summary>
    /// Returned is the third of these captions. A chip showing a count picks one of the three by
    /// direction.
    /// </summary>
    public static readonly ResourceKey DirectionReturned = ResourceKey.For("customer-history.direction.returned");

    // ═══ Section headers — count and total in words, income and spending on two
    //     distinct colours whose glyphs and labels also mean the same, the way
    //     every money line in the app already reads ═══

    public static readonly ResourceKey CaptionSales = ResourceKey.For("customer-history.caption.sales");
    /// <summary>
    /// The four caption ids mirror the section headers of the Sales, Returns, Bills and Devices
    /// sections, one per section.
    /// </summary>
    public static readonly ResourceKey CaptionReturns = ResourceKey.For("customer-history.caption.returns");
    public static readonly ResourceKey CaptionBills = ResourceKey.For("customer-history.caption.bills");
    /// <summary>
    /// The Devices caption is kept apart from the PillDevices id above, even though both speak of
    /// devices.
    /// </summary>
    public static readonly ResourceKey CaptionDevices = ResourceKey.For("customer-history.caption.devices");

    // ═══ Empty states — saying why a tab is empty matters, because an empty return
    //     list and a forgotten search term are different and a pharmacist will
    //     otherwise assume the worst ═══

    public static readonly ResourceKey EmptySoldToHeading = ResourceKey.For("customer-history.empty.sold-to.heading");
    /// <summary>
    /// Each tab has a heading key and a text key for its empty state. Both ids end in ".heading" or
    /// ".text" under the tab's name, so a missing pair member shows as untranslated on only half
    /// the panel.
    /// </summary>
    public static readonly ResourceKey EmptySoldToText = ResourceKey.For("customer-history.empty.sold-to.text");
    public static readonly ResourceKey EmptyReturnsHeading = ResourceKey.For("customer-history.empty.returns.heading");
    /// <summary>
    /// The Returns pair follows the same heading and text shape as the Sold-to pair.
    /// </summary>
    public static readonly ResourceKey EmptyReturnsText = ResourceKey.For("customer-history.empty.returns.text");
    public static readonly ResourceKey EmptyBoughtFromHeading = ResourceKey.For("customer-history.empty.bought-from.heading");
    /// <summary>
    /// The Bought-from pair follows the same heading and text shape.
    /// </summary>
    public static readonly ResourceKey EmptyBoughtFromText = ResourceKey.For("customer-history.empty.bought-from.text");
    public static readonly ResourceKey EmptyDevicesHeading = ResourceKey.For("customer-history.empty.devices.heading");
    /// <summary>
    /// The Devices pair follows the same shape. The narrowed heading below is a separate id with a
    /// different meaning.
    /// </summary>
    public static readonly ResourceKey EmptyDevicesText = ResourceKey.For("customer-history.empty.devices.text");

    /// <summary>This operator's own catalogue holds no devices — the two statements differ,
    /// and the wording must not read as "this customer owns none".</summary>
    public static readonly ResourceKey EmptyDevicesNarrowedHeading = ResourceKey.For("customer-history.empty.devices-narrowed.heading");
    /// <summary>
    /// These three cover a tab emptied by narrowing rather than by having no data: filtered in
    /// general, by search, and by period. They differ from the per-tab empty keys above.
    /// </summary>
    public static readonly ResourceKey EmptyFiltered = ResourceKey.For("customer-history.empty.filtered");
    /// <summary>
    /// The search-narrowed case; distinct from the period case that follows.
    /// </summary>
    public static readonly ResourceKey EmptyFilteredSearch = ResourceKey.For("customer-history.empty.filtered-search");
    /// <summary>
    /// The period-narrowed case. A view showing both a search term and a period must choose between
    /// this and the previous key itself.
    /// </summary>
    public static readonly ResourceKey EmptyFilteredPeriod = ResourceKey.For("customer-history.empty.filtered-period");

    // ═══ Loading — without a key the page spoke English from the filters while it waited ═══

    public static readonly ResourceKey Loading = ResourceKey.For("customer-history.loading");

    // ═══ Two notices — a common fact about the screen becomes
    //     one notice at the top, not a phrase repeated on every row ═══

    /// <summary>The Bought-from tab is this operator's own book.</summary>
    public static readonly ResourceKey NoticeOwnSales = ResourceKey.For("customer-history.notice.own-sales");

    /// <summary>The Devices tab met this operator's own catalogue along the way.</summary>
    public static readonly ResourceKey NoticeDevicesNarrowed = ResourceKey.For("customer-history.notice.devices-narrowed");

    // ═══ A failed read — the panel names it, the prose keeps saying so ═══

    public static readonly ResourceKey Failed = ResourceKey.For("customer-history.failed");
    /// <summary>
    /// TryAgain pairs with Failed above. The Customers page uses a separate Retry id
    /// ("customers.page.retry") for the same role.
    /// </summary>
    public static readonly ResourceKey TryAgain = ResourceKey.For("customer-history.try-again");

    /// <summary>A bill's lines could not be read — shown where the lines were to go.</summary>
    public static readonly ResourceKey LinesFailed = ResourceKey.For("customer-history.lines-failed");

    /// <summary>A fact about past rows, so a right-click "History" reads as this customer's own.</summary>
    public static readonly ResourceKey Footnote = ResourceKey.For("customer-history.footnote");

    /// <summary>The bought-from footnote — refusals named beside the figures.</summary>
    public static readonly ResourceKey FootnoteBoughtFrom = ResourceKey.For("customer-history.footnote.bought-from");

    /// <summary>A refusal to read — the resource carries the Ambient meaning.</summary>
    public static readonly ResourceKey Refused = ResourceKey.For("customer-history.refused");
}
