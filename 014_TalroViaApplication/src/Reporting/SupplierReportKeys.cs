using TalroVia.Core.Editions;

namespace TalroVia.Application.Reporting;

/// <summary>
/// Stable catalogue keys for the supplier report. Column heads, the report's own labels and
/// its choosers only. Refusal reasons and the document kinds are the shared families these
/// rows come through already, so they are not carried here - that is what the families are for.
/// </summary>
[EditionFeature(Feature.InventoryStock)]
public static class SupplierReportKeys
{
    // Catalogue rows.
    public const string OweName = "reports.suppliers.owe.name";
    /// <summary>
    /// Each catalogue row pairs a name key with a description key; a new report needs both.
    /// </summary>
    public const string OweDescription = "reports.suppliers.owe.description";
    public const string BoughtName = "reports.suppliers.bought.name";
    public const string BoughtDescription = "reports.suppliers.bought.description";
    public const string BoughtByProductName = "reports.suppliers.bought-by-product.name";
    public const string BoughtByProductDescription = "reports.suppliers.bought-by-product.description";
    public const string PaidName = "reports.suppliers.paid.name";
    public const string PaidDescription = "reports.suppliers.paid.description";
    public const string StatementName = "reports.suppliers.statement.name";
    public const string StatementDescription = "reports.suppliers.statement.description";
    public const string OrdersName = "reports.suppliers.orders.name";
    public const string OrdersDescription = "reports.suppliers.orders.description";
    public const string ReturnsName = "reports.suppliers.returns.name";
    public const string ReturnsDescription = "reports.suppliers.returns.description";

    // Columns.
    public const string ColumnSupplier = "reports.suppliers.column.supplier";
    /// <summary>
    /// Bills, on bills and quick are separate columns, so quick buys are never folded into billed
    /// purchases.
    /// </summary>
    public const string ColumnBills = "reports.suppliers.column.bills";
    public const string ColumnOnBills = "reports.suppliers.column.on-bills";
    public const string ColumnQuick = "reports.suppliers.column.quick";
    public const string ColumnSentBack = "reports.suppliers.column.sent-back";
    public const string ColumnPaid = "reports.suppliers.column.paid";
    /// <summary>
    /// Owed at start, owed now and owed at end are three different readings of the balance, not
    /// three labels for one.
    /// </summary>
    public const string ColumnOwedAtStart = "reports.suppliers.column.owed-at-start";
    public const string ColumnOwedNow = "reports.suppliers.column.owed-now";
    public const string ColumnOwedAtEnd = "reports.suppliers.column.owed-at-end";
    public const string ColumnNotOnBill = "reports.suppliers.column.not-on-bill";
    public const string ColumnProduct = "reports.suppliers.column.product";
    public const string ColumnFrom = "reports.suppliers.column.from";
    public const string ColumnCameIn = "reports.suppliers.column.came-in";
    public const string ColumnAverageCost = "reports.suppliers.column.average-cost";
    /// <summary>
    /// Cost on and cost now are the two readings a change is worked out from; change and trend read
    /// only where both exist.
    /// </summary>
    public const string ColumnCostOn = "reports.suppliers.column.cost-on";
    public const string ColumnCostNow = "reports.suppliers.column.cost-now";
    public const string ColumnChange = "reports.suppliers.column.change";
    public const string ColumnTrend = "reports.suppliers.column.trend";
    public const string ColumnSpent = "reports.suppliers.column.spent";
    public const string ColumnPayment = "reports.suppliers.column.payment";
    public const string ColumnDate = "reports.suppliers.column.date";
    public const string ColumnHow = "reports.suppliers.column.how";
    public const string ColumnPaidFrom = "reports.suppliers.column.paid-from";
    public const string ColumnAmount = "reports.suppliers.column.amount";
    public const string ColumnMadeBy = "reports.suppliers.column.made-by";
    /// <summary>
    /// What a payment paid off and what was kept as credit are separate columns, so together they
    /// account for the whole payment.
    /// </summary>
    public const string ColumnWhatItPaid = "reports.suppliers.column.what-it-paid";
    public const string ColumnKeptAsCredit = "reports.suppliers.column.kept-as-credit";
    public const string ColumnWhat = "reports.suppliers.column.what";
    public const string ColumnNumber = "reports.suppliers.column.number";
    public const string ColumnBilled = "reports.suppliers.column.billed";
    /// <summary>
    /// Billed, reduced and owed after are read together: the owed after figure follows from the
    /// billed and reduced figures.
    /// </summary>
    public const string ColumnReduced = "reports.suppliers.column.reduced";
    public const string ColumnOwedAfter = "reports.suppliers.column.owed-after";
    public const string ColumnOrder = "reports.suppliers.column.order";
    public const string ColumnOrdered = "reports.suppliers.column.ordered";
    public const string ColumnArrived = "reports.suppliers.column.arrived";
    public const string ColumnExpected = "reports.suppliers.column.expected";
    public const string ColumnStatus = "reports.suppliers.column.status";
    /// <summary>
    /// Late is shown only for orders that are still late; an order that is not late has none here
    /// rather than a number.
    /// </summary>
    public const string ColumnLate = "reports.suppliers.column.late";
    public const string ColumnDelivery = "reports.suppliers.column.delivery";
    public const string ColumnReturn = "reports.suppliers.column.return";
    public const string ColumnWhatWentBack = "reports.suppliers.column.what-went-back";
    public const string ColumnWhy = "reports.suppliers.column.why";
    public const string ColumnValue = "reports.suppliers.column.value";
    /// <summary>
    /// Names the bill a return was set against; a return carries no open balance of its own.
    /// </summary>
    public const string ColumnAgainstBill = "reports.suppliers.column.against-bill";

