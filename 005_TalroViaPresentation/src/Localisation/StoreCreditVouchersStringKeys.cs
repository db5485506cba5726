using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Localisation;

/// <summary>
/// Stable keys for the store-credit "Vouchers" page.
/// </summary>
[EditionFeature(Feature.VoucherSales)]
public static class StoreCreditVouchersStringKeys
{
    /// <summary>The search box's greyed placeholder.</summary>
    public static readonly ResourceKey FindPlaceholder = ResourceKey.For("money.vouchers.find.placeholder");

    /// <summary>The search box's accessibility text.</summary>
    public static readonly ResourceKey FindName = ResourceKey.For("money.vouchers.find.name");

    /// <summary>The X that clears the search box.</summary>
    public static readonly ResourceKey FindClear = ResourceKey.For("money.vouchers.find.clear");

    /// <summary>The scan button's label.</summary>
    public static readonly ResourceKey ScanButton = ResourceKey.For("money.vouchers.scan.button");

    /// <summary>A scan that found this shop's voucher.</summary>
    public static readonly ResourceKey ScanFound = ResourceKey.For("money.vouchers.scan.found");

    /// <summary>A scan picked up a QR code that is not a voucher at all.</summary>
    public static readonly ResourceKey ScanNotAVoucher = ResourceKey.For("money.vouchers.scan.not_a_voucher");

    /// <summary>A voucher from another shop.</summary>
    public static readonly ResourceKey ScanOtherShop = ResourceKey.For("money.vouchers.scan.other_shop");

    /// <summary>One that did not pass its check.</summary>
    public static readonly ResourceKey ScanNotVerified = ResourceKey.For("money.vouchers.scan.not_verified");

    /// <summary>A scan that found nothing.</summary>
    public static readonly ResourceKey ScanNotFound = ResourceKey.For("money.vouchers.scan.not_found");

    /// <summary>The Active filter chip.</summary>
    public static readonly ResourceKey ChipActive = ResourceKey.For("money.vouchers.chip.active");

    /// <summary>The Used-up filter chip.</summary>
    public static readonly ResourceKey ChipUsedUp = ResourceKey.For("money.vouchers.chip.used_up");

    /// <summary>The Ended filter chip.</summary>
    public static readonly ResourceKey ChipEnded = ResourceKey.For("money.vouchers.chip.ended");

    /// <summary>The Revoked filter chip.</summary>
    public static readonly ResourceKey ChipRevoked = ResourceKey.For("money.vouchers.chip.revoked");

    /// <summary>The All filter chip.</summary>
    public static readonly ResourceKey ChipAll = ResourceKey.For("money.vouchers.chip.all");

    /// <summary>The filter chips' name.</summary>
    public static readonly ResourceKey ChipsName = ResourceKey.For("money.vouchers.chip.name");

    /// <summary>The "Money held" total's caption.</summary>
    public static readonly ResourceKey TileHoldingLabel = ResourceKey.For("money.vouchers.tile.holding.label");

    /// <summary>The "Money held" total's count line.</summary>
    public static readonly ResourceKey TileHoldingLine = ResourceKey.For("money.vouchers.tile.holding.line");

    /// <summary>The "Given out" total's caption.</summary>
    public static readonly ResourceKey TileIssuedLabel = ResourceKey.For("money.vouchers.tile.issued.label");

    /// <summary>The "Given out" total's count line.</summary>
    public static readonly ResourceKey TileIssuedLine = ResourceKey.For("money.vouchers.tile.issued.line");

    /// <summary>The "Used up" total's caption.</summary>
    public static readonly ResourceKey TileUsedLabel = ResourceKey.For("money.vouchers.tile.used.label");

    /// <summary>The "Used up" total's sub-line.</summary>
    public static readonly ResourceKey TileUsedLine = ResourceKey.For("money.vouchers.tile.used.line");

    /// <summary>The "Ending soon" total's caption.</summary>
    public static readonly ResourceKey TileSoonLabel = ResourceKey.For("money.vouchers.tile.soon.label");

    /// <summary>The "Ending soon" total's count line.</summary>
    public static readonly ResourceKey TileSoonLine = ResourceKey.For("money.vouchers.tile.soon.line");

    /// <summary>The "Ending soon" tile when nothing is ending soon.</summary>
    public static readonly ResourceKey TileSoonNone = ResourceKey.For("money.vouchers.tile.soon.none");

