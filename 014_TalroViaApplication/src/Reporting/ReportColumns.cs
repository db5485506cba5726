/*
 * Holds string constants for the reporting layer: two internal ids for sales reports and a public
 * catalogue of translation keys for column headers, sale-type labels, statement sections and
 * notices. None of it runs logic; catalogs and ports read these fields so that each key is spelled
 * in one place. Every member is a const, so the C# compiler copies each literal into the code that
 * uses it. A changed value reaches another assembly only when that assembly is rebuilt. Renaming a
 * field breaks callers at compile time, but changing a value breaks nothing until a lookup of the
 * old key fails.
 */
using TalroVia.Core.Editions;

namespace TalroVia.Application.Reporting;

/// <summary>
/// Ids of the sales reports.
/// </summary>
#pragma warning disable CA1040
[TalroVia.Core.Editions.EditionFeature(TalroVia.Core.Editions.Feature.Reports)]
internal static class SalesReportIds
{
    /// <summary>
    /// Both ids share the "rpt-sal-" prefix followed by a three-digit number. Because the class is
    /// internal, only code in this assembly can name these fields, but the string values themselves
    /// can still travel anywhere a report id is passed as text.
    /// </summary>
    internal const string SalesDetail = "rpt-sal-003";
    internal const string ProductSales = "rpt-sal-004";
}

/// <summary>
/// The column labels catalogs
/// and Ports share without each declaring its own copy — one place a translated
/// key lives.
/// </summary>
[TalroVia.Core.Editions.EditionFeature(TalroVia.Core.Editions.Feature.Reports)]
public static class ReportColumns
{
    /// <summary>
    /// Every column key is "reports.port.column." plus a lower-case, hyphenated form of the field
    /// name. For example, SupplierBill becomes "supplier-bill" and DaysOverdue becomes
    /// "days-overdue". Keeping that pattern lets a maintainer find a field from a key seen in a
    /// translation file, and the other way round.
    /// </summary>
    public const string Supplier = "reports.port.column.supplier";
    public const string Customer = "reports.port.column.customer";
    public const string Product = "reports.port.column.product";
    public const string Date = "reports.port.column.date";
    public const string Document = "reports.port.column.document";
    public const string SupplierBill = "reports.port.column.supplier-bill";

    /// <summary>The bill a payment was settled against.</summary>
    public const string AgainstBill = "reports.port.column.against-bill";
    public const string Documents = "reports.port.column.documents";
    public const string Method = "reports.port.column.method";
    public const string Reason = "reports.port.column.reason";
    public const string Gross = "reports.port.column.gross";
    public const string Discounts = "reports.port.column.discounts";
    public const string Net = "reports.port.column.net";
    public const string Returns = "reports.port.column.returns";
    public const string Amount = "reports.port.column.amount";
    public const string Total = "reports.port.column.total";
    public const string Paid = "reports.port.column.paid";
    public const string Allocated = "reports.port.column.allocated";
    public const string Outstanding = "reports.port.column.outstanding";
    public const string BillsSettled = "reports.port.column.bills-settled";
    /// <summary>
    /// Both words are kept in the key, so "days-overdue" stays distinct from the "days-held" and
    /// "days-remaining" keys further down, even though all three head day counts.
    /// </summary>
    public const string DaysOverdue = "reports.port.column.days-overdue";
    public const string Quantity = "reports.port.column.quantity";
    public const string FirstCost = "reports.port.column.first-cost";
    public const string LastCost = "reports.port.column.last-cost";
    public const string Reversal = "reports.port.column.reversal";
    public const string Voided = "reports.port.column.voided";
    public const string Phone = "reports.port.column.phone";
    public const string Description = "reports.port.column.description";
    public const string Reference = "reports.port.column.reference";
    public const string Debit = "reports.port.column.debit";
    public const string Credit = "reports.port.column.credit";
    public const string Balance = "reports.port.column.balance";
    public const string LastSale = "reports.port.column.last-sale";
    public const string Cost = "reports.port.column.cost";
    public const string Limit = "reports.port.column.limit";
    public const string Headroom = "reports.port.column.headroom";
    public const string ApprovedBreaches = "reports.port.column.approved-breaches";
    public const string Group = "reports.port.column.group";
    public const string Transactions = "reports.port.column.transactions";
    public const string Items = "reports.port.column.items";
    public const string Tax = "reports.port.column.tax";
    public const string Taxable = "reports.port.column.taxable";
    public const string Period = "reports.port.column.period";
    public const string Category = "reports.port.column.category";
    public const string Brand = "reports.port.column.brand";
    public const string Cashier = "reports.port.column.cashier";
    public const string SaleType = "reports.port.column.sale-type";
    public const string Hour = "reports.port.column.hour";
    public const string Weekday = "reports.port.column.weekday";
    public const string Sale = "reports.port.column.sale";
    public const string User = "reports.port.column.user";
    public const string Approver = "reports.port.column.approver";
    public const string UnitPrice = "reports.port.column.unit-price";
    public const string Bound = "reports.port.column.bound";
    public const string Deviation = "reports.port.column.deviation";
    public const string Name = "reports.port.column.name";
    public const string HeldBy = "reports.port.column.held-by";
    public const string HeldAt = "reports.port.column.held-at";
    public const string Lines = "reports.port.column.lines";
    public const string DaysHeld = "reports.port.column.days-held";
    public const string AfterClose = "reports.port.column.after-close";
    public const string WithoutInvoice = "reports.port.column.without-invoice";
    /// <summary>
    /// These two keys pair as above and below a price bound, alongside the Bound and Deviation
    /// column keys. Renaming one without the other would leave the two column headers inconsistent.
    /// </summary>
    public const string AboveMaximumPrice = "reports.port.column.above-maximum-price";
    public const string BelowMinimumPrice = "reports.port.column.below-minimum-price";