    // Totals.
    public const string TotalOne = "reports.suppliers.total.one";
    /// <summary>
    /// Each total has a single and a plural key, picked by the count, so one item never reads as
    /// many.
    /// </summary>
    public const string TotalMany = "reports.suppliers.total.many";
    public const string TotalProductsOne = "reports.suppliers.total.products-one";
    public const string TotalProductsMany = "reports.suppliers.total.products-many";
    public const string TotalPaymentsOne = "reports.suppliers.total.payments-one";
    public const string TotalPaymentsMany = "reports.suppliers.total.payments-many";
    public const string TotalOrdersOne = "reports.suppliers.total.orders-one";
    public const string TotalOrdersMany = "reports.suppliers.total.orders-many";
    public const string TotalReturnsOne = "reports.suppliers.total.returns-one";
    public const string TotalReturnsMany = "reports.suppliers.total.returns-many";
    /// <summary>
    /// Remainder rows for suppliers and for products, used when rows past the shown ones are rolled
    /// up.
    /// </summary>
    public const string AllOtherSuppliers = "reports.suppliers.row.all-other-suppliers";
    public const string AllOtherProducts = "reports.suppliers.row.all-other-products";

    // The statement's own page.
    public const string StatementOpening = "reports.suppliers.statement.opening";
    /// <summary>
    /// Opening and closing bound the statement, so the entries between them must take the opening
    /// figure to the closing one.
    /// </summary>
    public const string StatementClosing = "reports.suppliers.statement.closing";
    public const string EntryBill = "reports.suppliers.entry.bill";
    public const string EntryPayment = "reports.suppliers.entry.payment";
    public const string EntryReturn = "reports.suppliers.entry.return";
    public const string EntryOpeningBalance = "reports.suppliers.entry.opening-balance";
    /// <summary>
    /// Voided bills and payments get their own entry words, so a voided document is never read as a
    /// live one.
    /// </summary>
    public const string EntryVoidedBill = "reports.suppliers.entry.voided-bill";
    public const string EntryVoidedPayment = "reports.suppliers.entry.voided-payment";
    /// <summary>
    /// The entry word for anything not matched by the kinds above, so every entry still has a
    /// label.
    /// </summary>
    public const string EntryOther = "reports.suppliers.entry.other";

    // How a supplier's own screen says the same thing: the balance is what is left, so a
    // payment against a bill carries the amount and what led to it, and a reversal says what
    // it undid.
    public const string PaymentReversal = "reports.suppliers.payment.reversal";
    /// <summary>
    /// A reversal says what it undid, so the balance still reads as what is left.
    /// </summary>
    public const string PaymentVoided = "reports.suppliers.payment.voided";
    /// <summary>
    /// Used when a payment covered more than the one cell can name.
    /// </summary>
    public const string PaymentMore = "reports.suppliers.payment.more";

    /// <summary>How many suppliers the owed-now figure is spread across.</summary>
    public const string SupplierCount = "reports.suppliers.supplier.count";