    /// <summary>The list table's flat heading text.</summary>
    public static readonly ResourceKey TableCaption = ResourceKey.For("money.vouchers.table.caption");

    /// <summary>The list table's accessibility text.</summary>
    public static readonly ResourceKey TableName = ResourceKey.For("money.vouchers.table.name");

    /// <summary>The list's "Voucher" column heading.</summary>
    public static readonly ResourceKey ColumnVoucher = ResourceKey.For("money.vouchers.column.voucher");

    /// <summary>The list's "Held by" column heading.</summary>
    public static readonly ResourceKey ColumnHeldBy = ResourceKey.For("money.vouchers.column.held_by");

    /// <summary>The list's "Issued" column heading.</summary>
    public static readonly ResourceKey ColumnIssued = ResourceKey.For("money.vouchers.column.issued");

    /// <summary>The list's "Used" column heading.</summary>
    public static readonly ResourceKey ColumnUsed = ResourceKey.For("money.vouchers.column.used");

    /// <summary>The list's "Left" column heading.</summary>
    public static readonly ResourceKey ColumnLeft = ResourceKey.For("money.vouchers.column.left");

    /// <summary>The list's "Ends" column heading.</summary>
    public static readonly ResourceKey ColumnEnds = ResourceKey.For("money.vouchers.column.ends");

    /// <summary>The list's "Status" column heading.</summary>
    public static readonly ResourceKey ColumnStatus = ResourceKey.For("money.vouchers.column.status");

    /// <summary>A voucher given without a name.</summary>
    public static readonly ResourceKey NoName = ResourceKey.For("money.vouchers.no_name");

    /// <summary>The no-name line's from-the-sale note.</summary>
    public static readonly ResourceKey NoNameLine = ResourceKey.For("money.vouchers.no_name.line");

    /// <summary>A voucher with no expiry date.</summary>
    public static readonly ResourceKey Never = ResourceKey.For("money.vouchers.never");

    /// <summary>NOT USED YET.</summary>
    public static readonly ResourceKey PillNotUsed = ResourceKey.For("money.vouchers.pill.not_used");

    /// <summary>PART USED.</summary>
    public static readonly ResourceKey PillPartUsed = ResourceKey.For("money.vouchers.pill.part_used");

    /// <summary>ENDS SOON.</summary>
    public static readonly ResourceKey PillEndsSoon = ResourceKey.For("money.vouchers.pill.ends_soon");

    /// <summary>USED UP.</summary>
    public static readonly ResourceKey PillUsedUp = ResourceKey.For("money.vouchers.pill.used_up");

    /// <summary>OVER-SPENT.</summary>
    public static readonly ResourceKey PillOverSpent = ResourceKey.For("money.vouchers.pill.over_spent");

    /// <summary>ENDED.</summary>
    public static readonly ResourceKey PillEnded = ResourceKey.For("money.vouchers.pill.ended");

    /// <summary>REVOKED.</summary>
    public static readonly ResourceKey PillRevoked = ResourceKey.For("money.vouchers.pill.revoked");

    /// <summary>The empty page's heading - no voucher yet.</summary>
    public static readonly ResourceKey EmptyHeading = ResourceKey.For("money.vouchers.empty.heading");

    /// <summary>The empty page's text - no voucher yet.</summary>
    public static readonly ResourceKey EmptyText = ResourceKey.For("money.vouchers.empty.text");

    /// <summary>The empty page's heading - a filter matched nothing.</summary>
    public static readonly ResourceKey EmptyFiltered = ResourceKey.For("money.vouchers.empty.filtered");

    /// <summary>The empty page's heading - a search matched nothing.</summary>
    public static readonly ResourceKey EmptySearch = ResourceKey.For("money.vouchers.empty.search");

    /// <summary>A refused voucher operation's reason line.</summary>
    public static readonly ResourceKey Refused = ResourceKey.For("money.vouchers.refused");

    /// <summary>The "this page could not be loaded" heading.</summary>
    public static readonly ResourceKey Failed = ResourceKey.For("money.vouchers.failed");

    /// <summary>The "This voucher has ended." panel note.</summary>
    public static readonly ResourceKey EndedNote = ResourceKey.For("money.vouchers.ended.note");

