/*
 * Collects the fixed keys, all under the "transfers." prefix, that the transfers list page, a
 * transfer's document and the note look up. Each key is a static readonly ResourceKey built once
 * by ResourceKey.For during type initialization. The strings are grouped by their second segment
 * (note, page, doc, refused, status, receive, cancel, entry, approval), but the field names do not
 * always echo them. To find a key's string, read its field here rather than guessing the path.
 * Changing a string leaves translations held under the old one orphaned, and the new one
 * untranslated.
 */
namespace TalroVia.Presentation.Localisation;

/// <summary>Transfers' display strings on the translation channel; every build-authored English literal on the page and the note is here.</summary>
public static class TransferStringKeys
{
    public static readonly ResourceKey InTransitLocation = ResourceKey.For("transfers.in-transit-location");
    /// <summary>
    /// The field is Route, but the key ends in "route.pair". A translation must be filed under that
    /// full string, not under "transfers.route".
    /// </summary>
    public static readonly ResourceKey Route = ResourceKey.For("transfers.route.pair");
    /// <summary>
    /// NoteHeading through NoteReceivedBy make up the "transfers.note." segment used on the note.
    /// NotePreparedBy is the odd one: its key adds "-value", so its table entry is
    /// "transfers.note.prepared-by-value", not "prepared-by".
    /// </summary>
    public static readonly ResourceKey NoteHeading = ResourceKey.For("transfers.note.heading");
    public static readonly ResourceKey NoteFrom = ResourceKey.For("transfers.note.from");
    public static readonly ResourceKey NoteTo = ResourceKey.For("transfers.note.to");
    public static readonly ResourceKey NoteDispatched = ResourceKey.For("transfers.note.dispatched");
    public static readonly ResourceKey NoteDispatchedBy = ResourceKey.For("transfers.note.dispatched-by");
    public static readonly ResourceKey NotePreparedBy = ResourceKey.For("transfers.note.prepared-by-value");
    public static readonly ResourceKey NoteBatch = ResourceKey.For("transfers.note.batch");
    public static readonly ResourceKey NoteExpires = ResourceKey.For("transfers.note.expires");
    public static readonly ResourceKey NoteLines = ResourceKey.For("transfers.note.lines");
    public static readonly ResourceKey NoteValue = ResourceKey.For("transfers.note.value");
    public static readonly ResourceKey NoteReceivedBy = ResourceKey.For("transfers.note.received-by");
    /// <summary>
    /// Reference, From and To sit directly under "transfers.". They are distinct keys from NoteFrom
    /// and NoteTo, so the note and the other surfaces can word the two ends of a route differently.
    /// Reusing one for the other would make a single translation serve both places.
    /// </summary>
    public static readonly ResourceKey Reference = ResourceKey.For("transfers.reference");
    public static readonly ResourceKey From = ResourceKey.For("transfers.from");
    public static readonly ResourceKey To = ResourceKey.For("transfers.to");
    /// <summary>
    /// The "transfers.refused." keys each name one reason an action was turned down.
    /// RefusedNoDiscrepancyReason is filed as "no-reason", which its field name does not suggest.
    /// More refusals in this segment appear further down the class. Their position in the class has
    /// no effect on their key strings.
    /// </summary>
    public static readonly ResourceKey RefusedNoLines = ResourceKey.For("transfers.refused.no-lines");
    public static readonly ResourceKey RefusedSameLocation = ResourceKey.For("transfers.refused.same-location");
    public static readonly ResourceKey RefusedUnknownLocation = ResourceKey.For("transfers.refused.unknown-location");
    public static readonly ResourceKey RefusedUnknownProduct = ResourceKey.For("transfers.refused.unknown-product");
    public static readonly ResourceKey RefusedNoSeries = ResourceKey.For("transfers.refused.no-series");
    public static readonly ResourceKey RefusedNotInTransit = ResourceKey.For("transfers.refused.not-in-transit");
    public static readonly ResourceKey RefusedOverReceipt = ResourceKey.For("transfers.refused.over-receipt");
    public static readonly ResourceKey RefusedNoDiscrepancyReason = ResourceKey.For("transfers.refused.no-reason");
    public static readonly ResourceKey RefusedUnreadable = ResourceKey.For("transfers.refused.unreadable");
    public static readonly ResourceKey RefusedApproval = ResourceKey.For("transfers.refused.approval");
    public static readonly ResourceKey NotReceived = ResourceKey.For("transfers.not-received");
    /// <summary>
    /// This begins the "transfers.page." segment for the list page. SearchPlaceholder's key is just
    /// "page.search", while SearchName and SearchClear carry their own suffixes. All three must be
    /// translated separately.
    /// </summary>
    public static readonly ResourceKey SearchPlaceholder = ResourceKey.For("transfers.page.search");
    public static readonly ResourceKey SearchName = ResourceKey.For("transfers.page.search-name");
    public static readonly ResourceKey SearchClear = ResourceKey.For("transfers.page.search-clear");
    /// <summary>
    /// The names of the Escape and Enter keys also come from the table, under "page.key.", so any
    /// text that names them follows the locale.
    /// </summary>
    public static readonly ResourceKey KeyEscape = ResourceKey.For("transfers.page.key.escape");
    public static readonly ResourceKey KeyEnter = ResourceKey.For("transfers.page.key.enter");
    public static readonly ResourceKey NewTransfer = ResourceKey.For("transfers.page.new");
    public static readonly ResourceKey ChipsName = ResourceKey.For("transfers.page.chips");
    /// <summary>
    /// There are three chips here, and EmptyToSend, EmptyOnTheRoad and EmptyDone further down pair
    /// with them by name. EmptySearch stands apart from the chips.
    /// </summary>
    public static readonly ResourceKey ChipToSend = ResourceKey.For("transfers.page.chip.to-send");
    public static readonly ResourceKey ChipOnTheRoad = ResourceKey.For("transfers.page.chip.on-the-road");
    public static readonly ResourceKey ChipDone = ResourceKey.For("transfers.page.chip.done");
    /// <summary>
    /// The list page's columns are under "page.column.", while the document's table columns further
    /// down are under "doc.column.". ColumnNumber here and ColumnProduct later share a field prefix
    /// but live in different segments of the table.
    /// </summary>
    public static readonly ResourceKey ColumnNumber = ResourceKey.For("transfers.page.column.number");
    public static readonly ResourceKey ColumnRoute = ResourceKey.For("transfers.page.column.route");
    public static readonly ResourceKey ColumnLines = ResourceKey.For("transfers.page.column.lines");
    public static readonly ResourceKey ColumnStatus = ResourceKey.For("transfers.page.column.status");
    public static readonly ResourceKey ColumnRaised = ResourceKey.For("transfers.page.column.raised");
    public static readonly ResourceKey ColumnOnRoad = ResourceKey.For("transfers.page.column.on-road");
    public static readonly ResourceKey ColumnFinished = ResourceKey.For("transfers.page.column.finished");
    public static readonly ResourceKey ColumnWho = ResourceKey.For("transfers.page.column.who");
    /// <summary>
    /// There is one key per status under "transfers.status.", seven in all. A status added
    /// elsewhere needs its own key here to have a display string.
    /// </summary>
    public static readonly ResourceKey StatusDraft = ResourceKey.For("transfers.status.draft");
    public static readonly ResourceKey StatusRequested = ResourceKey.For("transfers.status.requested");
    public static readonly ResourceKey StatusApproved = ResourceKey.For("transfers.status.approved");
    public static readonly ResourceKey StatusInTransit = ResourceKey.For("transfers.status.in-transit");
    public static readonly ResourceKey StatusReceived = ResourceKey.For("transfers.status.received");
    public static readonly ResourceKey StatusPartial = ResourceKey.For("transfers.status.partial");
    public static readonly ResourceKey StatusCancelled = ResourceKey.For("transfers.status.cancelled");
    /// <summary>
    /// SentToday and DaysOnRoad are two separate wordings for time on the road. The same day and
    /// later days do not share one string.
    /// </summary>
    public static readonly ResourceKey SentToday = ResourceKey.For("transfers.page.sent-today");
    public static readonly ResourceKey DaysOnRoad = ResourceKey.For("transfers.page.days-on-road");
    public static readonly ResourceKey FinishedReceived = ResourceKey.For("transfers.page.finished.received");
    public static readonly ResourceKey FinishedCancelled = ResourceKey.For("transfers.page.finished.cancelled");
    /// <summary>
    /// There are five "page.who." keys, one each for who asked, approved, sent, received and
    /// cancelled.
    /// </summary>
    public static readonly ResourceKey WhoAsked = ResourceKey.For("transfers.page.who.asked");
    public static readonly ResourceKey WhoApproved = ResourceKey.For("transfers.page.who.approved");
    public static readonly ResourceKey WhoSent = ResourceKey.For("transfers.page.who.sent");
    public static readonly ResourceKey WhoReceived = ResourceKey.For("transfers.page.who.received");
    public static readonly ResourceKey WhoCancelled = ResourceKey.For("transfers.page.who.cancelled");
    public static readonly ResourceKey EmptyToSend = ResourceKey.For("transfers.page.empty.to-send");
    public static readonly ResourceKey EmptyOnTheRoad = ResourceKey.For("transfers.page.empty.on-the-road");
    public static readonly ResourceKey EmptyDone = ResourceKey.For("transfers.page.empty.done");
    public static readonly ResourceKey EmptySearch = ResourceKey.For("transfers.page.empty.search");
    /// <summary>
    /// OneLocation and First each come as a heading-and-text pair under "page.one-location." and
    /// "page.first.". Both halves need a translation.
    /// </summary>
    public static readonly ResourceKey OneLocationHeading = ResourceKey.For("transfers.page.one-location.heading");
    public static readonly ResourceKey OneLocationText = ResourceKey.For("transfers.page.one-location.text");
    public static readonly ResourceKey FirstHeading = ResourceKey.For("transfers.page.first.heading");
    public static readonly ResourceKey FirstText = ResourceKey.For("transfers.page.first.text");
    /// <summary>
    /// This starts the "transfers.doc." segment for a single transfer's document. This Back is
    /// filed as "transfers.doc.back" and shares only its field name with the Back in
    /// TelephoneStringKeys, whose string is different.
    /// </summary>
    public static readonly ResourceKey Back = ResourceKey.For("transfers.doc.back");
    public static readonly ResourceKey NewTitle = ResourceKey.For("transfers.doc.new-title");
    public static readonly ResourceKey NewAside = ResourceKey.For("transfers.doc.new-aside");
    public static readonly ResourceKey DetailsHeading = ResourceKey.For("transfers.doc.details");
    public static readonly ResourceKey FromHint = ResourceKey.For("transfers.doc.from-hint");
    public static readonly ResourceKey ToHint = ResourceKey.For("transfers.doc.to-hint");
    public static readonly ResourceKey Note = ResourceKey.For("transfers.doc.note");
    /// <summary>
    /// The "doc.fact." keys label the document's facts. The cancelled fact has two keys: when it
    /// happened, and the reason given ("cancelled-why").
    /// </summary>
    public static readonly ResourceKey FactStatus = ResourceKey.For("transfers.doc.fact.status");
    public static readonly ResourceKey FactRequestedBy = ResourceKey.For("transfers.doc.fact.requested-by");
    public static readonly ResourceKey FactApprovedBy = ResourceKey.For("transfers.doc.fact.approved-by");
    public static readonly ResourceKey FactSent = ResourceKey.For("transfers.doc.fact.sent");
    public static readonly ResourceKey FactSentBy = ResourceKey.For("transfers.doc.fact.sent-by");
    public static readonly ResourceKey FactReceived = ResourceKey.For("transfers.doc.fact.received");
    public static readonly ResourceKey FactReceivedBy = ResourceKey.For("transfers.doc.fact.received-by");
    public static readonly ResourceKey FactCancelled = ResourceKey.For("transfers.doc.fact.cancelled");
    public static readonly ResourceKey FactCancelledWhy = ResourceKey.For("transfers.doc.fact.cancelled-why");
    public static readonly ResourceKey LinesHeading = ResourceKey.For("transfers.doc.lines");
    public static readonly ResourceKey ArrivedHeading = ResourceKey.For("transfers.doc.lines-arrived");
    public static readonly ResourceKey SentHeading = ResourceKey.For("transfers.doc.lines-sent");
    public static readonly ResourceKey ColumnProduct = ResourceKey.For("transfers.doc.column.product");
    public static readonly ResourceKey ColumnBatch = ResourceKey.For("transfers.doc.column.batch");
    public static readonly ResourceKey ColumnQuantity = ResourceKey.For("transfers.doc.column.quantity");
    public static readonly ResourceKey ColumnLeft = ResourceKey.For("transfers.doc.column.left");
    /// <summary>
    /// These two refusals are declared among the document's column keys, but their strings sit in
    /// the "transfers.refused." segment like the other refusals.
    /// </summary>
    public static readonly ResourceKey RefusedAlreadyAdded = ResourceKey.For("transfers.refused.already-added");
    public static readonly ResourceKey RefusedNotInStock = ResourceKey.For("transfers.refused.not-in-stock");
    public static readonly ResourceKey ColumnSent = ResourceKey.For("transfers.doc.column.sent");
    public static readonly ResourceKey ColumnArrived = ResourceKey.For("transfers.doc.column.arrived");
    public static readonly ResourceKey ColumnMissing = ResourceKey.For("transfers.doc.column.missing");
    public static readonly ResourceKey ColumnValue = ResourceKey.For("transfers.doc.column.value");
    public static readonly ResourceKey ProductPlaceholder = ResourceKey.For("transfers.doc.product-placeholder");
    public static readonly ResourceKey ProductLabel = ResourceKey.For("transfers.doc.product-label");
    public static readonly ResourceKey ProductNoMatch = ResourceKey.For("transfers.doc.product-no-match");
    public static readonly ResourceKey QuantityLabel = ResourceKey.For("transfers.doc.quantity-label");
    public static readonly ResourceKey EntryUnitLabel = ResourceKey.For("transfers.doc.unit-label");
    public static readonly ResourceKey LineUnitName = ResourceKey.For("transfers.doc.unit-name");
    /// <summary>
    /// PackEquals is a document key of its own, separate from EntryUnitLabel and LineUnitName, so
    /// pack wording can be translated apart from unit labels.
    /// </summary>
    public static readonly ResourceKey PackEquals = ResourceKey.For("transfers.doc.pack-equals");
    public static readonly ResourceKey AddLine = ResourceKey.For("transfers.doc.add-line");
    public static readonly ResourceKey RemoveLine = ResourceKey.For("transfers.doc.remove-line");
    public static readonly ResourceKey LinesEmpty = ResourceKey.For("transfers.doc.lines-empty");
    /// <summary>
    /// A batch option has three wordings: the full option, one without a number and one without an
    /// expiry. BatchNone and BatchFixedHint are separate again. Each variant must be present for
    /// the locale to be covered.
    /// </summary>
    public static readonly ResourceKey BatchOption = ResourceKey.For("transfers.doc.batch.option");
    public static readonly ResourceKey BatchOptionNoNumber = ResourceKey.For("transfers.doc.batch.option-no-number");
    public static readonly ResourceKey BatchOptionNoExpiry = ResourceKey.For("transfers.doc.batch.option-no-expiry");
    public static readonly ResourceKey BatchNone = ResourceKey.For("transfers.doc.batch.none");
    public static readonly ResourceKey BatchFixedHint = ResourceKey.For("transfers.doc.batch.fixed-hint");
    public static readonly ResourceKey SummaryLines = ResourceKey.For("transfers.doc.summary.lines");
    public static readonly ResourceKey SummaryValue = ResourceKey.For("transfers.doc.summary.value");
    public static readonly ResourceKey MovesAtCost = ResourceKey.For("transfers.doc.summary.moves-at-cost");
    public static readonly ResourceKey AskForStock = ResourceKey.For("transfers.doc.ask");
    public static readonly ResourceKey SaveDraft = ResourceKey.For("transfers.doc.save-draft");
    public static readonly ResourceKey SendNow = ResourceKey.For("transfers.doc.send-now");
    public static readonly ResourceKey SaveChanges = ResourceKey.For("transfers.doc.save-changes");
    /// <summary>
    /// CancelTransfer is filed as "doc.cancel", while Cancel below is "doc.cancel-edit". The field
    /// names alone do not tell them apart, so check the string before reusing either one.
    /// </summary>
    public static readonly ResourceKey CancelTransfer = ResourceKey.For("transfers.doc.cancel");
    public static readonly ResourceKey Dispatch = ResourceKey.For("transfers.doc.dispatch");
    public static readonly ResourceKey BeginReceive = ResourceKey.For("transfers.doc.begin-receive");
    public static readonly ResourceKey Receive = ResourceKey.For("transfers.doc.receive");
    public static readonly ResourceKey SaveNote = ResourceKey.For("transfers.doc.save-note");
    public static readonly ResourceKey NoteFormatName = ResourceKey.For("transfers.doc.note-format");
    public static readonly ResourceKey Cancel = ResourceKey.For("transfers.doc.cancel-edit");
    /// <summary>
    /// The confirmation messages are under "doc.notice.". Receiving has three variants: full, some
    /// left, and some written off. Saving the note has three outcomes: saved, not saved, and
    /// unrepresentable.
    /// </summary>
    public static readonly ResourceKey Saved = ResourceKey.For("transfers.doc.notice.saved");
    public static readonly ResourceKey Requested = ResourceKey.For("transfers.doc.notice.requested");
    public static readonly ResourceKey Amended = ResourceKey.For("transfers.doc.notice.amended");
    public static readonly ResourceKey Approved = ResourceKey.For("transfers.doc.notice.approved");
    public static readonly ResourceKey Dispatched = ResourceKey.For("transfers.doc.notice.dispatched");
    public static readonly ResourceKey ReceivedFull = ResourceKey.For("transfers.doc.notice.received");
    public static readonly ResourceKey ReceivedLeft = ResourceKey.For("transfers.doc.notice.received-left");
    public static readonly ResourceKey ReceivedWrittenOff = ResourceKey.For("transfers.doc.notice.received-written-off");
    public static readonly ResourceKey CancelledNotice = ResourceKey.For("transfers.doc.notice.cancelled");
    public static readonly ResourceKey NoteSaved = ResourceKey.For("transfers.doc.notice.note-saved");
    public static readonly ResourceKey NoteNotSaved = ResourceKey.For("transfers.doc.notice.note-not-saved");
    public static readonly ResourceKey NoteUnrepresentable = ResourceKey.For("transfers.doc.notice.note-unrepresentable");
    public static readonly ResourceKey RefusedNotPending = ResourceKey.For("transfers.refused.not-pending");
    public static readonly ResourceKey RefusedNoCancelReason = ResourceKey.For("transfers.refused.no-cancel-reason");
    public static readonly ResourceKey RefusedRaced = ResourceKey.For("transfers.refused.raced");
    public static readonly ResourceKey RefusedBatch = ResourceKey.For("transfers.refused.batch");
    public static readonly ResourceKey RefusedSelfApproval = ResourceKey.For("transfers.refused.self-approval");
    /// <summary>
    /// EntryUnits and EntryUnitsNone form a separate "transfers.entry." segment, apart from the
    /// document's unit labels.
    /// </summary>
    public static readonly ResourceKey EntryUnits = ResourceKey.For("transfers.entry.units");
    public static readonly ResourceKey EntryUnitsNone = ResourceKey.For("transfers.entry.units-none");
    public static readonly ResourceKey RefusedStockShort = ResourceKey.For("transfers.refused.stock-short");
    public static readonly ResourceKey RefusedBatchShort = ResourceKey.For("transfers.refused.batch-short");
    public static readonly ResourceKey RefusedSerialUnits = ResourceKey.For("transfers.refused.serial-units");
    public static readonly ResourceKey RefusedDeviceVariantMoved = ResourceKey.For("transfers.refused.device-variant-moved");
    public static readonly ResourceKey RefusedPickProduct = ResourceKey.For("transfers.refused.pick-product");
    /// <summary>
    /// This refusal is the only key under "transfers.approval.", not "transfers.refused.". A search
    /// of the refused segment will not find it.
    /// </summary>
    public static readonly ResourceKey RefusedLead = ResourceKey.For("transfers.approval.refused-lead");
    /// <summary>
    /// The "transfers.receive." keys cover a shortfall on receipt. Leaving it and writing it off
    /// each have a heading key and a per-line key. ReasonLabel is followed by five reason keys,
    /// then the note label and a confirmation that the reason was recorded.
    /// </summary>
    public static readonly ResourceKey ShortfallHeading = ResourceKey.For("transfers.receive.shortfall");
    public static readonly ResourceKey ShortfallLeave = ResourceKey.For("transfers.receive.leave");
    public static readonly ResourceKey ShortfallLeaveLine = ResourceKey.For("transfers.receive.leave-line");
    public static readonly ResourceKey ShortfallWriteOff = ResourceKey.For("transfers.receive.write-off");
    public static readonly ResourceKey ShortfallWriteOffLine = ResourceKey.For("transfers.receive.write-off-line");
    public static readonly ResourceKey ReasonLabel = ResourceKey.For("transfers.receive.reason");
    public static readonly ResourceKey ReasonDamaged = ResourceKey.For("transfers.receive.reason.damaged");
    public static readonly ResourceKey ReasonLost = ResourceKey.For("transfers.receive.reason.lost");
    public static readonly ResourceKey ReasonStolen = ResourceKey.For("transfers.receive.reason.stolen");
    public static readonly ResourceKey ReasonShortLoaded = ResourceKey.For("transfers.receive.reason.short-loaded");
    public static readonly ResourceKey ReasonOther = ResourceKey.For("transfers.receive.reason.other");
    public static readonly ResourceKey ReasonNoteLabel = ResourceKey.For("transfers.receive.note");
    public static readonly ResourceKey ReasonRecorded = ResourceKey.For("transfers.receive.recorded");
    /// <summary>
    /// The "transfers.cancel." keys come in groups: a reason title and hint with Next and Back,
    /// then a confirm title and text with Keep and Confirm. CancelBack and CancelConfirm are
    /// distinct from the document's Cancel and CancelTransfer keys.
    /// </summary>
    public static readonly ResourceKey CancelReasonTitle = ResourceKey.For("transfers.cancel.reason-title");
    public static readonly ResourceKey CancelReasonHint = ResourceKey.For("transfers.cancel.reason-hint");
    public static readonly ResourceKey CancelNext = ResourceKey.For("transfers.cancel.next");
    public static readonly ResourceKey CancelBack = ResourceKey.For("transfers.cancel.back");
    public static readonly ResourceKey CancelConfirmTitle = ResourceKey.For("transfers.cancel.confirm-title");
    public static readonly ResourceKey CancelConfirmText = ResourceKey.For("transfers.cancel.confirm-text");
    public static readonly ResourceKey CancelKeep = ResourceKey.For("transfers.cancel.keep");
    public static readonly ResourceKey CancelConfirm = ResourceKey.For("transfers.cancel.confirm");
}
