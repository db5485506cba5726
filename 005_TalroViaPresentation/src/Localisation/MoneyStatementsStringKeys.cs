namespace TalroVia.Presentation.Localisation;

using TalroVia.Core.Editions;

/// <summary>
/// <para>
/// The string keys the money statements workspace speaks to the language, all under
/// <c>money.statements.</c>. A statement never speaks English: what it can say is agreed here once,
/// and the worksheet receives its text through these keys.
/// </para>
/// <para>
/// Grouped by what part of the page each one is for. English text lives only in the resources
/// files, never in these constants.
/// </para>
/// </summary>
[EditionFeature(Feature.Ledger)]
public static class MoneyStatementsStringKeys
{
    // ---- the tab strip ------------------------------------------------------

    /// <summary>The tab strip's own name, what a screen reader names the whole row of tabs as.</summary>
    public static readonly ResourceKey TabsName = ResourceKey.For("money.statements.tabs.name");

    /// <summary>The Profit tab's label.</summary>
    public static readonly ResourceKey TabProfit = ResourceKey.For("money.statements.tab.profit");

    /// <summary>The Sales &amp; expenses tab's label.</summary>
    public static readonly ResourceKey TabSalesExpenses = ResourceKey.For("money.statements.tab.sales_expenses");

    /// <summary>The Cash flow tab's label.</summary>
    public static readonly ResourceKey TabCash = ResourceKey.For("money.statements.tab.cash");

    /// <summary>The What the workspace owns tab's label.</summary>
    public static readonly ResourceKey TabOwn = ResourceKey.For("money.statements.tab.own");

    // ---- the trial-balance view --------------------------------------------

    /// <summary>
    /// The beside-the-tabs link that opens the trial-balance view: the accountant's worksheet, the
    /// page everything here is checked against. A link, not a tab, because it is the page behind
    /// the other four rather than another report of the same period.
    /// </summary>
    public static readonly ResourceKey TrialLink = ResourceKey.For("money.statements.trial.link");

    /// <summary>Goes from the trial-balance view back to the tab that was open ("Back to the report").</summary>
    public static readonly ResourceKey TrialBack = ResourceKey.For("money.statements.trial.back");

    /// <summary>The trial-balance view's own heading.</summary>
    public static readonly ResourceKey TrialTitle = ResourceKey.For("money.statements.trial.title");

    /// <summary>The trial-balance view's badge.</summary>
    public static readonly ResourceKey TrialBadge = ResourceKey.For("money.statements.trial.badge");

    /// <summary>The confirmation shown when the books agree on this page ("balance").</summary>
    public static readonly ResourceKey TrialEqual = ResourceKey.For("money.statements.trial.equal");

    /// <summary>
    /// Shown when the direct trial balance and the financial statements disagree: why the list's
    /// totals differ from the balance line above them.
    /// </summary>
    public static readonly ResourceKey TrialExplain = ResourceKey.For("money.statements.trial.explain");

    /// <summary>The list's differ line: totals and how far apart ("balance off by").</summary>
    public static readonly ResourceKey TrialDiffer = ResourceKey.For("money.statements.trial.differ");

    /// <summary>The word the totals row reads ("Totals").</summary>
    public static readonly ResourceKey TrialTotals = ResourceKey.For("money.statements.trial.totals");

    /// <summary>
    /// The trial-balance list's account column and the two column heads the accountant knows by
    /// name. Debit and Credit do not carry the same sign, so each column names its own.
    /// </summary>
    public static readonly ResourceKey ColAccount = ResourceKey.For("money.statements.col.account");
    /// <summary>
    /// Debit shares the summary above with the account column. Its key text must match the entry in
    /// the resources files exactly, so renaming the string without the resources leaves the column
    /// head without its text.
    /// </summary>
    public static readonly ResourceKey ColDebit = ResourceKey.For("money.statements.col.debit");
    /// <summary>
    /// Credit gets its own key beside Debit because, as the summary says, the two columns do not
    /// carry the same sign. A single shared label would hide which side a figure sits on.
    /// </summary>
    public static readonly ResourceKey ColCredit = ResourceKey.For("money.statements.col.credit");