    /// <summary>The "No name was kept with this voucher." panel note.</summary>
    public static readonly ResourceKey PlainNote = ResourceKey.For("money.vouchers.plain.note");

    /// <summary>The panel's subtitle line.</summary>
    public static readonly ResourceKey PanelSubtitle = ResourceKey.For("money.vouchers.panel.subtitle");

    /// <summary>The panel's close button.</summary>
    public static readonly ResourceKey PanelClose = ResourceKey.For("money.vouchers.panel.close");

    /// <summary>The panel's Issued total caption.</summary>
    public static readonly ResourceKey PanelIssued = ResourceKey.For("money.vouchers.panel.issued");

    /// <summary>The panel's Used total caption.</summary>
    public static readonly ResourceKey PanelUsed = ResourceKey.For("money.vouchers.panel.used");

    /// <summary>The panel's Released total caption.</summary>
    public static readonly ResourceKey PanelReleased = ResourceKey.For("money.vouchers.panel.released");

    /// <summary>The panel's Left total caption.</summary>
    public static readonly ResourceKey PanelLeft = ResourceKey.For("money.vouchers.panel.left");

    /// <summary>The panel's QR caption.</summary>
    public static readonly ResourceKey PanelQrCaption = ResourceKey.For("money.vouchers.panel.qr_caption");

    /// <summary>The panel's entries heading.</summary>
    public static readonly ResourceKey PanelEntries = ResourceKey.For("money.vouchers.panel.entries");

    /// <summary>The panel's "Not edited yet." line.</summary>
    public static readonly ResourceKey PanelNeverEdited = ResourceKey.For("money.vouchers.panel.never_edited");

    /// <summary>The panel's details heading.</summary>
    public static readonly ResourceKey PanelDetails = ResourceKey.For("money.vouchers.panel.details");

    /// <summary>The panel fact's Issued caption.</summary>
    public static readonly ResourceKey FactIssued = ResourceKey.For("money.vouchers.fact.issued");

    /// <summary>The panel fact's Issued by caption.</summary>
    public static readonly ResourceKey FactIssuedBy = ResourceKey.For("money.vouchers.fact.issued_by");

    /// <summary>The panel fact's Held by caption.</summary>
    public static readonly ResourceKey FactHeldBy = ResourceKey.For("money.vouchers.fact.held_by");

    /// <summary>The panel fact's Ends caption.</summary>
    public static readonly ResourceKey FactEnds = ResourceKey.For("money.vouchers.fact.ends");

    /// <summary>The panel fact's Came from caption.</summary>
    public static readonly ResourceKey FactCameFrom = ResourceKey.For("money.vouchers.fact.came_from");

    /// <summary>The panel fact's "Invoice" line.</summary>
    public static readonly ResourceKey FactCameFromValue = ResourceKey.For("money.vouchers.fact.came_from_value");

    /// <summary>The panel fact's Note caption.</summary>
    public static readonly ResourceKey FactNote = ResourceKey.For("money.vouchers.fact.note");

    /// <summary>The panel's Revoked fact caption.</summary>
    public static readonly ResourceKey FactRevoked = ResourceKey.For("money.vouchers.fact.revoked");

    /// <summary>The entries table's When column.</summary>
    public static readonly ResourceKey EntryWhen = ResourceKey.For("money.vouchers.entry.when");

    /// <summary>The entries table's What column.</summary>
    public static readonly ResourceKey EntryWhat = ResourceKey.For("money.vouchers.entry.what");

    /// <summary>The entries table's Document column.</summary>
    public static readonly ResourceKey EntryDocument = ResourceKey.For("money.vouchers.entry.document");

    /// <summary>The entries table's Amount column.</summary>
    public static readonly ResourceKey EntryAmount = ResourceKey.For("money.vouchers.entry.amount");

    /// <summary>The entries table's Left column.</summary>
    public static readonly ResourceKey EntryLeft = ResourceKey.For("money.vouchers.entry.left");

    /// <summary>A What-cell value: a voucher goes out.</summary>
    public static readonly ResourceKey EntryIssued = ResourceKey.For("money.vouchers.entry.issued");

    /// <summary>A What-cell value: a voucher pays for part of a sale.</summary>
    public static readonly ResourceKey EntryUsed = ResourceKey.For("money.vouchers.entry.used");

