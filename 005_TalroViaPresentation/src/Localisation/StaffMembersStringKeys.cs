/*
 * Gives each piece of staff members text a ResourceKey, built once from a dotted string under the
 * "staff.members." prefix and held in a public static readonly field. Labels then exposes part of
 * those same keys in a read-only dictionary keyed by short snake_case names. A caller can take a
 * field directly or look a key up by its short name, and both give the same ResourceKey value for
 * any listed entry. Nothing changes after type initialisation: the fields are readonly and Labels
 * is a get-only property.
 */
using System.Collections.Generic;

namespace TalroVia.Presentation.Localisation;

/// <summary>
/// Every user-facing string on the staff section as a stable key.
/// </summary>
public static class StaffMembersStringKeys
{
    /// <summary>
    /// The dotted string is the key's identity. Renaming this C# field leaves the key unchanged,
    /// but editing the string changes the key itself. The matching Labels name, here
    /// "find_placeholder", must then be edited by hand, because nothing derives one from the other.
    /// </summary>
    public static readonly ResourceKey FindPlaceholder = ResourceKey.For("staff.members.find.placeholder");
    public static readonly ResourceKey FindName = ResourceKey.For("staff.members.find.name");
    public static readonly ResourceKey FindClear = ResourceKey.For("staff.members.find.clear");
    /// <summary>
    /// Each Labels short name is the dotted string with "staff.members." removed and dots turned
    /// into underscores. For example, "staff.members.new.button" becomes "new_button". Every Labels
    /// entry follows this rule except "required", which points at a key of CommonStringKeys.
    /// </summary>
    public static readonly ResourceKey NewButton = ResourceKey.For("staff.members.new.button");
    /// <summary>
    /// Tile keys come in label and line pairs, but Labels does not hold both halves of every pair.
    /// TileOnListLine and TileLockedLine have no entry, so a lookup by short name will not find
    /// them. TileSignedInLine and TileLockedNone are listed.
    /// </summary>
    public static readonly ResourceKey TileOnListLabel = ResourceKey.For("staff.members.tile.on_list.label");
    public static readonly ResourceKey TileOnListLine = ResourceKey.For("staff.members.tile.on_list.line");
    public static readonly ResourceKey TileSignedInLabel = ResourceKey.For("staff.members.tile.signed_in.label");
    public static readonly ResourceKey TileSignedInLine = ResourceKey.For("staff.members.tile.signed_in.line");
    public static readonly ResourceKey TileLockedLabel = ResourceKey.For("staff.members.tile.locked.label");
    public static readonly ResourceKey TileLockedLine = ResourceKey.For("staff.members.tile.locked.line");
    public static readonly ResourceKey TileLockedNone = ResourceKey.For("staff.members.tile.locked.none");
    /// <summary>
    /// All five chip keys and ChipsName appear in Labels. ChipsName uses the plural segment
    /// "chips", which carries through to its short name "chips_name".
    /// </summary>
    public static readonly ResourceKey ChipEveryone = ResourceKey.For("staff.members.chip.everyone");
    public static readonly ResourceKey ChipCanSignIn = ResourceKey.For("staff.members.chip.can_sign_in");
    public static readonly ResourceKey ChipNoAccess = ResourceKey.For("staff.members.chip.no_access");
    public static readonly ResourceKey ChipLocked = ResourceKey.For("staff.members.chip.locked");
    public static readonly ResourceKey ChipArchived = ResourceKey.For("staff.members.chip.archived");
    public static readonly ResourceKey ChipsName = ResourceKey.For("staff.members.chips.name");
    /// <summary>
    /// Each column key has a Labels entry, from "column_person" to "column_status". A new column
    /// key added without its own dictionary line stays out of any lookup by name.
    /// </summary>
    public static readonly ResourceKey ColumnPerson = ResourceKey.For("staff.members.column.person");
    public static readonly ResourceKey ColumnRole = ResourceKey.For("staff.members.column.role");
    public static readonly ResourceKey ColumnCanSignIn = ResourceKey.For("staff.members.column.can_sign_in");
    public static readonly ResourceKey ColumnLast = ResourceKey.For("staff.members.column.last");
    public static readonly ResourceKey ColumnStatus = ResourceKey.For("staff.members.column.status");
    public static readonly ResourceKey RoleNone = ResourceKey.For("staff.members.role.none");
    public static readonly ResourceKey RoleOwner = ResourceKey.For("staff.members.role.owner");
    /// <summary>
    /// Yes and No sit directly under the prefix with no group segment. That gives them the bare
    /// short names "yes" and "no".
    /// </summary>
    public static readonly ResourceKey Yes = ResourceKey.For("staff.members.yes");
    public static readonly ResourceKey No = ResourceKey.For("staff.members.no");
    public static readonly ResourceKey StatusActive = ResourceKey.For("staff.members.status.active");
    public static readonly ResourceKey StatusLocked = ResourceKey.For("staff.members.status.locked");
    public static readonly ResourceKey StatusSuspended = ResourceKey.For("staff.members.status.suspended");
    public static readonly ResourceKey StatusArchived = ResourceKey.For("staff.members.status.archived");
    /// <summary>
    /// Of the three Last* keys, only LastNever is in Labels, as "last_never". LastToday and
    /// LastYesterday can be reached only through their fields.
    /// </summary>
    public static readonly ResourceKey LastNever = ResourceKey.For("staff.members.last.never");
    public static readonly ResourceKey LastToday = ResourceKey.For("staff.members.last.today");
    public static readonly ResourceKey LastYesterday = ResourceKey.For("staff.members.last.yesterday");
    /// <summary>
    /// TableCaption and EmptySearch have no Labels entry, while EmptyChip, Refused and Failed do.
    /// Refused is the bare "staff.members.refused". It is a different key from the Refused* reasons
    /// further down, which add a segment, as in "staff.members.refused.own".
    /// </summary>
    public static readonly ResourceKey TableCaption = ResourceKey.For("staff.members.table.caption");
    public static readonly ResourceKey EmptySearch = ResourceKey.For("staff.members.empty.search");
    public static readonly ResourceKey EmptyChip = ResourceKey.For("staff.members.empty.chip");
    public static readonly ResourceKey Refused = ResourceKey.For("staff.members.refused");
    public static readonly ResourceKey Failed = ResourceKey.For("staff.members.failed");
    /// <summary>
    /// None of the eight Notice* keys is listed in Labels, so code can use them only as fields.
    /// </summary>
    public static readonly ResourceKey NoticeAdded = ResourceKey.For("staff.members.notice.added");
    public static readonly ResourceKey NoticeSaved = ResourceKey.For("staff.members.notice.saved");
    public static readonly ResourceKey NoticeArchived = ResourceKey.For("staff.members.notice.archived");
    public static readonly ResourceKey NoticeAccessGiven = ResourceKey.For("staff.members.notice.access_given");
    public static readonly ResourceKey NoticeAccessRemoved = ResourceKey.For("staff.members.notice.access_removed");
    public static readonly ResourceKey NoticeUnlocked = ResourceKey.For("staff.members.notice.unlocked");
    public static readonly ResourceKey NoticePinSaved = ResourceKey.For("staff.members.notice.pin_saved");
    public static readonly ResourceKey NoticeNeedsPassword = ResourceKey.For("staff.members.notice.needs_password");
    /// <summary>
    /// Back and MetaNever are listed as "back" and "meta_never". MetaLast and MetaJoined are not.
    /// </summary>
    public static readonly ResourceKey Back = ResourceKey.For("staff.members.back");
    public static readonly ResourceKey MetaLast = ResourceKey.For("staff.members.meta.last");
    public static readonly ResourceKey MetaNever = ResourceKey.For("staff.members.meta.never");
    public static readonly ResourceKey MetaJoined = ResourceKey.For("staff.members.meta.joined");
    /// <summary>
    /// SaveButton ("staff.members.save.button") and Save ("staff.members.save") are separate keys
    /// with separate Labels entries, "save_button" and "save". Cancel and Close likewise stay
    /// distinct.
    /// </summary>
    public static readonly ResourceKey ArchiveButton = ResourceKey.For("staff.members.archive.button");
    public static readonly ResourceKey SaveButton = ResourceKey.For("staff.members.save.button");
    public static readonly ResourceKey Cancel = ResourceKey.For("staff.members.cancel");
    /// <summary>
    /// All the card and field keys in this run are listed in Labels. There, the shared "required"
    /// entry sits between "cancel" and "card_details" and takes CommonStringKeys.Required instead
    /// of a field of this class.
    /// </summary>
    public static readonly ResourceKey CardDetails = ResourceKey.For("staff.members.card.details");
    public static readonly ResourceKey FieldName = ResourceKey.For("staff.members.field.name");
    public static readonly ResourceKey FieldPhone = ResourceKey.For("staff.members.field.phone");
    public static readonly ResourceKey FieldJoined = ResourceKey.For("staff.members.field.joined");
    public static readonly ResourceKey FieldJob = ResourceKey.For("staff.members.field.job");
    public static readonly ResourceKey FieldNote = ResourceKey.For("staff.members.field.note");
    /// <summary>
    /// RequiredMark belongs to this class, under "staff.members.required_mark". Its Labels name
    /// "required_mark" is a different entry from the shared "required".
    /// </summary>
    public static readonly ResourceKey RequiredMark = ResourceKey.For("staff.members.required_mark");
    public static readonly ResourceKey CrumbSeparator = ResourceKey.For("staff.members.crumb_separator");
    public static readonly ResourceKey Optional = ResourceKey.For("staff.members.optional");
    public static readonly ResourceKey JobHint = ResourceKey.For("staff.members.job.hint");
    public static readonly ResourceKey NameRequired = ResourceKey.For("staff.members.name.required");
    /// <summary>
    /// AccessOffLead is the only Access* key in this run left out of Labels. AccessOffText keeps
    /// its entry, "access_off_text".
    /// </summary>
    public static readonly ResourceKey CardAccess = ResourceKey.For("staff.members.card.access");
    public static readonly ResourceKey AccessCanSignIn = ResourceKey.For("staff.members.access.can_sign_in");
    public static readonly ResourceKey AccessOffLead = ResourceKey.For("staff.members.access.off.lead");
    public static readonly ResourceKey AccessOffText = ResourceKey.For("staff.members.access.off.text");
    public static readonly ResourceKey AccessGive = ResourceKey.For("staff.members.access.give");
    public static readonly ResourceKey FieldRole = ResourceKey.For("staff.members.field.role");
    public static readonly ResourceKey FieldPin = ResourceKey.For("staff.members.field.pin");
    public static readonly ResourceKey FieldSignsIn = ResourceKey.For("staff.members.field.signs_in");
    public static readonly ResourceKey FieldPassword = ResourceKey.For("staff.members.field.password");
    /// <summary>
    /// PinSet, PasswordSet, PinChoose and PinHintPerson have no Labels entry. The other Pin* and
    /// Password* keys here are listed; for example, "staff.members.pin.hint.strict" appears as
    /// "pin_hint_strict".
    /// </summary>
    public static readonly ResourceKey PinSet = ResourceKey.For("staff.members.pin.set");
    public static readonly ResourceKey PasswordSet = ResourceKey.For("staff.members.password.set");
    public static readonly ResourceKey PinHeld = ResourceKey.For("staff.members.pin.held");
    public static readonly ResourceKey PinNone = ResourceKey.For("staff.members.pin.none");
    public static readonly ResourceKey PasswordNone = ResourceKey.For("staff.members.password.none");
    public static readonly ResourceKey PinReset = ResourceKey.For("staff.members.pin.reset");
    public static readonly ResourceKey PinUnlock = ResourceKey.For("staff.members.pin.unlock");
    public static readonly ResourceKey PinChoose = ResourceKey.For("staff.members.pin.choose");
    public static readonly ResourceKey PinHintPerson = ResourceKey.For("staff.members.pin.hint.person");
    public static readonly ResourceKey PinHintStrict = ResourceKey.For("staff.members.pin.hint.strict");
    public static readonly ResourceKey PinHintNew = ResourceKey.For("staff.members.pin.hint.new");
    /// <summary>
    /// The SignsIn* keys and PasswordHint are all listed. The field prefix SignsIn matches the
    /// "signs_in" segment, so the short names are "signs_in_pin", "signs_in_password" and
    /// "signs_in_hint".
    /// </summary>
    public static readonly ResourceKey SignsInPin = ResourceKey.For("staff.members.signs_in.pin");
    public static readonly ResourceKey SignsInPassword = ResourceKey.For("staff.members.signs_in.password");
    public static readonly ResourceKey SignsInHint = ResourceKey.For("staff.members.signs_in.hint");
    public static readonly ResourceKey PasswordHint = ResourceKey.For("staff.members.password.hint");
    /// <summary>
    /// RoleOwn, AccessOwn and LockedUnlockReset are listed in Labels. RoleLastOwner, GiveSentence,
    /// RemoveSentence, LockedLead and LockedText are reachable only as fields.
    /// </summary>
    public static readonly ResourceKey RoleOwn = ResourceKey.For("staff.members.role.own");
    public static readonly ResourceKey RoleLastOwner = ResourceKey.For("staff.members.role.last_owner");
    public static readonly ResourceKey AccessOwn = ResourceKey.For("staff.members.access.own");
    public static readonly ResourceKey GiveSentence = ResourceKey.For("staff.members.give.sentence");
    public static readonly ResourceKey RemoveSentence = ResourceKey.For("staff.members.remove.sentence");
    public static readonly ResourceKey LockedLead = ResourceKey.For("staff.members.locked.lead");
    public static readonly ResourceKey LockedText = ResourceKey.For("staff.members.locked.text");
    public static readonly ResourceKey LockedUnlockReset = ResourceKey.For("staff.members.locked.unlock_reset");
    /// <summary>
    /// The activity and figures keys are all listed except ActivityEmptyNoAccess. Its sibling
    /// ActivityEmptyAccess appears as "activity_empty_access".
    /// </summary>
    public static readonly ResourceKey CardActivity = ResourceKey.For("staff.members.card.activity");
    public static readonly ResourceKey ActivityCaption = ResourceKey.For("staff.members.activity.caption");
    public static readonly ResourceKey FiguresSales = ResourceKey.For("staff.members.figures.sales");
    public static readonly ResourceKey FiguresWorth = ResourceKey.For("staff.members.figures.worth");
    public static readonly ResourceKey FiguresDiscounts = ResourceKey.For("staff.members.figures.discounts");
    public static readonly ResourceKey FiguresVoided = ResourceKey.For("staff.members.figures.voided");
    public static readonly ResourceKey ActivityEmptyHeading = ResourceKey.For("staff.members.activity.empty.heading");
    public static readonly ResourceKey ActivityEmptyNoAccess = ResourceKey.For("staff.members.activity.empty.no_access");
    public static readonly ResourceKey ActivityEmptyAccess = ResourceKey.For("staff.members.activity.empty.access");
    /// <summary>
    /// All fourteen event keys, from EventSignedIn to EventArchived, appear in Labels under
    /// "event_" names.
    /// </summary>
    public static readonly ResourceKey EventSignedIn = ResourceKey.For("staff.members.event.signed_in");
    public static readonly ResourceKey EventWrongPin = ResourceKey.For("staff.members.event.wrong_pin");
    public static readonly ResourceKey EventLockedOut = ResourceKey.For("staff.members.event.locked_out");
    public static readonly ResourceKey EventScreenLocked = ResourceKey.For("staff.members.event.screen_locked");
    public static readonly ResourceKey EventRoleChanged = ResourceKey.For("staff.members.event.role_changed");
    public static readonly ResourceKey EventCredentialChanged = ResourceKey.For("staff.members.event.credential_changed");
    public static readonly ResourceKey EventAccessGiven = ResourceKey.For("staff.members.event.access_given");
    public static readonly ResourceKey EventAccessRemoved = ResourceKey.For("staff.members.event.access_removed");
    public static readonly ResourceKey EventSaleVoided = ResourceKey.For("staff.members.event.sale_voided");
    public static readonly ResourceKey EventApprovalReceived = ResourceKey.For("staff.members.event.approval_received");
    public static readonly ResourceKey EventApprovalGiven = ResourceKey.For("staff.members.event.approval_given");
    public static readonly ResourceKey EventAdded = ResourceKey.For("staff.members.event.added");
    public static readonly ResourceKey EventDetailsChanged = ResourceKey.For("staff.members.event.details_changed");
    public static readonly ResourceKey EventArchived = ResourceKey.For("staff.members.event.archived");
    /// <summary>
    /// EventBy, EventApprovedBy and EventFor follow the fourteen event keys but are not in Labels.
    /// </summary>
    public static readonly ResourceKey EventBy = ResourceKey.For("staff.members.event.by");
    public static readonly ResourceKey EventApprovedBy = ResourceKey.For("staff.members.event.approved_by");
    public static readonly ResourceKey EventFor = ResourceKey.For("staff.members.event.for");
    /// <summary>
    /// Among the New* keys, only NewNoticeLead is absent from Labels. Close and Save sit inside
    /// this run but use no "new" segment: they are "staff.members.close" and "staff.members.save".
    /// </summary>
    public static readonly ResourceKey NewTitle = ResourceKey.For("staff.members.new.title");
    public static readonly ResourceKey NewSubtitle = ResourceKey.For("staff.members.new.subtitle");
    public static readonly ResourceKey Close = ResourceKey.For("staff.members.close");
    public static readonly ResourceKey Save = ResourceKey.For("staff.members.save");
    public static readonly ResourceKey NewAccessLabel = ResourceKey.For("staff.members.new.access.label");
    public static readonly ResourceKey NewAccessText = ResourceKey.For("staff.members.new.access.text");
    public static readonly ResourceKey NewNoticeLead = ResourceKey.For("staff.members.new.notice.lead");
    public static readonly ResourceKey NewNoticeText = ResourceKey.For("staff.members.new.notice.text");
    public static readonly ResourceKey NewNoticeSomeone = ResourceKey.For("staff.members.new.notice.someone");
    /// <summary>
    /// The field names spell HandOver, but the strings use the single segment "handover". The field
    /// name therefore does not determine the key. Plain and "Both" variants, such as HandOverTitle
    /// and HandOverTitleBoth, are separate keys. In Labels only the Text pair appears.
    /// HandOverTitle, HandOverTitleBoth, HandOverLead, HandOverPasswordHint and
    /// HandOverPasswordShort are left out.
    /// </summary>
    public static readonly ResourceKey HandOverTitle = ResourceKey.For("staff.members.handover.title");
    public static readonly ResourceKey HandOverTitleBoth = ResourceKey.For("staff.members.handover.title_both");
    public static readonly ResourceKey HandOverLead = ResourceKey.For("staff.members.handover.lead");
    public static readonly ResourceKey HandOverText = ResourceKey.For("staff.members.handover.text");
    public static readonly ResourceKey HandOverTextBoth = ResourceKey.For("staff.members.handover.text_both");
    public static readonly ResourceKey HandOverPin = ResourceKey.For("staff.members.handover.pin");
    public static readonly ResourceKey HandOverPinAgain = ResourceKey.For("staff.members.handover.pin_again");
    public static readonly ResourceKey HandOverPassword = ResourceKey.For("staff.members.handover.password");
    public static readonly ResourceKey HandOverPasswordAgain = ResourceKey.For("staff.members.handover.password_again");
    public static readonly ResourceKey HandOverPasswordHint = ResourceKey.For("staff.members.handover.password_hint");
    public static readonly ResourceKey HandOverForget = ResourceKey.For("staff.members.handover.forget");
    public static readonly ResourceKey HandOverWhere = ResourceKey.For("staff.members.handover.where");
    public static readonly ResourceKey HandOverSave = ResourceKey.For("staff.members.handover.save");
    public static readonly ResourceKey HandOverPinDigits = ResourceKey.For("staff.members.handover.pin_digits");
    public static readonly ResourceKey HandOverPinsDiffer = ResourceKey.For("staff.members.handover.pins_differ");
    public static readonly ResourceKey HandOverPasswordShort = ResourceKey.For("staff.members.handover.password_short");
    public static readonly ResourceKey HandOverPasswordsDiffer = ResourceKey.For("staff.members.handover.passwords_differ");
    public static readonly ResourceKey HandOverPasswordRefused = ResourceKey.For("staff.members.handover.password_refused");
    public static readonly ResourceKey HandOverNotOwner = ResourceKey.For("staff.members.handover.not_owner");
    public static readonly ResourceKey HandOverNoSalt = ResourceKey.For("staff.members.handover.no_salt");
    public static readonly ResourceKey HandOverFailed = ResourceKey.For("staff.members.handover.failed");
    /// <summary>
    /// ArchiveTitle and ArchiveText are fields only. ArchiveText2 is listed as "archive_text2", as
    /// are the lead, notice, why, keep and confirm keys that follow.
    /// </summary>
    public static readonly ResourceKey ArchiveTitle = ResourceKey.For("staff.members.archive.title");
    public static readonly ResourceKey ArchiveText = ResourceKey.For("staff.members.archive.text");
    public static readonly ResourceKey ArchiveLead = ResourceKey.For("staff.members.archive.lead");
    public static readonly ResourceKey ArchiveText2 = ResourceKey.For("staff.members.archive.text2");
    public static readonly ResourceKey ArchiveNoticeLead = ResourceKey.For("staff.members.archive.notice.lead");
    public static readonly ResourceKey ArchiveNoticeText = ResourceKey.For("staff.members.archive.notice.text");
    public static readonly ResourceKey ArchiveWhy = ResourceKey.For("staff.members.archive.why");
    public static readonly ResourceKey ArchiveWhyHint = ResourceKey.For("staff.members.archive.why_hint");
    public static readonly ResourceKey ArchiveKeep = ResourceKey.For("staff.members.archive.keep");
    public static readonly ResourceKey ArchiveConfirm = ResourceKey.For("staff.members.archive.confirm");
    /// <summary>
    /// Of the ten Refused* reasons, six are in Labels: permission, own, not_owner, role, archived
    /// and failed. RefusedLastOwner, RefusedOwedPay, RefusedEarnedUnpaid and RefusedHoldsDebt are
    /// fields only.
    /// </summary>
    public static readonly ResourceKey RefusedPermission = ResourceKey.For("staff.members.refused.permission");
    public static readonly ResourceKey RefusedOwn = ResourceKey.For("staff.members.refused.own");
    public static readonly ResourceKey RefusedNotOwner = ResourceKey.For("staff.members.refused.not_owner");
    public static readonly ResourceKey RefusedLastOwner = ResourceKey.For("staff.members.refused.last_owner");
    public static readonly ResourceKey RefusedRole = ResourceKey.For("staff.members.refused.role");
    public static readonly ResourceKey RefusedArchived = ResourceKey.For("staff.members.refused.archived");
    public static readonly ResourceKey RefusedOwedPay = ResourceKey.For("staff.members.refused.owed_pay");
    public static readonly ResourceKey RefusedEarnedUnpaid = ResourceKey.For("staff.members.refused.earned_unpaid");
    public static readonly ResourceKey RefusedHoldsDebt = ResourceKey.For("staff.members.refused.holds_debt");
    public static readonly ResourceKey RefusedFailed = ResourceKey.For("staff.members.refused.failed");

