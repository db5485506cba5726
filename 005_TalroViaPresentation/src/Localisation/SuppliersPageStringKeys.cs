namespace TalroVia.Presentation.Localisation;

/// <summary>
///   The dotted key of every string on the suppliers list page, as it
///   stands in the English catalog and as the keys of a translated one are
///   declared. Each constant is built with <see cref="ResourceKey.For"/>,
///   so a key that drifts from its catalog entry stops compiling here. Both
///   languages carry every key on the page: a key one of them does not
///   define reads as missing in the application and fails the catalog
///   coverage test before release.
/// </summary>
/// <remarks>
///   Dashboard and sidebar keys are declared by
///   <see cref="ShellStringKeys"/>.
/// </remarks>
public static class SuppliersPageStringKeys
{
	/// <summary>The prompt in the find box before anything is typed.</summary>
	public static readonly ResourceKey FindPlaceholder =
		ResourceKey.For("purchases.suppliers.find.placeholder");

	/// <summary>The find box's accessible name.</summary>
	public static readonly ResourceKey FindName =
		ResourceKey.For("purchases.suppliers.find.name");

	/// <summary>The clear cross at the right of the find box.</summary>
	public static readonly ResourceKey FindClear =
		ResourceKey.For("purchases.suppliers.find.clear");

	/// <summary>The text of the New button.</summary>
	public static readonly ResourceKey New =
		ResourceKey.For("purchases.suppliers.new");

	/// <summary>The supplier list's accessible name.</summary>
	public static readonly ResourceKey ListName =
		ResourceKey.For("purchases.suppliers.list.name");

	/// <summary>The list's supplier column header.</summary>
	public static readonly ResourceKey ColumnSupplier =
		ResourceKey.For("purchases.suppliers.column.supplier");

	/// <summary>
	///   The list's products column header: what the shop sells from them.
	/// </summary>
	public static readonly ResourceKey ColumnSells =
		ResourceKey.For("purchases.suppliers.column.sells");

	/// <summary>The list's credit column header.</summary>
	public static readonly ResourceKey ColumnTerms =
		ResourceKey.For("purchases.suppliers.column.terms");

	/// <summary>The list's owed column header.</summary>
	public static readonly ResourceKey ColumnOwed =
		ResourceKey.For("purchases.suppliers.column.owed");

	/// <summary>The list's last column header.</summary>
	public static readonly ResourceKey ColumnLast =
		ResourceKey.For("purchases.suppliers.column.last");

	/// <summary>Credit terms in days: "30 days".</summary>
	public static readonly ResourceKey TermsDays =
		ResourceKey.For("purchases.suppliers.terms.days");

	/// <summary>Payment on delivery: the credit cell and card caption.</summary>
	public static readonly ResourceKey TermsDelivery =
		ResourceKey.For("purchases.suppliers.terms.delivery");

	/// <summary>
	///   Both payment options, separated by a comma: the credit cell and card
	///   caption when a supplier's bills may be paid in either order.
	/// </summary>
	public static readonly ResourceKey TermsChoiceDelivery =
		ResourceKey.For("purchases.suppliers.terms.choice_delivery");

	/// <summary>The card's terms badge: "In 30 days".</summary>
	public static readonly ResourceKey TermsBadge =
		ResourceKey.For("purchases.suppliers.terms.badge");

	/// <summary>The card's terms badge: "On delivery".</summary>
	public static readonly ResourceKey TermsBadgeDelivery =
		ResourceKey.For("purchases.suppliers.terms.badge_delivery");

	/// <summary>
	///   "Usually 3 days late" (three being the number): the card's chip
	///   for a supplier who runs late, rounded to a whole day. A supplier
	///   who is usually on time says "On time" instead.
	/// </summary>
	public static readonly ResourceKey LateOf =
		ResourceKey.For("purchases.suppliers.late_of");

	/// <summary>A supplier with nothing owed: a dash, one meaning everywhere.</summary>
	public static readonly ResourceKey Dash =
		ResourceKey.For("purchases.suppliers.dash");

	/// <summary>The archived chip's caption inside a card.</summary>
	public static readonly ResourceKey Archived =
		ResourceKey.For("purchases.suppliers.archived");

	/// <summary>The working list's toggle showing archived suppliers.</summary>
	public static readonly ResourceKey ShowArchived =
		ResourceKey.For("purchases.suppliers.show_archived");

	/// <summary>The empty state's heading when the shop has no suppliers yet.</summary>
	public static readonly ResourceKey EmptyHeading =
		ResourceKey.For("purchases.suppliers.empty.heading");

	/// <summary>The empty state's text when the shop has no suppliers yet.</summary>
	public static readonly ResourceKey EmptyText =
		ResourceKey.For("purchases.suppliers.empty.text");

	/// <summary>The empty state's text when a search found nothing.</summary>
	public static readonly ResourceKey EmptySearch =
		ResourceKey.For("purchases.suppliers.empty.search");

	/// <summary>The empty state's text when the archived filter shows nothing.</summary>
	public static readonly ResourceKey EmptyArchived =
		ResourceKey.For("purchases.suppliers.empty.archived");

