using TalroVia.Presentation.Localisation;

namespace TalroVia.Presentation.Localisation;

/// <summary>
/// The keys for the Customers page — the search, the two chips, the new-customer
/// drawer, and the account screen a row opens — with literal English fallbacks so
/// a missing bundle never shows a key to the shopkeeper.
/// </summary>
public static class CustomerPageStringKeys
{
    // ═══ The search box — one shape into every field of the page, in the words a
    //     shopkeeper reads; the wire's names, the internal Bill and the internal Net
    //     never presented ═══

    public static readonly ResourceKey SearchPlaceholder = ResourceKey.For("customers.page.search.placeholder");
    /// <summary>
    /// The name-field search label, alongside the placeholder above and the clear button below, all
    /// under "customers.page.search.".
    /// </summary>
    public static readonly ResourceKey SearchName = ResourceKey.For("customers.page.search.name");
    /// <summary>
    /// The Customers page's own clear-search id, independent of the history screen's.
    /// </summary>
    public static readonly ResourceKey SearchClear = ResourceKey.For("customers.page.search.clear");

    // ═══ The action ═══

    public static readonly ResourceKey NewCustomer = ResourceKey.For("customers.page.new");

    // ═══ The two sums across the top — count and amount always together,
    //     income and spending on two distinct colours (Receivables and Payables) ═══

    public static readonly ResourceKey TileOwedToYou = ResourceKey.For("customers.page.tile.owed-to-you");
    /// <summary>
    /// Each tile has an amount key and a ".count" key. The count id is the amount id plus ".count",
    /// so the two must be renamed together.
    /// </summary>
    public static readonly ResourceKey TileOwedToYouCount = ResourceKey.For("customers.page.tile.owed-to-you.count");
    public static readonly ResourceKey TileYouOwe = ResourceKey.For("customers.page.tile.you-owe");
    /// <summary>
    /// The you-owe count follows the same amount-plus-".count" pairing as the owed-to-you count.
    /// </summary>
    public static readonly ResourceKey TileYouOweCount = ResourceKey.For("customers.page.tile.you-owe.count");

    // ═══ The two chips — the chip's caption above its count, the drug-screen recipe ═══

    public static readonly ResourceKey ChipAll = ResourceKey.For("customers.page.chip.all");
    /// <summary>
    /// The chip ids use "owe-you" while the tile ids use "owed-to-you". They are separate bundle
    /// entries, not typos of one another.
    /// </summary>
    public static readonly ResourceKey ChipOweYou = ResourceKey.For("customers.page.chip.owe-you");
    public static readonly ResourceKey ChipYouOwe = ResourceKey.For("customers.page.chip.you-owe");
    /// <summary>
    /// ChipsName is the chip group's own name, separate from any single chip's caption.
    /// </summary>
    public static readonly ResourceKey ChipsName = ResourceKey.For("customers.page.chips.name");

    // ═══ The columns and the status — colour and sign AND word, never alone ═══

    public static readonly ResourceKey ColumnCustomer = ResourceKey.For("customers.page.column.customer");
    /// <summary>
    /// The balance header; the row status words below carry the direction in words.
    /// </summary>
    public static readonly ResourceKey ColumnBalance = ResourceKey.For("customers.page.column.balance");
    public static readonly ResourceKey ColumnLastEntry = ResourceKey.For("customers.page.column.last-entry");
    /// <summary>
    /// Three row states are covered: owes you, you owe, and clear. A row with a zero balance takes
    /// RowClear.
    /// </summary>
    public static readonly ResourceKey RowOwesYou = ResourceKey.For("customers.page.row.owes-you");
    public static readonly ResourceKey RowYouOwe = ResourceKey.For("customers.page.row.you-owe");
    public static readonly ResourceKey RowClear = ResourceKey.For("customers.page.row.clear");
    /// <summary>
    /// RowNoName is the wording for a customer row with no name to show.
    /// </summary>
    public static readonly ResourceKey RowNoName = ResourceKey.For("customers.page.row.no-name");

    // ═══ The empty states — an English fallback so a missing bundle never shows a key ═══

    /// <summary>Plain — what the shopkeeper typed matched no name, and a clue rather than blame.</summary>
    public static readonly ResourceKey EmptyTerm = ResourceKey.For("customers.page.empty.term");