    /// <summary>
    /// Static field initialisers run in textual order, so Labels must stay below the fields it
    /// reads. Placed above them, it would capture their default values. The initialiser uses
    /// indexer assignment, so a repeated short name silently replaces the earlier entry instead of
    /// throwing. Reading an absent name through the indexer throws KeyNotFoundException, while
    /// TryGetValue returns false.
    /// </summary>
    public static IReadOnlyDictionary<string, ResourceKey> Labels { get; } =
        new Dictionary<string, ResourceKey>
        {
            ["find_placeholder"] = FindPlaceholder,
            ["find_name"] = FindName,
            ["find_clear"] = FindClear,
            ["new_button"] = NewButton,
            ["tile_on_list_label"] = TileOnListLabel,
            ["tile_signed_in_label"] = TileSignedInLabel,
            ["tile_signed_in_line"] = TileSignedInLine,
            ["tile_locked_label"] = TileLockedLabel,
            ["tile_locked_none"] = TileLockedNone,
            ["chip_everyone"] = ChipEveryone,
            ["chip_can_sign_in"] = ChipCanSignIn,
            ["chip_no_access"] = ChipNoAccess,
            ["chip_locked"] = ChipLocked,
            ["chip_archived"] = ChipArchived,
            ["chips_name"] = ChipsName,
            ["column_person"] = ColumnPerson,
            ["column_role"] = ColumnRole,
            ["column_can_sign_in"] = ColumnCanSignIn,
            ["column_last"] = ColumnLast,
            ["column_status"] = ColumnStatus,
            ["role_none"] = RoleNone,
            ["role_owner"] = RoleOwner,
            ["yes"] = Yes,
            ["no"] = No,
            ["status_active"] = StatusActive,
            ["status_locked"] = StatusLocked,
            ["status_suspended"] = StatusSuspended,
            ["status_archived"] = StatusArchived,
            ["last_never"] = LastNever,
            ["empty_chip"] = EmptyChip,
            ["refused"] = Refused,
            ["failed"] = Failed,
            ["back"] = Back,
            ["meta_never"] = MetaNever,
            ["archive_button"] = ArchiveButton,
            ["save_button"] = SaveButton,
            ["cancel"] = Cancel,
            ["required"] = CommonStringKeys.Required,
            ["card_details"] = CardDetails,
            ["field_name"] = FieldName,
            ["field_phone"] = FieldPhone,
            ["field_joined"] = FieldJoined,
            ["field_job"] = FieldJob,
            ["field_note"] = FieldNote,
            ["required_mark"] = RequiredMark,
            ["crumb_separator"] = CrumbSeparator,
            ["optional"] = Optional,
            ["job_hint"] = JobHint,
            ["name_required"] = NameRequired,
            ["card_access"] = CardAccess,
            ["access_can_sign_in"] = AccessCanSignIn,
            ["access_off_text"] = AccessOffText,
            ["access_give"] = AccessGive,
            ["field_role"] = FieldRole,
            ["field_pin"] = FieldPin,
            ["field_signs_in"] = FieldSignsIn,
            ["field_password"] = FieldPassword,
            ["pin_held"] = PinHeld,
            ["pin_none"] = PinNone,
            ["password_none"] = PasswordNone,
            ["pin_reset"] = PinReset,
            ["pin_unlock"] = PinUnlock,
            ["pin_hint_strict"] = PinHintStrict,
            ["pin_hint_new"] = PinHintNew,
            ["signs_in_pin"] = SignsInPin,
            ["signs_in_password"] = SignsInPassword,
            ["signs_in_hint"] = SignsInHint,
            ["password_hint"] = PasswordHint,
            ["role_own"] = RoleOwn,
            ["access_own"] = AccessOwn,
            ["locked_unlock_reset"] = LockedUnlockReset,
            ["card_activity"] = CardActivity,
            ["activity_caption"] = ActivityCaption,
            ["figures_sales"] = FiguresSales,
            ["figures_worth"] = FiguresWorth,
            ["figures_discounts"] = FiguresDiscounts,
            ["figures_voided"] = FiguresVoided,
            ["activity_empty_heading"] = ActivityEmptyHeading,
            ["activity_empty_access"] = ActivityEmptyAccess,
            ["event_signed_in"] = EventSignedIn,
            ["event_wrong_pin"] = EventWrongPin,
            ["event_locked_out"] = EventLockedOut,
            ["event_screen_locked"] = EventScreenLocked,
            ["event_role_changed"] = EventRoleChanged,
            ["event_credential_changed"] = EventCredentialChanged,
            ["event_access_given"] = EventAccessGiven,
            ["event_access_removed"] = EventAccessRemoved,
            ["event_sale_voided"] = EventSaleVoided,
            ["event_approval_received"] = EventApprovalReceived,
            ["event_approval_given"] = EventApprovalGiven,
            ["event_added"] = EventAdded,
            ["event_details_changed"] = EventDetailsChanged,
            ["event_archived"] = EventArchived,
            ["new_title"] = NewTitle,
            ["new_subtitle"] = NewSubtitle,
            ["close"] = Close,
            ["save"] = Save,
            ["new_access_label"] = NewAccessLabel,
            ["new_access_text"] = NewAccessText,
            ["new_notice_text"] = NewNoticeText,
            ["new_notice_someone"] = NewNoticeSomeone,
            ["handover_text"] = HandOverText,
            ["handover_text_both"] = HandOverTextBoth,
            ["handover_pin"] = HandOverPin,
            ["handover_pin_again"] = HandOverPinAgain,
            ["handover_password"] = HandOverPassword,
            ["handover_password_again"] = HandOverPasswordAgain,
            ["handover_forget"] = HandOverForget,
            ["handover_where"] = HandOverWhere,
            ["handover_save"] = HandOverSave,
            ["handover_pin_digits"] = HandOverPinDigits,
            ["handover_pins_differ"] = HandOverPinsDiffer,
            ["handover_passwords_differ"] = HandOverPasswordsDiffer,
            ["handover_password_refused"] = HandOverPasswordRefused,
            ["handover_not_owner"] = HandOverNotOwner,
            ["handover_no_salt"] = HandOverNoSalt,
            ["handover_failed"] = HandOverFailed,
            ["archive_lead"] = ArchiveLead,
            ["archive_text2"] = ArchiveText2,
            ["archive_notice_lead"] = ArchiveNoticeLead,
            ["archive_notice_text"] = ArchiveNoticeText,
            ["archive_why"] = ArchiveWhy,
            ["archive_why_hint"] = ArchiveWhyHint,
            ["archive_keep"] = ArchiveKeep,
            ["archive_confirm"] = ArchiveConfirm,
            ["refused_permission"] = RefusedPermission,
            ["refused_own"] = RefusedOwn,
            ["refused_not_owner"] = RefusedNotOwner,
            ["refused_role"] = RefusedRole,
            ["refused_archived"] = RefusedArchived,
            ["refused_failed"] = RefusedFailed,
        };
}
