/*
 * Holds, as static read-only fields, the resource keys for the supplier payments screens: find
 * box, toolbar and filters, summary tiles, movement grid, empty states, notices, the pay dialog,
 * the payment detail and the void dialog. Each field is built once by ResourceKey.For from a
 * dotted literal under the 'purchases.payments.' prefix, so callers read the field instead of
 * repeating the string. Once every field is set, the Labels dictionary gathers a hand-picked
 * subset of them under short string names for lookup by name. The class keeps no other state, and
 * static initialisation in textual order is the only sequencing it relies on.
 */
using System.Collections.Generic;
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Localisation;

/// <summary>
/// Every visible string of the Supplier (vendor) Payments surface, as the
/// stable keys the string table is keyed by. ONE pin both the ViewModel and
/// the Avalonia view reference, so the table and the surface can never name
/// a key differently. SP.1b adds the movement grid and the "+ Pay"
/// dialog keys.
/// </summary>
[EditionFeature(Feature.PurchasesVendorPayments)]
public static class SupplierPaymentsStringKeys
{
    // ---- Find box --------------------------------------------------------
    public static readonly ResourceKey FindPlaceholder =
        ResourceKey.For("purchases.payments.find.placeholder");
    /// <summary>
    /// Each key is created from its literal once, when the class is first initialised, and cannot
    /// be reassigned. Changing the literal changes the key every caller gets; renaming the field
    /// does not.
    /// </summary>
    public static readonly ResourceKey FindName =
        ResourceKey.For("purchases.payments.find.name");
    /// <summary>
    /// FindPlaceholder, FindName and FindClear all sit under 'purchases.payments.find.', and all
    /// three are also reachable through Labels under 'find_' plus the same tail.
    /// </summary>
    public static readonly ResourceKey FindClear =
        ResourceKey.For("purchases.payments.find.clear");

    // ---- Toolbar ---------------------------------------------------------
    public static readonly ResourceKey PayButton =
        ResourceKey.For("purchases.payments.pay.button");
    /// <summary>
    /// The filter keys use the plural 'filters.' segment in their strings, while their Labels names
    /// use 'filter_'. The short names are literal dictionary keys, not computed from these strings,
    /// so 'filter_supplier' leads to 'purchases.payments.filters.supplier'.
    /// </summary>
    public static readonly ResourceKey FiltersButton =
        ResourceKey.For("purchases.payments.filters.button");
    /// <summary>
    /// The supplier filter's label is a separate key from its closed-state prompt below, so the
    /// string table can give the two different texts.
    /// </summary>
    public static readonly ResourceKey FilterSupplier =
        ResourceKey.For("purchases.payments.filters.supplier");
    /// <summary>
    /// The supplier filter's closed-state prompt.
    /// </summary>
    public static readonly ResourceKey FilterSupplierPlaceholder =
        ResourceKey.For("purchases.payments.filters.supplier_placeholder");
    /// <summary>
    /// The date filter's key stays under 'filters.', while the calendar's label further down has
    /// its own 'purchases.payments.calendar.' prefix.
    /// </summary>
    public static readonly ResourceKey FilterDate =
        ResourceKey.For("purchases.payments.filters.date");
    /// <summary>
    /// FilterClear, PickerClear and FindClear are three distinct keys, so each clear control can
    /// read differently. All three appear in Labels.
    /// </summary>
    public static readonly ResourceKey FilterClear =
        ResourceKey.For("purchases.payments.filters.clear");

    // ---- Searchable filter picker ----------------------------------------
    public static readonly ResourceKey PickerNoResults =
        ResourceKey.For("purchases.payments.picker.no_results");
    /// <summary>
    /// PickerClear and PickerNoResults share the 'picker.' segment and are both listed in Labels,
    /// as 'picker_clear' and 'picker_no_results'.
    /// </summary>
    public static readonly ResourceKey PickerClear =
        ResourceKey.For("purchases.payments.picker.clear");
    /// <summary>
    /// CalendarLabel is grouped with the picker keys here but uses its own 'calendar.' segment
    /// rather than 'picker.' or 'filters.'.
    /// </summary>
    public static readonly ResourceKey CalendarLabel =
        ResourceKey.For("purchases.payments.calendar.label");

    // ---- Summary tiles ---------------------------------------------------
    public static readonly ResourceKey TileOweLabel =
        ResourceKey.For("purchases.payments.tile.owe.label");
    /// <summary>
    /// Only the '_label' key of each tile is in Labels. The line keys for owe, owe floor, paid and
    /// due are absent, so a lookup by a name such as 'tile_owe_line' finds nothing.
    /// </summary>
    public static readonly ResourceKey TileOweLine =
        ResourceKey.For("purchases.payments.tile.owe.line");
    /// <summary>
    /// A second line key for the owe tile, beside TileOweLine. This class only supplies both keys
    /// and holds no rule for choosing between them.
    /// </summary>
    public static readonly ResourceKey TileOweLineFloor =
        ResourceKey.For("purchases.payments.tile.owe.line_floor");
    /// <summary>
    /// The paid tile follows the owe tile's pattern, with a '.label' key and a '.line' key under
    /// 'tile.paid.'.
    /// </summary>
    public static readonly ResourceKey TilePaidLabel =
        ResourceKey.For("purchases.payments.tile.paid.label");
    /// <summary>
    /// The paid tile's line key. Like the other tile line keys, it is not in Labels.
    /// </summary>
    public static readonly ResourceKey TilePaidLine =
        ResourceKey.For("purchases.payments.tile.paid.line");
    /// <summary>
    /// The due tile's label key, listed in Labels as 'tile_due_label'.
    /// </summary>
    public static readonly ResourceKey TileDueLabel =
        ResourceKey.For("purchases.payments.tile.due.label");
    /// <summary>
    /// The due tile's line key. The due tile has a single line key, like the paid tile; only the
    /// owe tile has the extra floor variant.
    /// </summary>
    public static readonly ResourceKey TileDueLine =
        ResourceKey.For("purchases.payments.tile.due.line");

