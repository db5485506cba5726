namespace TalroVia.Presentation.Localisation;

/// <summary>
/// The catalogue keys of the customer workspace.
/// </summary>
/// <remarks>
/// Explicit constants, not a sentence pulled from a resource bundle at run time: a
/// typo here would otherwise show in English as a quiet gap and
/// nothing would notice. The <c>Catalogue</c> test
/// asserts that every one of them resolves in English.
/// </remarks>
public static class CustomersStringKeys
{
    /// <summary>
    /// Each key here must resolve in the English catalogue or the Catalogue test fails; renaming a
    /// key string means renaming its catalogue entry in the same change.
    /// </summary>
    public static readonly ResourceKey Title = ResourceKey.For("customers.title");
    public static readonly ResourceKey Intro = ResourceKey.For("customers.intro");

    /// <summary>
    /// The add and edit forms carry their own headings so the operator can tell whether a save
    /// creates a customer or changes one.
    /// </summary>
    public static readonly ResourceKey AddHeading = ResourceKey.For("customers.add.heading");
    public static readonly ResourceKey EditHeading = ResourceKey.For("customers.edit.heading");
    public static readonly ResourceKey SearchLabel = ResourceKey.For("customers.search.label");
    public static readonly ResourceKey ShowArchivedLabel = ResourceKey.For("customers.filter.archived");

    public static readonly ResourceKey NameLabel = ResourceKey.For("customers.field.name");
    /// <summary>
    /// The Urdu name sits beside the Latin-script name as a separate field, so a customer can be
    /// found and printed in either script.
    /// </summary>
    public static readonly ResourceKey NameUrduLabel = ResourceKey.For("customers.field.name-urdu");
    public static readonly ResourceKey PhoneLabel = ResourceKey.For("customers.field.phone");
    public static readonly ResourceKey SecondPhoneLabel = ResourceKey.For("customers.field.second-phone");
    public static readonly ResourceKey CodeLabel = ResourceKey.For("customers.field.code");
    /// <summary>
    /// CNIC and NTN each have their own refusal key below, so a malformed value is named by the
    /// field it came from.
    /// </summary>
    public static readonly ResourceKey CnicLabel = ResourceKey.For("customers.field.cnic");
    public static readonly ResourceKey NtnLabel = ResourceKey.For("customers.field.ntn");
    public static readonly ResourceKey EmailLabel = ResourceKey.For("customers.field.email");
    public static readonly ResourceKey AddressLabel = ResourceKey.For("customers.field.address");
    public static readonly ResourceKey AreaLabel = ResourceKey.For("customers.field.area");
    public static readonly ResourceKey CityLabel = ResourceKey.For("customers.field.city");
    public static readonly ResourceKey LandmarkLabel = ResourceKey.For("customers.field.landmark");

    /// <summary>
    /// The more-fields tab: the address block, kept behind a
    /// disclosure because a counter sale needs a name and a number and nothing more.
    /// </summary>
    public static readonly ResourceKey RevealAddress = ResourceKey.For("customers.form.reveal_address");
    /// <summary>
    /// The business details are kept behind their own disclosure, apart from the address, for the
    /// same reason: a counter sale does not need them.
    /// </summary>
    public static readonly ResourceKey RevealBusinessDetails = ResourceKey.For("customers.form.reveal_business");

    public static readonly ResourceKey GroupLabel = ResourceKey.For("customers.field.group");
    public static readonly ResourceKey GroupPlaceholder = ResourceKey.For("customers.field.group.placeholder");
    /// <summary>
    /// What the blank group field says when there are no groups at all yet.
    /// </summary>
    /// <remarks>
    /// Distinct from <see cref="GroupPlaceholder"/> because the two situations
    /// call for different words: "searching nothing" is false when there is nothing to search.
    /// Hedging the placeholder instead would have told the operator they could search for
    /// a group that did not exist.
    /// </remarks>
    public static readonly ResourceKey GroupNoneExist = ResourceKey.For("customers.field.group.none_exist");
    public static readonly ResourceKey NoteLabel = ResourceKey.For("customers.field.note");
    /// <summary>
    /// This label is for the customer form's credit-blocked field; the credit terms section uses
    /// CreditStopAllLabel with its own key.
    /// </summary>
    public static readonly ResourceKey CreditBlockedLabel = ResourceKey.For("customers.field.credit-blocked");
    /// <summary>
    /// The blank choice. Never an empty label: a combo box the operator might not notice
    /// has been set is a choice that was made silently.
    /// </summary>
    public static readonly ResourceKey NoGroup = ResourceKey.For("customers.group.none");