    /// <summary>The direct trial balance's change column: opening to closing in the period.</summary>
    public static readonly ResourceKey ColChange = ResourceKey.For("money.statements.col.change");

    /// <summary>The direct trial balance's two balance columns, each under the date they balance on.</summary>
    public static readonly ResourceKey ColOn = ResourceKey.For("money.statements.col.on");
    /// <summary>
    /// ColOn and ColNow are the two balance columns, each under the date it balances on. The change
    /// column above reads from the first of these dates to the second, so keep the two keys
    /// distinct.
    /// </summary>
    public static readonly ResourceKey ColNow = ResourceKey.For("money.statements.col.now");

    /// <summary>The badge that says a statement was refused ("refused").</summary>
    public static readonly ResourceKey Refused = ResourceKey.For("money.statements.refused");

    /// <summary>Said when a statement shows nothing at all for its period ("nothing to show").</summary>
    public static readonly ResourceKey NothingToShow = ResourceKey.For("money.statements.empty");

    /// <summary>Shown in a tab's place when its statement could not be read ("unavailable").</summary>
    public static readonly ResourceKey Unavailable = ResourceKey.For("money.statements.unavailable");

    /// <summary>The warning strip when the sheet's debits do not equal its credits.</summary>
    public static readonly ResourceKey WarnImbalance = ResourceKey.For("money.statements.warn.imbalance");

    /// <summary>The warning strip when the sheet carries money nothing classifies.</summary>
    public static readonly ResourceKey WarnUnclassified = ResourceKey.For("money.statements.warn.unclassified");

    // ---- tab 1: Profit ------------------------------------------------------

    /// <summary>The Sold box's heading.</summary>
    public static readonly ResourceKey SoldTitle = ResourceKey.For("money.statements.sold.title");

    /// <summary>The Spent box's heading.</summary>
    public static readonly ResourceKey SpentTitle = ResourceKey.For("money.statements.spent.title");

    /// <summary>The Spent box's second paragraph, which tells the owner how to read its total.</summary>
    public static readonly ResourceKey SpentHint = ResourceKey.For("money.statements.spent.hint");

    /// <summary>The labels the figures on Profit and the sheet's own sums carry.</summary>
    public static readonly ResourceKey LineSales = ResourceKey.For("money.statements.line.sales");

    /// <summary>The parenthesis on the Sales line.</summary>
    public static readonly ResourceKey LineSalesDetail = ResourceKey.For("money.statements.line.sales_detail");
    /// <summary>
    /// Discounts, returns, net sales and cost have no summary of their own. They fall under the
    /// labels summary above LineSales, and each keeps its own key under the money.statements.line.
    /// prefix.
    /// </summary>
    public static readonly ResourceKey LineDiscounts = ResourceKey.For("money.statements.line.discounts");
    /// <summary>
    /// Returns is a separate label from Discounts, so the two never share one line of text on
    /// Profit.
    /// </summary>
    public static readonly ResourceKey LineReturns = ResourceKey.For("money.statements.line.returns");
    /// <summary>
    /// Net sales is the figure after discounts and returns. It has its own label so the Profit tab
    /// can show the figure apart from the gross Sales line.
    /// </summary>
    public static readonly ResourceKey LineNetSales = ResourceKey.For("money.statements.line.net_sales");
    /// <summary>
    /// The cost line's label. How the line is worked out is said by LineCostDetail just below,
    /// which is a separate key.
    /// </summary>
    public static readonly ResourceKey LineCost = ResourceKey.For("money.statements.line.cost");