	/// <summary>The notice shown when the suppliers could not be loaded.</summary>
	public static readonly ResourceKey Failed =
		ResourceKey.For("purchases.suppliers.failed");

	/// <summary>The notice shown when the role is not allowed to view suppliers.</summary>
	public static readonly ResourceKey Refused =
		ResourceKey.For("purchases.suppliers.refused");

	/// <summary>The status filter's first chip: no filter.</summary>
	public static readonly ResourceKey ChipAll =
		ResourceKey.For("purchases.suppliers.chip.all");

	/// <summary>The owed chip: one supplier the shop owes.</summary>
	public static readonly ResourceKey ChipOwed =
		ResourceKey.For("purchases.suppliers.chip.owed");

	/// <summary>The Clear chip: lit only while the find box holds text.</summary>
	public static readonly ResourceKey ChipClear =
		ResourceKey.For("purchases.suppliers.chip.clear");

	/// <summary>The status chips' accessible name.</summary>
	public static readonly ResourceKey ChipsName =
		ResourceKey.For("purchases.suppliers.chips.name");

	/// <summary>The "you owe" tile's label.</summary>
	public static readonly ResourceKey TileOweLabel =
		ResourceKey.For("purchases.suppliers.tile.owe.label");

	/// <summary>The "you owe" tile's line of bills: "3 bills this month".</summary>
	public static readonly ResourceKey TileOweBills =
		ResourceKey.For("purchases.suppliers.tile.owe.bills");

	/// <summary>The "you owe" line when nothing is owed: "All paid up".</summary>
	public static readonly ResourceKey TileOweNone =
		ResourceKey.For("purchases.suppliers.tile.owe.none");

	/// <summary>The "suppliers owe you" tile's label.</summary>
	public static readonly ResourceKey TileSuppliersOweLabel =
		ResourceKey.For("purchases.suppliers.tile.suppliers_owe.label");

	/// <summary>The "suppliers owe you" tile's line: "3 goods returns".</summary>
	public static readonly ResourceKey TileSuppliersOweOf =
		ResourceKey.For("purchases.suppliers.tile.suppliers_owe.of");

	/// <summary>The week tile's label.</summary>
	public static readonly ResourceKey TileWeekLabel =
		ResourceKey.For("purchases.suppliers.tile.week.label");

	/// <summary>The week tile's line of bills: "4 bills due".</summary>
	public static readonly ResourceKey TileWeekBills =
		ResourceKey.For("purchases.suppliers.tile.week.bills");

	/// <summary>
	///   The week tile's alert line: "Late on 2 bills" (two being the
	///   number). Dropped when the shop is on time.
	/// </summary>
	public static readonly ResourceKey TileWeekLate =
		ResourceKey.For("purchases.suppliers.tile.week.late");

	/// <summary>The suppliers tile's label.</summary>
	public static readonly ResourceKey TileSuppliersLabel =
		ResourceKey.For("purchases.suppliers.tile.suppliers.label");

	/// <summary>
	///   The suppliers tile's line: "3 active · 1 archived" (three being
	///   the number active). Plain.
	/// </summary>
	public static readonly ResourceKey TileSuppliersLine =
		ResourceKey.For("purchases.suppliers.tile.suppliers.line");

	/// <summary>The orders tile's label.</summary>
	public static readonly ResourceKey TileOrdersLabel =
		ResourceKey.For("purchases.suppliers.tile.orders.label");

	/// <summary>
	///   The orders tile's alert line: "1 order late" — counted in whole
	///   deliveries, not supplier cards, so a supplier with two late
	///   bills reads as two dates. Dropped when none are late.
	/// </summary>
	public static readonly ResourceKey TileOrdersLate =
		ResourceKey.For("purchases.suppliers.tile.orders.late");

	/// <summary>
	///   The orders tile's quiet line when nothing is late:
	///   "Nothing overdue".
	/// </summary>
	public static readonly ResourceKey TileOrdersNone =
		ResourceKey.For("purchases.suppliers.tile.orders.none");

	/// <summary>The last-deliveries tile's label.</summary>
	public static readonly ResourceKey TileLastLabel =
		ResourceKey.For("purchases.suppliers.tile.last.label");

	/// <summary>
	///   The last-deliveries tile's line when nothing has been received
	///   lately: one dash, like every empty cell in the application.
	/// </summary>
	public static readonly ResourceKey TileLastNone =
		ResourceKey.For("purchases.suppliers.tile.last.none");

	/// <summary>The big back arrow beside the supplier's name.</summary>
	public static readonly ResourceKey Back =
		ResourceKey.For("purchases.suppliers.back");

	/// <summary>
	///   The "owe" half of the account sentence, one value placeholder.
	/// </summary>
	public static readonly ResourceKey SentenceOwe =
		ResourceKey.For("purchases.suppliers.sentence.owe");

	/// <summary>The account sentence when nothing is owed: "Settled up".</summary>
	public static readonly ResourceKey SentenceSettled =
		ResourceKey.For("purchases.suppliers.sentence.settled");

	/// <summary>The account sentence when a credit is held: "Holding $18".</summary>
	public static readonly ResourceKey SentenceHolding =
		ResourceKey.For("purchases.suppliers.sentence.holding");