    // ---- The chips strip's own landmark label ----------------------------
    public static readonly ResourceKey ChipsName =
        ResourceKey.For("purchases.payments.chips.name");
    /// <summary>
    /// ChipAll lives under the same 'chips.' segment as ChipsName, but only ChipsName is in Labels.
    /// </summary>
    public static readonly ResourceKey ChipAll =
        ResourceKey.For("purchases.payments.chips.all");

    // ---- Movement grid (caption + headers, landmark-named: SP.1b) --------
    public static readonly ResourceKey TableCaption =
        ResourceKey.For("purchases.payments.table.caption");
    /// <summary>
    /// All six column-header keys share 'purchases.payments.column.', and each is in Labels as
    /// 'column_' plus the same tail, e.g. ColumnHow as 'column_how'. TableCaption above is not in
    /// Labels.
    /// </summary>
    public static readonly ResourceKey ColumnPayment =
        ResourceKey.For("purchases.payments.column.payment");
    /// <summary>
    /// The supplier column header. Its string differs from FilterSupplier and DialogSupplier, so
    /// the grid, the filter and the dialog can each label the supplier differently.
    /// </summary>
    public static readonly ResourceKey ColumnSupplier =
        ResourceKey.For("purchases.payments.column.supplier");
    /// <summary>
    /// The 'how' column header. The dialog's DialogHow and the detail view's FactHow are separate
    /// keys with their own strings.
    /// </summary>
    public static readonly ResourceKey ColumnHow =
        ResourceKey.For("purchases.payments.column.how");
    /// <summary>
    /// The Cleared column's header. The verbs shown in its cells are the 'row.' keys below, not
    /// 'column.' keys.
    /// </summary>
    public static readonly ResourceKey ColumnCleared =
        ResourceKey.For("purchases.payments.column.cleared");
    /// <summary>
    /// The amount column header. FactAmount and DialogAmount are separate keys, so the three can
    /// read differently.
    /// </summary>
    public static readonly ResourceKey ColumnAmount =
        ResourceKey.For("purchases.payments.column.amount");
    /// <summary>
    /// The last of the six headers. ColumnBy and FactBy are distinct keys.
    /// </summary>
    public static readonly ResourceKey ColumnBy =
        ResourceKey.For("purchases.payments.column.by");

    // The Cleared column's verbs.
    public static readonly ResourceKey ClearedFull =
        ResourceKey.For("purchases.payments.row.cleared_full");
    /// <summary>
    /// The Cleared verbs all live under 'row.', and none of them is in Labels, so they are reached
    /// only through the fields.
    /// </summary>
    public static readonly ResourceKey ClearedPart =
        ResourceKey.For("purchases.payments.row.cleared_part");
    /// <summary>
    /// Another Cleared-column verb. Its string sits beside cleared_full and cleared_part under
    /// 'row.'.
    /// </summary>
    public static readonly ResourceKey ClearedMany =
        ResourceKey.For("purchases.payments.row.cleared_many");
    /// <summary>
    /// The advance form of the Cleared verb. The combined advance form follows as its own key
    /// rather than being composed here.
    /// </summary>
    public static readonly ResourceKey ClearedAdvance =
        ResourceKey.For("purchases.payments.row.cleared_advance");
    /// <summary>
    /// A separate key from ClearedAdvance. This class holds no logic that joins a cleared verb and
    /// an advance verb into one.
    /// </summary>
    public static readonly ResourceKey ClearedPlusAdvance =
        ResourceKey.For("purchases.payments.row.cleared_plus_advance");
    /// <summary>
    /// The field name carries 'Cleared', but the key string is 'row.void_of', without it. Lookups
    /// go by the string.
    /// </summary>
    public static readonly ResourceKey ClearedVoidOf =
        ResourceKey.For("purchases.payments.row.void_of");
    /// <summary>
    /// PillVoided ('row.voided') and PillVoid ('row.void') are two distinct keys whose strings
    /// differ only by the ending.
    /// </summary>
    public static readonly ResourceKey PillVoided =
        ResourceKey.For("purchases.payments.row.voided");
    /// <summary>
    /// Kept apart from DetailStatusVoid and DetailNoteVoid, which use the 'detail.' prefix, so the
    /// grid pill and the detail view can word this differently.
    /// </summary>
    public static readonly ResourceKey PillVoid =
        ResourceKey.For("purchases.payments.row.void");
    /// <summary>
    /// A row-level key under 'row.'. The detail view's paid-from fact uses the separate
    /// FactPaidFrom key.
    /// </summary>
    public static readonly ResourceKey FromDrawer =
        ResourceKey.For("purchases.payments.row.from_drawer");