    /// <summary>A What-cell value: taken back.</summary>
    public static readonly ResourceKey EntryRevoked = ResourceKey.For("money.vouchers.entry.revoked");

    /// <summary>A What-cell value: details edited.</summary>
    public static readonly ResourceKey EntryChanged = ResourceKey.For("money.vouchers.entry.changed");

    /// <summary>A What-cell value: the expiry date edited.</summary>
    public static readonly ResourceKey EntryChangedEnds = ResourceKey.For("money.vouchers.entry.changed_ends");

    /// <summary>A What-cell value: the holder edited.</summary>
    public static readonly ResourceKey EntryChangedHolder = ResourceKey.For("money.vouchers.entry.changed_holder");

    /// <summary>An entry's by-whom line.</summary>
    public static readonly ResourceKey EntryBy = ResourceKey.For("money.vouchers.entry.by");

    /// <summary>The "Print the same pass again" hint.</summary>
    public static readonly ResourceKey ReprintNote = ResourceKey.For("money.vouchers.reprint.note");

    /// <summary>The Print button.</summary>
    public static readonly ResourceKey ActionPrint = ResourceKey.For("money.vouchers.action.print");

    /// <summary>The Share button.</summary>
    public static readonly ResourceKey ActionShare = ResourceKey.For("money.vouchers.action.share");

    /// <summary>The Take back voucher button.</summary>
    public static readonly ResourceKey ActionRevoke = ResourceKey.For("money.vouchers.action.revoke");

    /// <summary>The Edit details button.</summary>
    public static readonly ResourceKey ActionEdit = ResourceKey.For("money.vouchers.action.edit");

    /// <summary>"Printed."</summary>
    public static readonly ResourceKey Printed = ResourceKey.For("money.vouchers.doc.printed");

    /// <summary>"no printer set up" - the REASON line's tail.</summary>
    public static readonly ResourceKey NoPrinter = ResourceKey.For("money.vouchers.doc.no_printer");

    /// <summary>"Sent by email, PDF attached."</summary>
    public static readonly ResourceKey ShareAttached = ResourceKey.For("money.vouchers.doc.share_attached");

    /// <summary>The COULD-NOT-ATTACH reason's fallback sentence.</summary>
    public static readonly ResourceKey SharePaste = ResourceKey.For("money.vouchers.doc.share_paste");

    /// <summary>"Copied. Put it in a message now."</summary>
    public static readonly ResourceKey ShareCopied = ResourceKey.For("money.vouchers.doc.share_copied");

    /// <summary>"Saved to the downloads folder."</summary>
    public static readonly ResourceKey ShareSaved = ResourceKey.For("money.vouchers.doc.share_saved");

    /// <summary>"Could not share this."</summary>
    public static readonly ResourceKey ShareFailed = ResourceKey.For("money.vouchers.doc.share_failed");

    /// <summary>The edit dialog's heading.</summary>
    public static readonly ResourceKey EditTitle = ResourceKey.For("money.vouchers.edit.title");

    /// <summary>The edit dialog's nothing-is-editable banner.</summary>
    public static readonly ResourceKey EditLocked = ResourceKey.For("money.vouchers.edit.locked");

    /// <summary>The edit dialog's why-it-is-locked hint.</summary>
    public static readonly ResourceKey EditLockedHint = ResourceKey.For("money.vouchers.edit.locked_hint");

    /// <summary>The edit dialog's Held by field label.</summary>
    public static readonly ResourceKey EditHeldBy = ResourceKey.For("money.vouchers.edit.held_by");

    /// <summary>The edit dialog's Held by field hint.</summary>
    public static readonly ResourceKey EditHeldByHint = ResourceKey.For("money.vouchers.edit.held_by_hint");

    /// <summary>The edit dialog's Held by field placeholder.</summary>
    public static readonly ResourceKey EditHeldByPlaceholder = ResourceKey.For("money.vouchers.edit.held_by_placeholder");

    /// <summary>The edit dialog's Ends field label.</summary>
    public static readonly ResourceKey EditEnds = ResourceKey.For("money.vouchers.edit.ends");

    /// <summary>The edit dialog's Ends field hint.</summary>
    public static readonly ResourceKey EditEndsHint = ResourceKey.For("money.vouchers.edit.ends_hint");

    /// <summary>The edit dialog's Note field label.</summary>
    public static readonly ResourceKey EditNote = ResourceKey.For("money.vouchers.edit.note");