	/// <summary>The numbers' caption when a bill is late: "Owed…late".</summary>
	public static readonly ResourceKey CaptionLate =
		ResourceKey.For("purchases.suppliers.caption.late");

	/// <summary>The number's caption when the next is due today: "Owed…due today".</summary>
	public static readonly ResourceKey CaptionNextToday =
		ResourceKey.For("purchases.suppliers.caption.next_today");

	/// <summary>The number's caption when the next is due tomorrow.</summary>
	public static readonly ResourceKey CaptionNextTomorrow =
		ResourceKey.For("purchases.suppliers.caption.next_tomorrow");

	/// <summary>The number's caption: "Owed…due in 3 days" (three being the number).</summary>
	public static readonly ResourceKey CaptionNextDays =
		ResourceKey.For("purchases.suppliers.caption.next_days");

	/// <summary>The strip's order action.</summary>
	public static readonly ResourceKey ActionOrder =
		ResourceKey.For("purchases.suppliers.action.order");

	/// <summary>The strip's pay-a-bill action.</summary>
	public static readonly ResourceKey ActionPay =
		ResourceKey.For("purchases.suppliers.action.pay");

	/// <summary>The strip's receive-a-delivery action.</summary>
	public static readonly ResourceKey ActionReceive =
		ResourceKey.For("purchases.suppliers.action.receive");

	/// <summary>The strip's Edit action.</summary>
	public static readonly ResourceKey ActionEdit =
		ResourceKey.For("purchases.suppliers.action.edit");

	/// <summary>The strip's Archive action.</summary>
	public static readonly ResourceKey ActionArchive =
		ResourceKey.For("purchases.suppliers.action.archive");

	/// <summary>The strip's Restore action, left after Edit on an archived supplier.</summary>
	public static readonly ResourceKey ActionRestore =
		ResourceKey.For("purchases.suppliers.action.restore");

	/// <summary>The working tabs' accessible name.</summary>
	public static readonly ResourceKey TabsName =
		ResourceKey.For("purchases.suppliers.tabs.name");

	/// <summary>The Bills tab.</summary>
	public static readonly ResourceKey TabBills =
		ResourceKey.For("purchases.suppliers.tab.bills");

	/// <summary>The Payments tab.</summary>
	public static readonly ResourceKey TabPayments =
		ResourceKey.For("purchases.suppliers.tab.payments");

	/// <summary>The Received tab.</summary>
	public static readonly ResourceKey TabReceived =
		ResourceKey.For("purchases.suppliers.tab.received");

	/// <summary>The Products tab.</summary>
	public static readonly ResourceKey TabProducts =
		ResourceKey.For("purchases.suppliers.tab.products");

	/// <summary>The Account tab.</summary>
	public static readonly ResourceKey TabAccount =
		ResourceKey.For("purchases.suppliers.tab.account");

	/// <summary>The notice shown when the page was opened for a supplier that is gone.</summary>
	public static readonly ResourceKey NotFound =
		ResourceKey.For("purchases.suppliers.not_found");

	/// <summary>The Bills tab's bill column.</summary>
	public static readonly ResourceKey BillsColBill =
		ResourceKey.For("purchases.suppliers.bills.col.bill");

	/// <summary>The Bills tab's date column: when the shop received the goods.</summary>
	public static readonly ResourceKey BillsColDate =
		ResourceKey.For("purchases.suppliers.bills.col.date");

	/// <summary>The Bills tab's due column.</summary>
	public static readonly ResourceKey BillsColDue =
		ResourceKey.For("purchases.suppliers.bills.col.due");

	/// <summary>The Bills tab's total column.</summary>
	public static readonly ResourceKey BillsColTotal =
		ResourceKey.For("purchases.suppliers.bills.col.total");

	/// <summary>The Bills tab's owe column.</summary>
	public static readonly ResourceKey BillsColOwe =
		ResourceKey.For("purchases.suppliers.bills.col.owe");

	/// <summary>The Bills tab's status column.</summary>
	public static readonly ResourceKey BillsColStatus =
		ResourceKey.For("purchases.suppliers.bills.col.status");

	/// <summary>A bill stamped by the supplier rather than numbered here.</summary>
	public static readonly ResourceKey BillTheirs =
		ResourceKey.For("purchases.suppliers.bill.theirs");

	/// <summary>The due cell of a cash bill, simply "On delivery".</summary>
	public static readonly ResourceKey BillDueDelivery =
		ResourceKey.For("purchases.suppliers.bill.due_delivery");

	/// <summary>The due cell of a bill that is due today.</summary>
	public static readonly ResourceKey BillDueToday =
		ResourceKey.For("purchases.suppliers.bill.due_today");

	/// <summary>The due cell of a bill due tomorrow.</summary>
	public static readonly ResourceKey BillDueTomorrow =
		ResourceKey.For("purchases.suppliers.bill.due_tomorrow");

	/// <summary>
	///   The due cell of a bill considerably out: "Due in 15 days"
	///   (fifteen being the number).
	/// </summary>
	public static readonly ResourceKey BillDueIn =
		ResourceKey.For("purchases.suppliers.bill.due_in");