    // ---- Empty states ----------------------------------------------------
    public static readonly ResourceKey EmptyHeading =
        ResourceKey.For("purchases.payments.empty.heading");
    /// <summary>
    /// EmptyHeading and EmptyText are both in Labels as 'empty_heading' and 'empty_text'.
    /// </summary>
    public static readonly ResourceKey EmptyText =
        ResourceKey.For("purchases.payments.empty.text");
    /// <summary>
    /// EmptySearch is the one empty-state key missing from Labels. It is reached only through this
    /// field.
    /// </summary>
    public static readonly ResourceKey EmptySearch =
        ResourceKey.For("purchases.payments.empty.search");
    /// <summary>
    /// The filtered empty state. It is in Labels, unlike EmptySearch just above.
    /// </summary>
    public static readonly ResourceKey EmptyFiltered =
        ResourceKey.For("purchases.payments.empty.filtered");

    // ---- Notices (muted footer) + refusal fallbacks ----------------------
    public static readonly ResourceKey Refused =
        ResourceKey.For("purchases.payments.refused");
    /// <summary>
    /// Refused and Failed sit directly under 'purchases.payments.'. The dialog's RefuseGeneric and
    /// RefuseFailed are separate keys under 'refuse.'. Neither of these two is in Labels.
    /// </summary>
    public static readonly ResourceKey Failed =
        ResourceKey.For("purchases.payments.failed");
    /// <summary>
    /// Truncated is the only key in this block that Labels lists. The dialog has its own
    /// DialogTruncated key.
    /// </summary>
    public static readonly ResourceKey Truncated =
        ResourceKey.For("purchases.payments.truncated");
    /// <summary>
    /// The notice keys share 'notice.', and none is in Labels. The credit notices come later under
    /// the same prefix.
    /// </summary>
    public static readonly ResourceKey NoticePaid =
        ResourceKey.For("purchases.payments.notice.paid");
    /// <summary>
    /// A separate key from NoticePaid, for the advance case. Whichever caller posts the notice
    /// picks between them.
    /// </summary>
    public static readonly ResourceKey NoticePaidAdvance =
        ResourceKey.For("purchases.payments.notice.paid_advance");
    /// <summary>
    /// The voided notice. The void dialog's own strings are under the distinct 'void.' prefix
    /// further down.
    /// </summary>
    public static readonly ResourceKey NoticeVoided =
        ResourceKey.For("purchases.payments.notice.voided");

