/*
 * Defines the fixed set of catalogue keys for the supplier reports. Each public static readonly
 * field wraps one dotted identifier under reports.suppliers, made through ResourceKey.For once,
 * when the type is first touched. The identifiers group by their third segment: report names and
 * descriptions, column headings, totals, rows, statement lines, entry kinds, payment notes,
 * statuses, tiles, details, notices and the subject prompt, and the fields follow that order. The
 * class holds only keys and formats no text. ResourceKey compares keys by the ordinal identifier
 * string, so the strings, not the field names, decide which catalogue entry each key names.
 */
namespace TalroVia.Presentation.Localisation;

/// <summary>
/// Stable names of the catalogue strings this surface shows.
/// </summary>
public static class ReportsSuppliersStringKeys
{
    /// <summary>
    /// The report keys come in Name and Description pairs, one pair for each report segment: owe,
    /// bought, bought-by-product, paid, statement, orders and returns, which makes seven pairs. If
    /// any identifier here were null or whitespace, For would throw during static initialisation.
    /// The first access to any field of this class would then fail with
    /// TypeInitializationException, not only access to the bad one.
    /// </summary>
    public static readonly ResourceKey OweName = ResourceKey.For("reports.suppliers.owe.name");
    public static readonly ResourceKey OweDescription = ResourceKey.For("reports.suppliers.owe.description");
    public static readonly ResourceKey BoughtName = ResourceKey.For("reports.suppliers.bought.name");
    public static readonly ResourceKey BoughtDescription = ResourceKey.For("reports.suppliers.bought.description");
    /// <summary>
    /// Segments join their words with hyphens, as in bought-by-product. Because ResourceKey
    /// compares identifiers ordinally, the same words spelled with an underscore or a capital
    /// letter make an unequal key that names a different entry.
    /// </summary>
    public static readonly ResourceKey BoughtByProductName = ResourceKey.For("reports.suppliers.bought-by-product.name");
    public static readonly ResourceKey BoughtByProductDescription = ResourceKey.For("reports.suppliers.bought-by-product.description");
    public static readonly ResourceKey PaidName = ResourceKey.For("reports.suppliers.paid.name");
    public static readonly ResourceKey PaidDescription = ResourceKey.For("reports.suppliers.paid.description");
    /// <summary>
    /// StatementName and StatementDescription share the statement segment with StatementOpening and
    /// StatementClosing further down. Only the last segment separates the report's own name and
    /// description from those opening and closing lines.
    /// </summary>
    public static readonly ResourceKey StatementName = ResourceKey.For("reports.suppliers.statement.name");
    public static readonly ResourceKey StatementDescription = ResourceKey.For("reports.suppliers.statement.description");
    public static readonly ResourceKey OrdersName = ResourceKey.For("reports.suppliers.orders.name");
    public static readonly ResourceKey OrdersDescription = ResourceKey.For("reports.suppliers.orders.description");
    public static readonly ResourceKey ReturnsName = ResourceKey.For("reports.suppliers.returns.name");
    public static readonly ResourceKey ReturnsDescription = ResourceKey.For("reports.suppliers.returns.description");

    /// <summary>
    /// Every column heading key sits under reports.suppliers.column. This first block runs from
    /// supplier to not-on-bill, and the blocks below continue the same segment, separated only by
    /// blank lines.
    /// </summary>
    public static readonly ResourceKey ColumnSupplier = ResourceKey.For("reports.suppliers.column.supplier");
    public static readonly ResourceKey ColumnBills = ResourceKey.For("reports.suppliers.column.bills");
    public static readonly ResourceKey ColumnOnBills = ResourceKey.For("reports.suppliers.column.on-bills");
    public static readonly ResourceKey ColumnQuick = ResourceKey.For("reports.suppliers.column.quick");
    public static readonly ResourceKey ColumnSentBack = ResourceKey.For("reports.suppliers.column.sent-back");
    public static readonly ResourceKey ColumnPaid = ResourceKey.For("reports.suppliers.column.paid");
    /// <summary>
    /// The three owed columns differ only in their last segment: owed-at-start, owed-now and
    /// owed-at-end. TileOwedAtStart ends with the same words under tile, but the two keys are not
    /// equal, because the full string is compared.
    /// </summary>
    public static readonly ResourceKey ColumnOwedAtStart = ResourceKey.For("reports.suppliers.column.owed-at-start");
    public static readonly ResourceKey ColumnOwedNow = ResourceKey.For("reports.suppliers.column.owed-now");
    public static readonly ResourceKey ColumnOwedAtEnd = ResourceKey.For("reports.suppliers.column.owed-at-end");
    public static readonly ResourceKey ColumnNotOnBill = ResourceKey.For("reports.suppliers.column.not-on-bill");