    /// <summary>How the cost line is worked out.</summary>
    public static readonly ResourceKey LineCostDetail = ResourceKey.For("money.statements.line.cost_detail");
    /// <summary>
    /// Gross, its margin, expenses, stock lost, everything spent and profit are the rest of the
    /// Profit and sum labels. The group summary sits above LineSales.
    /// </summary>
    public static readonly ResourceKey LineGross = ResourceKey.For("money.statements.line.gross");
    /// <summary>
    /// The margin has a label apart from the gross figure, so a percentage and an amount never
    /// share one text.
    /// </summary>
    public static readonly ResourceKey LineGrossMargin = ResourceKey.For("money.statements.line.gross_margin");
    /// <summary>
    /// Expenses is a label apart from cost. NoteGoodsNotExpense below says once per page that goods
    /// are not expenses, and this split keeps the two apart.
    /// </summary>
    public static readonly ResourceKey LineExpenses = ResourceKey.For("money.statements.line.expenses");
    /// <summary>
    /// Stock lost has its own label rather than being folded into expenses. It still counts toward
    /// the everything-spent line that follows.
    /// </summary>
    public static readonly ResourceKey LineStockLost = ResourceKey.For("money.statements.line.stock_lost");
    /// <summary>
    /// Everything spent is the total the Spent box's hint tells the owner how to read.
    /// SumSalesSpent sets it against what came in.
    /// </summary>
    public static readonly ResourceKey LineEverythingSpent = ResourceKey.For("money.statements.line.everything_spent");
    /// <summary>
    /// Profit's label on the Profit tab. The plain-speech summary uses SumProfit and SumLoss
    /// instead, so this key is only the statement line.
    /// </summary>
    public static readonly ResourceKey LineProfit = ResourceKey.For("money.statements.line.profit");

    /// <summary>The once-per-page note for Profit: goods are not expenses.</summary>
    public static readonly ResourceKey NoteGoodsNotExpense = ResourceKey.For("money.statements.note.goods");

    // ---- Sales & expenses ---------------------------------------------------

    /// <summary>The sum row on Sales &amp; expenses: what came in against everything that went out.</summary>
    public static readonly ResourceKey SumSalesSpent = ResourceKey.For("money.statements.sum.sales_spent");

    /// <summary>The plain-speech summary's profit line ("profit").</summary>
    public static readonly ResourceKey SumProfit = ResourceKey.For("money.statements.sum.profit");

    /// <summary>Loss shown in place of negative profit ("loss") in the plain-speech summary.</summary>
    public static readonly ResourceKey SumLoss = ResourceKey.For("money.statements.sum.loss");

    /// <summary>The plain-speech summary's margin line ("profit margin").</summary>
    public static readonly ResourceKey SumProfitMargin = ResourceKey.For("money.statements.sum.profit_margin");

    // ---- Cash flow ------------------------------------------------------------

    /// <summary>The summary tiles' own labels.</summary>
    public static readonly ResourceKey TileStart = ResourceKey.For("money.statements.tile.start");
    /// <summary>
    /// In, Out, End and Now join TileStart as the cash-flow summary tiles. The tiles share the
    /// summary above TileStart.
    /// </summary>
    public static readonly ResourceKey TileIn = ResourceKey.For("money.statements.tile.in");
    /// <summary>
    /// Out is the tile for money that left during the period. It is a separate key from the WentOut
    /// label on the lines below.
    /// </summary>
    public static readonly ResourceKey TileOut = ResourceKey.For("money.statements.tile.out");
    /// <summary>
    /// End is the balance at the period's end, and Now is the balance today. The period can reach
    /// into the future, so the two can differ.
    /// </summary>
    public static readonly ResourceKey TileEnd = ResourceKey.For("money.statements.tile.end");
    /// <summary>
    /// Now shares the tile group with End. Keep the two keys apart even where the figures happen to
    /// agree.
    /// </summary>
    public static readonly ResourceKey TileNow = ResourceKey.For("money.statements.tile.now");

    /// <summary>The came-in box's heading, and the came-in and went-out labels.</summary>
    public static readonly ResourceKey CameTitle = ResourceKey.For("money.statements.came.title");
    /// <summary>
    /// This key sits under money.statements.cf. rather than under came., unlike CameTitle above it.
    /// Search the resources files by this key text, not by the constant's name.
    /// </summary>
    public static readonly ResourceKey CameIn = ResourceKey.For("money.statements.cf.came_in");
    /// <summary>
    /// Went-out is the counterpart label to CameIn and likewise lives under the cf. prefix.
    /// </summary>
    public static readonly ResourceKey WentOut = ResourceKey.For("money.statements.cf.went_out");

