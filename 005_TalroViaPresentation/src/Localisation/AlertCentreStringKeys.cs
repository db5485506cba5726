/*
 * Supplies the alert centre's resource keys through two methods that build a key from an
 * AlertDefinition, plus static fields for the centre's own text, each built once and shared.
 * TitleOf and CountOf read only the definition's Id and call ResourceKey.For on every call: an Id
 * of stock gives alert.stock.title and alert.stock.count. Those per-definition keys live under
 * alert., apart from the fixed keys under alertcentre., so a new alert definition needs resource
 * entries named after its Id rather than a new field. The fields are grouped by prefix: title bar,
 * tiles, tabs, states, seen and history tabs, item lines, cards, strip, fixes and backup.
 */
using TalroVia.Application.Alerts;

namespace TalroVia.Presentation.Localisation;

/// <summary>
/// Keys for the alert centre — its title bar, both lists, the three tabs, and the empty,
/// loading and failed states.
/// </summary>
public static class AlertCentreStringKeys
{
    /// <summary>A definition's title.</summary>
    public static ResourceKey TitleOf(AlertDefinition definition) =>
        ResourceKey.For("alert." + definition.Id + ".title");

    /// <summary>A definition's count word.</summary>
    public static ResourceKey CountOf(AlertDefinition definition) =>
        ResourceKey.For("alert." + definition.Id + ".count");

    /// <summary>The alert centre's entry in the Back Office navigation.</summary>
    public static readonly ResourceKey NavigationAlerts = ResourceKey.For("alertcentre.navigation");

    /// <summary>The centre's title bar.</summary>
    public static readonly ResourceKey Title = ResourceKey.For("alertcentre.title");
    /// <summary>
    /// Checked and NotChecked differ only by the not_ in their strings; the code reading them
    /// chooses which one shows.
    /// </summary>
    public static readonly ResourceKey Checked = ResourceKey.For("alertcentre.checked");
    public static readonly ResourceKey NotChecked = ResourceKey.For("alertcentre.not_checked");

    /// <summary>The centre's toolbar action — a full pass of every alert.</summary>
    public static readonly ResourceKey CheckAll = ResourceKey.For("alertcentre.check_all");

    /// <summary>
    /// Four tile keys: one per severity (serious, warning, information) plus TileNone. The strings
    /// end at tile.&lt;severity&gt; while the field names add Note, so match them by string.
    /// </summary>
    public static readonly ResourceKey TileSeriousNote = ResourceKey.For("alertcentre.tile.serious");
    public static readonly ResourceKey TileWarningNote = ResourceKey.For("alertcentre.tile.warning");
    public static readonly ResourceKey TileInformationNote = ResourceKey.For("alertcentre.tile.information");
    public static readonly ResourceKey TileNone = ResourceKey.For("alertcentre.tile.none");

    /// <summary>
    /// TabsName names the tab strip as a whole, separately from the three tab keys below.
    /// </summary>
    public static readonly ResourceKey TabsName = ResourceKey.For("alertcentre.tabs.name");

    /// <summary>The three tabs — what is alerted now, what was seen, and the whole record.</summary>
    public static readonly ResourceKey TabOpen = ResourceKey.For("alertcentre.tab.open");
    public static readonly ResourceKey TabSeen = ResourceKey.For("alertcentre.tab.seen");
    public static readonly ResourceKey TabHistory = ResourceKey.For("alertcentre.tab.history");

    /// <summary>
    /// OpenNote belongs to the open tab alone; the seen tab has its own SeenNote.
    /// </summary>
    public static readonly ResourceKey OpenNote = ResourceKey.For("alertcentre.open.note");

    /// <summary>
    /// SectionSerious is the only section key in this class; no warning or information section key
    /// sits beside it.
    /// </summary>
    public static readonly ResourceKey SectionSerious = ResourceKey.For("alertcentre.section.serious");