    /// <summary>
    /// This block holds the product and cost headings. cost-on and cost-now are separate
    /// identifiers, and change and trend are separate keys as well, so the catalogue needs an entry
    /// for each one.
    /// </summary>
    public static readonly ResourceKey ColumnProduct = ResourceKey.For("reports.suppliers.column.product");
    public static readonly ResourceKey ColumnFrom = ResourceKey.For("reports.suppliers.column.from");
    public static readonly ResourceKey ColumnCameIn = ResourceKey.For("reports.suppliers.column.came-in");
    public static readonly ResourceKey ColumnAverageCost = ResourceKey.For("reports.suppliers.column.average-cost");
    public static readonly ResourceKey ColumnCostOn = ResourceKey.For("reports.suppliers.column.cost-on");
    public static readonly ResourceKey ColumnCostNow = ResourceKey.For("reports.suppliers.column.cost-now");
    public static readonly ResourceKey ColumnChange = ResourceKey.For("reports.suppliers.column.change");
    public static readonly ResourceKey ColumnTrend = ResourceKey.For("reports.suppliers.column.trend");

    /// <summary>
    /// These are the payment headings. paid-from, what-it-paid and kept-as-credit are whole
    /// identifiers of their own and do not extend column.paid. An ordinal match on the full string
    /// never treats one as a prefix of another.
    /// </summary>
    public static readonly ResourceKey ColumnSpent = ResourceKey.For("reports.suppliers.column.spent");
    public static readonly ResourceKey ColumnPayment = ResourceKey.For("reports.suppliers.column.payment");
    public static readonly ResourceKey ColumnDate = ResourceKey.For("reports.suppliers.column.date");
    public static readonly ResourceKey ColumnHow = ResourceKey.For("reports.suppliers.column.how");
    public static readonly ResourceKey ColumnPaidFrom = ResourceKey.For("reports.suppliers.column.paid-from");
    public static readonly ResourceKey ColumnAmount = ResourceKey.For("reports.suppliers.column.amount");
    public static readonly ResourceKey ColumnMadeBy = ResourceKey.For("reports.suppliers.column.made-by");
    public static readonly ResourceKey ColumnWhatItPaid = ResourceKey.For("reports.suppliers.column.what-it-paid");
    public static readonly ResourceKey ColumnKeptAsCredit = ResourceKey.For("reports.suppliers.column.kept-as-credit");

    /// <summary>
    /// These are the statement line headings. column.billed is a different key from tile.billed and
    /// from detail.billed-count, even though the wording overlaps, so each needs its own catalogue
    /// entry.
    /// </summary>
    public static readonly ResourceKey ColumnWhat = ResourceKey.For("reports.suppliers.column.what");
    public static readonly ResourceKey ColumnNumber = ResourceKey.For("reports.suppliers.column.number");
    public static readonly ResourceKey ColumnBilled = ResourceKey.For("reports.suppliers.column.billed");
    public static readonly ResourceKey ColumnReduced = ResourceKey.For("reports.suppliers.column.reduced");
    public static readonly ResourceKey ColumnOwedAfter = ResourceKey.For("reports.suppliers.column.owed-after");