    public static readonly ResourceKey Save = ResourceKey.For("customers.save");
    public static readonly ResourceKey Open = ResourceKey.For("customers.open");
    public static readonly ResourceKey Archive = ResourceKey.For("customers.archive");
    public static readonly ResourceKey Restore = ResourceKey.For("customers.restore");

    public static readonly ResourceKey ColumnCustomer = ResourceKey.For("customers.column.customer");
    public static readonly ResourceKey ColumnPhone = ResourceKey.For("customers.column.phone");
    public static readonly ResourceKey ColumnGroup = ResourceKey.For("customers.column.group");

    /// <summary>
    /// The walk-in badge marks the placeholder customer, which RefusedWalkIn and
    /// RefusedWalkInCredit refuse to edit or sell on credit.
    /// </summary>
    public static readonly ResourceKey BadgeWalkIn = ResourceKey.For("customers.badge.walk-in");
    public static readonly ResourceKey BadgeArchived = ResourceKey.For("customers.badge.archived");
    public static readonly ResourceKey BadgeCreditBlocked = ResourceKey.For("customers.badge.credit-blocked");

    /// <summary>
    /// Two empty states kept apart: no customers at all invites the first add, while no matches
    /// tells the operator to change the search.
    /// </summary>
    public static readonly ResourceKey EmptyNoCustomers = ResourceKey.For("customers.empty.none");
    public static readonly ResourceKey EmptyNoMatches = ResourceKey.For("customers.empty.no-matches");

    // Outcomes.
    public static readonly ResourceKey Saved = ResourceKey.For("customers.saved");
    /// <summary>
    /// Offered, not refused: a duplicate name is often two genuinely different
    /// people, and phone is not unique. The operator is asked; nothing is blocked.
    /// </summary>
    public static readonly ResourceKey DuplicateOffered = ResourceKey.For("customers.duplicate.offered");

    /// <summary>
    /// A customer needs a name or a phone, either one; this refusal names both so the operator
    /// knows either will do.
    /// </summary>
    public static readonly ResourceKey RefusedNameOrPhone = ResourceKey.For("customers.refused.name-or-phone");
    public static readonly ResourceKey RefusedCnic = ResourceKey.For("customers.refused.cnic");
    public static readonly ResourceKey RefusedNtn = ResourceKey.For("customers.refused.ntn");
    /// <summary>
    /// The bare duplicate-code refusal sits beside the held-by form below, which names who holds
    /// the code.
    /// </summary>
    public static readonly ResourceKey RefusedDuplicateCode = ResourceKey.For("customers.refused.duplicate-code");
    /// <summary>
    /// "That code is already used by ‹name›, in the same words the group-code refusal uses —
    /// so the operator can tell where a code is taken, not merely that it is.
    /// </summary>
    public static readonly ResourceKey RefusedDuplicateCodeHeldBy = ResourceKey.For("customers.refused.duplicate-code-held-by");
    public static readonly ResourceKey RefusedDuplicatePhone = ResourceKey.For("customers.refused.duplicate-phone");
    /// <summary>
    /// "Not held by, in the same words the code refusal uses, and asked back undecorated: a
    /// phone belongs to one customer at a time, so the name of who holds it is the whole of what the
    /// operator needs.
    /// </summary>
    /// <remarks>
    /// Triggered, like the other duplicate refusals, by asking for an escape instead of
    /// transmitting one. Offering the escape on every save would teach the operator to ignore it.
    /// </remarks>
    public static readonly ResourceKey RefusedDuplicatePhoneHeldBy = ResourceKey.For("customers.refused.duplicate-phone-held-by");
    /// <summary>
    /// Refused when a save targets the walk-in placeholder, which stays shared across every counter
    /// sale.
    /// </summary>
    public static readonly ResourceKey RefusedWalkIn = ResourceKey.For("customers.refused.walk-in");
    public static readonly ResourceKey RefusedNotPermitted = ResourceKey.For("customers.refused.not-permitted");
    /// <summary>
    /// Code generation can fail two ways, no scheme set up or the scheme run out, and each gets its
    /// own words so the operator knows what to ask for.
    /// </summary>
    public static readonly ResourceKey RefusedNoCodeScheme = ResourceKey.For("customers.refused.no-code-scheme");
    public static readonly ResourceKey RefusedCodeExhausted = ResourceKey.For("customers.refused.code-exhausted");
    /// <summary>
    /// The action that asks for a code from the scheme; it can end in either refusal above.
    /// </summary>
    public static readonly ResourceKey GenerateCode = ResourceKey.For("customers.field.generate-code");
    /// <summary>
    /// A personal-data copy the retention sweep has taken. A fact about the
    /// record, so it reads in the same place as the balance disclosure: on the open customer.
    /// </summary>
    public static readonly ResourceKey PersonalDataGone = ResourceKey.For("customers.personal-data.gone");
    /// <summary>
    /// Revealing personal data is a separate action, and withheld is a separate state from gone:
    /// withheld data still exists, gone data does not.
    /// </summary>
    public static readonly ResourceKey RevealPersonalData = ResourceKey.For("customers.personal-data.reveal");
    public static readonly ResourceKey PersonalDataWithheld = ResourceKey.For("customers.personal-data.withheld");