    /// <summary>The came-in lines' labels, per activity kind.</summary>
    public static readonly ResourceKey CfSales = ResourceKey.For("money.statements.cf.sales");
    /// <summary>
    /// Refunds and refunds undone are separate labels. A reversed refund reads as its own line
    /// rather than reducing the refunds line.
    /// </summary>
    public static readonly ResourceKey CfRefunds = ResourceKey.For("money.statements.cf.refunds");
    /// <summary>
    /// The undone-refunds label sits beside CfRefunds so each activity kind keeps its own line.
    /// </summary>
    public static readonly ResourceKey CfRefundsUndone = ResourceKey.For("money.statements.cf.refunds_undone");
    /// <summary>
    /// Owner capital and owner drawings stay two labels. Money put in by the owner and money taken
    /// out never share a line.
    /// </summary>
    public static readonly ResourceKey CfOwnerCapital = ResourceKey.For("money.statements.cf.owner_capital");
    /// <summary>
    /// Drawings is the owner's outgoing counterpart to CfOwnerCapital.
    /// </summary>
    public static readonly ResourceKey CfOwnerDrawings = ResourceKey.For("money.statements.cf.owner_drawings");
    /// <summary>
    /// Customers and customer refunds are two labels, so customer money in and back out are not
    /// netted under one text.
    /// </summary>
    public static readonly ResourceKey CfCustomers = ResourceKey.For("money.statements.cf.customers");
    /// <summary>
    /// Customer refunds has its own activity-kind label apart from CfRefunds above.
    /// </summary>
    public static readonly ResourceKey CfCustomerRefunds = ResourceKey.For("money.statements.cf.customer_refunds");

    /// <summary>The went-out lines' labels.</summary>
    public static readonly ResourceKey CfSuppliersBack = ResourceKey.For("money.statements.cf.suppliers_back");
    /// <summary>
    /// Bills, supplier payments and expenses join CfSuppliersBack under the went-out summary.
    /// </summary>
    public static readonly ResourceKey CfBills = ResourceKey.For("money.statements.cf.bills");
    /// <summary>
    /// Supplier payments is its own label apart from bills, so each went-out kind names itself.
    /// </summary>
    public static readonly ResourceKey CfSupplierPayments = ResourceKey.For("money.statements.cf.supplier_payments");
    /// <summary>
    /// The went-out expenses label. It lives under cf. and is a separate key from LineExpenses on
    /// the Profit tab.
    /// </summary>
    public static readonly ResourceKey CfExpenses = ResourceKey.For("money.statements.cf.expenses");

    /// <summary>
    /// A cash-flow line for money that was already in the account before the period opened.
    /// </summary>
    public static readonly ResourceKey CfOpening = ResourceKey.For("money.statements.cf.opening");

    /// <summary>
    /// Cash moved between a drawer and the bank, which came or went in total but not by any of
    /// the reasons above.
    /// </summary>
    public static readonly ResourceKey CfDrawer = ResourceKey.For("money.statements.cf.drawer");

    /// <summary>Any other activity kind, a kind this page was not written against.</summary>
    public static readonly ResourceKey CfOther = ResourceKey.For("money.statements.cf.other");

    // ---- What the workspace owns ---------------------------------------------

    /// <summary>
    /// The own box's heading. The boxes read at the period's end, because the period can reach
    /// into the future and those balances may already have moved on.
    /// </summary>
    public static readonly ResourceKey AccountsTitle = ResourceKey.For("money.statements.accounts.title");

    /// <summary>Transfers between the owner's own accounts net to nothing; the note says so once.</summary>
    public static readonly ResourceKey NoteTransfers = ResourceKey.For("money.statements.note.transfers");

    /// <summary>Credit sales sit inside Receivable, counted once; the note names them where they are.</summary>
    public static readonly ResourceKey NoteCreditSales = ResourceKey.For("money.statements.note.credit_sales");

    /// <summary>The sum row under the own boxes: the money the business is able to spend.</summary>
    public static readonly ResourceKey SumCash = ResourceKey.For("money.statements.sum.cash");