	/// <summary>
	///   The due cell of a bill out by a day or a few: "1 day late" or
	///   "2 days late" (the number and the plural).
	/// </summary>
	public static readonly ResourceKey BillLate =
		ResourceKey.For("purchases.suppliers.bill.late");

	/// <summary>The status pill of a bill owed in full: the red pill "Unpaid".</summary>
	public static readonly ResourceKey BillStatusUnpaid =
		ResourceKey.For("purchases.suppliers.bill.status.unpaid");

	/// <summary>The status pill of a part-paid bill: the amber pill "Part paid".</summary>
	public static readonly ResourceKey BillStatusPart =
		ResourceKey.For("purchases.suppliers.bill.status.part");

	/// <summary>The status pill of an overdue bill: the red pill "Overdue".</summary>
	public static readonly ResourceKey BillStatusOverdue =
		ResourceKey.For("purchases.suppliers.bill.status.overdue");

	/// <summary>The note to the Bills tab when the supplier has no bills.</summary>
	public static readonly ResourceKey BillsEmpty =
		ResourceKey.For("purchases.suppliers.bills.empty");

	/// <summary>The note to the Bills tab, in the shop's terms.</summary>
	public static readonly ResourceKey BillsNote =
		ResourceKey.For("purchases.suppliers.bills.note");

	/// <summary>
	///   The note to the Bills tab for a supplier whose bills may also be
	///   paid per delivery.
	/// </summary>
	public static readonly ResourceKey BillsNoteOther =
		ResourceKey.For("purchases.suppliers.bills.note_other");

	/// <summary>The Payments tab's payment column.</summary>
	public static readonly ResourceKey PaymentsColPayment =
		ResourceKey.For("purchases.suppliers.payments.col.payment");

	/// <summary>The Payments tab's when column.</summary>
	public static readonly ResourceKey PaymentsColWhen =
		ResourceKey.For("purchases.suppliers.payments.col.when");

	/// <summary>The Payments tab's how column.</summary>
	public static readonly ResourceKey PaymentsColHow =
		ResourceKey.For("purchases.suppliers.payments.col.how");

	/// <summary>The Payments tab's amount column.</summary>
	public static readonly ResourceKey PaymentsColAmount =
		ResourceKey.For("purchases.suppliers.payments.col.amount");

	/// <summary>The Payments tab's status column.</summary>
	public static readonly ResourceKey PaymentsColStatus =
		ResourceKey.For("purchases.suppliers.payments.col.status");

	/// <summary>The red pill "Voided": money that was taken back.</summary>
	public static readonly ResourceKey PaymentVoided =
		ResourceKey.For("purchases.suppliers.payment.voided");

	/// <summary>The red pill "Reversal": a mistake pulled back after the give-back window.</summary>
	public static readonly ResourceKey PaymentReversal =
		ResourceKey.For("purchases.suppliers.payment.reversal");

	/// <summary>The note to the Payments tab when the supplier has had none.</summary>
	public static readonly ResourceKey PaymentsEmpty =
		ResourceKey.For("purchases.suppliers.payments.empty");

	/// <summary>The note to the Payments tab, in the shop's terms.</summary>
	public static readonly ResourceKey PaymentsNote =
		ResourceKey.For("purchases.suppliers.payments.note");

	/// <summary>The Received tab's delivery column.</summary>
	public static readonly ResourceKey ReceivedColDelivery =
		ResourceKey.For("purchases.suppliers.received.col.delivery");

	/// <summary>The Received tab's date column.</summary>
	public static readonly ResourceKey ReceivedColDate =
		ResourceKey.For("purchases.suppliers.received.col.date");

	/// <summary>The Received tab's came column.</summary>
	public static readonly ResourceKey ReceivedColCame =
		ResourceKey.For("purchases.suppliers.received.col.came");

	/// <summary>The Received tab's worth column: what the goods were bought at.</summary>
	public static readonly ResourceKey ReceivedColWorth =
		ResourceKey.For("purchases.suppliers.received.col.worth");

	/// <summary>The Received tab's bill column.</summary>
	public static readonly ResourceKey ReceivedColBill =
		ResourceKey.For("purchases.suppliers.received.col.bill");

	/// <summary>The order column for a delivery that was never ordered.</summary>
	public static readonly ResourceKey ReceivedNoOrder =
		ResourceKey.For("purchases.suppliers.received.no_order");

	/// <summary>The order column for a delivery that fulfilled an order.</summary>
	public static readonly ResourceKey ReceivedFromOrder =
		ResourceKey.For("purchases.suppliers.received.from_order");

	/// <summary>The received column: how many products came, as a number.</summary>
	public static readonly ResourceKey ReceivedProducts =
		ResourceKey.For("purchases.suppliers.received.products");

	/// <summary>The received column of an order still waiting.</summary>
	public static readonly ResourceKey ReceivedWaiting =
		ResourceKey.For("purchases.suppliers.received.waiting");

	/// <summary>The red pill on a delivery that was taken back.</summary>
	public static readonly ResourceKey ReceivedVoided =
		ResourceKey.For("purchases.suppliers.received.voided");

