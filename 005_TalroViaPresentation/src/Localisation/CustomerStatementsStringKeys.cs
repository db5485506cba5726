using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Localisation;

/// <summary>
/// The English strings the Customer statements screen shows — its chooser,
/// its three figures, the reading that names the figures in plain words, the
/// consequence-first rows, its two refusals, its invitation to share, and
/// the paper statement the share and the PDF both build. Keys in
/// the <c>customer-statements.*</c> namespace; registered in
/// the English pack the app boots with.
///
/// Everything here speaks the customer's own account. Sale number, tariff,
/// tax number and credit standing never appear — the security spec names
/// what a customer may see and these are the words within it.
///
/// The ledger or the policy refusing is a FACT the shop benefits from
/// knowing — which is why this is the one reading screen that may say why.
/// </summary>
[EditionFeature(Feature.CreditMayGoOverLimit)]
public static class CustomerStatementsStringKeys
{
    /// <summary>
    /// Every key here is under customer-statements.*, so names such as BalanceOwesYou or Truncated
    /// do not clash with the same-named fields in the credit and expenses classes.
    /// </summary>
    public static readonly ResourceKey Subtitle = ResourceKey.For("customer-statements.subtitle");

    public static readonly ResourceKey ChooserHeading = ResourceKey.For("customer-statements.chooser.heading");
    /// <summary>
    /// These chooser labels sit under customer-statements.chooser.*, along with the notice and the
    /// Show button below.
    /// </summary>
    public static readonly ResourceKey CustomerLabel = ResourceKey.For("customer-statements.chooser.customer");
    public static readonly ResourceKey CustomerPlaceholder = ResourceKey.For("customer-statements.chooser.customer-placeholder");
    public static readonly ResourceKey NoMatches = ResourceKey.For("customer-statements.chooser.no-matches");
    public static readonly ResourceKey ClearCustomer = ResourceKey.For("customer-statements.chooser.clear");
    public static readonly ResourceKey PeriodLabel = ResourceKey.For("customer-statements.chooser.period");

    /// <summary>
    /// The invitation — what a statement covers, spelt out once before the
    /// controls it refers to.
    /// </summary>
    public static readonly ResourceKey ChooserNotice = ResourceKey.For("customer-statements.chooser.notice");
    /// <summary>
    /// This is the notice's alternative wording, kept as its own key beside ChooserNotice.
    /// </summary>
    public static readonly ResourceKey ChooserNoticeNone = ResourceKey.For("customer-statements.chooser.notice-none");
    public static readonly ResourceKey ShowStatement = ResourceKey.For("customer-statements.chooser.show");

    /// <summary>
    /// A statement left open may not extend into the days not yet experienced.
    /// Deliberately not worded against the CLOSED period boundary: an open
    /// period's effective statement end is today, so that wording was wrong.
    /// </summary>
    public static readonly ResourceKey ErrorCustomerRequired = ResourceKey.For("customer-statements.error.customer-required");
    /// <summary>
    /// The summary above this pair describes this after-today key. ErrorCustomerRequired, above it,
    /// has no summary of its own.
    /// </summary>
    public static readonly ResourceKey ErrorAfterToday = ResourceKey.For("customer-statements.error.after-today");

    /// <summary>
    /// These are the screen's two refusals: one where the request is refused, one where reading the
    /// statement failed.
    /// </summary>
    public static readonly ResourceKey Refused = ResourceKey.For("customer-statements.refused");
    public static readonly ResourceKey Failed = ResourceKey.For("customer-statements.failed");

    // ---- the three figures. The sign is never in a number; the
    //      reading below them names the visitor's position in words.

    public static readonly ResourceKey BalanceOwesYou = ResourceKey.For("customer-statements.balance.owes-you");
    /// <summary>
    /// These repeat the credit.balance.* wording names but under customer-statements.*, so the
    /// statement's wording can be changed without touching the credit pages.
    /// </summary>
    public static readonly ResourceKey BalanceYouOwe = ResourceKey.For("customer-statements.balance.you-owe");
    public static readonly ResourceKey BalanceSettled = ResourceKey.For("customer-statements.balance.settled");

    // ---- sharing and the PDF — verbs that divide the OS