    /// <summary>The own and owed boxes' headings, and the captions' date wording.</summary>
    public static readonly ResourceKey OwnTitle = ResourceKey.For("money.statements.own.title");
    /// <summary>
    /// The owed box's heading shares its summary with OwnTitle. The own and owed boxes balance
    /// against each other through OwePlusYours.
    /// </summary>
    public static readonly ResourceKey OweTitle = ResourceKey.For("money.statements.owe.title");
    /// <summary>
    /// AsAt and Period are the captions' date wordings and live under the caption. prefix. AsAt is
    /// for balances at a date, Period is for the span between two dates.
    /// </summary>
    public static readonly ResourceKey AsAt = ResourceKey.For("money.statements.caption.as_at");
    /// <summary>
    /// The caption wording for figures that cover the span of the period rather than a single date.
    /// </summary>
    public static readonly ResourceKey Period = ResourceKey.For("money.statements.caption.period");

    /// <summary>The own boxes' line labels.</summary>
    public static readonly ResourceKey OwnCash = ResourceKey.For("money.statements.own.cash");
    /// <summary>
    /// Bank, wallet and card join OwnCash under the own boxes' line labels.
    /// </summary>
    public static readonly ResourceKey OwnBank = ResourceKey.For("money.statements.own.bank");
    /// <summary>
    /// The wallet label, one of the own boxes' money lines.
    /// </summary>
    public static readonly ResourceKey OwnWallet = ResourceKey.For("money.statements.own.wallet");
    /// <summary>
    /// The card label, the last of the money lines before Receivable.
    /// </summary>
    public static readonly ResourceKey OwnCard = ResourceKey.For("money.statements.own.card");

    /// <summary>Money customers owe the business, including credit sales, which sit inside this one line.</summary>
    public static readonly ResourceKey OwnReceivable = ResourceKey.For("money.statements.own.receivable");
    /// <summary>
    /// Stock is counted as owned. NoteStock below says once per page that stock is goods, not spent
    /// money.
    /// </summary>
    public static readonly ResourceKey OwnStock = ResourceKey.For("money.statements.own.stock");
    /// <summary>
    /// Supplier advance is money paid ahead to a supplier. It is listed as something the business
    /// owns.
    /// </summary>
    public static readonly ResourceKey OwnSupplierAdvance = ResourceKey.For("money.statements.own.supplier_advance");
    /// <summary>
    /// Suspense is the own line for money that still sits in the business's suspense account.
    /// </summary>
    public static readonly ResourceKey OwnSuspense = ResourceKey.For("money.statements.own.suspense");
    /// <summary>
    /// The total of the own box. OwePlusYours is read against it when checking that the page
    /// balances.
    /// </summary>
    public static readonly ResourceKey OwnTotal = ResourceKey.For("money.statements.own.total");

    /// <summary>The owed boxes' line labels.</summary>
    public static readonly ResourceKey OweSuppliers = ResourceKey.For("money.statements.owe.suppliers");
    /// <summary>
    /// Advance, store credit and tax join OweSuppliers under the owed boxes' line labels.
    /// </summary>
    public static readonly ResourceKey OweAdvance = ResourceKey.For("money.statements.owe.advance");
    /// <summary>
    /// Store credit is shown as owed. TieStoreCredit and WhatStoreCredit check this line against
    /// the customers who hold it.
    /// </summary>
    public static readonly ResourceKey OweStoreCredit = ResourceKey.For("money.statements.owe.store_credit");
    /// <summary>
    /// The tax label, one of the owed box's lines.
    /// </summary>
    public static readonly ResourceKey OweTax = ResourceKey.For("money.statements.owe.tax");
    /// <summary>
    /// The owed total. OwePlusYours adds the owner's block to this figure.
    /// </summary>
    public static readonly ResourceKey OweTotal = ResourceKey.For("money.statements.owe.total");

    /// <summary>The owner's block under the owed boxes: what is left over to the owner.</summary>
    public static readonly ResourceKey YoursHeading = ResourceKey.For("money.statements.yours.heading");

    /// <summary>The block's lines: the balance before the period opened, its profit, the total.</summary>
    public static readonly ResourceKey YoursBefore = ResourceKey.For("money.statements.yours.before");