	/// <summary>The note to the Received tab when the shop has had no deliveries.</summary>
	public static readonly ResourceKey ReceivedEmpty =
		ResourceKey.For("purchases.suppliers.received.empty");

	/// <summary>
	///   The note to the Received tab in a shop that records bills: a
	///   cash delivery's bill is simply in Bills.
	/// </summary>
	public static readonly ResourceKey ReceivedNoteBilled =
		ResourceKey.For("purchases.suppliers.received.note_billed");

	/// <summary>The note to the Received tab in a cash-only shop.</summary>
	public static readonly ResourceKey ReceivedNote =
		ResourceKey.For("purchases.suppliers.received.note");

	/// <summary>The Products tab's product column, showing code and name.</summary>
	public static readonly ResourceKey ProductsColProduct =
		ResourceKey.For("purchases.suppliers.products.col.product");

	/// <summary>The Products tab's cost column: the last buying price.</summary>
	public static readonly ResourceKey ProductsColCost =
		ResourceKey.For("purchases.suppliers.products.col.cost");

	/// <summary>The Products tab's bought column.</summary>
	public static readonly ResourceKey ProductsColBought =
		ResourceKey.For("purchases.suppliers.products.col.bought");

	/// <summary>The Products tab's stock column.</summary>
	public static readonly ResourceKey ProductsColStock =
		ResourceKey.For("purchases.suppliers.products.col.stock");

	/// <summary>The Products tab's code column: what the supplier calls it.</summary>
	public static readonly ResourceKey ProductsColCode =
		ResourceKey.For("purchases.suppliers.products.col.code");

	/// <summary>
	///   The Products tab's agreed column: what the shop agreed to pay.
	/// </summary>
	public static readonly ResourceKey ProductsColAgreed =
		ResourceKey.For("purchases.suppliers.products.col.agreed");

	/// <summary>The chip on the supplier a product normally comes from.</summary>
	public static readonly ResourceKey ProductsPreferred =
		ResourceKey.For("purchases.suppliers.products.preferred");

	/// <summary>The agreed column's note when the agreement is not larger orders.</summary>
	public static readonly ResourceKey ProductsAgreedFrom =
		ResourceKey.For("purchases.suppliers.products.agreed-from");

	/// <summary>The agreed cell of a product on no agreement: "Not yet bought".</summary>
	public static readonly ResourceKey ProductsNeverBought =
		ResourceKey.For("purchases.suppliers.products.never-bought");

	/// <summary>
	///   The cost cell when the last two buying prices were the same. The
	///   argument is the price.
	/// </summary>
	public static readonly ResourceKey CostSame =
		ResourceKey.For("purchases.suppliers.cost.same");

	/// <summary>
	///   The cost cell when there is no earlier purchase to compare with.
	///   The argument is the price.
	/// </summary>
	public static readonly ResourceKey CostFirst =
		ResourceKey.For("purchases.suppliers.cost.first");

	/// <summary>
	///   The cost cell when the price rose: the price with an up arrow. The
	///   argument is the price.
	/// </summary>
	public static readonly ResourceKey CostUp =
		ResourceKey.For("purchases.suppliers.cost.up");

	/// <summary>
	///   The cost cell when the price fell: the price with a down arrow. The
	///   argument is the price.
	/// </summary>
	public static readonly ResourceKey CostDown =
		ResourceKey.For("purchases.suppliers.cost.down");

	/// <summary>
	///   The note to the Products tab when nothing has been bought from the
	///   supplier.
	/// </summary>
	public static readonly ResourceKey ProductsEmpty =
		ResourceKey.For("purchases.suppliers.products.empty");

	/// <summary>The note to the Products tab.</summary>
	public static readonly ResourceKey ProductsNote =
		ResourceKey.For("purchases.suppliers.products.note");

	/// <summary>The Account tab's date column.</summary>
	public static readonly ResourceKey AccountColDate =
		ResourceKey.For("purchases.suppliers.account.col.date");

	/// <summary>The Account tab's what column.</summary>
	public static readonly ResourceKey AccountColWhat =
		ResourceKey.For("purchases.suppliers.account.col.what");

	/// <summary>The Account tab's number column: the source document.</summary>
	public static readonly ResourceKey AccountColNumber =
		ResourceKey.For("purchases.suppliers.account.col.number");

	/// <summary>The Account tab's more column: what the shop now owes.</summary>
	public static readonly ResourceKey AccountColMore =
		ResourceKey.For("purchases.suppliers.account.col.more");

	/// <summary>The Account tab's less column: what the shop paid.</summary>
	public static readonly ResourceKey AccountColLess =
		ResourceKey.For("purchases.suppliers.account.col.less");

	/// <summary>The Account tab's balance column.</summary>
	public static readonly ResourceKey AccountColBalance =
		ResourceKey.For("purchases.suppliers.account.col.balance");

	/// <summary>The word in the kind column for the synthesized opening balance.</summary>
	public static readonly ResourceKey EntryOpening =
		ResourceKey.For("purchases.suppliers.entry.opening");

	/// <summary>The word in the kind column for a bill.</summary>
	public static readonly ResourceKey EntryBill =
		ResourceKey.For("purchases.suppliers.entry.bill");