    /// <summary>Plain — the chip holds nobody; not a warning, a clear floor may be the wanted state.</summary>
    public static readonly ResourceKey EmptyChip = ResourceKey.For("customers.page.empty.chip");

    /// <summary>Plain — the term and the chip together matched nobody; widens rather than blaming.</summary>
    public static readonly ResourceKey EmptyTermChip = ResourceKey.For("customers.page.empty.term-chip");
    /// <summary>
    /// The Customers list's loading id, distinct from AccountLoading
    /// ("customers.page.account.loading") on the account screen.
    /// </summary>
    public static readonly ResourceKey Loading = ResourceKey.For("customers.page.loading");

    // ═══ A failed read — the panel names it, the prose and the screen reader agree,
    //     Cancel stays, a retry is one acknowledged button ═══

    public static readonly ResourceKey Failed = ResourceKey.For("customers.page.failed");
    /// <summary>
    /// Retry pairs with Failed; CancelRead below is a third, separate action on the same failure
    /// panel.
    /// </summary>
    public static readonly ResourceKey Retry = ResourceKey.For("customers.page.retry");

    /// <summary>Cancel the read itself — the drug screen's banner "Cancel" translated
    /// and narrowed to the cold read: a keyboard operator stuck behind a slow store
    /// could otherwise wait the whole client timeout.</summary>
    public static readonly ResourceKey CancelRead = ResourceKey.For("customers.page.cancel-read");

    // ═══ The drawer — one form for a new customer and for an existing one, the
    //     Cancel / Save shape of the Payment Method form ═══

    public static readonly ResourceKey DrawerNewSubtitle = ResourceKey.For("customers.page.drawer.new.subtitle");
    /// <summary>
    /// One drawer is used in two modes. New and edit take different subtitle ids but share every
    /// other key in this group.
    /// </summary>
    public static readonly ResourceKey DrawerEditSubtitle = ResourceKey.For("customers.page.drawer.edit.subtitle");
    public static readonly ResourceKey Close = ResourceKey.For("customers.page.close");
    /// <summary>
    /// EscKey and EnterKey are the key-hint captions shown beside Cancel and Save, under
    /// "customers.page.key.".
    /// </summary>
    public static readonly ResourceKey EscKey = ResourceKey.For("customers.page.key.esc");
    /// <summary>
    /// Cancel is the drawer's own id, shared by no other screen's cancel.
    /// </summary>
    public static readonly ResourceKey Cancel = ResourceKey.For("customers.page.cancel");

    /// <summary>Save the edits — the <c>Save → Enter</c> bar Cancel's <c>Esc</c>
    /// balances (a drawer is not a list; the Payments section's archive dialog,
    /// the other form beside it, never carried this).</summary>
    public static readonly ResourceKey Save = ResourceKey.For("customers.page.save");

    /// <summary>
    /// The Enter hint that sits beside Save, matching EscKey beside Cancel.
    /// </summary>
    public static readonly ResourceKey EnterKey = ResourceKey.For("customers.page.key.enter");

    /// <summary>The one marked required — name is asked and only asked.</summary>
    public static readonly ResourceKey ShopOrAddress = ResourceKey.For("customers.page.field.shop-or-address");

    /// <summary>"Was there an opening balance?" — three answers, never a pool the clerk
    /// is told to leave untouched.</summary>
    public static readonly ResourceKey OpeningQuestion = ResourceKey.For("customers.page.opening.question");
    public static readonly ResourceKey OpeningNothing = ResourceKey.For("customers.page.opening.nothing");
    public static readonly ResourceKey OpeningTheyOwe = ResourceKey.For("customers.page.opening.they-owe");
    public static readonly ResourceKey OpeningIOwe = ResourceKey.For("customers.page.opening.i-owe");
    /// <summary>
    /// The hint, the amount label and the amount-required message follow the answers. The required
    /// message applies to an owing answer with no amount.
    /// </summary>
    public static readonly ResourceKey OpeningHint = ResourceKey.For("customers.page.opening.hint");
    public static readonly ResourceKey OpeningAmount = ResourceKey.For("customers.page.opening.amount");
    /// <summary>
    /// The message for an owing answer that has no amount entered.
    /// </summary>
    public static readonly ResourceKey OpeningAmountRequired = ResourceKey.For("customers.page.opening.amount-required");