    /// <summary>
    /// These are the order headings. column.late is distinct from tile.late and from the
    /// status.late-day and status.late-days keys, so a change to one of those entries leaves the
    /// others as they are.
    /// </summary>
    public static readonly ResourceKey ColumnOrder = ResourceKey.For("reports.suppliers.column.order");
    public static readonly ResourceKey ColumnOrdered = ResourceKey.For("reports.suppliers.column.ordered");
    public static readonly ResourceKey ColumnArrived = ResourceKey.For("reports.suppliers.column.arrived");
    public static readonly ResourceKey ColumnExpected = ResourceKey.For("reports.suppliers.column.expected");
    public static readonly ResourceKey ColumnStatus = ResourceKey.For("reports.suppliers.column.status");
    public static readonly ResourceKey ColumnLate = ResourceKey.For("reports.suppliers.column.late");

    /// <summary>
    /// These are the return headings. column.return and column.what-went-back are separate
    /// identifiers, and against-bill closes the column keys, 44 in all across these blocks.
    /// </summary>
    public static readonly ResourceKey ColumnDelivery = ResourceKey.For("reports.suppliers.column.delivery");
    public static readonly ResourceKey ColumnReturn = ResourceKey.For("reports.suppliers.column.return");
    public static readonly ResourceKey ColumnWhatWentBack = ResourceKey.For("reports.suppliers.column.what-went-back");
    public static readonly ResourceKey ColumnWhy = ResourceKey.For("reports.suppliers.column.why");
    public static readonly ResourceKey ColumnValue = ResourceKey.For("reports.suppliers.column.value");
    public static readonly ResourceKey ColumnAgainstBill = ResourceKey.For("reports.suppliers.column.against-bill");

    /// <summary>
    /// Totals come as One and Many pairs, one pair each for suppliers, products, payments, orders
    /// and returns, ten keys in all. The class keeps both forms side by side and chooses neither.
    /// </summary>
    public static readonly ResourceKey TotalOne = ResourceKey.For("reports.suppliers.total.one");
    public static readonly ResourceKey TotalMany = ResourceKey.For("reports.suppliers.total.many");
    public static readonly ResourceKey TotalProductsOne = ResourceKey.For("reports.suppliers.total.products-one");
    public static readonly ResourceKey TotalProductsMany = ResourceKey.For("reports.suppliers.total.products-many");
    public static readonly ResourceKey TotalPaymentsOne = ResourceKey.For("reports.suppliers.total.payments-one");
    public static readonly ResourceKey TotalPaymentsMany = ResourceKey.For("reports.suppliers.total.payments-many");
    public static readonly ResourceKey TotalOrdersOne = ResourceKey.For("reports.suppliers.total.orders-one");
    public static readonly ResourceKey TotalOrdersMany = ResourceKey.For("reports.suppliers.total.orders-many");
    public static readonly ResourceKey TotalReturnsOne = ResourceKey.For("reports.suppliers.total.returns-one");
    public static readonly ResourceKey TotalReturnsMany = ResourceKey.For("reports.suppliers.total.returns-many");

    /// <summary>
    /// These two keys live under a row segment of their own, not under column. all-other-suppliers
    /// and all-other-products are the only row keys.
    /// </summary>
    public static readonly ResourceKey AllOtherSuppliers = ResourceKey.For("reports.suppliers.row.all-other-suppliers");
    public static readonly ResourceKey AllOtherProducts = ResourceKey.For("reports.suppliers.row.all-other-products");

    /// <summary>
    /// Opening and closing belong to the statement segment, as StatementName does. Their entry kind
    /// counterpart, EntryOpeningBalance, sits under entry and is a separate key.
    /// </summary>
    public static readonly ResourceKey StatementOpening = ResourceKey.For("reports.suppliers.statement.opening");
    public static readonly ResourceKey StatementClosing = ResourceKey.For("reports.suppliers.statement.closing");