	/// <summary>The word in the kind column for a payment.</summary>
	public static readonly ResourceKey EntryPayment =
		ResourceKey.For("purchases.suppliers.entry.payment");

	/// <summary>The word in the kind column for a refund.</summary>
	public static readonly ResourceKey EntryReturn =
		ResourceKey.For("purchases.suppliers.entry.return");

	/// <summary>The word in the kind column for a correction.</summary>
	public static readonly ResourceKey EntryCorrection =
		ResourceKey.For("purchases.suppliers.entry.correction");

	/// <summary>The word in the kind column for any other entry.</summary>
	public static readonly ResourceKey EntryOther =
		ResourceKey.For("purchases.suppliers.entry.other");

	/// <summary>The balance column when the shop owes the supplier.</summary>
	public static readonly ResourceKey BalanceYouOwe =
		ResourceKey.For("purchases.suppliers.balance.you_owe");

	/// <summary>The balance column when the supplier owes the shop.</summary>
	public static readonly ResourceKey BalanceTheyOwe =
		ResourceKey.For("purchases.suppliers.balance.they_owe");

	/// <summary>The balance column when the two are square.</summary>
	public static readonly ResourceKey BalanceClear =
		ResourceKey.For("purchases.suppliers.balance.clear");

	/// <summary>The note to the Account tab when nothing has been entered.</summary>
	public static readonly ResourceKey AccountEmpty =
		ResourceKey.For("purchases.suppliers.account.empty");

	/// <summary>The note to the Account tab, in the shop's terms.</summary>
	public static readonly ResourceKey AccountNote =
		ResourceKey.For("purchases.suppliers.account.note");

	/// <summary>
	///   The note when the statement is longer than the page fetches.
	///   Applies to filtered statements as well: a filter can only take
	///   rows away, so a filtered page that hit the cap was cut off by it.
	/// </summary>
	public static readonly ResourceKey AccountTruncated =
		ResourceKey.For("purchases.suppliers.account.truncated");

	/// <summary>The notice shown when the role is not allowed to view the supplier's account.</summary>
	public static readonly ResourceKey AccountRefused =
		ResourceKey.For("purchases.suppliers.account.refused");

	/// <summary>
	///   The dialog's title when a supplier is being added. Verb-led and
	///   first person, like the products page's Add product title.
	/// </summary>
	public static readonly ResourceKey EditorNewTitle =
		ResourceKey.For("purchases.suppliers.editor.title_new");

	/// <summary>
	///   The add dialog's Save-and-order button: saves the supplier
	///   exactly as the dialog holds it and hands the caller an order
	///   form open on them. Shown on the add dialog only.
	/// </summary>
	public static readonly ResourceKey QuickAdd =
		ResourceKey.For("purchases.suppliers.quick_add");

	/// <summary>
	///   The dialog's title when an existing supplier is being changed.
	///   The supplier's name rides in the subtitle instead, so a long
	///   name cannot push the title off its badge.
	/// </summary>
	public static readonly ResourceKey EditorEditTitle =
		ResourceKey.For("purchases.suppliers.editor.title_edit");

	/// <summary>
	///   The dialog's subtitle: "&lt;name&gt; · Edit a supplier". The
	///   argument is the supplier's name, or <see cref="New"/>'s label
	///   when the supplier is new.
	/// </summary>
	public static readonly ResourceKey EditorSubtitle =
		ResourceKey.For("purchases.suppliers.editor.subtitle");

	/// <summary>
	///   The dialog's first section: who the supplier is.
	/// </summary>
	public static readonly ResourceKey SectionBasics =
		ResourceKey.For("purchases.suppliers.section.basics");

	/// <summary>
	///   The dialog's second section: how the shop pays them. Introduced
	///   by the same question shown on a supplier card, because this is
	///   the answer to it.
	/// </summary>
	public static readonly ResourceKey SectionPayment =
		ResourceKey.For("purchases.suppliers.section.payment");

	/// <summary>
	///   The dialog's name field, marked required.
	/// </summary>
	public static readonly ResourceKey FieldName =
		ResourceKey.For("purchases.suppliers.field.name");

	/// <summary>
	///   The dialog's phone field, marked required: the supplier's phone.
	/// </summary>
	public static readonly ResourceKey FieldPhone =
		ResourceKey.For("purchases.suppliers.field.phone");

	/// <summary>
	///   The dialog's city field, in the same row as the name: the city
	///   the supplier is in.
	/// </summary>
	public static readonly ResourceKey FieldCity =
		ResourceKey.For("purchases.suppliers.field.city");

	/// <summary>
	///   The payment section's question and the card's terms row: what
	///   the shop pays this supplier.
	/// </summary>
	public static readonly ResourceKey TermsQuestion =
		ResourceKey.For("purchases.suppliers.terms.question");

	/// <summary>
	///   The payment section's hint: per supplier, overriding the
	///   business default.
	/// </summary>
	public static readonly ResourceKey TermsHint =
		ResourceKey.For("purchases.suppliers.terms.hint");

	/// <summary>
	///   The payment section's opening-balance question.
	/// </summary>
	public static readonly ResourceKey OpeningQuestion =
		ResourceKey.For("purchases.suppliers.opening.question");