    /// <summary>Loading, failed and nothing-for-you.</summary>
    public static readonly ResourceKey Loading = ResourceKey.For("alertcentre.loading");
    /// <summary>
    /// Failed and Retry pair the failure text with its action. HistoryFailed further down is a
    /// separate failure key for the history tab.
    /// </summary>
    public static readonly ResourceKey Failed = ResourceKey.For("alertcentre.failed");
    public static readonly ResourceKey Retry = ResourceKey.For("alertcentre.retry");
    public static readonly ResourceKey NothingForYou = ResourceKey.For("alertcentre.nothing_for_you");

    /// <summary>
    /// The clear. keys give the all-clear state a heading, its text, a last-checked line and a
    /// watching line.
    /// </summary>
    public static readonly ResourceKey ClearHeading = ResourceKey.For("alertcentre.clear.heading");
    public static readonly ResourceKey ClearText = ResourceKey.For("alertcentre.clear.text");
    public static readonly ResourceKey ClearLastChecked = ResourceKey.For("alertcentre.clear.last_checked");
    public static readonly ResourceKey ClearWatching = ResourceKey.For("alertcentre.clear.watching");

    /// <summary>An open search's empty answer, and the action that clears it.</summary>
    public static readonly ResourceKey FilterEmpty = ResourceKey.For("alertcentre.filter_empty");
    /// <summary>
    /// FilterClear is the action paired with FilterEmpty; both sit directly under alertcentre.
    /// rather than under a tab.
    /// </summary>
    public static readonly ResourceKey FilterClear = ResourceKey.For("alertcentre.filter_clear");

    /// <summary>The seen tab.</summary>
    public static readonly ResourceKey SeenNote = ResourceKey.For("alertcentre.seen.note");
    /// <summary>
    /// The seen tab has three column_ keys (alert, seen, returns); SeenReturns and the keys after
    /// it supply the text inside those rows.
    /// </summary>
    public static readonly ResourceKey SeenColumnAlert = ResourceKey.For("alertcentre.seen.column_alert");
    public static readonly ResourceKey SeenColumnSeen = ResourceKey.For("alertcentre.seen.column_seen");
    public static readonly ResourceKey SeenColumnReturns = ResourceKey.For("alertcentre.seen.column_returns");
    public static readonly ResourceKey SeenReturns = ResourceKey.For("alertcentre.seen.returns");
    public static readonly ResourceKey SeenMoreThan = ResourceKey.For("alertcentre.seen.more_than");
    public static readonly ResourceKey SeenWhenThereWere = ResourceKey.For("alertcentre.seen.when_there_were");
    /// <summary>
    /// ShowAgain, ShownAgain and ShowAgainName give the action, its finished state and its
    /// accessible name. This is the same action-then-result pattern as CopyCode and CodeCopied
    /// among the access keys.
    /// </summary>
    public static readonly ResourceKey SeenShowAgain = ResourceKey.For("alertcentre.seen.show_again");
    public static readonly ResourceKey SeenShownAgain = ResourceKey.For("alertcentre.seen.shown_again");
    public static readonly ResourceKey SeenShowAgainName = ResourceKey.For("alertcentre.seen.show_again_name");

    /// <summary>
    /// The summary, empty state, footnote and names_more keys finish the seen tab; empty has its
    /// own heading and text, as the clear state does.
    /// </summary>
    public static readonly ResourceKey SeenSummaryNamed = ResourceKey.For("alertcentre.seen.summary_named");
    public static readonly ResourceKey SeenEmptyHeading = ResourceKey.For("alertcentre.seen.empty.heading");
    public static readonly ResourceKey SeenEmptyText = ResourceKey.For("alertcentre.seen.empty.text");
    public static readonly ResourceKey SeenFootnote = ResourceKey.For("alertcentre.seen.footnote");
    public static readonly ResourceKey SeenNamesMore = ResourceKey.For("alertcentre.seen.names_more");