    /// <summary>The edit dialog's Note field placeholder.</summary>
    public static readonly ResourceKey EditNotePlaceholder = ResourceKey.For("money.vouchers.edit.note_placeholder");

    /// <summary>The edit dialog's reason field label.</summary>
    public static readonly ResourceKey EditReason = ResourceKey.For("money.vouchers.edit.reason");

    /// <summary>The edit dialog's reason field hint.</summary>
    public static readonly ResourceKey EditReasonHint = ResourceKey.For("money.vouchers.edit.reason_hint");

    /// <summary>The edit dialog's "Already used" ledger note.</summary>
    public static readonly ResourceKey EditInfo = ResourceKey.For("money.vouchers.edit.info");

    /// <summary>The edit dialog's Cancel button.</summary>
    public static readonly ResourceKey EditCancel = ResourceKey.For("money.vouchers.edit.cancel");

    /// <summary>The edit dialog's Save changes button.</summary>
    public static readonly ResourceKey EditSave = ResourceKey.For("money.vouchers.edit.save");

    /// <summary>The picker's nothing-matches line.</summary>
    public static readonly ResourceKey PickerNoResults = ResourceKey.For("money.vouchers.picker.no_results");

    /// <summary>The picker text box's clear X.</summary>
    public static readonly ResourceKey PickerClear = ResourceKey.For("money.vouchers.picker.clear");

    /// <summary>The calendar picker's placeholder.</summary>
    public static readonly ResourceKey CalendarLabel = ResourceKey.For("money.vouchers.calendar.label");

    /// <summary>The taking-back dialog's heading.</summary>
    public static readonly ResourceKey RevokeTitle = ResourceKey.For("money.vouchers.revoke.title");

    /// <summary>The taking-back dialog's "{0}, issued ..." line.</summary>
    public static readonly ResourceKey RevokeIssued = ResourceKey.For("money.vouchers.revoke.issued");

    /// <summary>The taking-back dialog's "{0} used up of it already" line.</summary>
    public static readonly ResourceKey RevokeUsed = ResourceKey.For("money.vouchers.revoke.used");

    /// <summary>The taking-back dialog's sentence.</summary>
    public static readonly ResourceKey RevokeTakenBack = ResourceKey.For("money.vouchers.revoke.taken_back");

    /// <summary>The taking-back dialog's reason field label.</summary>
    public static readonly ResourceKey RevokeReason = ResourceKey.For("money.vouchers.revoke.reason");

    /// <summary>The taking-back dialog's reason field hint.</summary>
    public static readonly ResourceKey RevokeReasonHint = ResourceKey.For("money.vouchers.revoke.reason_hint");

    /// <summary>The taking-back dialog's warning line.</summary>
    public static readonly ResourceKey RevokeWarning = ResourceKey.For("money.vouchers.revoke.warning");

    /// <summary>The taking-back dialog's "No name..." last line.</summary>
    public static readonly ResourceKey RevokePlain = ResourceKey.For("money.vouchers.revoke.plain");

    /// <summary>The taking-back dialog's Keep it button.</summary>
    public static readonly ResourceKey RevokeKeep = ResourceKey.For("money.vouchers.revoke.keep");

    /// <summary>The taking-back dialog's Yes, take it back button.</summary>
    public static readonly ResourceKey RevokeConfirm = ResourceKey.For("money.vouchers.revoke.confirm");

    /// <summary>The "Voucher updated." toast.</summary>
    public static readonly ResourceKey NoticeEdited = ResourceKey.For("money.vouchers.notice.edited");

    /// <summary>The "Voucher taken back." toast.</summary>
    public static readonly ResourceKey NoticeRevoked = ResourceKey.For("money.vouchers.notice.revoked");

    /// <summary>The refused sentence's reason fragment.</summary>
    public static readonly ResourceKey RefuseReason = ResourceKey.For("money.vouchers.refuse.reason");

    /// <summary>The refused sentence's "has nothing left on it".</summary>
    public static readonly ResourceKey RefuseNothingLeft = ResourceKey.For("money.vouchers.refuse.nothing_left");

    /// <summary>The refused sentence's "was taken back already".</summary>
    public static readonly ResourceKey RefuseAlreadyRevoked = ResourceKey.For("money.vouchers.refuse.already_revoked");

