/*
 * Defines the localisation keys for the customer-groups screens as static ResourceKey fields, each
 * built once by ResourceKey.For from a dotted string under the customers.groups prefix. The Labels
 * property exposes a subset of those same field values under short snake_case names, so a lookup
 * by name yields the same key a typed field reference gives. The class carries the EditionFeature
 * attribute with Feature.MultiCustomerGroups. Labels reads the fields while it is being built, so
 * the fields must be initialised first, and their position above it in the source ensures that.
 */
using System.Collections.Generic;
using TalroVia.Core.Editions;
using TalroVia.Presentation.Localisation;

namespace TalroVia.Presentation.Features.CustomerGroups;

/// <summary>Stable keys for English and Urdu strings.</summary>
[EditionFeature(Feature.MultiCustomerGroups)]
public static class CustomerGroupsStringKeys
{
    /// <summary>
    /// The string passed to ResourceKey.For identifies the key, not the C# field name. Renaming a
    /// field changes nothing at run time, but editing the string changes the key that every reader
    /// of that field gets. For example, FindPlaceholder carries
    /// "customers.groups.find.placeholder", and Labels lists it as "find_placeholder": that is the
    /// text after the prefix with dots turned into underscores.
    /// </summary>
    public static readonly ResourceKey FindPlaceholder = ResourceKey.For("customers.groups.find.placeholder");
    public static readonly ResourceKey FindName = ResourceKey.For("customers.groups.find.name");
    public static readonly ResourceKey FindClear = ResourceKey.For("customers.groups.find.clear");
    /// <summary>
    /// NewGroup's text, "new_group", already uses an underscore, so its Labels name is the same as
    /// that text.
    /// </summary>
    public static readonly ResourceKey NewGroup = ResourceKey.For("customers.groups.new_group");
    /// <summary>
    /// Column keys sit under customers.groups.column. ColumnGroup, ColumnCustomers and
    /// ColumnDiscount are separate keys from ColumnCustomer and ColumnAccount, so adding a column
    /// means adding a new field rather than reusing one of these.
    /// </summary>
    public static readonly ResourceKey ColumnGroup = ResourceKey.For("customers.groups.column.group");
    public static readonly ResourceKey ColumnCustomers = ResourceKey.For("customers.groups.column.customers");
    public static readonly ResourceKey ColumnDiscount = ResourceKey.For("customers.groups.column.discount");
    public static readonly ResourceKey ColumnCustomer = ResourceKey.For("customers.groups.column.customer");
    public static readonly ResourceKey ColumnAccount = ResourceKey.For("customers.groups.column.account");
    /// <summary>
    /// DiscountNone and DiscountPercent are alternatives for showing one discount value. Neither is
    /// listed in Labels, so code needing them must reference these fields directly.
    /// </summary>
    public static readonly ResourceKey DiscountNone = ResourceKey.For("customers.groups.discount.none");
    public static readonly ResourceKey DiscountPercent = ResourceKey.For("customers.groups.discount.percent");
    /// <summary>
    /// Footer's string "customers.groups.footer" is the dotted parent of the strings in
    /// FooterGroups and FooterCustomers. All three strings differ, so they are three distinct keys.
    /// The same holds for Archive against the archive.* keys, and for Archived against
    /// ArchivedToast. New keys must keep every string unique.
    /// </summary>
    public static readonly ResourceKey FooterGroups = ResourceKey.For("customers.groups.footer.groups");
    public static readonly ResourceKey FooterCustomers = ResourceKey.For("customers.groups.footer.customers");
    public static readonly ResourceKey Footer = ResourceKey.For("customers.groups.footer");
    /// <summary>
    /// NoticeLead and NoticeText are two separate keys rather than one combined string, and Labels
    /// exposes them separately as "notice_lead" and "notice_text".
    /// </summary>
    public static readonly ResourceKey NoticeLead = ResourceKey.For("customers.groups.notice.lead");
    public static readonly ResourceKey NoticeText = ResourceKey.For("customers.groups.notice.text");
    /// <summary>
    /// ShowArchived, Archived and Restore all appear in Labels. MembersShowArchived further down is
    /// a different key under members and is not in Labels.
    /// </summary>
    public static readonly ResourceKey ShowArchived = ResourceKey.For("customers.groups.show_archived");
    public static readonly ResourceKey Archived = ResourceKey.For("customers.groups.archived");
    public static readonly ResourceKey Restore = ResourceKey.For("customers.groups.restore");
    /// <summary>
    /// EmptyFirst and EmptySearch are two distinct empty-state keys, chosen by the caller. Neither
    /// appears in Labels.
    /// </summary>
    public static readonly ResourceKey EmptyFirst = ResourceKey.For("customers.groups.empty.first");
    public static readonly ResourceKey EmptySearch = ResourceKey.For("customers.groups.empty.search");
    /// <summary>
    /// Failed, Retry and Refused are sibling keys, but only Retry is in Labels, so a by-name lookup
    /// of "failed" or "refused" finds nothing.
    /// </summary>
    public static readonly ResourceKey Failed = ResourceKey.For("customers.groups.failed");
    public static readonly ResourceKey Retry = ResourceKey.For("customers.groups.retry");
    public static readonly ResourceKey Refused = ResourceKey.For("customers.groups.refused");
    /// <summary>
    /// Saved, ArchivedToast, RestoredToast and ActionFailed are kept out of Labels and are
    /// reachable only through these fields.
    /// </summary>
    public static readonly ResourceKey Saved = ResourceKey.For("customers.groups.saved");
    public static readonly ResourceKey ArchivedToast = ResourceKey.For("customers.groups.archived_toast");
    public static readonly ResourceKey RestoredToast = ResourceKey.For("customers.groups.restored_toast");
    public static readonly ResourceKey ActionFailed = ResourceKey.For("customers.groups.action_failed");
    /// <summary>
    /// Back, EditGroup and Archive are in Labels. Badge, which sits between them, is not.
    /// </summary>
    public static readonly ResourceKey Back = ResourceKey.For("customers.groups.back");
    public static readonly ResourceKey Badge = ResourceKey.For("customers.groups.badge");
    public static readonly ResourceKey EditGroup = ResourceKey.For("customers.groups.edit_group");
    public static readonly ResourceKey Archive = ResourceKey.For("customers.groups.archive");
    /// <summary>
    /// GetsTitle and GetsNotice are in Labels, while GetsDiscount here and GetsCredit further down
    /// are reachable only through their fields.
    /// </summary>
    public static readonly ResourceKey GetsTitle = ResourceKey.For("customers.groups.gets.title");
    public static readonly ResourceKey GetsDiscount = ResourceKey.For("customers.groups.gets.discount");
    public static readonly ResourceKey GetsNotice = ResourceKey.For("customers.groups.gets.notice");
    /// <summary>
    /// MembersTitle, MembersHint and MembersEmpty are in Labels, but MembersShowArchived is not.
    /// </summary>
    public static readonly ResourceKey MembersTitle = ResourceKey.For("customers.groups.members.title");
    public static readonly ResourceKey MembersHint = ResourceKey.For("customers.groups.members.hint");
    public static readonly ResourceKey MembersEmpty = ResourceKey.For("customers.groups.members.empty");
    public static readonly ResourceKey MembersShowArchived = ResourceKey.For("customers.groups.members.show_archived");
    /// <summary>
    /// Three separate balance keys under customers.groups.balance. The caller picks one of them,
    /// and none is listed in Labels.
    /// </summary>
    public static readonly ResourceKey BalanceOwesYou = ResourceKey.For("customers.groups.balance.owes_you");
    public static readonly ResourceKey BalanceYouOwe = ResourceKey.For("customers.groups.balance.you_owe");
    public static readonly ResourceKey BalanceClear = ResourceKey.For("customers.groups.balance.clear");
    public static readonly ResourceKey NotFound = ResourceKey.For("customers.groups.not_found");
    /// <summary>
    /// EditorNewTitle and EditorNewSubtitle pair with EditorEditTitle. There is no edit-mode
    /// subtitle key, and none of the three is in Labels.
    /// </summary>
    public static readonly ResourceKey EditorNewTitle = ResourceKey.For("customers.groups.editor.new_title");
    public static readonly ResourceKey EditorNewSubtitle = ResourceKey.For("customers.groups.editor.new_subtitle");
    public static readonly ResourceKey EditorEditTitle = ResourceKey.For("customers.groups.editor.edit_title");
    /// <summary>
    /// Field labels and their hints are paired by name; for example, FieldName has no hint, while
    /// FieldNameUrdu has FieldNameUrduHint. Every field.* key from here through FieldCreditHint is
    /// in Labels, except ColourNone, which sits under the separate colour prefix.
    /// </summary>
    public static readonly ResourceKey FieldName = ResourceKey.For("customers.groups.field.name");
    public static readonly ResourceKey FieldNameUrdu = ResourceKey.For("customers.groups.field.name_urdu");
    public static readonly ResourceKey FieldNameUrduHint = ResourceKey.For("customers.groups.field.name_urdu_hint");
    public static readonly ResourceKey FieldColour = ResourceKey.For("customers.groups.field.colour");
    public static readonly ResourceKey FieldColourHint = ResourceKey.For("customers.groups.field.colour_hint");
    public static readonly ResourceKey ColourNone = ResourceKey.For("customers.groups.colour.none");
    public static readonly ResourceKey FieldDiscount = ResourceKey.For("customers.groups.field.discount");
    public static readonly ResourceKey FieldDiscountHint = ResourceKey.For("customers.groups.field.discount_hint");
    public static readonly ResourceKey FieldDiscountAffix = ResourceKey.For("customers.groups.field.discount_affix");
    public static readonly ResourceKey FieldCredit = ResourceKey.For("customers.groups.field.credit");
    public static readonly ResourceKey FieldCreditHint = ResourceKey.For("customers.groups.field.credit_hint");
    /// <summary>
    /// The two credit error keys and GetsCredit, CreditShopDefault and CreditNone are declared
    /// among the credit field keys. They sit under their own prefixes (error, gets, credit) and are
    /// not in Labels.
    /// </summary>
    public static readonly ResourceKey ErrorCreditLimit = ResourceKey.For("customers.groups.error.credit_limit");
    public static readonly ResourceKey ErrorCreditPermission = ResourceKey.For("customers.groups.error.credit_permission");
    public static readonly ResourceKey GetsCredit = ResourceKey.For("customers.groups.gets.credit");
    public static readonly ResourceKey CreditShopDefault = ResourceKey.For("customers.groups.credit.shop_default");
    public static readonly ResourceKey CreditNone = ResourceKey.For("customers.groups.credit.none");
    /// <summary>
    /// EditorSave, EditorCancel and EditorClose are in Labels. EditorUnnamed and the three
    /// EditorNotice keys below are not.
    /// </summary>
    public static readonly ResourceKey EditorSave = ResourceKey.For("customers.groups.editor.save");
    public static readonly ResourceKey EditorCancel = ResourceKey.For("customers.groups.editor.cancel");
    public static readonly ResourceKey EditorClose = ResourceKey.For("customers.groups.editor.close");
    public static readonly ResourceKey EditorUnnamed = ResourceKey.For("customers.groups.editor.unnamed");
    /// <summary>
    /// EditorNoticeNew, EditorNoticeExisting and EditorNoticeEmpty are alternatives for the editor
    /// notice, selected by the caller.
    /// </summary>
    public static readonly ResourceKey EditorNoticeNew = ResourceKey.For("customers.groups.editor.notice_new");
    public static readonly ResourceKey EditorNoticeExisting = ResourceKey.For("customers.groups.editor.notice_existing");
    public static readonly ResourceKey EditorNoticeEmpty = ResourceKey.For("customers.groups.editor.notice_empty");
    /// <summary>
    /// General error keys under customers.groups.error, separate from the credit errors above and
    /// from the change.* and add.* error keys. None is in Labels.
    /// </summary>
    public static readonly ResourceKey ErrorDuplicate = ResourceKey.For("customers.groups.error.duplicate");
    public static readonly ResourceKey ErrorDiscount = ResourceKey.For("customers.groups.error.discount");
    public static readonly ResourceKey ErrorPermission = ResourceKey.For("customers.groups.error.permission");
    public static readonly ResourceKey ErrorUnknown = ResourceKey.For("customers.groups.error.unknown");
    public static readonly ResourceKey ErrorFailed = ResourceKey.For("customers.groups.error.failed");
    /// <summary>
    /// The archive.* keys are in Labels only for the refused text, how and note keys and the close,
    /// confirm and cancel buttons. ArchiveTitle, ArchiveRefusedLead, ArchiveShow and
    /// ArchiveConfirmText must be read from their fields.
    /// </summary>
    public static readonly ResourceKey ArchiveTitle = ResourceKey.For("customers.groups.archive.title");
    public static readonly ResourceKey ArchiveRefusedLead = ResourceKey.For("customers.groups.archive.refused_lead");
    public static readonly ResourceKey ArchiveRefusedText = ResourceKey.For("customers.groups.archive.refused_text");
    public static readonly ResourceKey ArchiveRefusedHow = ResourceKey.For("customers.groups.archive.refused_how");
    public static readonly ResourceKey ArchiveRefusedNote = ResourceKey.For("customers.groups.archive.refused_note");
    public static readonly ResourceKey ArchiveShow = ResourceKey.For("customers.groups.archive.show");
    public static readonly ResourceKey ArchiveClose = ResourceKey.For("customers.groups.archive.close");
    public static readonly ResourceKey ArchiveConfirmText = ResourceKey.For("customers.groups.archive.confirm_text");
    public static readonly ResourceKey ArchiveConfirm = ResourceKey.For("customers.groups.archive.confirm");
    public static readonly ResourceKey ArchiveCancel = ResourceKey.For("customers.groups.archive.cancel");
    /// <summary>
    /// Keys under customers.groups.change mostly come in pairs, each with a "none" or no-group
    /// variant: ChangeLineDiscount/ChangeLineNone, ChangeGetsPercent/ChangeGetsNone,
    /// ChangeMove/ChangeMoveNone and ChangeToast/ChangeToastNone. Only ChangeCancel is listed in
    /// Labels.
    /// </summary>
    public static readonly ResourceKey ChangeTitle = ResourceKey.For("customers.groups.change.title");
    public static readonly ResourceKey ChangeNoGroup = ResourceKey.For("customers.groups.change.no_group");
    public static readonly ResourceKey ChangeNoGroupLine = ResourceKey.For("customers.groups.change.no_group_line");
    public static readonly ResourceKey ChangeLineDiscount = ResourceKey.For("customers.groups.change.line_discount");
    public static readonly ResourceKey ChangeLineNone = ResourceKey.For("customers.groups.change.line_none");
    public static readonly ResourceKey ChangeGetsPercent = ResourceKey.For("customers.groups.change.gets_percent");
    public static readonly ResourceKey ChangeGetsNone = ResourceKey.For("customers.groups.change.gets_none");
    public static readonly ResourceKey ChangeNotice = ResourceKey.For("customers.groups.change.notice");
    public static readonly ResourceKey ChangeNoticeNoBalance = ResourceKey.For("customers.groups.change.notice_no_balance");
    public static readonly ResourceKey ChangeMove = ResourceKey.For("customers.groups.change.move");
    public static readonly ResourceKey ChangeMoveNone = ResourceKey.For("customers.groups.change.move_none");
    public static readonly ResourceKey ChangeCancel = ResourceKey.For("customers.groups.change.cancel");
    public static readonly ResourceKey ChangeToast = ResourceKey.For("customers.groups.change.toast");
    public static readonly ResourceKey ChangeToastNone = ResourceKey.For("customers.groups.change.toast_none");
    public static readonly ResourceKey ChangeErrorGroup = ResourceKey.For("customers.groups.change.error_group");
    public static readonly ResourceKey ChangeErrorCustomer = ResourceKey.For("customers.groups.change.error_customer");
    public static readonly ResourceKey ChangeErrorPermission = ResourceKey.For("customers.groups.change.error_permission");
    public static readonly ResourceKey ChangeErrorFailed = ResourceKey.For("customers.groups.change.error_failed");
    public static readonly ResourceKey ChangeUnavailable = ResourceKey.For("customers.groups.change.unavailable");
    /// <summary>
    /// Keys under customers.groups.add. AddFindPlaceholder and AddFindName use add.find.*, so they
    /// are separate from FindPlaceholder and FindName despite the similar suffixes. In Labels they
    /// appear as "add_find_placeholder" and "add_find_name".
    /// </summary>
    public static readonly ResourceKey AddButton = ResourceKey.For("customers.groups.add.button");
    public static readonly ResourceKey AddTitle = ResourceKey.For("customers.groups.add.title");
    public static readonly ResourceKey AddSubtitle = ResourceKey.For("customers.groups.add.subtitle");
    public static readonly ResourceKey AddFindPlaceholder = ResourceKey.For("customers.groups.add.find.placeholder");
    public static readonly ResourceKey AddFindName = ResourceKey.For("customers.groups.add.find.name");
    public static readonly ResourceKey AddShowing = ResourceKey.For("customers.groups.add.showing");
    public static readonly ResourceKey AddShowMore = ResourceKey.For("customers.groups.add.show_more");
    public static readonly ResourceKey AddNoGroup = ResourceKey.For("customers.groups.add.no_group");
    public static readonly ResourceKey AddEmpty = ResourceKey.For("customers.groups.add.empty");
    public static readonly ResourceKey AddEmptySearch = ResourceKey.For("customers.groups.add.empty_search");
    /// <summary>
    /// The add.notice.* keys are alternatives; AddNoticeLeave and AddNoticeLeaveSingle are two keys
    /// rather than one. None of them is in Labels.
    /// </summary>
    public static readonly ResourceKey AddNoticeMove = ResourceKey.For("customers.groups.add.notice.move");
    public static readonly ResourceKey AddNoticeLeave = ResourceKey.For("customers.groups.add.notice.leave");
    public static readonly ResourceKey AddNoticeLeaveSingle = ResourceKey.For("customers.groups.add.notice.leave_single");
    public static readonly ResourceKey AddNoticeUnchanged = ResourceKey.For("customers.groups.add.notice.unchanged");
    public static readonly ResourceKey AddNoticeDiscount = ResourceKey.For("customers.groups.add.notice.discount");
    public static readonly ResourceKey AddCap = ResourceKey.For("customers.groups.add.cap");
    public static readonly ResourceKey AddSave = ResourceKey.For("customers.groups.add.save");
    public static readonly ResourceKey AddCancel = ResourceKey.For("customers.groups.add.cancel");
    public static readonly ResourceKey AddToast = ResourceKey.For("customers.groups.add.toast");
    /// <summary>
    /// The add error keys mirror the change error keys, adding AddErrorNothing and AddErrorEmpty.
    /// Like the change errors, they are reachable only through their fields.
    /// </summary>
    public static readonly ResourceKey AddSkipped = ResourceKey.For("customers.groups.add.skipped");
    public static readonly ResourceKey AddErrorNothing = ResourceKey.For("customers.groups.add.error_nothing");
    public static readonly ResourceKey AddErrorGroup = ResourceKey.For("customers.groups.add.error_group");
    public static readonly ResourceKey AddErrorEmpty = ResourceKey.For("customers.groups.add.error_empty");
    public static readonly ResourceKey AddErrorPermission = ResourceKey.For("customers.groups.add.error_permission");
    public static readonly ResourceKey AddErrorFailed = ResourceKey.For("customers.groups.add.error_failed");
    /// <summary>
    /// This is the last field before Labels. Static initialisers run in source order, so any field
    /// that Labels references must stay above it, or Labels would capture the field's unassigned
    /// default value.
    /// </summary>
    public static readonly ResourceKey AddUnavailable = ResourceKey.For("customers.groups.add.unavailable");