    /// <summary>The sale types.</summary>
    public const string SaleTypeRetail = "reports.port.sale-type.retail";
    /// <summary>
    /// Sale-type labels use their own "reports.port.sale-type." prefix, not the column prefix. The
    /// six entries run Retail, Wholesale, Credit, DineIn, Takeaway, Delivery, which is the same
    /// order as the six SaleTypeFilter members, so a new sale type needs a key added here as well.
    /// </summary>
    public const string SaleTypeWholesale = "reports.port.sale-type.wholesale";
    public const string SaleTypeCredit = "reports.port.sale-type.credit";
    public const string SaleTypeDineIn = "reports.port.sale-type.dine-in";
    public const string SaleTypeTakeaway = "reports.port.sale-type.takeaway";
    public const string SaleTypeDelivery = "reports.port.sale-type.delivery";

    /// <summary>Inventory columns.</summary>
    public const string Location = "reports.port.column.location";
    /// <summary>
    /// The doc comment naming the inventory group attaches to Location alone, because C# binds a
    /// summary only to the next declaration. The following fields are grouped by position, not by
    /// documentation.
    /// </summary>
    public const string OnHand = "reports.port.column.on-hand";
    public const string Expired = "reports.port.column.expired";
    public const string Value = "reports.port.column.value";
    public const string Opening = "reports.port.column.opening";
    public const string Closing = "reports.port.column.closing";
    public const string Discrepancy = "reports.port.column.discrepancy";
    public const string OpeningValue = "reports.port.column.opening-value";
    public const string ClosingValue = "reports.port.column.closing-value";
    public const string Minimum = "reports.port.column.minimum";
    public const string ReorderQuantity = "reports.port.column.reorder-quantity";
    public const string Condition = "reports.port.column.condition";
    public const string NetSold = "reports.port.column.net-sold";
    public const string DaysOfCover = "reports.port.column.days-of-cover";
    public const string RetailValue = "reports.port.column.retail-value";
    public const string Margin = "reports.port.column.margin";
    public const string Batch = "reports.port.column.batch";
    public const string ExpiresOn = "reports.port.column.expires-on";
    public const string DaysRemaining = "reports.port.column.days-remaining";
    public const string Status = "reports.port.column.status";
    public const string Since = "reports.port.column.since";
    public const string Movements = "reports.port.column.movements";
    public const string Change = "reports.port.column.change";
    public const string UnitCost = "reports.port.column.unit-cost";
    public const string Counted = "reports.port.column.counted";
    public const string Expected = "reports.port.column.expected";
    public const string Shrinkage = "reports.port.column.shrinkage";
    /// <summary>
    /// ShrinkageRate and Shrinkage are separate keys, so a sheet can head a quantity and a rate
    /// with different words. The same holds for OpeningValue and ClosingValue beside Opening and
    /// Closing.
    /// </summary>
    public const string ShrinkageRate = "reports.port.column.shrinkage-rate";
    public const string InTransit = "reports.port.column.in-transit";

    /// <summary>Count-accuracy columns.</summary>
    public const string Unexplained = "reports.port.column.unexplained";

    /// <summary>A label the shop left unset, said as one word in place of nothing.</summary>
    public const string Uncategorised = "reports.accuracy.uncategorised";

    /// <summary>Financial columns.</summary>
    public const string Account = "reports.port.column.account";