    /// <summary>A refusal that names a thing the drawer holds — the same lead a
    /// card's spare line takes, so the drawer speaks with the card's voice.</summary>
    public static readonly ResourceKey OpeningRefusedLead = ResourceKey.For("customers.page.opening.refused.lead");

    /// <summary>The more-details disclosure — email and notes out of
    /// the clerk's way, NTN and CNIC where the bookkeeping needs them.</summary>
    public static readonly ResourceKey MoreDetails = ResourceKey.For("customers.page.more-details");

    // ═══ The duplicate guard — a customer
    //     field is a lock, never a fence; the clerk may still file his own ═══

    /// <summary>The opener that names the match — "A customer with this name is
    /// already saved."; one shape lifted from the drug form's duplicate guard.</summary>
    public static readonly ResourceKey DuplicateLead = ResourceKey.For("customers.page.duplicate.lead");

    /// <summary>"Another customer already has this CNIC."</summary>
    public static readonly ResourceKey DuplicateCnic = ResourceKey.For("customers.page.duplicate.cnic");

    /// <summary>"Another customer already has this NTN."</summary>
    public static readonly ResourceKey DuplicateNtn = ResourceKey.For("customers.page.duplicate.ntn");

    /// <summary>"Another customer already has this code."</summary>
    public static readonly ResourceKey DuplicateCode = ResourceKey.For("customers.page.duplicate.code");

    /// <summary>The button that opens the match instead of filing a second record.</summary>
    public static readonly ResourceKey DuplicateOpen = ResourceKey.For("customers.page.duplicate.open");

    /// <summary>The genuine-duplicate escape — never a second alarm.</summary>
    public static readonly ResourceKey DuplicateSaveAnyway = ResourceKey.For("customers.page.duplicate.save-anyway");

    /// <summary>The persistent inline handling line of the personal-data ruling — bold
    /// "Personal data"; the long line at tooltip weight, visible at rest, plain Ambient.</summary>
    public static readonly ResourceKey PersonalDataLead = ResourceKey.For("customers.page.personal-data.lead");
    /// <summary>
    /// Lead and Text form one line: the bold lead first, then the long text.
    /// </summary>
    public static readonly ResourceKey PersonalDataText = ResourceKey.For("customers.page.personal-data.text");

    // ═══ Archive — the same grammar a list row's Archive speaks ═══

    /// <summary>Archive the open card — its place on the caption line and in the context menu.</summary>
    public static readonly ResourceKey ArchiveCustomer = ResourceKey.For("customers.page.archive");

    /// <summary>Restore an archived card to the live picker again.</summary>
    public static readonly ResourceKey RestoreCustomer = ResourceKey.For("customers.page.restore");
    /// <summary>
    /// Archive messages split by balance direction into owes-you and you-owe, with a third id for a
    /// withheld balance. All three extend "customers.page.archive".
    /// </summary>
    public static readonly ResourceKey ArchiveOwesYou = ResourceKey.For("customers.page.archive.owes-you");
    public static readonly ResourceKey ArchiveYouOwe = ResourceKey.For("customers.page.archive.you-owe");
    /// <summary>
    /// The withheld-balance case is the third archive message, separate from the two direction
    /// cases.
    /// </summary>
    public static readonly ResourceKey ArchiveBalanceWithheld = ResourceKey.For("customers.page.archive.balance-withheld");

    // ═══ The account screen ═══

    /// <summary>The back pill that leads the header row — filter, account and return are one dialog.</summary>
    public static readonly ResourceKey AccountBack = ResourceKey.For("customers.page.account.back");

    // The statement's places — words and a colour together, never a sign alone:
    // two sums and a words verdict over them.
    public static readonly ResourceKey AccountOwesYou = ResourceKey.For("customers.page.account.owes-you");
    /// <summary>
    /// The account screen's balance words are separate ids from the list's Row* keys, though they
    /// name the same three states.
    /// </summary>
    public static readonly ResourceKey AccountYouOwe = ResourceKey.For("customers.page.account.you-owe");
    /// <summary>
    /// AccountClear is the zero-balance verdict on the account screen.
    /// </summary>
    public static readonly ResourceKey AccountClear = ResourceKey.For("customers.page.account.clear");