    /// <summary>
    /// The history search has a placeholder, an accessible name and a clear action. Period and kind
    /// each get a _name key for their controls.
    /// </summary>
    public static readonly ResourceKey HistorySearch = ResourceKey.For("alertcentre.history.search");
    public static readonly ResourceKey HistorySearchName = ResourceKey.For("alertcentre.history.search_name");
    public static readonly ResourceKey HistorySearchClear = ResourceKey.For("alertcentre.history.search_clear");
    public static readonly ResourceKey HistoryPeriodName = ResourceKey.For("alertcentre.history.period_name");
    public static readonly ResourceKey HistoryKindName = ResourceKey.For("alertcentre.history.kind_name");
    /// <summary>
    /// The kind filter has three values: all, seen and fixed.
    /// </summary>
    public static readonly ResourceKey HistoryKindAll = ResourceKey.For("alertcentre.history.kind_all");
    public static readonly ResourceKey HistoryKindSeen = ResourceKey.For("alertcentre.history.kind_seen");
    public static readonly ResourceKey HistoryKindFixed = ResourceKey.For("alertcentre.history.kind_fixed");
    /// <summary>
    /// Five column_ keys, from when to ended, label the history table.
    /// </summary>
    public static readonly ResourceKey HistoryColumnWhen = ResourceKey.For("alertcentre.history.column_when");
    public static readonly ResourceKey HistoryColumnAlert = ResourceKey.For("alertcentre.history.column_alert");
    public static readonly ResourceKey HistoryColumnHowMany = ResourceKey.For("alertcentre.history.column_how_many");
    public static readonly ResourceKey HistoryColumnSeenBy = ResourceKey.For("alertcentre.history.column_seen_by");
    public static readonly ResourceKey HistoryColumnEnded = ResourceKey.For("alertcentre.history.column_ended");
    /// <summary>
    /// The two ended_ values mirror the seen and fixed kinds above, so a row's Ended cell and the
    /// kind filter speak of the same two outcomes.
    /// </summary>
    public static readonly ResourceKey HistoryEndedSeen = ResourceKey.For("alertcentre.history.ended_seen");
    public static readonly ResourceKey HistoryEndedFixed = ResourceKey.For("alertcentre.history.ended_fixed");
    /// <summary>
    /// HistoryNobody stands in the seen-by column; caption, empty, footnote and failed complete the
    /// history tab.
    /// </summary>
    public static readonly ResourceKey HistoryNobody = ResourceKey.For("alertcentre.history.nobody");
    public static readonly ResourceKey HistoryCaption = ResourceKey.For("alertcentre.history.caption");
    public static readonly ResourceKey HistoryEmpty = ResourceKey.For("alertcentre.history.empty");
    public static readonly ResourceKey HistoryFootnote = ResourceKey.For("alertcentre.history.footnote");
    public static readonly ResourceKey HistoryFailed = ResourceKey.For("alertcentre.history.failed");

    /// <summary>
    /// The item. keys make up one alert item's line. left comes with price, category and tax
    /// variants and a separator; the keys after it cover minimum, due, held, expiry, lateness,
    /// opened, batch and bill.
    /// </summary>
    public static readonly ResourceKey ItemLeft = ResourceKey.For("alertcentre.item.left");
    public static readonly ResourceKey ItemLeftPrice = ResourceKey.For("alertcentre.item.left_price");
    public static readonly ResourceKey ItemLeftCategory = ResourceKey.For("alertcentre.item.left_category");
    public static readonly ResourceKey ItemLeftTax = ResourceKey.For("alertcentre.item.left_tax");
    public static readonly ResourceKey ItemLeftSeparator = ResourceKey.For("alertcentre.item.left_separator");
    public static readonly ResourceKey ItemMinimum = ResourceKey.For("alertcentre.item.minimum");
    public static readonly ResourceKey ItemDue = ResourceKey.For("alertcentre.item.due");
    public static readonly ResourceKey ItemHeld = ResourceKey.For("alertcentre.item.held");
    public static readonly ResourceKey ItemExpires = ResourceKey.For("alertcentre.item.expires");
    /// <summary>
    /// Expiry takes three keys (expires, expires_today, expired); the choice among them is made
    /// outside this class.
    /// </summary>
    public static readonly ResourceKey ItemExpiresToday = ResourceKey.For("alertcentre.item.expires_today");
    public static readonly ResourceKey ItemExpired = ResourceKey.For("alertcentre.item.expired");
    public static readonly ResourceKey ItemLate = ResourceKey.For("alertcentre.item.late");
    public static readonly ResourceKey ItemOpened = ResourceKey.For("alertcentre.item.opened");
    public static readonly ResourceKey ItemBatch = ResourceKey.For("alertcentre.item.batch");
    public static readonly ResourceKey ItemBill = ResourceKey.For("alertcentre.item.bill");
    /// <summary>
    /// ItemUnnamed and ItemsMore come at the end of the item group; ItemProduct, which shares the
    /// item. prefix, is declared further down.
    /// </summary>
    public static readonly ResourceKey ItemUnnamed = ResourceKey.For("alertcentre.item.unnamed");
    public static readonly ResourceKey ItemsMore = ResourceKey.For("alertcentre.item.more");