	/// <summary>The opening-balance choice for a square start.</summary>
	public static readonly ResourceKey OpeningNone =
		ResourceKey.For("purchases.suppliers.opening.none");

	/// <summary>The opening-balance choice for a start the shop owes from.</summary>
	public static readonly ResourceKey OpeningOwe =
		ResourceKey.For("purchases.suppliers.opening.owe");

	/// <summary>The opening-balance choice for a start the supplier owes from.</summary>
	public static readonly ResourceKey OpeningOwed =
		ResourceKey.For("purchases.suppliers.opening.owed");

	/// <summary>
	///   The opening-balance hint: what an opening balance is for, and
	///   that it can be changed later, through a correction rather than
	///   by editing this.
	/// </summary>
	public static readonly ResourceKey OpeningHint =
		ResourceKey.For("purchases.suppliers.opening.hint");

	/// <summary>
	///   The opening-balance amount, in the currency's name.
	/// </summary>
	public static readonly ResourceKey OpeningAmount =
		ResourceKey.For("purchases.suppliers.opening.amount");

	/// <summary>
	///   The note under the opening amount, for an amount of zero or an
	///   unreadable one: an opening balance has to be greater than zero.
	/// </summary>
	public static readonly ResourceKey OpeningAmountRequired =
		ResourceKey.For("purchases.suppliers.opening.amount_required");

	/// <summary>The lead words of the note when the opening balance was not recorded.</summary>
	public static readonly ResourceKey OpeningRefusedLead =
		ResourceKey.For("purchases.suppliers.opening.refused_lead");

	/// <summary>The reason given when the supplier already has an opening balance.</summary>
	public static readonly ResourceKey OpeningRefusedSet =
		ResourceKey.For("purchases.suppliers.opening.refused_set");

	/// <summary>The reason given when the role may not record an opening balance.</summary>
	public static readonly ResourceKey OpeningRefusedPermission =
		ResourceKey.For("purchases.suppliers.opening.refused_permission");

	/// <summary>The reason given when recording the opening balance failed.</summary>
	public static readonly ResourceKey OpeningRefusedFailed =
		ResourceKey.For("purchases.suppliers.opening.refused_failed");

	/// <summary>
	///   The dialog's "more about this supplier" disclosure: the lead
	///   words of the note it shows when the supplier has none of the
	///   fields behind it. Left-aligned, in the order the fields read.
	/// </summary>
	public static readonly ResourceKey MoreTitle =
		ResourceKey.For("purchases.suppliers.more.title");

	/// <summary>
	///   The dialog's company field: the supplier's firm, when the
	///   person the shop deals with is not the whole of it. The field's
	///   prompt reads this.
	/// </summary>
	public static readonly ResourceKey FieldCompany =
		ResourceKey.For("purchases.suppliers.field.company");

	/// <summary>
	///   The dialog's contact field: the visiting rep's phone, for a
	///   supplier who sends their own. The field's prompt.
	/// </summary>
	public static readonly ResourceKey FieldContact =
		ResourceKey.For("purchases.suppliers.field.contact");

	/// <summary>
	///   The dialog's address field. The field's prompt.
	/// </summary>
	public static readonly ResourceKey FieldAddress =
		ResourceKey.For("purchases.suppliers.field.address");

	/// <summary>
	///   The dialog's NTN field, for the supplier's tax number when
	///   their bills need to carry it. The field's prompt.
	/// </summary>
	public static readonly ResourceKey FieldNtn =
		ResourceKey.For("purchases.suppliers.field.ntn");

	/// <summary>
	///   The note under the dialog's NTN field, declaring the format
	///   instead of refusing at save: what a filer's NTN is, that
	///   whatever is entered saves, and the hyphenated form Pakistan's
	///   FBR prints, which a grouping separator rejoins on its own.
	/// </summary>
	public static readonly ResourceKey NtnHint =
		ResourceKey.For("purchases.suppliers.ntn.hint");

	/// <summary>
	///   The dialog's code field: the shop's own reference for this
	///   supplier. The field's prompt.
	/// </summary>
	public static readonly ResourceKey FieldCode =
		ResourceKey.For("purchases.suppliers.field.code");

	/// <summary>
	///   The dialog's note field, to the right of the NTN: anything
	///   worth remembering about the supplier. The field's prompt.
	/// </summary>
	public static readonly ResourceKey FieldNote =
		ResourceKey.For("purchases.suppliers.field.note");

	/// <summary>
	///   The dialog's Save button.
	/// </summary>
	public static readonly ResourceKey Save =
		ResourceKey.For("purchases.suppliers.save");

	/// <summary>
	///   The dialog's Cancel button.
	/// </summary>
	public static readonly ResourceKey Cancel =
		ResourceKey.For("purchases.suppliers.cancel");

	/// <summary>
	///   The note under the dialog's fields when Save finds the name or
	///   the phone still empty. Written in the shop's terms, never the
	///   field name.
	/// </summary>
	public static readonly ResourceKey ErrorNameOrPhone =
		ResourceKey.For("purchases.suppliers.error.name_or_phone");