    /// <summary>
    /// Loading and Failed each have an account-screen id of their own, distinct from the list's
    /// Loading and Failed.
    /// </summary>
    public static readonly ResourceKey AccountLoading = ResourceKey.For("customers.page.account.loading");
    /// <summary>
    /// The account screen's failure message, apart from the list's Failed id.
    /// </summary>
    public static readonly ResourceKey AccountFailed = ResourceKey.For("customers.page.account.failed");

    // ═══ The seven facts — one bundle, carrying the LIMIT / PAY badge.
    //     Pills, an unsourced dot and a source-less whisper are banned:
    //     a seller fact speaks its words, and the words carry the Ambient meaning. ═══

    /// <summary>"Credit limit" — the fact's own label, one shape with "Opening" and "Oldest unpaid".</summary>
    public static readonly ResourceKey FactCreditLimit = ResourceKey.For("customers.page.fact.credit-limit");

    /// <summary>
    /// NoLimit, NoCredit and Available are the three ways the credit-limit fact can read.
    /// </summary>
    public static readonly ResourceKey FactNoLimit = ResourceKey.For("customers.page.fact.no-limit");
    public static readonly ResourceKey FactNoCredit = ResourceKey.For("customers.page.fact.no-credit");
    public static readonly ResourceKey FactAvailable = ResourceKey.For("customers.page.fact.available");

    /// <summary>"Since March 5 · 41 days" — the oldest unsettled bill and the
    /// whole days since its due date; no due date, no age.</summary>
    public static readonly ResourceKey FactOldestUnpaid = ResourceKey.For("customers.page.fact.oldest-unpaid");
    /// <summary>
    /// Days and DaysOverdue carry the age after the date in FactOldestUnpaid. They are only used
    /// when a due date exists.
    /// </summary>
    public static readonly ResourceKey FactDays = ResourceKey.For("customers.page.fact.days");
    public static readonly ResourceKey FactDaysOverdue = ResourceKey.For("customers.page.fact.days-overdue");

    /// <summary>
    /// LastPayment is the label, PaidOn its date wording, and None the text when there has been no
    /// payment.
    /// </summary>
    public static readonly ResourceKey FactLastPayment = ResourceKey.For("customers.page.fact.last-payment");
    public static readonly ResourceKey FactPaidOn = ResourceKey.For("customers.page.fact.paid-on");
    public static readonly ResourceKey FactNone = ResourceKey.For("customers.page.fact.none");

    // ═══ The four actions — "Sell to customer" is dropped (not an exit) ═══

    public static readonly ResourceKey ReceiveMoney = ResourceKey.For("customers.page.action.receive-money");
    /// <summary>
    /// The action id "customers.page.action.credit-limit" differs from the fact label id
    /// "customers.page.fact.credit-limit". Each is its own entry.
    /// </summary>
    public static readonly ResourceKey CreditLimit = ResourceKey.For("customers.page.action.credit-limit");
    public static readonly ResourceKey FullStatement = ResourceKey.For("customers.page.action.full-statement");
    /// <summary>
    /// The four action ids all sit under "customers.page.action.", like EditDetails and
    /// CorrectAccount below.
    /// </summary>
    public static readonly ResourceKey ChangeGroup = ResourceKey.For("customers.page.action.change-group");

    /// <summary>The Edit button and its context-menu twin — the drawer, one form
    /// into the fields of the card it opens, the Payment Method form's manners.</summary>
    public static readonly ResourceKey EditDetails = ResourceKey.For("customers.page.action.edit");

    /// <summary>Write a correction to this customer's account — a row's Fix and
    /// the "Correct account" flow both open the same note.</summary>
    public static readonly ResourceKey CorrectAccount = ResourceKey.For("customers.page.action.correct");

    // ═══ The statement's columns and direction captions — words, because the two sides
    //     are not symmetric, a bill has two money values and a return has one ═══