    /// <summary>
    /// A save with nothing changed — one column read, nothing written, nothing audited, and a
    /// refusal the operator sees rather than a receipt. The same words
    /// <c>supplier.refused.no-change</c> and the product counterpart speak.
    /// </summary>
    public static readonly ResourceKey RefusedNoChange = ResourceKey.For("customers.refused.no-change");

    /// <summary>
    /// Archiving and restoring each get their own receipt, so the operator sees which of the two a
    /// click did.
    /// </summary>
    public static readonly ResourceKey Archived = ResourceKey.For("customers.archived");
    public static readonly ResourceKey Restored = ResourceKey.For("customers.restored");

    // ----- The ledger and the opening balance -----
    public static readonly ResourceKey NoBalanceYet = ResourceKey.For("customers.disclosure.no-balance");
    /// <summary>
    /// The balance on a customer row, placeholder row included, because a ten-row directory
    /// is an internal research tool and the operator reaches for this word, not for <c>Code</c>.
    /// </summary>
    public static readonly ResourceKey ColumnBalance = ResourceKey.For("customers.column.balance");
    /// <summary>
    /// The ledger heading keeps the shop's own word for a customer's running account, used as it
    /// stands.
    /// </summary>
    public static readonly ResourceKey KhataHeading = ResourceKey.For("customers.khata.heading");
    /// <summary>
    /// The balance is always read from the shop's side: owes-you, you-owe, or settled at zero, so a
    /// sign never has to be read.
    /// </summary>
    public static readonly ResourceKey OwesYou = ResourceKey.For("customers.balance.owes-you");
    public static readonly ResourceKey YouOwe = ResourceKey.For("customers.balance.you-owe");
    public static readonly ResourceKey Settled = ResourceKey.For("customers.balance.settled");
    public static readonly ResourceKey ColumnDate = ResourceKey.For("customers.khata.column.date");
    /// <summary>
    /// The ledger's reference column, renamed: a supplier ledger reads
    /// <c>supplier.khata.column.bill</c>; this one kept a name that read as if a bill number were
    /// expected here, which it is not.
    /// </summary>
    public static readonly ResourceKey ColumnEntry = ResourceKey.For("customers.khata.column.entry");
    /// <summary>
    /// Debit and credit columns feed the running column; a row's running figure is the previous one
    /// plus debit minus credit, e.g. 500 + 200 − 0 = 700.
    /// </summary>
    public static readonly ResourceKey ColumnDebit = ResourceKey.For("customers.khata.column.debit");
    public static readonly ResourceKey ColumnCredit = ResourceKey.For("customers.khata.column.credit");
    public static readonly ResourceKey ColumnRunning = ResourceKey.For("customers.khata.column.running");
    /// <summary>
    /// The opening row the running balance starts from, set once; RefusedOpeningSet refuses a
    /// second one.
    /// </summary>
    public static readonly ResourceKey KhataOpening = ResourceKey.For("customers.khata.opening");
    /// <summary>
    /// Shown when the ledger lists fewer rows than the account holds, so a short list is never read
    /// as the whole history.
    /// </summary>
    public static readonly ResourceKey KhataTruncated = ResourceKey.For("customers.khata.truncated");
    /// <summary>
    /// An empty ledger reads as empty in words rather than as an empty table.
    /// </summary>
    public static readonly ResourceKey KhataEmpty = ResourceKey.For("customers.khata.empty");
    public static readonly ResourceKey OpeningHeading = ResourceKey.For("customers.opening.heading");
    public static readonly ResourceKey AmountLabel = ResourceKey.For("customers.field.amount");
    /// <summary>
    /// The as-of date a payment or a return was made on, passed of the
    /// <c>supplier.payment.field.paiddate</c> key: the supplier side reads that key
    /// too and would have changed this one with it. A key has one owner.
    /// </summary>
    public static readonly ResourceKey AsOfLabel = ResourceKey.For("customers.field.as-of");
    /// <summary>
    /// The note field is required here, not optional: RefusedReasonRequired below refuses a post
    /// without it.
    /// </summary>
    public static readonly ResourceKey NoteRequiredLabel = ResourceKey.For("customers.field.why");
    public static readonly ResourceKey AdjustHeading = ResourceKey.For("customers.adjust.heading");
    /// <summary>
    /// Which way a manual adjustment moves the customer's balance. Words,
    /// because "debit the customer" is the accountant's, and the operator is not one.
    /// </summary>
    public static readonly ResourceKey DirectionOwesMore = ResourceKey.For("customers.adjust.owes-more");
    /// <summary>
    /// The pair always moves the balance one way each; the entry kind recorded is
    /// EntryManualAdjustment whichever way is chosen.
    /// </summary>
    public static readonly ResourceKey DirectionOwesLess = ResourceKey.For("customers.adjust.owes-less");
    public static readonly ResourceKey Post = ResourceKey.For("customers.post");