    /// <summary>
    /// There are seven entry kinds. Voided bills and voided payments have their own identifiers,
    /// and entry.other is the last key in the group.
    /// </summary>
    public static readonly ResourceKey EntryBill = ResourceKey.For("reports.suppliers.entry.bill");
    public static readonly ResourceKey EntryPayment = ResourceKey.For("reports.suppliers.entry.payment");
    public static readonly ResourceKey EntryReturn = ResourceKey.For("reports.suppliers.entry.return");
    public static readonly ResourceKey EntryOpeningBalance = ResourceKey.For("reports.suppliers.entry.opening-balance");
    public static readonly ResourceKey EntryVoidedBill = ResourceKey.For("reports.suppliers.entry.voided-bill");
    public static readonly ResourceKey EntryVoidedPayment = ResourceKey.For("reports.suppliers.entry.voided-payment");
    public static readonly ResourceKey EntryOther = ResourceKey.For("reports.suppliers.entry.other");

    /// <summary>
    /// Payment notes are reversal, voided and more. payment.voided and entry.voided-payment are
    /// different strings and so unequal keys.
    /// </summary>
    public static readonly ResourceKey PaymentReversal = ResourceKey.For("reports.suppliers.payment.reversal");
    public static readonly ResourceKey PaymentVoided = ResourceKey.For("reports.suppliers.payment.voided");
    public static readonly ResourceKey PaymentMore = ResourceKey.For("reports.suppliers.payment.more");

    /// <summary>
    /// This is the only key under the supplier segment.
    /// </summary>
    public static readonly ResourceKey SupplierCount = ResourceKey.For("reports.suppliers.supplier.count");

    /// <summary>
    /// This is the only key under the order segment. Its words are joined with a hyphen like the
    /// rest of this class.
    /// </summary>
    public static readonly ResourceKey OrderAndMore = ResourceKey.For("reports.suppliers.order.and-more");

    /// <summary>
    /// There are six order status keys, from draft to cancelled. Their last segments mirror
    /// tile.waiting and detail.waiting in wording only.
    /// </summary>
    public static readonly ResourceKey StatusDraft = ResourceKey.For("reports.suppliers.status.draft");
    public static readonly ResourceKey StatusWaiting = ResourceKey.For("reports.suppliers.status.waiting");
    public static readonly ResourceKey StatusPartArrived = ResourceKey.For("reports.suppliers.status.part-arrived");
    public static readonly ResourceKey StatusArrived = ResourceKey.For("reports.suppliers.status.arrived");
    public static readonly ResourceKey StatusClosed = ResourceKey.For("reports.suppliers.status.closed");
    public static readonly ResourceKey StatusCancelled = ResourceKey.For("reports.suppliers.status.cancelled");
    /// <summary>
    /// LateDays and LateDay sit under status next to the order statuses. The plural key comes
    /// first, then the singular, and the class gives no rule for choosing between them.
    /// </summary>
    public static readonly ResourceKey LateDays = ResourceKey.For("reports.suppliers.status.late-days");
    public static readonly ResourceKey LateDay = ResourceKey.For("reports.suppliers.status.late-day");