    // ---- The "+ Pay" dialog (SP.1b) --------------------------------------
    public static readonly ResourceKey DialogTitle =
        ResourceKey.For("purchases.payments.dialog.title");
    /// <summary>The dialog's supplier field.</summary>
    public static readonly ResourceKey DialogSupplier =
        ResourceKey.For("purchases.payments.dialog.supplier");
    /// <summary>
    /// The dialog's supplier prompt is in Labels as 'dialog_supplier_placeholder'. It is distinct
    /// from FilterSupplierPlaceholder.
    /// </summary>
    public static readonly ResourceKey DialogSupplierPlaceholder =
        ResourceKey.For("purchases.payments.dialog.supplier_placeholder");
    /// <summary>The resolved bill total beneath the supplier field.</summary>
    public static readonly ResourceKey DialogOwed =
        ResourceKey.For("purchases.payments.dialog.owed");
    /// <summary>
    /// DialogOwed, DialogOwedLate and DialogOwedNone are three alternative keys under
    /// 'dialog.owed'. None of them is in Labels.
    /// </summary>
    public static readonly ResourceKey DialogOwedLate =
        ResourceKey.For("purchases.payments.dialog.owed_late");
    /// <summary>
    /// The owed line when there is nothing to show. It is a separate key, so this case reads as its
    /// own text rather than as an empty DialogOwed.
    /// </summary>
    public static readonly ResourceKey DialogOwedNone =
        ResourceKey.For("purchases.payments.dialog.owed_none");
    /// <summary>Amount control and its chips.</summary>
    public static readonly ResourceKey DialogAmount =
        ResourceKey.For("purchases.payments.dialog.amount");
    /// <summary>
    /// The amount chips' keys. DialogAmount is in Labels, but DialogPayAll and DialogPayDue are
    /// not.
    /// </summary>
    public static readonly ResourceKey DialogPayAll =
        ResourceKey.For("purchases.payments.dialog.pay_all");
    /// <summary>
    /// The second amount chip, beside DialogPayAll, under 'dialog.'.
    /// </summary>
    public static readonly ResourceKey DialogPayDue =
        ResourceKey.For("purchases.payments.dialog.pay_due");
    /// <summary>
    /// DialogAccount is in Labels as 'dialog_account'. Its balance line below is not.
    /// </summary>
    public static readonly ResourceKey DialogAccount =
        ResourceKey.For("purchases.payments.dialog.account");
    /// <summary>
    /// The account's balance line, kept apart from the account label so each has its own text.
    /// </summary>
    public static readonly ResourceKey DialogAccountBalance =
        ResourceKey.For("purchases.payments.dialog.account_balance");
    // ---- The account CREDIT surface (supplier mirror) --------------------
    /// <summary>The resolved supplier's account-credit line ("Owes you X").</summary>
    public static readonly ResourceKey DialogOwesYou =
        ResourceKey.For("purchases.payments.dialog.owes_you");
    /// <summary>
    /// The credit keys in this block all use 'dialog.', 'preview.', 'refuse.', 'notice.' or 'void.'
    /// segments. None of them is in Labels.
    /// </summary>
    public static readonly ResourceKey DialogCreditTick =
        ResourceKey.For("purchases.payments.dialog.credit_tick");
    /// <summary>
    /// The use-credit control's key, beside DialogCreditTick under 'dialog.'.
    /// </summary>
    public static readonly ResourceKey DialogUseCredit =
        ResourceKey.For("purchases.payments.dialog.use_credit");
    /// <summary>
    /// PreviewCreditOnly and PreviewCreditAndCash are alternatives under 'preview.'. This class
    /// holds no rule for choosing one.
    /// </summary>
    public static readonly ResourceKey PreviewCreditOnly =
        ResourceKey.For("purchases.payments.preview.credit_only");
    /// <summary>
    /// The mixed credit-and-cash preview, beside the credit-only one.
    /// </summary>
    public static readonly ResourceKey PreviewCreditAndCash =
        ResourceKey.For("purchases.payments.preview.credit_and_cash");
    /// <summary>The refusal naming that the supplier's credit figure changed
    /// while the dialog was open.</summary>
    public static readonly ResourceKey RefuseCreditChanged =
        ResourceKey.For("purchases.payments.refuse.credit_changed");
    /// <summary>The account-credit payment method label.</summary>
    public static readonly ResourceKey CreditMethod =
        ResourceKey.For("purchases.payments.credit_method");
    /// <summary>The credit-only notice.</summary>
    public static readonly ResourceKey NoticeCreditOnly =
        ResourceKey.For("purchases.payments.notice.credit_only");
    /// <summary>The cash+credit notice.</summary>
    public static readonly ResourceKey NoticePaidWithCredit =
        ResourceKey.For("purchases.payments.notice.paid_with_credit");
    /// <summary>The void refusal when the supplier's credit is still in use.</summary>
    public static readonly ResourceKey VoidRefuseCreditInUse =
        ResourceKey.For("purchases.payments.void.refuse_credit_in_use");
    /// <summary>Method labelling.</summary>
    public static readonly ResourceKey DialogHow =
        ResourceKey.For("purchases.payments.dialog.how");
    /// <summary>The optional sub-line's own label.</summary>
    public static readonly ResourceKey DialogOption =
        ResourceKey.For("purchases.payments.dialog.option");
    /// <summary>Reference body line.</summary>
    public static readonly ResourceKey DialogReference =
        ResourceKey.For("purchases.payments.dialog.reference");
    /// <summary>
    /// DialogReference, DialogReferenceCheque and DialogChequeNote are all in Labels. The cheque
    /// form of the reference label is its own key rather than a variant of DialogReference.
    /// </summary>
    public static readonly ResourceKey DialogReferenceCheque =
        ResourceKey.For("purchases.payments.dialog.reference_cheque");
    /// <summary>
    /// The cheque note beneath the reference, listed in Labels as 'dialog_cheque_note'.
    /// </summary>
    public static readonly ResourceKey DialogChequeNote =
        ResourceKey.For("purchases.payments.dialog.cheque_note");
    /// <summary>
    /// The text for when no method is available. It is in Labels, while the matching refusal
    /// RefuseNoMethod is not.
    /// </summary>
    public static readonly ResourceKey DialogNoMethod =
        ResourceKey.For("purchases.payments.dialog.no_method");
    /// <summary>The optional per-bill allocation under the method row.</summary>
    public static readonly ResourceKey DialogChooseBills =
        ResourceKey.For("purchases.payments.dialog.choose_bills");
    /// <summary>
    /// DialogChooseBills, DialogOldestFirst and DialogBillsHeading are all in Labels under matching
    /// 'dialog_' names.
    /// </summary>
    public static readonly ResourceKey DialogOldestFirst =
        ResourceKey.For("purchases.payments.dialog.oldest_first");
    /// <summary>
    /// The heading over the per-bill rows. The row's composed text and its late marker follow as
    /// separate keys.
    /// </summary>
    public static readonly ResourceKey DialogBillsHeading =
        ResourceKey.For("purchases.payments.dialog.bills_heading");
    /// <summary>The per-bill row's composed read.</summary>
    public static readonly ResourceKey DialogBillRow =
        ResourceKey.For("purchases.payments.dialog.bill_row");
    /// <summary>The late marker on a bill row.</summary>
    public static readonly ResourceKey DialogBillLate =
        ResourceKey.For("purchases.payments.dialog.bill_late");
    /// <summary>
    /// The dialog's truncation notice, in Labels as 'dialog_truncated'. It is distinct from the
    /// grid's Truncated key.
    /// </summary>
    public static readonly ResourceKey DialogTruncated =
        ResourceKey.For("purchases.payments.dialog.truncated");
    /// <summary>
    /// The pay dialog's cancel key. It is distinct from QuickPurchaseVariantStringKeys.Cancel, so
    /// the two dialogs' cancel texts are kept apart.
    /// </summary>
    public static readonly ResourceKey DialogCancel =
        ResourceKey.For("purchases.payments.dialog.cancel");
    // 'Pay' is the action verb; the money-gated CTA names its operand —
    // 'Pay X'.
    public static readonly ResourceKey DialogPay =
        ResourceKey.For("purchases.payments.dialog.pay");
    /// <summary>
    /// DialogPayAmount and DialogPayAdvance are further forms of the commit button beside
    /// DialogPay. None of the three is in Labels.
    /// </summary>
    public static readonly ResourceKey DialogPayAmount =
        ResourceKey.For("purchases.payments.dialog.pay_amount");
    /// <summary>
    /// The advance form of the commit button, a separate key from DialogPayAmount.
    /// </summary>
    public static readonly ResourceKey DialogPayAdvance =
        ResourceKey.For("purchases.payments.dialog.pay_advance");
    /// <summary>
    /// The preview keys share 'purchases.payments.preview.'. None of them is in Labels.
    /// </summary>
    public static readonly ResourceKey PreviewClears =
        ResourceKey.For("purchases.payments.preview.clears");
    /// <summary>
    /// A combined form beside PreviewClears and PreviewPartOnly. It is its own key, not built from
    /// the two.
    /// </summary>
    public static readonly ResourceKey PreviewClearsAndPart =
        ResourceKey.For("purchases.payments.preview.clears_and_part");
    /// <summary>
    /// The part-only preview key.
    /// </summary>
    public static readonly ResourceKey PreviewPartOnly =
        ResourceKey.For("purchases.payments.preview.part_only");
    /// <summary>
    /// PreviewAdvanceMore and PreviewAdvanceOnly are two alternative advance previews.
    /// </summary>
    public static readonly ResourceKey PreviewAdvanceMore =
        ResourceKey.For("purchases.payments.preview.advance_more");
    /// <summary>
    /// The advance-only preview key.
    /// </summary>
    public static readonly ResourceKey PreviewAdvanceOnly =
        ResourceKey.For("purchases.payments.preview.advance_only");
    /// <summary>
    /// PreviewJoinTwo, PreviewJoinLast and PreviewJoinComma are three separate join keys. This
    /// class carries only the keys, so any joining of preview parts is done by whoever reads them.
    /// </summary>
    public static readonly ResourceKey PreviewJoinTwo =
        ResourceKey.For("purchases.payments.preview.join_two");
    /// <summary>
    /// The second of the three join keys.
    /// </summary>
    public static readonly ResourceKey PreviewJoinLast =
        ResourceKey.For("purchases.payments.preview.join_last");
    /// <summary>
    /// The third join key, under the same 'preview.' prefix.
    /// </summary>
    public static readonly ResourceKey PreviewJoinComma =
        ResourceKey.For("purchases.payments.preview.join_comma");
    /// <summary>
    /// PreviewMore and PreviewBill close the preview group and are likewise absent from Labels.
    /// </summary>
    public static readonly ResourceKey PreviewMore =
        ResourceKey.For("purchases.payments.preview.more");
    /// <summary>
    /// The bill preview key.
    /// </summary>
    public static readonly ResourceKey PreviewBill =
        ResourceKey.For("purchases.payments.preview.bill");
    /// <summary>
    /// The reference hint is declared after the previews but belongs to 'dialog.', and it is in
    /// Labels as 'dialog_reference_hint'.
    /// </summary>
    public static readonly ResourceKey DialogReferenceHint =
        ResourceKey.For("purchases.payments.dialog.reference_hint");
    /// <summary>
    /// The refusal keys share 'refuse.', and none of them is in Labels.
    /// </summary>
    public static readonly ResourceKey RefuseAmount =
        ResourceKey.For("purchases.payments.refuse.amount");
    /// <summary>
    /// RefuseSupplier and RefuseUnknownSupplier below are two distinct supplier refusals.
    /// </summary>
    public static readonly ResourceKey RefuseSupplier =
        ResourceKey.For("purchases.payments.refuse.supplier");
    /// <summary>
    /// The refusal for having no method.
    /// </summary>
    public static readonly ResourceKey RefuseNoMethod =
        ResourceKey.For("purchases.payments.refuse.no_method");
    /// <summary>
    /// RefuseLimit and RefuseLimitNone are paired alternatives, as are RefuseInsufficient and
    /// RefuseInsufficientNoFigure. In each pair, the second key is a separate string.
    /// </summary>
    public static readonly ResourceKey RefuseLimit =
        ResourceKey.For("purchases.payments.refuse.limit");
    /// <summary>
    /// The 'limit_none' form of the limit refusal.
    /// </summary>
    public static readonly ResourceKey RefuseLimitNone =
        ResourceKey.For("purchases.payments.refuse.limit_none");
    /// <summary>
    /// RefuseDrawer and RefuseExceedsDrawer are two distinct drawer refusals.
    /// </summary>
    public static readonly ResourceKey RefuseDrawer =
        ResourceKey.For("purchases.payments.refuse.drawer");
    /// <summary>
    /// The refusal for exceeding the drawer.
    /// </summary>
    public static readonly ResourceKey RefuseExceedsDrawer =
        ResourceKey.For("purchases.payments.refuse.exceeds_drawer");
    /// <summary>
    /// The insufficient-funds refusal.
    /// </summary>
    public static readonly ResourceKey RefuseInsufficient =
        ResourceKey.For("purchases.payments.refuse.insufficient");
    /// <summary>
    /// The 'no_figure' form of the insufficient refusal.
    /// </summary>
    public static readonly ResourceKey RefuseInsufficientNoFigure =
        ResourceKey.For("purchases.payments.refuse.insufficient_no_figure");
    /// <summary>
    /// The refusal for 'not_open'.
    /// </summary>
    public static readonly ResourceKey RefuseNotOpen =
        ResourceKey.For("purchases.payments.refuse.not_open");
    /// <summary>
    /// The refusal for 'no_series'.
    /// </summary>
    public static readonly ResourceKey RefuseNoSeries =
        ResourceKey.For("purchases.payments.refuse.no_series");
    /// <summary>
    /// The refusal for an unknown supplier.
    /// </summary>
    public static readonly ResourceKey RefuseUnknownSupplier =
        ResourceKey.For("purchases.payments.refuse.unknown_supplier");
    /// <summary>
    /// RefuseGeneric and RefuseFailed are distinct from the top-level Refused and Failed keys.
    /// </summary>
    public static readonly ResourceKey RefuseGeneric =
        ResourceKey.For("purchases.payments.refuse.generic");
    /// <summary>
    /// The dialog's failed refusal, under 'refuse.' rather than the top level.
    /// </summary>
    public static readonly ResourceKey RefuseFailed =
        ResourceKey.For("purchases.payments.refuse.failed");