    public static readonly ResourceKey Share = ResourceKey.For("customer-statements.share");
    /// <summary>
    /// SavePdf is the second of the two output verbs, beside Share. The Enter hint belongs to this
    /// screen's own customer-statements.key.* key.
    /// </summary>
    public static readonly ResourceKey SavePdf = ResourceKey.For("customer-statements.pdf");
    public static readonly ResourceKey KeyEnter = ResourceKey.For("customer-statements.key.enter");

    // ---- the consequence-first gloss above each table

    /// <summary>The period the figures below it cover, <c>{0}</c> and <c>{1}</c> stamped in words.</summary>
    public static readonly ResourceKey PeriodRange = ResourceKey.For("customer-statements.period.range");

    // ---- the figures' labels — the visitor's wording, never the shop's
    //      "gave", never "credit"

    public static readonly ResourceKey FigureOpeningOwed = ResourceKey.For("customer-statements.figure.opening-owed");
    /// <summary>
    /// Opening owed and opening owe are two labels for the two directions of the opening figure,
    /// since no sign is shown in the number.
    /// </summary>
    public static readonly ResourceKey FigureOpeningOwe = ResourceKey.For("customer-statements.figure.opening-owe");
    public static readonly ResourceKey FigureGave = ResourceKey.For("customer-statements.figure.gave");
    public static readonly ResourceKey FigureGot = ResourceKey.For("customer-statements.figure.got");
    /// <summary>
    /// The closing figure label has no direction pair here. Its direction is given by the Direction
    /// keys below.
    /// </summary>
    public static readonly ResourceKey FigureClosing = ResourceKey.For("customer-statements.figure.closing");

    // ---- the reading and the sentence both speak

    public static readonly ResourceKey DirectionOwesYou = ResourceKey.For("customer-statements.direction.owes-you");
    /// <summary>
    /// Both directions have their own key, so the reading never relies on a minus sign.
    /// </summary>
    public static readonly ResourceKey DirectionYouOwe = ResourceKey.For("customer-statements.direction.you-owe");

    // ---- the ledger table: one row per entry, and what each is called

    public static readonly ResourceKey OpeningRow = ResourceKey.For("customer-statements.row.opening");
    /// <summary>
    /// The Entry* keys name each kind of ledger row. A new entry kind needs its own key here and in
    /// the pack.
    /// </summary>
    public static readonly ResourceKey EntryOpeningBalance = ResourceKey.For("customer-statements.entry.opening-balance");
    public static readonly ResourceKey EntryCreditSale = ResourceKey.For("customer-statements.entry.credit-sale");
    public static readonly ResourceKey EntryPayment = ResourceKey.For("customer-statements.entry.payment");
    public static readonly ResourceKey EntryReturn = ResourceKey.For("customer-statements.entry.return");
    public static readonly ResourceKey EntryRefund = ResourceKey.For("customer-statements.entry.refund");
    public static readonly ResourceKey EntryCreditNote = ResourceKey.For("customer-statements.entry.credit-note");
    public static readonly ResourceKey EntryDebitNote = ResourceKey.For("customer-statements.entry.debit-note");
    public static readonly ResourceKey EntryLateDiscount = ResourceKey.For("customer-statements.entry.late-discount");
    public static readonly ResourceKey EntryWriteOff = ResourceKey.For("customer-statements.entry.write-off");
    public static readonly ResourceKey EntryAdjustment = ResourceKey.For("customer-statements.entry.adjustment");

    /// <summary>
    /// The on-screen column headers. The paper statement has its own Gave and Got headers further
    /// down.
    /// </summary>
    public static readonly ResourceKey ColumnDate = ResourceKey.For("customer-statements.column.date");
    public static readonly ResourceKey ColumnWhat = ResourceKey.For("customer-statements.column.what");
    public static readonly ResourceKey ColumnDetails = ResourceKey.For("customer-statements.column.details");
    public static readonly ResourceKey ColumnGave = ResourceKey.For("customer-statements.column.gave");
    public static readonly ResourceKey ColumnGot = ResourceKey.For("customer-statements.column.got");
    public static readonly ResourceKey ColumnBalance = ResourceKey.For("customer-statements.column.balance");