    /// <summary>
    /// The tile keys run from tile.owed to tile.products, 25 identifiers in all. Several reuse
    /// column or detail wording under the tile segment, which keeps every key unequal to its
    /// namesake.
    /// </summary>
    public static readonly ResourceKey TileOwed = ResourceKey.For("reports.suppliers.tile.owed");
    public static readonly ResourceKey TileSuppliersYouOwe = ResourceKey.For("reports.suppliers.tile.suppliers-you-owe");
    public static readonly ResourceKey TileLateOver = ResourceKey.For("reports.suppliers.tile.late-over");
    public static readonly ResourceKey TilePaidOnBills = ResourceKey.For("reports.suppliers.tile.paid-on-bills");
    public static readonly ResourceKey TileBought = ResourceKey.For("reports.suppliers.tile.bought");
    public static readonly ResourceKey TileQuick = ResourceKey.For("reports.suppliers.tile.quick");
    public static readonly ResourceKey TileWaiting = ResourceKey.For("reports.suppliers.tile.waiting");
    public static readonly ResourceKey TileSentBack = ResourceKey.For("reports.suppliers.tile.sent-back");
    public static readonly ResourceKey TileCostsWentUp = ResourceKey.For("reports.suppliers.tile.costs-went-up");
    public static readonly ResourceKey TileBiggestRise = ResourceKey.For("reports.suppliers.tile.biggest-rise");
    public static readonly ResourceKey TileDeliveries = ResourceKey.For("reports.suppliers.tile.deliveries");
    public static readonly ResourceKey TileInCash = ResourceKey.For("reports.suppliers.tile.in-cash");
    public static readonly ResourceKey TileByBank = ResourceKey.For("reports.suppliers.tile.by-bank");
    public static readonly ResourceKey TileByWallet = ResourceKey.For("reports.suppliers.tile.by-wallet");
    /// <summary>
    /// tile.owed-at-start, tile.billed and tile.owed-on share words with column keys. Each needs
    /// its own catalogue entry, because equality takes in the whole identifier.
    /// </summary>
    public static readonly ResourceKey TileOwedAtStart = ResourceKey.For("reports.suppliers.tile.owed-at-start");
    public static readonly ResourceKey TileBilled = ResourceKey.For("reports.suppliers.tile.billed");
    public static readonly ResourceKey TilePaidOrCredited = ResourceKey.For("reports.suppliers.tile.paid-or-credited");
    public static readonly ResourceKey TileOwedOn = ResourceKey.For("reports.suppliers.tile.owed-on");
    public static readonly ResourceKey TileOrdersMade = ResourceKey.For("reports.suppliers.tile.orders-made");
    public static readonly ResourceKey TileStillOpen = ResourceKey.For("reports.suppliers.tile.still-open");
    public static readonly ResourceKey TileLate = ResourceKey.For("reports.suppliers.tile.late");
    public static readonly ResourceKey TileDrafts = ResourceKey.For("reports.suppliers.tile.drafts");
    public static readonly ResourceKey TileReturns = ResourceKey.For("reports.suppliers.tile.returns");
    public static readonly ResourceKey TileReturnedTo = ResourceKey.For("reports.suppliers.tile.returned-to");
    public static readonly ResourceKey TileProducts = ResourceKey.For("reports.suppliers.tile.products");