    // Movement kinds, written once.
    public static readonly ResourceKey EntryOpeningBalance = ResourceKey.For("customers.entry.opening-balance");
    /// <summary>
    /// One key per movement kind, so each ledger row's Entry column names its kind in the
    /// operator's language.
    /// </summary>
    public static readonly ResourceKey EntryCreditSale = ResourceKey.For("customers.entry.credit-sale");
    public static readonly ResourceKey EntryPaymentReceived = ResourceKey.For("customers.entry.payment-received");
    public static readonly ResourceKey EntryReturn = ResourceKey.For("customers.entry.return");
    public static readonly ResourceKey EntryRefund = ResourceKey.For("customers.entry.refund");
    public static readonly ResourceKey EntryCreditNote = ResourceKey.For("customers.entry.credit-note");
    public static readonly ResourceKey EntryDebitNote = ResourceKey.For("customers.entry.debit-note");
    public static readonly ResourceKey EntryLateDiscount = ResourceKey.For("customers.entry.late-discount");
    public static readonly ResourceKey EntryWriteOff = ResourceKey.For("customers.entry.write-off");
    public static readonly ResourceKey EntryManualAdjustment = ResourceKey.For("customers.entry.manual-adjustment");

    // Outcomes.
    public static readonly ResourceKey RefusedReasonRequired = ResourceKey.For("customers.refused.reason-required");
    /// <summary>
    /// Refused when no usable amount is given (for example 0); an unreadable amount has its own key
    /// below.
    /// </summary>
    public static readonly ResourceKey RefusedAmountRequired = ResourceKey.For("customers.refused.amount-required");
    /// <summary>
    /// An opening balance can only be set once; a second attempt is refused rather than overwriting
    /// the first.
    /// </summary>
    public static readonly ResourceKey RefusedOpeningSet = ResourceKey.For("customers.refused.opening-set");
    /// <summary>
    /// An amount the form could not read. Distinguished from <see cref="RefusedAmountRequired"/>
    /// because <c>0</c> and <c>abc</c> are different mistakes.
    /// </summary>
    public static readonly ResourceKey RefusedAmountUnreadable = ResourceKey.For("customers.refused.amount-unreadable");
    /// <summary>
    /// Balance without the right of it: the card withheld and said so,
    /// because an unanswered GetBalance is not a debt the customer does not have — and neither
    /// is it <c>0</c>. Not the <c>…balance.unavailable</c> key, which is a list column holding
    /// <c>--</c>; on a credit sale that is a <em>stopped</em> sale, and a register must be able
    /// to tell those apart at a glance.
    /// </summary>
    public static readonly ResourceKey BalanceHidden = ResourceKey.For("customers.balance.hidden");