    /// <summary>The hint read alongside the before-the-period figure.</summary>
    public static readonly ResourceKey YoursBeforeDetail = ResourceKey.For("money.statements.yours.before_detail");
    /// <summary>
    /// The owner's profit line. YoursProfitDetail below states how it is made up.
    /// </summary>
    public static readonly ResourceKey YoursProfit = ResourceKey.For("money.statements.yours.profit");

    /// <summary>"profit = what came in - what it cost - expenses", read alongside the figure.</summary>
    public static readonly ResourceKey YoursProfitDetail = ResourceKey.For("money.statements.yours.profit_detail");
    /// <summary>
    /// The owner's total is the before-the-period balance plus the period's profit. OwePlusYours
    /// adds this figure to the owed total.
    /// </summary>
    public static readonly ResourceKey YoursTotal = ResourceKey.For("money.statements.yours.total");

    /// <summary>Owed plus yours, the line that balances against what the business owns.</summary>
    public static readonly ResourceKey OwePlusYours = ResourceKey.For("money.statements.owe.plus_yours");

    /// <summary>The once-per-page note: stock is goods, not spent money.</summary>
    public static readonly ResourceKey NoteStock = ResourceKey.For("money.statements.note.stock");

    // ---- the sum row -------------------------------------------------------

    /// <summary>The sum row's balance line.</summary>
    public static readonly ResourceKey SumBalance = ResourceKey.For("money.statements.sum.balance");

    /// <summary>The sum row's line when its values differ from what the sheet itself says equity is.</summary>
    public static readonly ResourceKey SumBalanceDiffer = ResourceKey.For("money.statements.sum.balance_differ");

    /// <summary>
    /// The own boxes' hint under the caption: how many accounts are read at the period's end
    /// rather than now. Said once for the whole group, not once per account.
    /// </summary>
    public static readonly ResourceKey AccountsCount = ResourceKey.For("money.statements.accounts.hint");

    /// <summary>The tie-check's own lines ("to balance").</summary>
    public static readonly ResourceKey TieBalances = ResourceKey.For("money.statements.tie.balances");
    /// <summary>
    /// Accounts, owed, suppliers and stock join TieBalances as the tie-check's lines. Each has a
    /// matching What* key that names where it is read from.
    /// </summary>
    public static readonly ResourceKey TieAccounts = ResourceKey.For("money.statements.tie.accounts");
    /// <summary>
    /// The owed tie line. Its source is named by WhatOwed.
    /// </summary>
    public static readonly ResourceKey TieOwed = ResourceKey.For("money.statements.tie.owed");
    /// <summary>
    /// The suppliers tie line. Its source is named by WhatSuppliers.
    /// </summary>
    public static readonly ResourceKey TieSuppliers = ResourceKey.For("money.statements.tie.suppliers");
    /// <summary>
    /// The stock tie line. Its source is named by WhatStock.
    /// </summary>
    public static readonly ResourceKey TieStock = ResourceKey.For("money.statements.tie.stock");

    /// <summary>The tie-check's store-credit line.</summary>
    public static readonly ResourceKey TieStoreCredit = ResourceKey.For("money.statements.tie.store_credit");

    /// <summary>"differ by".</summary>
    public static readonly ResourceKey TieDiffer = ResourceKey.For("money.statements.tie.differ");

    /// <summary>The accounts each tie-check line is read from, read alongside its own label.</summary>
    public static readonly ResourceKey WhatBalance = ResourceKey.For("money.statements.what.balance");
    /// <summary>
    /// WhatAccounts, WhatOwed and WhatSuppliers pair one to one with the tie lines above. Keep each
    /// pair in step when adding a line.
    /// </summary>
    public static readonly ResourceKey WhatAccounts = ResourceKey.For("money.statements.what.accounts");
    /// <summary>
    /// WhatOwed is the source text read beside TieOwed.
    /// </summary>
    public static readonly ResourceKey WhatOwed = ResourceKey.For("money.statements.what.owed");
    /// <summary>
    /// WhatSuppliers is the source text read beside TieSuppliers.
    /// </summary>
    public static readonly ResourceKey WhatSuppliers = ResourceKey.For("money.statements.what.suppliers");

    /// <summary>What the stock line is read from.</summary>
    public static readonly ResourceKey WhatStock = ResourceKey.For("money.statements.what.stock");