    /// <summary>
    /// Detail keys follow the same singular pattern as the totals. Several plural forms, such as
    /// bills, deliveries, quick, waiting, payments, orders-open and drafts, have a matching key
    /// ending in -one.
    /// </summary>
    public static readonly ResourceKey DetailOfSuppliers = ResourceKey.For("reports.suppliers.detail.of-suppliers");
    public static readonly ResourceKey DetailShareOfOwed = ResourceKey.For("reports.suppliers.detail.share-of-owed");
    public static readonly ResourceKey DetailBills = ResourceKey.For("reports.suppliers.detail.bills");
    public static readonly ResourceKey DetailBillsOne = ResourceKey.For("reports.suppliers.detail.bills-one");
    public static readonly ResourceKey DetailBillsDeliveries = ResourceKey.For("reports.suppliers.detail.bills-deliveries");
    public static readonly ResourceKey DetailDeliveries = ResourceKey.For("reports.suppliers.detail.deliveries");
    public static readonly ResourceKey DetailDeliveriesOne = ResourceKey.For("reports.suppliers.detail.deliveries-one");
    public static readonly ResourceKey DetailQuick = ResourceKey.For("reports.suppliers.detail.quick");
    public static readonly ResourceKey DetailQuickOne = ResourceKey.For("reports.suppliers.detail.quick-one");
    public static readonly ResourceKey DetailWaiting = ResourceKey.For("reports.suppliers.detail.waiting");
    public static readonly ResourceKey DetailWaitingOne = ResourceKey.For("reports.suppliers.detail.waiting-one");
    public static readonly ResourceKey DetailPayments = ResourceKey.For("reports.suppliers.detail.payments");
    public static readonly ResourceKey DetailPaymentsOne = ResourceKey.For("reports.suppliers.detail.payments-one");
    public static readonly ResourceKey DetailShareOfPaid = ResourceKey.For("reports.suppliers.detail.share-of-paid");
    public static readonly ResourceKey DetailOfProducts = ResourceKey.For("reports.suppliers.detail.of-products");
    public static readonly ResourceKey DetailBiggestRise = ResourceKey.For("reports.suppliers.detail.biggest-rise");
    public static readonly ResourceKey DetailOrdersOpen = ResourceKey.For("reports.suppliers.detail.orders-open");
    public static readonly ResourceKey DetailOrdersOpenOne = ResourceKey.For("reports.suppliers.detail.orders-open-one");
    /// <summary>
    /// The field name has a Count suffix that the identifier lacks: the identifier is
    /// detail.drafts. The string is what a lookup uses, so renaming the field would not change
    /// which entry is read.
    /// </summary>
    public static readonly ResourceKey DetailDraftsCount = ResourceKey.For("reports.suppliers.detail.drafts");
    public static readonly ResourceKey DetailDraftsOne = ResourceKey.For("reports.suppliers.detail.drafts-one");
    public static readonly ResourceKey DetailLateOrders = ResourceKey.For("reports.suppliers.detail.late-orders");
    /// <summary>
    /// billed-count and paid-count keep the count in the identifier, unlike detail.drafts. There is
    /// no -one variant of either.
    /// </summary>
    public static readonly ResourceKey DetailBilledCount = ResourceKey.For("reports.suppliers.detail.billed-count");
    public static readonly ResourceKey DetailPaidCount = ResourceKey.For("reports.suppliers.detail.paid-count");
    public static readonly ResourceKey DetailReturnNumbers = ResourceKey.For("reports.suppliers.detail.return-numbers");
    public static readonly ResourceKey DetailNothing = ResourceKey.For("reports.suppliers.detail.nothing");

    /// <summary>
    /// There are eleven notice keys, from lines-only to roll-up. lines-only and lines-only-returns
    /// are two separate entries, not one key with a qualifier.
    /// </summary>
    public static readonly ResourceKey NoticeLinesOnly = ResourceKey.For("reports.suppliers.notice.lines-only");
    public static readonly ResourceKey NoticeLinesOnlyReturns = ResourceKey.For("reports.suppliers.notice.lines-only-returns");
    public static readonly ResourceKey NoticeLocationOnly = ResourceKey.For("reports.suppliers.notice.location-only");
    public static readonly ResourceKey NoticeTodaysShelves = ResourceKey.For("reports.suppliers.notice.todays-shelves");
    public static readonly ResourceKey NoticeNotOnBill = ResourceKey.For("reports.suppliers.notice.not-on-bill");
    public static readonly ResourceKey NoticeWaitingNotOwed = ResourceKey.For("reports.suppliers.notice.waiting-not-owed");
    public static readonly ResourceKey NoticeVoidedNotCounted = ResourceKey.For("reports.suppliers.notice.voided-not-counted");
    public static readonly ResourceKey NoticeOpenOrdersShown = ResourceKey.For("reports.suppliers.notice.open-orders-shown");
    public static readonly ResourceKey NoticeChooseSupplier = ResourceKey.For("reports.suppliers.notice.choose-supplier");
    public static readonly ResourceKey NoticeNoCost = ResourceKey.For("reports.suppliers.notice.no-cost");
    public static readonly ResourceKey NoticeRollUp = ResourceKey.For("reports.suppliers.notice.roll-up");

    /// <summary>
    /// The subject segment has a label and a prompt, the last two keys in the class.
    /// </summary>
    public static readonly ResourceKey SubjectLabel = ResourceKey.For("reports.suppliers.subject.label");
    public static readonly ResourceKey SubjectPrompt = ResourceKey.For("reports.suppliers.subject.prompt");
}