    /// <summary>
    /// There is one sentence per position, owes-you, you-owe and settled, matching the three
    /// Balance* keys.
    /// </summary>
    public static readonly ResourceKey SentenceOwesYou = ResourceKey.For("customer-statements.sentence.owes-you");
    public static readonly ResourceKey SentenceYouOwe = ResourceKey.For("customer-statements.sentence.you-owe");
    public static readonly ResourceKey SentenceSettled = ResourceKey.For("customer-statements.sentence.settled");

    /// <summary>"Kept on your account — can't be changed".</summary>
    public static readonly ResourceKey Immutable = ResourceKey.For("customer-statements.immutable");
    /// <summary>
    /// This is the screen's note that not every row is shown. It is distinct from the expenses
    /// screen's Truncated key of the same field name.
    /// </summary>
    public static readonly ResourceKey Truncated = ResourceKey.For("customer-statements.truncated");

    // ---- the two empty cases are two different messages, not one

    public static readonly ResourceKey EmptyTitle = ResourceKey.For("customer-statements.empty.title");
    /// <summary>
    /// The empty cases split by reason: starts later, unchanged, and no account. Each gets its own
    /// key rather than one shared message.
    /// </summary>
    public static readonly ResourceKey EmptyStartsLater = ResourceKey.For("customer-statements.empty.starts-later");
    public static readonly ResourceKey EmptyUnchanged = ResourceKey.For("customer-statements.empty.unchanged");
    public static readonly ResourceKey EmptyNoAccount = ResourceKey.For("customer-statements.empty.no-account");
    /// <summary>
    /// This offers the range to show when the statement is empty, next to the empty-case messages.
    /// </summary>
    public static readonly ResourceKey EmptyShowRange = ResourceKey.For("customer-statements.empty.show-range");

    // ---- the share route · one rung per platform, each answered

    public static readonly ResourceKey SharePasted = ResourceKey.For("customer-statements.share.pasted");
    /// <summary>
    /// Each share outcome gets its own message, so the user is told which route the share took,
    /// including the no-app cases and the failure.
    /// </summary>
    public static readonly ResourceKey ShareCopied = ResourceKey.For("customer-statements.share.copied");
    public static readonly ResourceKey ShareCopiedNoApp = ResourceKey.For("customer-statements.share.copied-no-app");
    public static readonly ResourceKey ShareDoneNoApp = ResourceKey.For("customer-statements.share.done-no-app");
    public static readonly ResourceKey ShareFailed = ResourceKey.For("customer-statements.share.failed");

    /// <summary>
    /// The message that travels with the PDF — what it is, and where its
    /// figures begin, spelt out once.
    /// </summary>
    public static readonly ResourceKey ShareMessage = ResourceKey.For("customer-statements.share.message");

    /// <summary>
    /// These are the PDF's saved and failed notices, kept apart from the share outcomes.
    /// </summary>
    public static readonly ResourceKey PdfSaved = ResourceKey.For("customer-statements.pdf.saved");
    public static readonly ResourceKey PdfFailed = ResourceKey.For("customer-statements.pdf.failed");

    // ---- the paper statement the share and the PDF both build

    public static readonly ResourceKey PaperTitle = ResourceKey.For("customer-statements.paper.title");
    /// <summary>
    /// The paper.* keys are the statement both the share and the PDF build. Changing one changes
    /// both outputs.
    /// </summary>
    public static readonly ResourceKey PaperCustomer = ResourceKey.For("customer-statements.paper.customer");
    public static readonly ResourceKey PaperPrinted = ResourceKey.For("customer-statements.paper.printed");
    public static readonly ResourceKey PaperOpeningRow = ResourceKey.For("customer-statements.paper.opening-row");
    /// <summary>
    /// The paper keeps its own Gave and Got headers, separate from the on-screen ColumnGave and
    /// ColumnGot.
    /// </summary>
    public static readonly ResourceKey PaperColumnGave = ResourceKey.For("customer-statements.paper.column.gave");
    public static readonly ResourceKey PaperColumnGot = ResourceKey.For("customer-statements.paper.column.got");
    /// <summary>
    /// The paper words direction as to-pay and in-credit, unlike the screen's owes-you and you-owe.
    /// The two sets are not interchangeable.
    /// </summary>
    public static readonly ResourceKey PaperDirectionToPay = ResourceKey.For("customer-statements.paper.direction.to-pay");
    public static readonly ResourceKey PaperDirectionInCredit = ResourceKey.For("customer-statements.paper.direction.in-credit");
    public static readonly ResourceKey PaperFigureOpening = ResourceKey.For("customer-statements.paper.figure.opening");
    public static readonly ResourceKey PaperFigureGave = ResourceKey.For("customer-statements.paper.figure.gave");
    public static readonly ResourceKey PaperFigureGot = ResourceKey.For("customer-statements.paper.figure.got");
    public static readonly ResourceKey PaperFigureClosing = ResourceKey.For("customer-statements.paper.figure.closing");
    /// <summary>
    /// These value labels pair with the PaperDirection keys, one for each direction.
    /// </summary>
    public static readonly ResourceKey PaperValueToPay = ResourceKey.For("customer-statements.paper.value.to-pay");
    public static readonly ResourceKey PaperValueInCredit = ResourceKey.For("customer-statements.paper.value.in-credit");