    /// <summary>What the store-credit line is read from.</summary>
    public static readonly ResourceKey WhatStoreCredit = ResourceKey.For("money.statements.what.store_credit");

    /// <summary>Customers holding store credit.</summary>
    public static readonly ResourceKey StoreCreditCustomers = ResourceKey.For("money.statements.store_credit.customers");

    // ---- the drills ----------------------------------------------------------

    /// <summary>The drill panel's caption.</summary>
    public static readonly ResourceKey DrillSubtitle = ResourceKey.For("money.statements.drill.subtitle");

    /// <summary>The drill panel's caption where the reach is "as at" rather than "during".</summary>
    public static readonly ResourceKey DrillSubtitleAsAt = ResourceKey.For("money.statements.drill.subtitle_as_at");

    /// <summary>The drill header's close control.</summary>
    public static readonly ResourceKey DrillClose = ResourceKey.For("money.statements.drill.close");

    /// <summary>The drill table's own column names.</summary>
    public static readonly ResourceKey DrillDate = ResourceKey.For("money.statements.drill.date");
    /// <summary>
    /// DrillWhat and DrillAmount are the drill table's other column names. DrillName further down
    /// is a separate column key.
    /// </summary>
    public static readonly ResourceKey DrillWhat = ResourceKey.For("money.statements.drill.what");
    /// <summary>
    /// The amount column's header in the drill table.
    /// </summary>
    public static readonly ResourceKey DrillAmount = ResourceKey.For("money.statements.drill.amount");

    /// <summary>The drill panel's own sentence when its list is empty.</summary>
    public static readonly ResourceKey DrillEmpty = ResourceKey.For("money.statements.drill.empty");

    /// <summary>Last line under a shortened drill list ("and 12 more").</summary>
    public static readonly ResourceKey DrillMore = ResourceKey.For("money.statements.drill.more");

    /// <summary>The drill table's name column.</summary>
    public static readonly ResourceKey DrillName = ResourceKey.For("money.statements.drill.name");

    // ---- the kinds a drill speaks for ------------------------------------------

    /// <summary>
    /// The labels a drill names its kind with, worded like the boxes beside them: &quot;Money in
    /// accounts&quot; not &quot;Cash&quot;, &quot;Money you are owed&quot; like the Receivable label.
    /// </summary>
    public static readonly ResourceKey KindMoney = ResourceKey.For("money.statements.kind.money");
    /// <summary>
    /// These kind labels are worded like the boxes beside them, per the summary above KindMoney.
    /// Changing the box wording means changing these texts to match.
    /// </summary>
    public static readonly ResourceKey KindOwedToYou = ResourceKey.For("money.statements.kind.owed_to_you");
    /// <summary>
    /// The stock kind label, worded to match the own box's stock line.
    /// </summary>
    public static readonly ResourceKey KindStock = ResourceKey.For("money.statements.kind.stock");
    /// <summary>
    /// The cost kind label, worded to match the cost line on Profit.
    /// </summary>
    public static readonly ResourceKey KindCost = ResourceKey.For("money.statements.kind.cost");
    /// <summary>
    /// The sales kind label, worded to match the sales lines on Profit.
    /// </summary>
    public static readonly ResourceKey KindSales = ResourceKey.For("money.statements.kind.sales");
    /// <summary>
    /// The expenses kind label, worded to match the expenses lines.
    /// </summary>
    public static readonly ResourceKey KindExpenses = ResourceKey.For("money.statements.kind.expenses");
    /// <summary>
    /// The owed-by-you kind label, worded like the owed box, just as KindOwedToYou follows
    /// Receivable.
    /// </summary>
    public static readonly ResourceKey KindOwedByYou = ResourceKey.For("money.statements.kind.owed_by_you");
    /// <summary>
    /// The owner kind label, worded like the owner's block under the owed boxes.
    /// </summary>
    public static readonly ResourceKey KindOwner = ResourceKey.For("money.statements.kind.owner");
    /// <summary>
    /// KindOther takes any kind without a label of its own, much as CfOther does for cash-flow
    /// activity.
    /// </summary>
    public static readonly ResourceKey KindOther = ResourceKey.For("money.statements.kind.other");
}