    // ---- The payment detail (SP.2) ---------------------------------------
    public static readonly ResourceKey DetailBack =
        ResourceKey.For("purchases.payments.detail.back");
    /// <summary>
    /// The detail status keys are not in Labels. Of the detail block, Labels lists only DetailBack,
    /// DetailPrint, DetailVoid, DetailDetails, FactSupplier, DetailCleared and the four
    /// DetailColumn keys.
    /// </summary>
    public static readonly ResourceKey DetailStatusPosted =
        ResourceKey.For("purchases.payments.detail.status_posted");
    /// <summary>
    /// DetailStatusVoided ('status_voided') and DetailStatusVoid ('status_void') are distinct keys.
    /// </summary>
    public static readonly ResourceKey DetailStatusVoided =
        ResourceKey.For("purchases.payments.detail.status_voided");
    /// <summary>
    /// The 'status_void' key.
    /// </summary>
    public static readonly ResourceKey DetailStatusVoid =
        ResourceKey.For("purchases.payments.detail.status_void");
    /// <summary>
    /// The detail aside key.
    /// </summary>
    public static readonly ResourceKey DetailAside =
        ResourceKey.For("purchases.payments.detail.aside");
    /// <summary>
    /// The print action's key. Its outcomes are the 'print.' keys further down.
    /// </summary>
    public static readonly ResourceKey DetailPrint =
        ResourceKey.For("purchases.payments.detail.print");
    /// <summary>
    /// The detail view's void action. The void dialog's strings are under 'void.'.
    /// </summary>
    public static readonly ResourceKey DetailVoid =
        ResourceKey.For("purchases.payments.detail.void");
    /// <summary>
    /// The details key.
    /// </summary>
    public static readonly ResourceKey DetailDetails =
        ResourceKey.For("purchases.payments.detail.details");
    /// <summary>
    /// The fact keys share 'fact.'. Only FactSupplier is in Labels.
    /// </summary>
    public static readonly ResourceKey FactSupplier =
        ResourceKey.For("purchases.payments.fact.supplier");
    /// <summary>
    /// The amount fact.
    /// </summary>
    public static readonly ResourceKey FactAmount =
        ResourceKey.For("purchases.payments.fact.amount");
    /// <summary>
    /// The 'how' fact.
    /// </summary>
    public static readonly ResourceKey FactHow =
        ResourceKey.For("purchases.payments.fact.how");
    /// <summary>
    /// The paid-from fact.
    /// </summary>
    public static readonly ResourceKey FactPaidFrom =
        ResourceKey.For("purchases.payments.fact.paid_from");
    /// <summary>
    /// The posted fact.
    /// </summary>
    public static readonly ResourceKey FactPosted =
        ResourceKey.For("purchases.payments.fact.posted");
    /// <summary>
    /// The 'by' fact.
    /// </summary>
    public static readonly ResourceKey FactBy =
        ResourceKey.For("purchases.payments.fact.by");
    /// <summary>
    /// The reference fact.
    /// </summary>
    public static readonly ResourceKey FactReference =
        ResourceKey.For("purchases.payments.fact.reference");
    /// <summary>
    /// The note fact.
    /// </summary>
    public static readonly ResourceKey FactNote =
        ResourceKey.For("purchases.payments.fact.note");
    /// <summary>
    /// The advance fact.
    /// </summary>
    public static readonly ResourceKey FactAdvance =
        ResourceKey.For("purchases.payments.fact.advance");
    /// <summary>
    /// FactVoidedBy, FactVoidReason and FactVoids are three distinct void facts.
    /// </summary>
    public static readonly ResourceKey FactVoidedBy =
        ResourceKey.For("purchases.payments.fact.voided_by");
    /// <summary>
    /// The void-reason fact.
    /// </summary>
    public static readonly ResourceKey FactVoidReason =
        ResourceKey.For("purchases.payments.fact.void_reason");
    /// <summary>
    /// The 'voids' fact.
    /// </summary>
    public static readonly ResourceKey FactVoids =
        ResourceKey.For("purchases.payments.fact.voids");
    /// <summary>
    /// The cleared heading, in Labels as 'detail_cleared'. Its summary forms below are not.
    /// </summary>
    public static readonly ResourceKey DetailCleared =
        ResourceKey.For("purchases.payments.detail.cleared");
    /// <summary>
    /// DetailClearedSummary, DetailClearedAllFull and DetailClearedNone are alternative cleared
    /// summaries.
    /// </summary>
    public static readonly ResourceKey DetailClearedSummary =
        ResourceKey.For("purchases.payments.detail.cleared_summary");
    /// <summary>
    /// The 'cleared_all_full' summary.
    /// </summary>
    public static readonly ResourceKey DetailClearedAllFull =
        ResourceKey.For("purchases.payments.detail.cleared_all_full");
    /// <summary>
    /// The 'cleared_none' summary.
    /// </summary>
    public static readonly ResourceKey DetailClearedNone =
        ResourceKey.For("purchases.payments.detail.cleared_none");
    /// <summary>
    /// All four detail column headers are in Labels as 'detail_column_' plus the same tail.
    /// </summary>
    public static readonly ResourceKey DetailColumnBill =
        ResourceKey.For("purchases.payments.detail.column_bill");
    /// <summary>
    /// The total column header.
    /// </summary>
    public static readonly ResourceKey DetailColumnTotal =
        ResourceKey.For("purchases.payments.detail.column_total");
    /// <summary>
    /// The paid column header.
    /// </summary>
    public static readonly ResourceKey DetailColumnPaid =
        ResourceKey.For("purchases.payments.detail.column_paid");
    /// <summary>
    /// The owed column header.
    /// </summary>
    public static readonly ResourceKey DetailColumnOwed =
        ResourceKey.For("purchases.payments.detail.column_owed");
    /// <summary>
    /// DetailBillOf is outside Labels, unlike the column headers around it.
    /// </summary>
    public static readonly ResourceKey DetailBillOf =
        ResourceKey.For("purchases.payments.detail.bill_of");
    /// <summary>
    /// The four 'note_' keys are separate alternatives, none in Labels.
    /// </summary>
    public static readonly ResourceKey DetailNoteCash =
        ResourceKey.For("purchases.payments.detail.note_cash");
    /// <summary>
    /// The 'note_account' key.
    /// </summary>
    public static readonly ResourceKey DetailNoteAccount =
        ResourceKey.For("purchases.payments.detail.note_account");
    /// <summary>
    /// DetailNoteVoided and DetailNoteVoid differ only by their string endings.
    /// </summary>
    public static readonly ResourceKey DetailNoteVoided =
        ResourceKey.For("purchases.payments.detail.note_voided");
    /// <summary>
    /// The 'note_void' key.
    /// </summary>
    public static readonly ResourceKey DetailNoteVoid =
        ResourceKey.For("purchases.payments.detail.note_void");
    /// <summary>
    /// PrintSaved, PrintFailed, PrintUnsupported and PrintNotAvailable are four distinct print
    /// outcomes under 'print.'.
    /// </summary>
    public static readonly ResourceKey PrintSaved =
        ResourceKey.For("purchases.payments.print.saved");
    /// <summary>
    /// The 'print.failed' outcome.
    /// </summary>
    public static readonly ResourceKey PrintFailed =
        ResourceKey.For("purchases.payments.print.failed");
    /// <summary>
    /// The 'print.unsupported' outcome.
    /// </summary>
    public static readonly ResourceKey PrintUnsupported =
        ResourceKey.For("purchases.payments.print.unsupported");
    /// <summary>
    /// The 'print.not_available' outcome.
    /// </summary>
    public static readonly ResourceKey PrintNotAvailable =
        ResourceKey.For("purchases.payments.print.not_available");
    /// <summary>
    /// The detail's not-found key, outside Labels.
    /// </summary>
    public static readonly ResourceKey DetailNotFound =
        ResourceKey.For("purchases.payments.detail.not_found");