    /// <summary>"{0} owe {1}" — the figure is the second <c>{1}</c>, the shop's name the first.</summary>
    public static readonly ResourceKey PaperSentenceCustomerOwes = ResourceKey.For("customer-statements.paper.sentence.customer-owes");
    /// <summary>
    /// These are the other two positions beside PaperSentenceCustomerOwes above, so all three cases
    /// are covered.
    /// </summary>
    public static readonly ResourceKey PaperSentenceShopOwes = ResourceKey.For("customer-statements.paper.sentence.shop-owes");
    public static readonly ResourceKey PaperSentenceSettled = ResourceKey.For("customer-statements.paper.sentence.settled");

    /// <summary>"Figures as at {0}." — the moment the screen read them.</summary>
    public static readonly ResourceKey PaperFooter = ResourceKey.For("customer-statements.paper.footer");
    /// <summary>
    /// The paper's page and reference lines sit with the footer at the foot of the printed
    /// statement.
    /// </summary>
    public static readonly ResourceKey PaperPage = ResourceKey.For("customer-statements.paper.page");
    public static readonly ResourceKey PaperReference = ResourceKey.For("customer-statements.paper.reference");

    // ---- sales, returns and purchases — ledger postings, not khata lines

    public static readonly ResourceKey OtherSalePaid = ResourceKey.For("customer-statements.other.sale-paid");
    /// <summary>
    /// The other.* keys word postings that are not khata lines, and stay apart from the Entry* row
    /// names.
    /// </summary>
    public static readonly ResourceKey OtherReturnRefunded = ResourceKey.For("customer-statements.other.return-refunded");
    public static readonly ResourceKey OtherBought = ResourceKey.For("customer-statements.other.bought");
    /// <summary>
    /// This is the paper's own wording for the same posting as OtherBought, so the two can differ.
    /// </summary>
    public static readonly ResourceKey PaperOtherBought = ResourceKey.For("customer-statements.paper.other.bought");

    /// <summary>"bill 31 later <c>voided</c> / corrected" — the state an original entry carries, joined onto its detail.</summary>
    public static readonly ResourceKey OtherWithState = ResourceKey.For("customer-statements.other.with-state");
    /// <summary>
    /// These are the state words put into the OtherWithState sentence above.
    /// </summary>
    public static readonly ResourceKey OtherStateVoided = ResourceKey.For("customer-statements.other.state.voided");
    public static readonly ResourceKey OtherStateCorrected = ResourceKey.For("customer-statements.other.state.corrected");

    /// <summary>"{0} paid to bill {1}" — the clause joined between the kinds it names.</summary>
    public static readonly ResourceKey OtherDetailPaid = ResourceKey.For("customer-statements.other.detail.paid");

    /// <summary>"purchase return — supplier's side" — a supplier posting filed on a customer receivable.</summary>
    public static readonly ResourceKey OtherDetailSupplierSide = ResourceKey.For("customer-statements.other.detail.supplier-side");
    /// <summary>
    /// These are the balance, note and join pieces used when the other.* lines are put together.
    /// </summary>
    public static readonly ResourceKey OtherBalance = ResourceKey.For("customer-statements.other.balance");
    public static readonly ResourceKey OtherNote = ResourceKey.For("customer-statements.other.note");
    public static readonly ResourceKey OtherJoin = ResourceKey.For("customer-statements.other.join");
}