	/// <summary>
	///   The note under the code field when another supplier of the shop
	///   already has the code the dialog was saved with.
	/// </summary>
	public static readonly ResourceKey ErrorCodeTaken =
		ResourceKey.For("purchases.suppliers.error.code_taken");

	/// <summary>
	///   The note under the dialog's fields when the supplier could not
	///   be saved and no more specific reason applied.
	/// </summary>
	public static readonly ResourceKey ErrorUnknown =
		ResourceKey.For("purchases.suppliers.error.unknown");

	/// <summary>
	///   The note under the dialog's fields when the shop's plan does not
	///   let this role save suppliers.
	/// </summary>
	public static readonly ResourceKey ErrorPermission =
		ResourceKey.For("purchases.suppliers.error.permission");

	/// <summary>
	///   The dialog's duplicate panel headline. A sentence, not a noun phrase.
	/// </summary>
	public static readonly ResourceKey DuplicateLead =
		ResourceKey.For("purchases.suppliers.duplicate.lead");

	/// <summary>The panel's headline for a match on the phone.</summary>
	public static readonly ResourceKey DuplicatePhone =
		ResourceKey.For("purchases.suppliers.duplicate.phone");

	/// <summary>The panel's headline for a match on the name.</summary>
	public static readonly ResourceKey DuplicateName =
		ResourceKey.For("purchases.suppliers.duplicate.name");

	/// <summary>The panel's line for an archived match.</summary>
	public static readonly ResourceKey DuplicateArchived =
		ResourceKey.For("purchases.suppliers.duplicate.archived");

	/// <summary>The panel's caption for opening the existing supplier.</summary>
	public static readonly ResourceKey DuplicateOpen =
		ResourceKey.For("purchases.suppliers.duplicate.open");

	/// <summary>The panel's caption for keeping the new supplier anyway.</summary>
	public static readonly ResourceKey DuplicateKeep =
		ResourceKey.For("purchases.suppliers.duplicate.keep");

	/// <summary>
	///   The status strip's note after a supplier is added. The argument
	///   is the supplier's name.
	/// </summary>
	public static readonly ResourceKey ToastAdded =
		ResourceKey.For("purchases.suppliers.toast.added");

	/// <summary>
	///   The edit dialog's save also rewrites the open page and says so,
	///   in past tense, because the dialog has already closed. The
	///   argument is the supplier's name.
	/// </summary>
	public static readonly ResourceKey ToastSaved =
		ResourceKey.For("purchases.suppliers.toast.saved");

	/// <summary>
	///   Archiving leaves the supplier where they are and changes the
	///   liability's status chip; the strip now names the supplier it
	///   changed because several cards can change by the time it shows.
	/// </summary>
	public static readonly ResourceKey ToastArchived =
		ResourceKey.For("purchases.suppliers.toast.archived");

	/// <summary>
	///   Restoring rewrites the card the way saving does, so the page
	///   also says what the card did.
	/// </summary>
	public static readonly ResourceKey ToastRestored =
		ResourceKey.For("purchases.suppliers.toast.restored");

	/// <summary>
	///   Every string of the suppliers list page the application reads,
	///   keyed by the name it carries in the catalogs, in the order the
	///   page lists them. <see cref="LanguageCatalogTests"/> holds this
	///   set and the catalogs together: both languages define every key,
	///   and the set carries none the catalogs do not define.
	/// </summary>
	public static IReadOnlyDictionary<string, ResourceKey> Labels { get; } =
		new Dictionary<string, ResourceKey>
		{
			["find_placeholder"] = FindPlaceholder,
			["find_name"] = FindName,
			["find_clear"] = FindClear,
			["new"] = New,
			["list_name"] = ListName,
			["show_archived"] = ShowArchived,
			["column_supplier"] = ColumnSupplier,
			["column_sells"] = ColumnSells,
			["column_terms"] = ColumnTerms,
			["column_owed"] = ColumnOwed,
			["column_last"] = ColumnLast,
			["chips_name"] = ChipsName,
			["empty_heading"] = EmptyHeading,
			["empty_text"] = EmptyText,
			["back"] = Back,
			["action_order"] = ActionOrder,
			["action_pay"] = ActionPay,
			["action_receive"] = ActionReceive,
			["action_edit"] = ActionEdit,
			["action_archive"] = ActionArchive,
			["action_restore"] = ActionRestore,
			["field_name"] = FieldName,
			["section_basics"] = SectionBasics,
			["section_payment"] = SectionPayment,
			["field_phone"] = FieldPhone,
			["field_city"] = FieldCity,
			["terms_question"] = TermsQuestion,
			["terms_hint"] = TermsHint,
			["opening_question"] = OpeningQuestion,
			["opening_hint"] = OpeningHint,
			["opening_amount"] = OpeningAmount,
			["more_title"] = MoreTitle,
			["field_company"] = FieldCompany,
			["field_contact"] = FieldContact,
			["field_address"] = FieldAddress,
			["field_ntn"] = FieldNtn,
			["ntn_hint"] = NtnHint,
			["field_code"] = FieldCode,
			["field_note"] = FieldNote,
			["save"] = Save,
			["cancel"] = Cancel,
			["duplicate_keep"] = DuplicateKeep,
		};
}