    // ---- The void dialog (SP.3) ------------------------------------------
    public static readonly ResourceKey VoidTitle =
        ResourceKey.For("purchases.payments.void.title");
    /// <summary>
    /// No void dialog key is in Labels. VoidRefuseCreditInUse, declared earlier, shares this
    /// 'void.' prefix.
    /// </summary>
    public static readonly ResourceKey VoidQuestion =
        ResourceKey.For("purchases.payments.void.question");
    /// <summary>
    /// VoidConsequence and VoidConsequenceNone are alternatives.
    /// </summary>
    public static readonly ResourceKey VoidConsequence =
        ResourceKey.For("purchases.payments.void.consequence");
    /// <summary>
    /// The 'consequence_none' key.
    /// </summary>
    public static readonly ResourceKey VoidConsequenceNone =
        ResourceKey.For("purchases.payments.void.consequence_none");
    /// <summary>
    /// The till key under 'void.'.
    /// </summary>
    public static readonly ResourceKey VoidTheTill =
        ResourceKey.For("purchases.payments.void.the_till");
    /// <summary>
    /// The keep key under 'void.'.
    /// </summary>
    public static readonly ResourceKey VoidKeep =
        ResourceKey.For("purchases.payments.void.keep");
    /// <summary>
    /// The three reason keys are separate strings under 'void.reason_'.
    /// </summary>
    public static readonly ResourceKey VoidReasonWrongAmount =
        ResourceKey.For("purchases.payments.void.reason_wrong_amount");
    /// <summary>
    /// The wrong-supplier reason.
    /// </summary>
    public static readonly ResourceKey VoidReasonWrongSupplier =
        ResourceKey.For("purchases.payments.void.reason_wrong_supplier");
    /// <summary>
    /// The mistake reason.
    /// </summary>
    public static readonly ResourceKey VoidReasonMistake =
        ResourceKey.For("purchases.payments.void.reason_mistake");
    /// <summary>
    /// VoidRefuseAlready, VoidRefuseNotPermitted and VoidRefuseFailed are the void-specific
    /// refusals, distinct from the dialog's 'refuse.' keys.
    /// </summary>
    public static readonly ResourceKey VoidRefuseAlready =
        ResourceKey.For("purchases.payments.void.refuse_already");
    /// <summary>
    /// The not-permitted refusal.
    /// </summary>
    public static readonly ResourceKey VoidRefuseNotPermitted =
        ResourceKey.For("purchases.payments.void.refuse_not_permitted");
    /// <summary>
    /// This is the last field before Labels. Static initialisers run in textual order, so every
    /// field above is set when the dictionary is built; a key field declared below Labels would be
    /// captured at its default value. The initializer uses the indexer, so a repeated short name
    /// would replace the earlier entry rather than throw. Lookups use the default case-sensitive
    /// string comparer, and the indexer throws KeyNotFoundException for a missing name.
    /// </summary>
    public static readonly ResourceKey VoidRefuseFailed =
        ResourceKey.For("purchases.payments.void.refuse_failed");

