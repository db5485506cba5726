/*
 * Holds the resource keys for the texts of the stock count screens. These cover the list of counts
 * with its filter chips and columns, the sheet that opens a new count, the scanning view, review
 * and apply, the approver's outcomes, cancelling, and export and import. Each key is a static
 * read-only ResourceKey built once from an id under counts. Field names and ids do not always
 * match, as with FileName for counts.file.name or ApproverNotEntitled for counts.refused.approver,
 * so search by the id string when tracing a text.
 */
using TalroVia.Presentation.Localisation;

namespace TalroVia.Presentation.Localisation;
public static class StockCountStringKeys
{
	public static readonly ResourceKey NewCount = ResourceKey.For("counts.new");
	/// <summary>
	/// ChipsName uses counts.chips.name, while the chips themselves sit under counts.chip; the two
	/// prefixes differ by one letter and are distinct ids.
	/// </summary>
	public static readonly ResourceKey ChipsName = ResourceKey.For("counts.chips.name");
	public static readonly ResourceKey ChipAll = ResourceKey.For("counts.chip.all");
	/// <summary>
	/// The chips name four states (counting, review, applied and cancelled), while the Status keys
	/// below name five (counting, counted, reviewed, applied and cancelled), so chips and statuses
	/// are not one to one.
	/// </summary>
	public static readonly ResourceKey ChipCounting = ResourceKey.For("counts.chip.counting");
	public static readonly ResourceKey ChipReview = ResourceKey.For("counts.chip.review");
	public static readonly ResourceKey ChipApplied = ResourceKey.For("counts.chip.applied");
	public static readonly ResourceKey ChipCancelled = ResourceKey.For("counts.chip.cancelled");
	public static readonly ResourceKey ChipEmpty = ResourceKey.For("counts.chip.empty");
	public static readonly ResourceKey AccuracyLink = ResourceKey.For("counts.accuracy.link");
	/// <summary>
	/// ColumnCount, ColumnStatus and ColumnOpened share counts.column, but FileName and FileKind
	/// between them use counts.file.
	/// </summary>
	public static readonly ResourceKey ColumnCount = ResourceKey.For("counts.column.count");
	public static readonly ResourceKey ColumnStatus = ResourceKey.For("counts.column.status");
	public static readonly ResourceKey FileName = ResourceKey.For("counts.file.name");
	public static readonly ResourceKey FileKind = ResourceKey.For("counts.file.kind");
	public static readonly ResourceKey ColumnOpened = ResourceKey.For("counts.column.opened");
	/// <summary>
	/// EmptyHeading and EmptyBody use counts.empty, a different id from ChipEmpty's
	/// counts.chip.empty.
	/// </summary>
	public static readonly ResourceKey EmptyHeading = ResourceKey.For("counts.empty.heading");
	public static readonly ResourceKey EmptyBody = ResourceKey.For("counts.empty.body");
	/// <summary>
	/// The five Status keys share counts.status, apart from the chip ids.
	/// </summary>
	public static readonly ResourceKey StatusCounting = ResourceKey.For("counts.status.counting");
	public static readonly ResourceKey StatusCounted = ResourceKey.For("counts.status.counted");
	public static readonly ResourceKey StatusReviewed = ResourceKey.For("counts.status.reviewed");
	public static readonly ResourceKey StatusApplied = ResourceKey.For("counts.status.applied");
	public static readonly ResourceKey StatusCancelled = ResourceKey.For("counts.status.cancelled");
	/// <summary>
	/// The new-count sheet's title, subtitle, name and scope labels sit under counts.new, while the
	/// scope choices sit under counts.scope.
	/// </summary>
	public static readonly ResourceKey NewTitle = ResourceKey.For("counts.new.title");
	public static readonly ResourceKey NewSubtitle = ResourceKey.For("counts.new.subtitle");
	public static readonly ResourceKey NameLabel = ResourceKey.For("counts.new.name");
	public static readonly ResourceKey ScopeLabel = ResourceKey.For("counts.new.scope");
	/// <summary>
	/// Only ScopeLocation and ScopeFull have a .line companion key; ScopeCategory, ScopeBrand and
	/// ScopeSupplier have none.
	/// </summary>
	public static readonly ResourceKey ScopeLocation = ResourceKey.For("counts.scope.location");
	public static readonly ResourceKey ScopeLocationLine = ResourceKey.For("counts.scope.location.line");
	public static readonly ResourceKey ScopeFull = ResourceKey.For("counts.scope.full");
	public static readonly ResourceKey ScopeFullLine = ResourceKey.For("counts.scope.full.line");
	public static readonly ResourceKey ScopeCategory = ResourceKey.For("counts.scope.category");
	public static readonly ResourceKey ScopeBrand = ResourceKey.For("counts.scope.brand");
	public static readonly ResourceKey ScopeSupplier = ResourceKey.For("counts.scope.supplier");
	public static readonly ResourceKey LocationLabel = ResourceKey.For("counts.new.location");
	/// <summary>
	/// The blind option's two states are two separate keys, blind-on and blind-off.
	/// </summary>
	public static readonly ResourceKey BlindOn = ResourceKey.For("counts.new.blind-on");
	public static readonly ResourceKey BlindOff = ResourceKey.For("counts.new.blind-off");
	public static readonly ResourceKey IncludeZeroStock = ResourceKey.For("counts.new.include-zero-stock");
	/// <summary>
	/// ChooseSubject sits under counts.new, while the picker's own placeholder, search, no-matches
	/// and clear texts sit under counts.subject.
	/// </summary>
	public static readonly ResourceKey ChooseSubject = ResourceKey.For("counts.new.choose-subject");
	public static readonly ResourceKey SubjectPlaceholder = ResourceKey.For("counts.subject.placeholder");
	public static readonly ResourceKey SubjectSearch = ResourceKey.For("counts.subject.search");
	public static readonly ResourceKey SubjectNoMatches = ResourceKey.For("counts.subject.no-matches");
	public static readonly ResourceKey SubjectClear = ResourceKey.For("counts.subject.clear");
	/// <summary>
	/// The three any-value filter texts and NarrowedTo share counts.filter.
	/// </summary>
	public static readonly ResourceKey AnyCategory = ResourceKey.For("counts.filter.any-category");
	public static readonly ResourceKey AnyBrand = ResourceKey.For("counts.filter.any-brand");
	public static readonly ResourceKey AnySupplier = ResourceKey.For("counts.filter.any-supplier");
	public static readonly ResourceKey NarrowedTo = ResourceKey.For("counts.filter.narrowed");
	/// <summary>
	/// FindModeLabel heads the two find choices, code and name; the three FindByName keys share
	/// counts.find.name.
	/// </summary>
	public static readonly ResourceKey FindModeLabel = ResourceKey.For("counts.find.mode");
	public static readonly ResourceKey FindModeCode = ResourceKey.For("counts.find.mode.code");
	public static readonly ResourceKey FindModeName = ResourceKey.For("counts.find.mode.name");
	public static readonly ResourceKey FindByNameLabel = ResourceKey.For("counts.find.name.label");
	public static readonly ResourceKey FindByNamePlaceholder = ResourceKey.For("counts.find.name.placeholder");
	public static readonly ResourceKey FindByNameClear = ResourceKey.For("counts.find.name.clear");
	/// <summary>
	/// Start belongs to counts.new, while Close is the top-level counts.close.
	/// </summary>
	public static readonly ResourceKey Start = ResourceKey.For("counts.new.start");
	public static readonly ResourceKey Close = ResourceKey.For("counts.close");
	// Reusable keyboard-hint labels, so the caption reads a resource instead of
	// carrying the key name and follows the operator's language.
	public static readonly ResourceKey KeyEscape = ResourceKey.For("counts.key.escape");
	public static readonly ResourceKey KeyEnter = ResourceKey.For("counts.key.enter");
	/// <summary>The words of the button that records the scanned code.</summary>
	public static readonly ResourceKey Record = ResourceKey.For("counts.scan.record");
	/// <summary>
	/// Twelve keys live under counts.refused, spread over this file: nothing-in-scope, no-series,
	/// unknown-product, unreadable, not-open, unknown-count, no-differences, approver, adjustment,
	/// permission, not-coordinator and locked. Search that prefix to find every refusal.
	/// </summary>
	public static readonly ResourceKey NothingInScope = ResourceKey.For("counts.refused.nothing-in-scope");
	public static readonly ResourceKey NoSeries = ResourceKey.For("counts.refused.no-series");
	public static readonly ResourceKey UnknownProduct = ResourceKey.For("counts.refused.unknown-product");
	/// <summary>
	/// Opened, Back and Aside are top-level ids directly under counts.
	/// </summary>
	public static readonly ResourceKey Opened = ResourceKey.For("counts.opened");
	public static readonly ResourceKey Back = ResourceKey.For("counts.back");
	public static readonly ResourceKey Aside = ResourceKey.For("counts.aside");
	public static readonly ResourceKey CountedOfTotal = ResourceKey.For("counts.counted-of-total");
	public static readonly ResourceKey ScanLabel = ResourceKey.For("counts.scan.label");
	public static readonly ResourceKey ScanPlaceholder = ResourceKey.For("counts.scan.placeholder");
	public static readonly ResourceKey QuantityLabel = ResourceKey.For("counts.quantity.label");
	public static readonly ResourceKey QuantityPlaceholder = ResourceKey.For("counts.quantity.placeholder");
	/// <summary>
	/// ModeAdds and ModeReplaces are the two choices under ModeLabel, all under counts.mode.
	/// </summary>
	public static readonly ResourceKey ModeLabel = ResourceKey.For("counts.mode.label");
	public static readonly ResourceKey ModeAdds = ResourceKey.For("counts.mode.adds");
	public static readonly ResourceKey ModeReplaces = ResourceKey.For("counts.mode.replaces");
	public static readonly ResourceKey Finish = ResourceKey.For("counts.finish");
	public static readonly ResourceKey Export = ResourceKey.For("counts.export");
	public static readonly ResourceKey Import = ResourceKey.For("counts.import");
	public static readonly ResourceKey CancelCount = ResourceKey.For("counts.cancel-count");
	/// <summary>
	/// The counted table's eight columns share counts.column with the list's columns above, so that
	/// prefix covers both tables.
	/// </summary>
	public static readonly ResourceKey CountedHeading = ResourceKey.For("counts.counted.heading");
	public static readonly ResourceKey ColumnProduct = ResourceKey.For("counts.column.product");
	public static readonly ResourceKey ColumnExpected = ResourceKey.For("counts.column.expected");
	public static readonly ResourceKey ColumnCounted = ResourceKey.For("counts.column.counted");
	public static readonly ResourceKey ColumnSoldSince = ResourceKey.For("counts.column.sold-since");
	public static readonly ResourceKey ColumnDifference = ResourceKey.For("counts.column.difference");
	public static readonly ResourceKey ColumnPercent = ResourceKey.For("counts.column.percent");
	public static readonly ResourceKey ColumnUnexplained = ResourceKey.For("counts.column.unexplained");
	public static readonly ResourceKey ColumnValue = ResourceKey.For("counts.column.value");
	/// <summary>
	/// CountingFeedBlind and CountingFeed are separate keys, and CountingFeedPacks further down is
	/// a third under counts.counting.
	/// </summary>
	public static readonly ResourceKey CountingFeedBlind = ResourceKey.For("counts.counting.feed-blind");
	public static readonly ResourceKey CountingFeed = ResourceKey.For("counts.counting.feed");
	/// <summary>
	/// The four hint keys (record, mode, finish and back) share counts.hint.
	/// </summary>
	public static readonly ResourceKey HintRecord = ResourceKey.For("counts.hint.record");
	public static readonly ResourceKey HintMode = ResourceKey.For("counts.hint.mode");
	public static readonly ResourceKey HintFinish = ResourceKey.For("counts.hint.finish");
	public static readonly ResourceKey HintBack = ResourceKey.For("counts.hint.back");
	public static readonly ResourceKey NotCounted = ResourceKey.For("counts.not-counted");
	public static readonly ResourceKey EntryName = ResourceKey.For("counts.entry.name");
	public static readonly ResourceKey JustCounted = ResourceKey.For("counts.just-counted");
	public static readonly ResourceKey NoBatch = ResourceKey.For("counts.no-batch");
	public static readonly ResourceKey Unreadable = ResourceKey.For("counts.refused.unreadable");
	public static readonly ResourceKey NotOpen = ResourceKey.For("counts.refused.not-open");
	public static readonly ResourceKey UnknownCount = ResourceKey.For("counts.refused.unknown-count");
	/// <summary>
	/// These scan outcomes sit under counts.scan, apart from the counts.refused keys.
	/// </summary>
	public static readonly ResourceKey ScanUnresolved = ResourceKey.For("counts.scan.unresolved");
	public static readonly ResourceKey ScanOutOfScope = ResourceKey.For("counts.scan.out-of-scope");
	public static readonly ResourceKey ScanUnavailable = ResourceKey.For("counts.scan.unavailable");
	/// <summary>
	/// PackTotal and PackBoxName sit under counts.pack, while the three scan messages about packs
	/// use counts.scan.pack- ids.
	/// </summary>
	public static readonly ResourceKey PackTotal = ResourceKey.For("counts.pack.total");
	public static readonly ResourceKey PackBoxName = ResourceKey.For("counts.pack.box-name");
	public static readonly ResourceKey ScanPackLead = ResourceKey.For("counts.scan.pack-lead");
	public static readonly ResourceKey ScanPackAdded = ResourceKey.For("counts.scan.pack-added");
	public static readonly ResourceKey ScanPackArchived = ResourceKey.For("counts.scan.pack-archived");
	public static readonly ResourceKey CountingFeedPacks = ResourceKey.For("counts.counting.feed-packs");
	/// <summary>
	/// The batch sheet has three keys: title, lead and confirm.
	/// </summary>
	public static readonly ResourceKey BatchTitle = ResourceKey.For("counts.batch.title");
	public static readonly ResourceKey BatchLead = ResourceKey.For("counts.batch.lead");
	public static readonly ResourceKey BatchConfirm = ResourceKey.For("counts.batch.confirm");
	/// <summary>
	/// Finished is counts.finished, a separate id from FinishedHeading and FinishedText under
	/// counts.finished.
	/// </summary>
	public static readonly ResourceKey Finished = ResourceKey.For("counts.finished");
	public static readonly ResourceKey Recount = ResourceKey.For("counts.recount");
	public static readonly ResourceKey Apply = ResourceKey.For("counts.apply");
	public static readonly ResourceKey ReviewLead = ResourceKey.For("counts.review.lead");
	// The reconciled row's own sentence, rather than a report's line format.
	public static readonly ResourceKey ReviewText = ResourceKey.For("counts.review.text");
	public static readonly ResourceKey DifferencesHeading = ResourceKey.For("counts.differences.heading");
	public static readonly ResourceKey ReviewFeed = ResourceKey.For("counts.review.feed");
	public static readonly ResourceKey RecordFeed = ResourceKey.For("counts.record.feed");
	public static readonly ResourceKey MatchedHeading = ResourceKey.For("counts.matched.heading");
	public static readonly ResourceKey MatchedText = ResourceKey.For("counts.matched.text");
	public static readonly ResourceKey FinishedHeading = ResourceKey.For("counts.finished.heading");
	public static readonly ResourceKey FinishedText = ResourceKey.For("counts.finished.text");
	/// <summary>
	/// FactNet and FactUncounted each have an -applied twin, FactNetApplied and
	/// FactUncountedApplied; counted, differ and sold have none.
	/// </summary>
	public static readonly ResourceKey FactCounted = ResourceKey.For("counts.fact.counted");
	public static readonly ResourceKey FactDiffer = ResourceKey.For("counts.fact.differ");
	public static readonly ResourceKey FactSold = ResourceKey.For("counts.fact.sold");
	public static readonly ResourceKey FactNet = ResourceKey.For("counts.fact.net");
	public static readonly ResourceKey FactNetApplied = ResourceKey.For("counts.fact.net-applied");
	public static readonly ResourceKey FactUncounted = ResourceKey.For("counts.fact.uncounted");
	public static readonly ResourceKey FactUncountedApplied = ResourceKey.For("counts.fact.uncounted-applied");
	/// <summary>
	/// The two outcomes for uncounted items are separate keys under counts.uncounted, apart from
	/// the apply sheet's counts.apply.leave and counts.apply.zero.
	/// </summary>
	public static readonly ResourceKey UncountedWereLeft = ResourceKey.For("counts.uncounted.were-left");
	public static readonly ResourceKey UncountedWereZeroed = ResourceKey.For("counts.uncounted.were-zeroed");
	public static readonly ResourceKey Increase = ResourceKey.For("counts.increase");
	public static readonly ResourceKey Decrease = ResourceKey.For("counts.decrease");
	/// <summary>
	/// PercentNone and None are two separate ids.
	/// </summary>
	public static readonly ResourceKey PercentNone = ResourceKey.For("counts.percent.none");
	public static readonly ResourceKey None = ResourceKey.For("counts.none");
	/// <summary>
	/// ListSeparator is a resource too, so the text that joins listed items can differ by language.
	/// </summary>
	public static readonly ResourceKey ListSeparator = ResourceKey.For("counts.list-separator");
	public static readonly ResourceKey RecountOpened = ResourceKey.For("counts.recount-opened");
	public static readonly ResourceKey NoDifferences = ResourceKey.For("counts.refused.no-differences");
	/// <summary>
	/// ApplySentence and ZeroLine each have a -no-cost twin, while LeaveLine has none.
	/// </summary>
	public static readonly ResourceKey ApplyTitle = ResourceKey.For("counts.apply.title");
	public static readonly ResourceKey ApplySentence = ResourceKey.For("counts.apply.sentence");
	public static readonly ResourceKey ApplySentenceNoCost = ResourceKey.For("counts.apply.sentence-no-cost");
	/// <summary>
	/// UncountedHeading uses counts.apply.uncounted, not the counts.uncounted prefix above.
	/// </summary>
	public static readonly ResourceKey UncountedHeading = ResourceKey.For("counts.apply.uncounted");
	public static readonly ResourceKey LeaveTitle = ResourceKey.For("counts.apply.leave");
	public static readonly ResourceKey LeaveLine = ResourceKey.For("counts.apply.leave.line");
	public static readonly ResourceKey ZeroTitle = ResourceKey.For("counts.apply.zero");
	public static readonly ResourceKey ZeroLine = ResourceKey.For("counts.apply.zero.line");
	public static readonly ResourceKey ZeroLineNoCost = ResourceKey.For("counts.apply.zero.line-no-cost");
	public static readonly ResourceKey ApplyNote = ResourceKey.For("counts.apply.note");
	public static readonly ResourceKey ApplyConfirm = ResourceKey.For("counts.apply.confirm");
	/// <summary>
	/// NotYet is counts.apply.not-yet on the apply sheet, while Applied is the top-level
	/// counts.applied.
	/// </summary>
	public static readonly ResourceKey NotYet = ResourceKey.For("counts.apply.not-yet");
	public static readonly ResourceKey Applied = ResourceKey.For("counts.applied");
	public static readonly ResourceKey ApproverNotEntitled = ResourceKey.For("counts.refused.approver");
	public static readonly ResourceKey RefusedByAdjustment = ResourceKey.For("counts.refused.adjustment");
	/// <summary>
	/// Eight keys share counts.inner: no-series, batch-short, batch, moved, serial,
	/// unknown-product, approval and other.
	/// </summary>
	public static readonly ResourceKey InnerNoSeries = ResourceKey.For("counts.inner.no-series");
	public static readonly ResourceKey InnerBatchShort = ResourceKey.For("counts.inner.batch-short");
	public static readonly ResourceKey InnerBatch = ResourceKey.For("counts.inner.batch");
	public static readonly ResourceKey InnerMoved = ResourceKey.For("counts.inner.moved");
	public static readonly ResourceKey InnerSerial = ResourceKey.For("counts.inner.serial");
	public static readonly ResourceKey InnerUnknownProduct = ResourceKey.For("counts.inner.unknown-product");
	public static readonly ResourceKey InnerApproval = ResourceKey.For("counts.inner.approval");
	public static readonly ResourceKey InnerOther = ResourceKey.For("counts.inner.other");
	/// <summary>
	/// Six approval outcomes share counts.approval: cancelled, denied, lacks-permission, limit,
	/// self and unavailable.
	/// </summary>
	public static readonly ResourceKey ApprovalCancelled = ResourceKey.For("counts.approval.cancelled");
	public static readonly ResourceKey ApprovalDenied = ResourceKey.For("counts.approval.denied");
	public static readonly ResourceKey ApprovalLacksPermission = ResourceKey.For("counts.approval.lacks-permission");
	public static readonly ResourceKey ApprovalLimitTooLow = ResourceKey.For("counts.approval.limit");
	public static readonly ResourceKey ApprovalSelf = ResourceKey.For("counts.approval.self");
	public static readonly ResourceKey ApprovalUnavailable = ResourceKey.For("counts.approval.unavailable");
	// The difference the approver authorises belongs on the sheet, not in the
	// board's strip.
	public static readonly ResourceKey ApprovalDifference = ResourceKey.For("counts.approval.difference");
	/// <summary>
	/// ApprovalDifferenceHidden is a separate key beside ApprovalDifference.
	/// </summary>
	public static readonly ResourceKey ApprovalDifferenceHidden = ResourceKey.For("counts.approval.difference-hidden");
	/// <summary>
	/// The cancel sheet's title, sentence, keep and confirm texts sit under counts.cancel, while
	/// Cancelled is counts.cancelled and the CancelCount button above is counts.cancel-count.
	/// </summary>
	public static readonly ResourceKey CancelTitle = ResourceKey.For("counts.cancel.title");
	public static readonly ResourceKey CancelSentence = ResourceKey.For("counts.cancel.sentence");
	public static readonly ResourceKey Keep = ResourceKey.For("counts.cancel.keep");
	public static readonly ResourceKey ConfirmCancel = ResourceKey.For("counts.cancel.confirm");
	public static readonly ResourceKey Cancelled = ResourceKey.For("counts.cancelled");
	public static readonly ResourceKey OpenAdjustment = ResourceKey.For("counts.open-adjustment");
	public static readonly ResourceKey RefusedPermission = ResourceKey.For("counts.refused.permission");
	public static readonly ResourceKey RefusedNotCoordinator = ResourceKey.For("counts.refused.not-coordinator");
	public static readonly ResourceKey RefusedLocked = ResourceKey.For("counts.refused.locked");
	/// <summary>
	/// Exported and NothingToExport report export results. Imported and the six import problems
	/// (repeated, unknown-code, out-of-scope, bad-quantity, bad-row and unreadable) use
	/// counts.import- with a hyphen. The Import button itself is counts.import.
	/// </summary>
	public static readonly ResourceKey Exported = ResourceKey.For("counts.exported");
	public static readonly ResourceKey NothingToExport = ResourceKey.For("counts.nothing-to-export");
	public static readonly ResourceKey Imported = ResourceKey.For("counts.imported");
	public static readonly ResourceKey ImportRepeated = ResourceKey.For("counts.import-repeated");
	public static readonly ResourceKey ImportUnknownCode = ResourceKey.For("counts.import-unknown-code");
	public static readonly ResourceKey ImportOutOfScope = ResourceKey.For("counts.import-out-of-scope");
	public static readonly ResourceKey ImportBadQuantity = ResourceKey.For("counts.import-bad-quantity");
	public static readonly ResourceKey ImportBadRow = ResourceKey.For("counts.import-bad-row");
	public static readonly ResourceKey ImportUnreadable = ResourceKey.For("counts.import-unreadable");
}