    /// <summary>The refused sentence's "has been used up in a sale or refund".</summary>
    public static readonly ResourceKey RefuseMoved = ResourceKey.For("money.vouchers.refuse.moved");

    /// <summary>The refused sentence's "No changes were made".</summary>
    public static readonly ResourceKey RefuseNothingChanged = ResourceKey.For("money.vouchers.refuse.nothing_changed");

    /// <summary>The refused sentence's "has passed".</summary>
    public static readonly ResourceKey RefuseExpiryInPast = ResourceKey.For("money.vouchers.refuse.expiry_in_past");

    /// <summary>The can't-do-that refusal.</summary>
    public static readonly ResourceKey RefuseNotPermitted = ResourceKey.For("money.vouchers.refuse.not_permitted");

    /// <summary>The "someone else has changed it" refusal.</summary>
    public static readonly ResourceKey RefuseLocked = ResourceKey.For("money.vouchers.refuse.locked");

    /// <summary>The refusal for a reason not otherwise named.</summary>
    public static readonly ResourceKey RefuseUnknown = ResourceKey.For("money.vouchers.refuse.unknown");

    /// <summary>The not-functioning refusal.</summary>
    public static readonly ResourceKey RefuseFailed = ResourceKey.For("money.vouchers.refuse.failed");

    /// <summary>The date rule's name.</summary>
    public static readonly ResourceKey DateRuleName = ResourceKey.For("money.vouchers.date.name");

    /// <summary>The "Could not print this pass" printer sentence.</summary>
    public static readonly ResourceKey PrintFailed = ResourceKey.For("money.vouchers.doc.print_failed");