    // ----- Credit terms -----
    public static readonly ResourceKey CreditHeading = ResourceKey.For("customers.credit.heading");
    public static readonly ResourceKey CreditLimitLabel = ResourceKey.For("customers.credit.limit");
    /// <summary>
    /// How the limit column reads for a customer the limit does not reach. A distinct
    /// word from "<c>0</c>", which is a limit of nothing.
    /// </summary>
    public static readonly ResourceKey CreditUnlimitedLabel = ResourceKey.For("customers.credit.unlimited");
    /// <summary>
    /// Limit and period are the two numbers the terms form itself checks; RefusedLimitNegative and
    /// RefusedPeriodNegative below refuse values under zero.
    /// </summary>
    public static readonly ResourceKey CreditPeriodLabel = ResourceKey.For("customers.credit.period");
    public static readonly ResourceKey CreditPolicyLabel = ResourceKey.For("customers.credit.policy");
    /// <summary>
    /// Inherit leaves the policy to a setting above the customer; block, approval and warn are the
    /// three ways a sale over the limit can be handled.
    /// </summary>
    public static readonly ResourceKey CreditPolicyInherit = ResourceKey.For("customers.credit.policy.inherit");
    public static readonly ResourceKey CreditPolicyBlock = ResourceKey.For("customers.credit.policy.block");
    public static readonly ResourceKey CreditPolicyApproval = ResourceKey.For("customers.credit.policy.approval");
    public static readonly ResourceKey CreditPolicyWarn = ResourceKey.For("customers.credit.policy.warn");

    /// <summary>
    /// <c>credit.blocked</c>, passed of CreditBlockedLabel.
    /// </summary>
    public static readonly ResourceKey CreditStopAllLabel = ResourceKey.For("customers.credit.blocked");
    public static readonly ResourceKey CreditSaved = ResourceKey.For("customers.credit.saved");
    /// <summary>
    /// The three summary lines above the credit terms, passed of
    /// <c>supplier.credit.terms.*</c>: the supplier side reads those keys too.
    /// </summary>
    public static readonly ResourceKey CreditTermsSummary = ResourceKey.For("customers.credit.terms-summary");
    /// <summary>
    /// The summary falls back to one of these two lines when there is no limit or no terms at all,
    /// rather than printing a zero.
    /// </summary>
    public static readonly ResourceKey CreditTermsUnlimited = ResourceKey.For("customers.credit.terms-unlimited");
    public static readonly ResourceKey CreditTermsNone = ResourceKey.For("customers.credit.terms-none");

    /// <summary>
    /// <c>credit.headroom</c>, the Sales screen's word for how much runway is left.
    /// </summary>
    public static readonly ResourceKey CreditHeadroom = ResourceKey.For("customers.credit.headroom");

    /// <summary>
    /// Not a second key for the same thing: this ends a sale,
    /// where that headroom line is information. A receipt stands before the sale does,
    /// so the supervisor offers the override and the same words as a wrong password cannot.
    /// </summary>
    public static readonly ResourceKey RefusedWalkInCredit = ResourceKey.For("customers.refused.walk-in-credit");

    /// <summary>
    /// <c>credit.shortfall</c>.
    /// </summary>
    public static readonly ResourceKey CreditShortfall = ResourceKey.For("customers.credit.shortfall");
    /// <summary>
    /// Blocked and over-limit refusals are worded apart: the first stops all credit, the second
    /// only credit past the limit.
    /// </summary>
    public static readonly ResourceKey CreditRefusedBlocked = ResourceKey.For("customers.credit.refused.blocked");
    public static readonly ResourceKey CreditRefusedLimit = ResourceKey.For("customers.credit.refused.limit");
    /// <summary>
    /// The warn policy's words: the sale goes ahead with the operator told, where the refusals
    /// above stop it.
    /// </summary>
    public static readonly ResourceKey CreditWarning = ResourceKey.For("customers.credit.warning");