    /// <summary>What a collapsed order's products cell reads as: its first product and how many more.</summary>
    public const string OrderAndMore = "reports.suppliers.order.and-more";

    // Where a purchase order is in its life, as the supplier's own screen words it.
    public const string StatusDraft = "reports.suppliers.status.draft";
    /// <summary>
    /// One key for each stage a purchase order passes through; a new stage needs a key here.
    /// </summary>
    public const string StatusWaiting = "reports.suppliers.status.waiting";
    public const string StatusPartArrived = "reports.suppliers.status.part-arrived";
    public const string StatusArrived = "reports.suppliers.status.arrived";
    public const string StatusClosed = "reports.suppliers.status.closed";
    public const string StatusCancelled = "reports.suppliers.status.cancelled";

    /// <summary>
    /// How late an order still is, as the report words it: "5 days" when more than one day,
    /// "1 day" on its own. A different fact from <see cref="StockReportKeys"/>'s days left,
    /// which runs the other way; not being late at all is not a number here, only none.
    /// </summary>
    public const string LateDays = "reports.suppliers.status.late-days";
    /// <summary>
    /// Single form for exactly one day; LateDays covers more than one.
    /// </summary>
    public const string LateDay = "reports.suppliers.status.late-day";

    // Tiles. The family selector owns these words.
    public const string TileOwed = "reports.suppliers.tile.owed";
    /// <summary>
    /// Owed and the number of suppliers owed are separate tiles, matching SupplierFigure.OwedNow
    /// and OwingSuppliers.
    /// </summary>
    public const string TileSuppliersYouOwe = "reports.suppliers.tile.suppliers-you-owe";
    /// <summary>
    /// The overdue amount beyond the first ageing band; its day count comes through
    /// SupplierFigure.FirstBandDays.
    /// </summary>
    public const string TileLateOver = "reports.suppliers.tile.late-over";
    public const string TilePaidOnBills = "reports.suppliers.tile.paid-on-bills";
    public const string TileBought = "reports.suppliers.tile.bought";
    public const string TileQuick = "reports.suppliers.tile.quick";
    public const string TileWaiting = "reports.suppliers.tile.waiting";
    public const string TileSentBack = "reports.suppliers.tile.sent-back";
    public const string TileCostsWentUp = "reports.suppliers.tile.costs-went-up";
    public const string TileBiggestRise = "reports.suppliers.tile.biggest-rise";
    public const string TileDeliveries = "reports.suppliers.tile.deliveries";
    /// <summary>
    /// Cash, bank and wallet split the paid figure by how it was paid.
    /// </summary>
    public const string TileInCash = "reports.suppliers.tile.in-cash";
    public const string TileByBank = "reports.suppliers.tile.by-bank";
    public const string TileByWallet = "reports.suppliers.tile.by-wallet";
    public const string TileOwedAtStart = "reports.suppliers.tile.owed-at-start";

    /// <summary>"Bought" on the balance read: what the bills put you in for. Not the same thing as the Bought report.</summary>
    public const string TileBilled = "reports.suppliers.tile.billed";

    /// <summary>
    /// Sits beside TileBilled on the balance read, so owed at start plus billed less paid or
    /// credited gives owed on.
    /// </summary>
    public const string TilePaidOrCredited = "reports.suppliers.tile.paid-or-credited";
    public const string TileOwedOn = "reports.suppliers.tile.owed-on";

    // The purchase orders figures.
    public const string TileOrdersMade = "reports.suppliers.tile.orders-made";
    /// <summary>
    /// Open orders and late orders are separate tiles, so a late order still counts as open.
    /// </summary>
    public const string TileStillOpen = "reports.suppliers.tile.still-open";
    public const string TileLate = "reports.suppliers.tile.late";
    public const string TileDrafts = "reports.suppliers.tile.drafts";

    /// <summary>
    /// Returns, the suppliers returned to, and products each have their own tile.
    /// </summary>
    public const string TileReturns = "reports.suppliers.tile.returns";
    public const string TileReturnedTo = "reports.suppliers.tile.returned-to";
    public const string TileProducts = "reports.suppliers.tile.products";