    /// <summary>
    /// Every key on this page, by its short name.
    /// </summary>
    public static System.Collections.Generic.IReadOnlyDictionary<string, ResourceKey> Labels { get; } = new System.Collections.Generic.Dictionary<string, ResourceKey>(System.StringComparer.Ordinal)
    {
        ["find_placeholder"] = FindPlaceholder,
        ["find_name"] = FindName,
        ["find_clear"] = FindClear,
        ["scan_button"] = ScanButton,
        ["scan_found"] = ScanFound,
        ["scan_not_a_voucher"] = ScanNotAVoucher,
        ["scan_other_shop"] = ScanOtherShop,
        ["scan_not_verified"] = ScanNotVerified,
        ["scan_not_found"] = ScanNotFound,
        ["chip_active"] = ChipActive,
        ["chip_used_up"] = ChipUsedUp,
        ["chip_ended"] = ChipEnded,
        ["chip_revoked"] = ChipRevoked,
        ["chip_all"] = ChipAll,
        ["chips_name"] = ChipsName,
        ["tile_holding_label"] = TileHoldingLabel,
        ["tile_issued_label"] = TileIssuedLabel,
        ["tile_used_label"] = TileUsedLabel,
        ["tile_used_line"] = TileUsedLine,
        ["tile_soon_label"] = TileSoonLabel,
        ["tile_soon_none"] = TileSoonNone,
        ["table_name"] = TableName,
        ["column_voucher"] = ColumnVoucher,
        ["column_held_by"] = ColumnHeldBy,
        ["column_issued"] = ColumnIssued,
        ["column_used"] = ColumnUsed,
        ["column_left"] = ColumnLeft,
        ["column_ends"] = ColumnEnds,
        ["column_status"] = ColumnStatus,
        ["no_name"] = NoName,
        ["no_name_line"] = NoNameLine,
        ["never"] = Never,
        ["pill_not_used"] = PillNotUsed,
        ["pill_part_used"] = PillPartUsed,
        ["pill_ends_soon"] = PillEndsSoon,
        ["pill_used_up"] = PillUsedUp,
        ["pill_over_spent"] = PillOverSpent,
        ["pill_ended"] = PillEnded,
        ["pill_revoked"] = PillRevoked,
        ["empty_heading"] = EmptyHeading,
        ["empty_text"] = EmptyText,
        ["empty_filtered"] = EmptyFiltered,
        ["empty_search"] = EmptySearch,
        ["refused"] = Refused,
        ["failed"] = Failed,
        ["ended_note"] = EndedNote,
        ["plain_note"] = PlainNote,
        ["panel_subtitle"] = PanelSubtitle,
        ["panel_close"] = PanelClose,
        ["panel_issued"] = PanelIssued,
        ["panel_used"] = PanelUsed,
        ["panel_released"] = PanelReleased,
        ["panel_left"] = PanelLeft,
        ["panel_qr_caption"] = PanelQrCaption,
        ["panel_entries"] = PanelEntries,
        ["panel_never_edited"] = PanelNeverEdited,
        ["panel_details"] = PanelDetails,
        ["fact_issued"] = FactIssued,
        ["fact_issued_by"] = FactIssuedBy,
        ["fact_held_by"] = FactHeldBy,
        ["fact_ends"] = FactEnds,
        ["fact_came_from"] = FactCameFrom,
        ["fact_came_from_value"] = FactCameFromValue,
        ["fact_note"] = FactNote,
        ["fact_revoked"] = FactRevoked,
        ["entry_when"] = EntryWhen,
        ["entry_what"] = EntryWhat,
        ["entry_document"] = EntryDocument,
        ["entry_amount"] = EntryAmount,
        ["entry_left"] = EntryLeft,
        ["entry_issued"] = EntryIssued,
        ["entry_used"] = EntryUsed,
        ["entry_revoked"] = EntryRevoked,
        ["entry_changed"] = EntryChanged,
        ["entry_changed_ends"] = EntryChangedEnds,
        ["entry_changed_holder"] = EntryChangedHolder,
        ["entry_by"] = EntryBy,
        ["reprint_note"] = ReprintNote,
        ["action_print"] = ActionPrint,
        ["action_share"] = ActionShare,
        ["action_revoke"] = ActionRevoke,
        ["action_edit"] = ActionEdit,
        ["printed"] = Printed,
        ["no_printer"] = NoPrinter,
        ["share_attached"] = ShareAttached,
        ["share_paste"] = SharePaste,
        ["share_copied"] = ShareCopied,
        ["share_saved"] = ShareSaved,
        ["share_failed"] = ShareFailed,
        ["edit_title"] = EditTitle,
        ["edit_locked"] = EditLocked,
        ["edit_locked_hint"] = EditLockedHint,
        ["edit_held_by"] = EditHeldBy,
        ["edit_held_by_hint"] = EditHeldByHint,
        ["edit_held_by_placeholder"] = EditHeldByPlaceholder,
        ["edit_ends"] = EditEnds,
        ["edit_ends_hint"] = EditEndsHint,
        ["edit_note"] = EditNote,
        ["edit_note_placeholder"] = EditNotePlaceholder,
        ["edit_reason"] = EditReason,
        ["edit_reason_hint"] = EditReasonHint,
        ["edit_info"] = EditInfo,
        ["edit_cancel"] = EditCancel,
        ["edit_save"] = EditSave,
        ["required"] = CommonStringKeys.Required,
        ["picker_no_results"] = PickerNoResults,
        ["picker_clear"] = PickerClear,
        ["calendar_label"] = CalendarLabel,
        ["revoke_title"] = RevokeTitle,
        ["revoke_issued"] = RevokeIssued,
        ["revoke_used"] = RevokeUsed,
        ["revoke_taken_back"] = RevokeTakenBack,
        ["revoke_reason"] = RevokeReason,
        ["revoke_reason_hint"] = RevokeReasonHint,
        ["revoke_warning"] = RevokeWarning,
        ["revoke_plain"] = RevokePlain,
        ["revoke_keep"] = RevokeKeep,
        ["revoke_confirm"] = RevokeConfirm,
        ["notice_edited"] = NoticeEdited,
        ["notice_revoked"] = NoticeRevoked,
        ["refuse_reason"] = RefuseReason,
        ["refuse_nothing_left"] = RefuseNothingLeft,
        ["refuse_already_revoked"] = RefuseAlreadyRevoked,
        ["refuse_moved"] = RefuseMoved,
        ["refuse_nothing_changed"] = RefuseNothingChanged,
        ["refuse_expiry_in_past"] = RefuseExpiryInPast,
        ["refuse_not_permitted"] = RefuseNotPermitted,
        ["refuse_locked"] = RefuseLocked,
        ["refuse_unknown"] = RefuseUnknown,
        ["refuse_failed"] = RefuseFailed,
        ["date_rule_name"] = DateRuleName,
        ["print_failed"] = PrintFailed,
    };
}