    /// <summary>
    /// A terms save the application refused before reaching the bill: the two numbers the
    /// form itself can only know are missing. Distinct from <see cref="RefusedWalkIn"/>
    /// (words of someone else's) and from the fuller credit refusals a sale records.
    /// </summary>
    public static readonly ResourceKey RefusedLimitNegative = ResourceKey.For("customers.refused.limit-negative");
    /// <summary>
    /// A period below zero is refused the same way a negative limit is, before the bill is reached.
    /// </summary>
    public static readonly ResourceKey RefusedPeriodNegative = ResourceKey.For("customers.refused.period-negative");

    // ----- The counter recommendation: counter find-or-create -----

    /// <summary>
    /// <c>counter.heading</c>, the optional-attachment block above the cart that prompts
    /// a cashier to type a name or a phone, or to leave the bill unattached.
    /// </summary>
    public static readonly ResourceKey CounterHeading = ResourceKey.For("customers.counter.heading");

    /// <summary>
    /// <c>counter.search</c>, the field a typed name or phone finds a customer with.
    /// </summary>
    public static readonly ResourceKey CounterSearchLabel = ResourceKey.For("customers.counter.search");

    /// <summary>
    /// <c>counter.quick-add</c>, the default action when nothing on the counter matches the
    /// text typed. Framed as a customer being added, not as a prompt to qualify, and the
    /// candidate list keeps its own evidence: a bare name earns this, never an automatic
    /// merge of the typed text into a similar-but-unknown existing row.
    /// </summary>
    public static readonly ResourceKey CounterQuickAdd = ResourceKey.For("customers.counter.quick-add");

    /// <summary>
    /// <c>counter.quick-add-named</c>, the quick-add action worded with the name the cashier
    /// actually typed, so what they are about to create is visible before they commit to it:
    /// real customers are named people, and a silent one reads as a bug.
    /// </summary>
    public static readonly ResourceKey CounterQuickAddNamed = ResourceKey.For("customers.counter.quick-add-named");

    /// <summary>
    /// The name line of the quick-add panel: the readable part an invoice prints.
    /// </summary>
    public static readonly ResourceKey CounterName = ResourceKey.For("customers.counter.name");

    /// <summary>
    /// The phone line of the quick-add panel — editable in place, never a second form
    /// that hides the invoice.
    /// </summary>
    public static readonly ResourceKey CounterPhone = ResourceKey.For("customers.counter.phone");

    /// <summary>
    /// The explicit confirm of the quick-add panel. Its press is the named-customer
    /// create path, never used as "save the last search text".
    /// </summary>
    public static readonly ResourceKey CounterSave = ResourceKey.For("customers.counter.save");

    /// <summary>
    /// Backing out of the quick-add panel, back to the walk-in default.
    /// </summary>
    public static readonly ResourceKey CounterCancel = ResourceKey.For("customers.counter.cancel");

    /// <summary>
    /// <c>counter.either-will-do</c>: the required condition is a name or a number, and
    /// either path creates the identity — an operator shown both fields filled one
    /// because a section that shows only the required condition gives no hint that the
    /// other was ever acceptable.
    /// </summary>
    public static readonly ResourceKey CounterEitherWillDo = ResourceKey.For("customers.counter.either-will-do");

    /// <summary>
    /// <c>counter.remove</c>, the escape from an attached customer back to a walk-in.
    /// </summary>
    public static readonly ResourceKey CounterRemove = ResourceKey.For("customers.counter.remove");

    /// <summary>
    /// <c>counter.no-matches</c>, said plainly when a query finds nothing while the
    /// quick-add action is available — the state that used to read as an empty dead end.
    /// </summary>
    public static readonly ResourceKey CounterNoMatches = ResourceKey.For("customers.counter.no-matches");

    /// <summary>
    /// <c>counter.prompt</c> — in name and phone terms, never "search", whose UI
    /// meaning is safe to navigate and which this action does not use.
    /// </summary>
    public static readonly ResourceKey CounterPrompt = ResourceKey.For("customers.counter.prompt");

    /// <summary>
    /// <c>counter.quick-add.heading</c>, the heading of the quick-add panel itself —
    /// "quick" is about how little it asks of the operator, not about how prominent it
    /// looks, and a heading that reads "tell us a little more" makes the cheap path feel
    /// like filling in a form.
    /// </summary>
    public static readonly ResourceKey CounterQuickAddHeading = ResourceKey.For("customers.counter.quick-add.heading");