    // Detail lines, filled with the two figures each one compares.
    public const string DetailOfSuppliers = "reports.suppliers.detail.of-suppliers";
    /// <summary>
    /// Each detail line is filled with the two figures it compares, so both must be passed in.
    /// </summary>
    public const string DetailShareOfOwed = "reports.suppliers.detail.share-of-owed";
    public const string DetailBills = "reports.suppliers.detail.bills";
    /// <summary>
    /// Detail lines come in a many and a one form; the count picks which, and both need wording.
    /// </summary>
    public const string DetailBillsOne = "reports.suppliers.detail.bills-one";
    public const string DetailBillsDeliveries = "reports.suppliers.detail.bills-deliveries";
    public const string DetailDeliveries = "reports.suppliers.detail.deliveries";
    public const string DetailDeliveriesOne = "reports.suppliers.detail.deliveries-one";
    public const string DetailQuick = "reports.suppliers.detail.quick";
    public const string DetailQuickOne = "reports.suppliers.detail.quick-one";
    public const string DetailWaiting = "reports.suppliers.detail.waiting";
    public const string DetailWaitingOne = "reports.suppliers.detail.waiting-one";
    public const string DetailPayments = "reports.suppliers.detail.payments";
    public const string DetailPaymentsOne = "reports.suppliers.detail.payments-one";
    public const string DetailShareOfPaid = "reports.suppliers.detail.share-of-paid";
    public const string DetailOfProducts = "reports.suppliers.detail.of-products";
    /// <summary>
    /// Filled with the biggest price rise found, matching the biggest-rise tile.
    /// </summary>
    public const string DetailBiggestRise = "reports.suppliers.detail.biggest-rise";
    public const string DetailOrdersOpen = "reports.suppliers.detail.orders-open";
    public const string DetailOrdersOpenOne = "reports.suppliers.detail.orders-open-one";
    /// <summary>
    /// The constant's name differs from its key's last word; the key text is what is looked up, not
    /// the name.
    /// </summary>
    public const string DetailDraftsCount = "reports.suppliers.detail.drafts";
    public const string DetailDraftsOne = "reports.suppliers.detail.drafts-one";
    public const string DetailLateOrders = "reports.suppliers.detail.late-orders";
    public const string DetailBilledCount = "reports.suppliers.detail.billed-count";
    public const string DetailPaidCount = "reports.suppliers.detail.paid-count";
    /// <summary>
    /// Filled with the return documents' numbers.
    /// </summary>
    public const string DetailReturnNumbers = "reports.suppliers.detail.return-numbers";

    /// <summary>A figure that is none, said as none rather than left to look like an error.</summary>
    public const string DetailNothing = "reports.suppliers.detail.nothing";

    // Named reasons, stated beside the numbers.
    public const string NoticeLinesOnly = "reports.suppliers.notice.lines-only";
    /// <summary>
    /// The returns report has its own lines-only notice, separate from the one for purchases.
    /// </summary>
    public const string NoticeLinesOnlyReturns = "reports.suppliers.notice.lines-only-returns";
    public const string NoticeLocationOnly = "reports.suppliers.notice.location-only";
    public const string NoticeTodaysShelves = "reports.suppliers.notice.todays-shelves";
    public const string NoticeNotOnBill = "reports.suppliers.notice.not-on-bill";
    /// <summary>
    /// Goods still waiting are shown apart from what is owed, and this notice says so beside the
    /// figure.
    /// </summary>
    public const string NoticeWaitingNotOwed = "reports.suppliers.notice.waiting-not-owed";
    /// <summary>
    /// Voided documents are left out of the figures, and this notice says so.
    /// </summary>
    public const string NoticeVoidedNotCounted = "reports.suppliers.notice.voided-not-counted";
    public const string NoticeOpenOrdersShown = "reports.suppliers.notice.open-orders-shown";
    /// <summary>
    /// Shown when the statement is asked for without a supplier, matching
    /// SupplierReportVerdict.SupplierRequired.
    /// </summary>
    public const string NoticeChooseSupplier = "reports.suppliers.notice.choose-supplier";
    public const string NoticeNoCost = "reports.suppliers.notice.no-cost";
    public const string NoticeRollUp = "reports.suppliers.notice.roll-up";

    // The statement's one explicit pick. The caption names what the word is; the prompt is met
    // only while the ticked box has found nothing, and leaves the whole table named in the
    // search's own box instead - never pencilled into the field, which would have to be undone.
    public const string SubjectLabel = "reports.suppliers.subject.label";
    /// <summary>
    /// The prompt is shown only while nothing has been found, and it is never written into the
    /// field itself.
    /// </summary>
    public const string SubjectPrompt = "reports.suppliers.subject.prompt";
}