    public static readonly ResourceKey ColumnDate = ResourceKey.For("customers.page.account.column.date");
    /// <summary>
    /// The statement column ids live under "customers.page.account.column.", apart from the history
    /// screen's columns.
    /// </summary>
    public static readonly ResourceKey ColumnWhat = ResourceKey.For("customers.page.account.column.what");
    public static readonly ResourceKey ColumnDetails = ResourceKey.For("customers.page.account.column.details");
    /// <summary>"You gave" — the column the shopkeeper's money left him (a bill, a returned cash due).</summary>
    public static readonly ResourceKey ColumnYouGave = ResourceKey.For("customers.page.account.column.you-gave");
    /// <summary>"You got" — the column that came to him (a payment, a credit).</summary>
    public static readonly ResourceKey ColumnYouGot = ResourceKey.For("customers.page.account.column.you-got");
    /// <summary>The running balance after each row.</summary>
    public static readonly ResourceKey ColumnRunning = ResourceKey.For("customers.page.account.column.balance");
    /// <summary>
    /// These direction captions sit beside the running balance, one for each sign.
    /// </summary>
    public static readonly ResourceKey CaptionOwesYou = ResourceKey.For("customers.page.account.caption.owes-you");
    public static readonly ResourceKey CaptionYouOwe = ResourceKey.For("customers.page.account.caption.you-owe");

    // ═══ The account-entry captions — words and a colour together, never a sign alone ═══

    /// <summary>The MarkPaid entry's caption — the same words the Payments tab's
    /// reversed rows already carry (the wire's names never presented).</summary>
    public static readonly ResourceKey EntryPaymentVoided = ResourceKey.For("customers.page.account.entry.payment-voided");

    /// <summary>The statement's closing fact for a screen that held every row.</summary>
    public static readonly ResourceKey AccountFootnote = ResourceKey.For("customers.page.account.footnote");

    /// <summary>The statement's closing fact when the newest 250 are all the history.</summary>
    public static readonly ResourceKey AccountTruncated = ResourceKey.For("customers.page.account.truncated");

    /// <summary>The statement's closing fact when there are no rows to show yet.</summary>
    public static readonly ResourceKey AccountClosing = ResourceKey.For("customers.page.account.closing");

    // ═══ The drawer's two header names — one drawer in two modes; the colour is
    //     like the Correction drawer's income sign, a lane with a word under it
    //     (VOID reads removedSignReason with this page's own
    //     wording — the reason the shopkeeper types, and that the record keeps). ═══

    /// <summary>The header a void pours under — the drug drawer's own name.</summary>
    public static readonly ResourceKey VoidTitle = ResourceKey.For("customers.page.void.title");

    /// <summary>The header's second line — what leaves and what adding it again is.</summary>
    public static readonly ResourceKey VoidSubtitle = ResourceKey.For("customers.page.void.subtitle");

    /// <summary>The note under the reason box — who will read it, so the clerk writes that way.</summary>
    public static readonly ResourceKey VoidReason = ResourceKey.For("customers.page.void.reason");

    /// <summary>The confirm — the spending colour sits lit while it waits.</summary>
    public static readonly ResourceKey VoidConfirm = ResourceKey.For("customers.page.void.confirm");

    // ═══ The correction drawer — one entry, bought-from side, a written
    //     source the balance words but the macro never adds ═══

    public static readonly ResourceKey CorrectSubtitle = ResourceKey.For("customers.page.correct.subtitle");
    /// <summary>
    /// The correction drawer's subtitle and direction label, ahead of the Adds and Takes off words.
    /// </summary>
    public static readonly ResourceKey CorrectDirection = ResourceKey.For("customers.page.correct.direction");

    /// <summary>"Adds" beside a to-receive amount; "Takes off" beside a to-pay
    /// amount — the whiteboard's two lines carry the sign, no Debit/Credit
    /// vocabulary reaches the one person in the shop who is not an accountant.</summary>
    public static readonly ResourceKey CorrectAdds = ResourceKey.For("customers.page.correct.adds");
    /// <summary>
    /// Takes off is the to-pay counterpart of CorrectAdds.
    /// </summary>
    public static readonly ResourceKey CorrectTakesOff = ResourceKey.For("customers.page.correct.takes-off");
    /// <summary>
    /// Confirm is the drawer's button; Corrected, under "customers.page." rather than ".correct.",
    /// is the outcome message.
    /// </summary>
    public static readonly ResourceKey CorrectConfirm = ResourceKey.For("customers.page.correct.confirm");
    /// <summary>
    /// Corrected is the message shown once a correction has been written.
    /// </summary>
    public static readonly ResourceKey Corrected = ResourceKey.For("customers.page.corrected");

    /// <summary>The account window's range label — which end of the ledger the
    /// clerk is reading, before any date pair is typed.</summary>
    public static readonly ResourceKey RangeLabel = ResourceKey.For("customers.page.account.range");
}