    /// <summary>
    /// <c>counter.select-hint</c>, the live-regarded one-line state: what one finds, and
    /// removing what one found, both live here.
    /// </summary>
    public static readonly ResourceKey CounterSelectHint = ResourceKey.For("customers.counter.select-hint");

    /// <summary>
    /// <c>counter.select</c>, the action word for attaching a found customer.
    /// </summary>
    public static readonly ResourceKey CounterSelect = ResourceKey.For("customers.counter.select");

    // ----- Receipt history and reversal, statements and receipts -----
    public static readonly ResourceKey PaymentHeading = ResourceKey.For("customers.payment.heading");
    /// <summary>
    /// The method and reference are recorded on the receipt and printed with it.
    /// </summary>
    public static readonly ResourceKey PaymentMethodLabel = ResourceKey.For("customers.payment.method");
    public static readonly ResourceKey PaymentReferenceLabel = ResourceKey.For("customers.payment.reference");
    public static readonly ResourceKey PaymentSubmit = ResourceKey.For("customers.payment.submit");
    /// <summary>
    /// A void reverses a receipt rather than deleting it; a second void of the same receipt is
    /// refused with RefusedAlreadyVoided.
    /// </summary>
    public static readonly ResourceKey PaymentVoid = ResourceKey.For("customers.payment.void");
    public static readonly ResourceKey PaymentReceived = ResourceKey.For("customers.payment.received");
    public static readonly ResourceKey PaymentVoided = ResourceKey.For("customers.payment.voided");
    public static readonly ResourceKey RefusedAlreadyVoided = ResourceKey.For("customers.refused.already-voided");
    /// <summary>
    /// Refused when a payment's as-of date falls earlier than the ledger allows.
    /// </summary>
    public static readonly ResourceKey RefusedBackdating = ResourceKey.For("customers.refused.backdating");
    public static readonly ResourceKey StatementHeading = ResourceKey.For("customers.statement.heading");
    public static readonly ResourceKey StatementPeriodLabel = ResourceKey.For("customers.statement.period");
    /// <summary>
    /// The choice of the whole history as the statement period, instead of a from and to range.
    /// </summary>
    public static readonly ResourceKey StatementWhole = ResourceKey.For("customers.statement.whole");
    /// <summary>
    /// A date the form could not read, kept apart from backdating, which is a readable date that is
    /// refused.
    /// </summary>
    public static readonly ResourceKey RefusedDateUnreadable = ResourceKey.For("customers.refused.date-unreadable");
    public static readonly ResourceKey PrintReceiptHeading = ResourceKey.For("customers.print.receipt-heading");
    public static readonly ResourceKey PrintStatementHeading = ResourceKey.For("customers.print.statement-heading");
    public static readonly ResourceKey PrintReceipt = ResourceKey.For("customers.print.receipt");
    public static readonly ResourceKey PrintStatement = ResourceKey.For("customers.print.statement");

    /// <summary>
    /// The amount of a record on its own print, passed of the supplier-side receipt's
    /// <c>supplier.print.amount</c>: the two print surfaces stand apart and share the
    /// number, not the path.
    /// </summary>
    public static readonly ResourceKey PrintAmount = ResourceKey.For("customers.print.amount");
    /// <summary>
    /// Balance, opening and closing are the print's figures: a statement's closing equals its
    /// opening plus the period's movements.
    /// </summary>
    public static readonly ResourceKey PrintBalance = ResourceKey.For("customers.print.balance");
    public static readonly ResourceKey PrintOpening = ResourceKey.For("customers.print.opening");
    public static readonly ResourceKey PrintClosing = ResourceKey.For("customers.print.closing");
    /// <summary>
    /// The purpose of an adjustment is recorded alongside its direction: correction, bad debt or
    /// goodwill.
    /// </summary>
    public static readonly ResourceKey AdjustmentPurposeLabel = ResourceKey.For("customers.adjust.purpose");
    public static readonly ResourceKey AdjustmentCorrection = ResourceKey.For("customers.adjust.purpose.correction");
    public static readonly ResourceKey AdjustmentBadDebt = ResourceKey.For("customers.adjust.purpose.bad-debt");
    public static readonly ResourceKey AdjustmentGoodwill = ResourceKey.For("customers.adjust.purpose.goodwill");
}