    /// <summary>
    /// The label keys, keyed by their short names.
    /// </summary>
    public static IReadOnlyDictionary<string, ResourceKey> Labels { get; } =
        new Dictionary<string, ResourceKey>
        {
            ["find_placeholder"] = FindPlaceholder,
            ["find_name"] = FindName,
            ["find_clear"] = FindClear,
            ["pay_button"] = PayButton,
            ["filters_button"] = FiltersButton,
            ["filter_supplier"] = FilterSupplier,
            ["filter_supplier_placeholder"] = FilterSupplierPlaceholder,
            ["filter_date"] = FilterDate,
            ["filter_clear"] = FilterClear,
            ["picker_no_results"] = PickerNoResults,
            ["picker_clear"] = PickerClear,
            ["calendar_label"] = CalendarLabel,
            ["tile_owe_label"] = TileOweLabel,
            ["tile_paid_label"] = TilePaidLabel,
            ["tile_due_label"] = TileDueLabel,
            ["chips_name"] = ChipsName,
            ["column_payment"] = ColumnPayment,
            ["column_supplier"] = ColumnSupplier,
            ["column_how"] = ColumnHow,
            ["column_cleared"] = ColumnCleared,
            ["column_amount"] = ColumnAmount,
            ["column_by"] = ColumnBy,
            ["empty_heading"] = EmptyHeading,
            ["empty_text"] = EmptyText,
            ["empty_filtered"] = EmptyFiltered,
            ["truncated"] = Truncated,
            ["dialog_title"] = DialogTitle,
            ["dialog_supplier"] = DialogSupplier,
            ["dialog_supplier_placeholder"] = DialogSupplierPlaceholder,
            ["dialog_amount"] = DialogAmount,
            ["dialog_account"] = DialogAccount,
            ["dialog_how"] = DialogHow,
            ["dialog_reference"] = DialogReference,
            ["dialog_reference_cheque"] = DialogReferenceCheque,
            ["dialog_cheque_note"] = DialogChequeNote,
            ["dialog_no_method"] = DialogNoMethod,
            ["dialog_choose_bills"] = DialogChooseBills,
            ["dialog_oldest_first"] = DialogOldestFirst,
            ["dialog_bills_heading"] = DialogBillsHeading,
            ["dialog_truncated"] = DialogTruncated,
            ["dialog_cancel"] = DialogCancel,
            ["dialog_reference_hint"] = DialogReferenceHint,
            ["detail_back"] = DetailBack,
            ["detail_print"] = DetailPrint,
            ["detail_void"] = DetailVoid,
            ["detail_details"] = DetailDetails,
            ["fact_supplier"] = FactSupplier,
            ["detail_cleared"] = DetailCleared,
            ["detail_column_bill"] = DetailColumnBill,
            ["detail_column_total"] = DetailColumnTotal,
            ["detail_column_paid"] = DetailColumnPaid,
            ["detail_column_owed"] = DetailColumnOwed,
        };
}