    /// <summary>
    /// Card keys give the card a backing-up state, a checked-again state and the accessible name
    /// for marking it seen.
    /// </summary>
    public static readonly ResourceKey CardBackingUp = ResourceKey.For("alertcentre.card.backing_up");
    public static readonly ResourceKey CardCheckedAgain = ResourceKey.For("alertcentre.card.checked_again");
    public static readonly ResourceKey CardMarkSeenName = ResourceKey.For("alertcentre.card.mark_seen_name");

    /// <summary>
    /// Hiding from the strip has a visible label and an accessible _name key. The strip answers
    /// with one toast for hidden and another for shown.
    /// </summary>
    public static readonly ResourceKey CardHideFromStrip = ResourceKey.For("alertcentre.card.hide_from_strip");
    public static readonly ResourceKey CardHideFromStripName = ResourceKey.For("alertcentre.card.hide_from_strip_name");
    public static readonly ResourceKey StripHiddenToast = ResourceKey.For("alertcentre.strip.hidden");
    public static readonly ResourceKey StripShownToast = ResourceKey.For("alertcentre.strip.shown");

    /// <summary>
    /// StripSaveFailed uses the strip. prefix like the two toasts; the check-again and items keys
    /// after it are accessible names for the card.
    /// </summary>
    public static readonly ResourceKey StripSaveFailed = ResourceKey.For("alertcentre.strip.save_failed");
    public static readonly ResourceKey CardCheckAgainName = ResourceKey.For("alertcentre.card.check_again_name");
    public static readonly ResourceKey CardItemsName = ResourceKey.For("alertcentre.card.items_name");

    /// <summary>The one action each alert offers.</summary>
    public static readonly ResourceKey FixSetUpBackup = ResourceKey.For("alertcentre.fix.set_up_backup");
    /// <summary>
    /// There is one fix. key per action, nine in all, from set_up_backup to
    /// view_products_to_complete. An alert with a new action needs its own fix. key here.
    /// </summary>
    public static readonly ResourceKey FixBackUpNow = ResourceKey.For("alertcentre.fix.back_up_now");
    public static readonly ResourceKey FixCreatePurchaseOrder = ResourceKey.For("alertcentre.fix.create_purchase_order");
    public static readonly ResourceKey FixCountThese = ResourceKey.For("alertcentre.fix.count_these");
    public static readonly ResourceKey FixAdjustThese = ResourceKey.For("alertcentre.fix.adjust_these");
    public static readonly ResourceKey FixPayBills = ResourceKey.For("alertcentre.fix.pay_bills");
    public static readonly ResourceKey FixCloseTill = ResourceKey.For("alertcentre.fix.close_till");
    public static readonly ResourceKey FixWriteOffExpired = ResourceKey.For("alertcentre.fix.write_off_expired");
    public static readonly ResourceKey FixViewProductsToComplete = ResourceKey.For("alertcentre.fix.view_products_to_complete");

    /// <summary>
    /// ItemProduct sits apart from the other item. keys but shares their prefix.
    /// </summary>
    public static readonly ResourceKey ItemProduct = ResourceKey.For("alertcentre.item.product");

    /// <summary>What the backup reports once it settles.</summary>
    public static readonly ResourceKey BackupDone = ResourceKey.For("alertcentre.backup.done");
    /// <summary>
    /// BackupFailed is the other outcome to BackupDone. Both use the backup. prefix, not the card.
    /// prefix that CardBackingUp uses.
    /// </summary>
    public static readonly ResourceKey BackupFailed = ResourceKey.For("alertcentre.backup.failed");
}