    /// <summary>
    /// These financial column keys follow Account and keep the column prefix. Code, Section, Source
    /// and Payee are the generic words, so check the existing keys before adding a near-duplicate.
    /// </summary>
    public const string Code = "reports.port.column.code";
    public const string Section = "reports.port.column.section";
    public const string Source = "reports.port.column.source";
    public const string Payee = "reports.port.column.payee";

    /// <summary>A till's own name.</summary>
    public const string Register = "reports.port.column.register";

    /// <summary>
    /// CashIn and CashOut are two keys, not one signed column, so each direction gets its own
    /// translated heading.
    /// </summary>
    public const string CashIn = "reports.port.column.cash-in";
    public const string CashOut = "reports.port.column.cash-out";
    public const string Cheque = "reports.port.column.cheque";
    public const string Bank = "reports.port.column.bank";
    public const string ChequeDate = "reports.port.column.cheque-date";
    public const string Bucket = "reports.port.column.bucket";
    /// <summary>
    /// Section keys switch to the "reports.port.section." prefix, giving two sets of three
    /// headings: assets, liabilities and equity, then operating, investing and financing. A lookup
    /// that expects the column prefix will not find them.
    /// </summary>
    public const string SectionAssets = "reports.port.section.assets";
    public const string SectionLiabilities = "reports.port.section.liabilities";
    public const string SectionEquity = "reports.port.section.equity";
    public const string SectionOperating = "reports.port.section.operating";
    public const string SectionInvesting = "reports.port.section.investing";
    public const string SectionFinancing = "reports.port.section.financing";

    /// <summary>Notices.</summary>
    public const string TruncatedNotice = "reports.port.notice.truncated";

    /// <summary>
    /// Notice keys use the "reports.port.notice." prefix, and each field name ends in "Notice".
    /// That suffix is what separates a sentence shown under a sheet from a column header with a
    /// similar name, such as Cost beside CostNotFoldedNotice.
    /// </summary>
    public const string CostNotFoldedNotice = "reports.port.notice.cost-not-folded";
    public const string RangeNotAppliedNotice = "reports.port.notice.range-not-applied";
    public const string VoidedExcludedNotice = "reports.port.notice.voided-excluded";
    public const string ReturnsNotAttributableNotice = "reports.port.notice.returns-not-attributable";
    public const string LinesWithoutBoundNotice = "reports.port.notice.lines-without-bound";
    public const string ChooseProductNotice = "reports.port.notice.choose-product";
    public const string ScanCeilingNotice = "reports.port.notice.scan-ceiling";
    public const string NoMinimumsNotice = "reports.port.notice.no-minimums";

    /// <summary>The stock sheets say when a column's ledger fact was not there to fold.</summary>
    public const string RowsWithoutCostNotice = "reports.port.notice.rows-without-cost";
    /// <summary>
    /// This key pairs with RowsWithoutCostNotice above: one reports stock rows missing a cost, the
    /// other rows missing a retail price. Keeping them separate lets a sheet state exactly which
    /// value it could not fold.
    /// </summary>
    public const string RowsWithoutRetailPriceNotice = "reports.port.notice.rows-without-retail-price";

    /// <summary>Retail prices are today's, not history's.</summary>
    public const string RetailPricesAreCurrentNotice = "reports.port.notice.retail-prices-are-current";
    /// <summary>
    /// This unknown-reasons notice sits between the stock notices and the count notices. Its key
    /// follows the same notice pattern, so its place in the list carries no meaning beyond
    /// grouping.
    /// </summary>
    public const string UnknownReasonsNotice = "reports.port.notice.unknown-reasons";

    /// <summary>Counts from before sql/088 were excluded — never a silent absence.</summary>
    public const string LegacyCountsExcludedNotice = "reports.port.notice.legacy-counts-excluded";

    /// <summary>The parts of the identity do not add up — never a silent force.</summary>
    public const string BooksDoNotBalanceNotice = "reports.port.notice.books-do-not-balance";

    /// <summary>
    /// These four notice keys are the financial-report notices. They sit after
    /// BooksDoNotBalanceNotice and follow the same "reports.port.notice." plus hyphenated-name
    /// pattern.
    /// </summary>
    public const string UnclassifiedCodesNotice = "reports.port.notice.unclassified-codes";
    public const string ChooseAccountNotice = "reports.port.notice.choose-account";
    public const string AgeingUnreconciledNotice = "reports.port.notice.ageing-unreconciled";
    /// <summary>
    /// This is the last key in the class. Any new key should keep the prefix of its group, because
    /// a mismatched prefix would point to a translation entry that may not exist. Note that
    /// Uncategorised already differs by using "reports.accuracy.".
    /// </summary>
    public const string ChequesOutgoingAbsentNotice = "reports.port.notice.cheques-outgoing-absent";
}
#pragma warning restore CA1040