    /// <summary>
    /// Built once when the type is initialised, using indexer assignments. A repeated name would
    /// therefore overwrite the earlier entry silently instead of throwing. The dictionary uses the
    /// default ordinal, case-sensitive string comparer. Reading a name that is not listed through
    /// the indexer throws KeyNotFoundException, while TryGetValue returns false. Only the fields
    /// listed here can be looked up by name. To expose another key, add an entry whose name follows
    /// the same rule: the text after "customers.groups.", with dots replaced by underscores.
    /// </summary>
    public static IReadOnlyDictionary<string, ResourceKey> Labels { get; } =
        new Dictionary<string, ResourceKey>
        {
            ["find_placeholder"] = FindPlaceholder,
            ["find_name"] = FindName,
            ["find_clear"] = FindClear,
            ["new_group"] = NewGroup,
            ["column_group"] = ColumnGroup,
            ["column_customers"] = ColumnCustomers,
            ["column_discount"] = ColumnDiscount,
            ["column_customer"] = ColumnCustomer,
            ["column_account"] = ColumnAccount,
            ["notice_lead"] = NoticeLead,
            ["notice_text"] = NoticeText,
            ["show_archived"] = ShowArchived,
            ["archived"] = Archived,
            ["restore"] = Restore,
            ["retry"] = Retry,
            ["back"] = Back,
            ["edit_group"] = EditGroup,
            ["archive"] = Archive,
            ["gets_title"] = GetsTitle,
            ["gets_notice"] = GetsNotice,
            ["members_title"] = MembersTitle,
            ["members_hint"] = MembersHint,
            ["members_empty"] = MembersEmpty,
            ["field_name"] = FieldName,
            ["field_name_urdu"] = FieldNameUrdu,
            ["field_name_urdu_hint"] = FieldNameUrduHint,
            ["field_colour"] = FieldColour,
            ["field_colour_hint"] = FieldColourHint,
            ["field_discount"] = FieldDiscount,
            ["field_discount_hint"] = FieldDiscountHint,
            ["field_discount_affix"] = FieldDiscountAffix,
            ["field_credit"] = FieldCredit,
            ["field_credit_hint"] = FieldCreditHint,
            ["editor_save"] = EditorSave,
            ["editor_cancel"] = EditorCancel,
            ["editor_close"] = EditorClose,
            ["archive_refused_text"] = ArchiveRefusedText,
            ["archive_refused_how"] = ArchiveRefusedHow,
            ["archive_refused_note"] = ArchiveRefusedNote,
            ["archive_close"] = ArchiveClose,
            ["archive_confirm"] = ArchiveConfirm,
            ["archive_cancel"] = ArchiveCancel,
            ["change_cancel"] = ChangeCancel,
            ["add_button"] = AddButton,
            ["add_subtitle"] = AddSubtitle,
            ["add_find_placeholder"] = AddFindPlaceholder,
            ["add_find_name"] = AddFindName,
            ["add_show_more"] = AddShowMore,
            ["add_cancel"] = AddCancel,
        };
}
