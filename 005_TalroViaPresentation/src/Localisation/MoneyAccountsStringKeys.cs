/*
 * Holds the localisation keys for the money accounts screens in three static classes: page text,
 * refusal sentences for account verdicts, and the payment ways list. Each key is a static readonly
 * ResourceKey created once by ResourceKey.For from a dotted resource name when its class is
 * initialised. Two of the classes also expose a Labels table that maps short snake_case names to
 * some of their fields, using ordinal comparison, so lookups are case-sensitive and exact.
 * MoneyAccountStringKeys.RefusalFor turns an AccountVerdict from the finance layer into its
 * refusal key, returns null for Applied, and throws for a verdict it has no case for.
 */
namespace TalroVia.Presentation.Localisation;

/// <summary>The text keys of the money accounts page: its list, an account's statement, the add and edit panel,
/// the archiving window and the other accounts.</summary>
public static class MoneyAccountsPageStringKeys
{
    /// <summary>
    /// The five account kind keys are cash, bank, card, wallet and other. Labels exposes each one
    /// as kind_ followed by the kind. For example, Labels["kind_wallet"] returns KindWallet, whose
    /// resource name is money.accounts.kind.wallet.
    /// </summary>
    public static readonly ResourceKey KindCash = ResourceKey.For("money.accounts.kind.cash");
    public static readonly ResourceKey KindBank = ResourceKey.For("money.accounts.kind.bank");
    public static readonly ResourceKey KindCard = ResourceKey.For("money.accounts.kind.card");
    public static readonly ResourceKey KindWallet = ResourceKey.For("money.accounts.kind.wallet");
    public static readonly ResourceKey KindOther = ResourceKey.For("money.accounts.kind.other");

    // --- The list ---

    public static readonly ResourceKey Intro = ResourceKey.For("money.accounts.intro");
    /// <summary>
    /// Tile keys come in label and line pairs, but Labels carries every label and only one line,
    /// tile_card_line. TileAllLine, TileAccountsLine and TileWalletLine have no short name there,
    /// so code that needs them must read these fields directly.
    /// </summary>
    public static readonly ResourceKey AddButton = ResourceKey.For("money.accounts.add.button");
    public static readonly ResourceKey MoveButton = ResourceKey.For("money.accounts.move.button");
    public static readonly ResourceKey TileAllLabel = ResourceKey.For("money.accounts.tile.all.label");
    public static readonly ResourceKey TileAllLine = ResourceKey.For("money.accounts.tile.all.line");
    public static readonly ResourceKey TileCashLabel = ResourceKey.For("money.accounts.tile.cash.label");
    public static readonly ResourceKey TileAccountsLine = ResourceKey.For("money.accounts.tile.accounts.line");
    public static readonly ResourceKey TileBankLabel = ResourceKey.For("money.accounts.tile.bank.label");
    public static readonly ResourceKey TileCardLabel = ResourceKey.For("money.accounts.tile.card.label");
    public static readonly ResourceKey TileCardLine = ResourceKey.For("money.accounts.tile.card.line");
    public static readonly ResourceKey TileWalletLabel = ResourceKey.For("money.accounts.tile.wallet.label");
    public static readonly ResourceKey TileWalletLine = ResourceKey.For("money.accounts.tile.wallet.line");
    /// <summary>
    /// Every chip and column key below is in Labels under its field name in snake_case. For
    /// example, Labels["column_balance"] gives ColumnBalance. Because the comparer is ordinal,
    /// Labels["Column_Balance"] finds nothing, and the dictionary indexer throws
    /// KeyNotFoundException instead of returning null.
    /// </summary>
    public static readonly ResourceKey ChipActive = ResourceKey.For("money.accounts.chip.active");
    public static readonly ResourceKey ChipArchived = ResourceKey.For("money.accounts.chip.archived");
    public static readonly ResourceKey ChipsName = ResourceKey.For("money.accounts.chips.name");
    public static readonly ResourceKey ColumnAccount = ResourceKey.For("money.accounts.column.account");
    public static readonly ResourceKey ColumnKind = ResourceKey.For("money.accounts.column.kind");
    public static readonly ResourceKey ColumnCounter = ResourceKey.For("money.accounts.column.counter");
    public static readonly ResourceKey ColumnOrder = ResourceKey.For("money.accounts.column.order");
    public static readonly ResourceKey ColumnLast = ResourceKey.For("money.accounts.column.last");
    public static readonly ResourceKey ColumnBalance = ResourceKey.For("money.accounts.column.balance");
    /// <summary>
    /// TotalRow has no entry in Labels, so it is reachable only as this field.
    /// </summary>
    public static readonly ResourceKey TotalRow = ResourceKey.For("money.accounts.total.row");
    public static readonly ResourceKey CounterOff = ResourceKey.For("money.accounts.counter.off");
    public static readonly ResourceKey LastNever = ResourceKey.For("money.accounts.last.never");
    /// <summary>
    /// LastToday and LastYesterday are not in Labels, though last_never is. A lookup by short name
    /// works only for the never case, and the other two must be read as fields.
    /// </summary>
    public static readonly ResourceKey LastToday = ResourceKey.For("money.accounts.last.today");
    public static readonly ResourceKey LastYesterday = ResourceKey.For("money.accounts.last.yesterday");
    /// <summary>
    /// NegativeNotice is absent from Labels, while InfoNote just below is listed as info_note.
    /// </summary>
    public static readonly ResourceKey NegativeNotice = ResourceKey.For("money.accounts.negative.notice");
    public static readonly ResourceKey InfoNote = ResourceKey.For("money.accounts.info.note");
    public static readonly ResourceKey EmptyArchived = ResourceKey.For("money.accounts.empty.archived");
    public static readonly ResourceKey EmptyActive = ResourceKey.For("money.accounts.empty.active");
    /// <summary>
    /// These three page-level outcomes are separate from the per-verdict keys in
    /// MoneyAccountStringKeys. Refused's resource name is money.accounts.refused, and each
    /// per-verdict key extends that name with one more segment, such as
    /// money.accounts.refused.name_taken.
    /// </summary>
    public static readonly ResourceKey Refused = ResourceKey.For("money.accounts.refused");
    public static readonly ResourceKey Failed = ResourceKey.For("money.accounts.failed");
    public static readonly ResourceKey PermissionDenied = ResourceKey.For("money.accounts.permission.denied");

    // --- The statement ---

    public static readonly ResourceKey CrumbSeparator = ResourceKey.For("money.accounts.crumb.separator");
    /// <summary>
    /// CrumbSeparator, Back and StatementHas are in Labels under their snake_case names.
    /// </summary>
    public static readonly ResourceKey Back = ResourceKey.For("money.accounts.back");
    public static readonly ResourceKey StatementHas = ResourceKey.For("money.accounts.statement.has");
    /// <summary>
    /// StatementAtCounter is not in Labels, but its counterpart is, as statement_not_at_counter.
    /// Only the negative form can be fetched by short name.
    /// </summary>
    public static readonly ResourceKey StatementAtCounter = ResourceKey.For("money.accounts.statement.at_counter");
    public static readonly ResourceKey StatementNotAtCounter = ResourceKey.For("money.accounts.statement.not_at_counter");

    /// <summary>
    /// Labels files the source keys under the right-column group, as source_ followed by the
    /// resource name's last segment. For example, Labels["source_sale_void"] gives SourceSaleVoid,
    /// named money.accounts.source.sale_void. SourceCustomerRefund is the one source key with no
    /// entry there.
    /// </summary>
    public static readonly ResourceKey SourceSale = ResourceKey.For("money.accounts.source.sale");
    public static readonly ResourceKey SourceSaleVoid = ResourceKey.For("money.accounts.source.sale_void");
    public static readonly ResourceKey SourceReturn = ResourceKey.For("money.accounts.source.return");
    public static readonly ResourceKey SourceCustomerPayment = ResourceKey.For("money.accounts.source.customer_payment");
    public static readonly ResourceKey SourceCustomerRefund = ResourceKey.For("money.accounts.source.customer_refund");
    public static readonly ResourceKey SourceSupplierPayment = ResourceKey.For("money.accounts.source.supplier_payment");
    public static readonly ResourceKey SourceExpense = ResourceKey.For("money.accounts.source.expense");
    public static readonly ResourceKey SourceCashMovement = ResourceKey.For("money.accounts.source.cash_movement");
    public static readonly ResourceKey SourceOpening = ResourceKey.For("money.accounts.source.opening");
    public static readonly ResourceKey SourceOther = ResourceKey.For("money.accounts.source.other");

    /// <summary>
    /// Labels lists this whole group, from use_label through statement_empty_range, under the
    /// heading for the right column and its periods.
    /// </summary>
    public static readonly ResourceKey UseLabel = ResourceKey.For("money.accounts.use.label");
    public static readonly ResourceKey SwitchOn = ResourceKey.For("money.accounts.switch.on");
    public static readonly ResourceKey SwitchOff = ResourceKey.For("money.accounts.switch.off");
    public static readonly ResourceKey EditButton = ResourceKey.For("money.accounts.edit.button");
    public static readonly ResourceKey ArchiveButton = ResourceKey.For("money.accounts.archive.button");
    public static readonly ResourceKey PeriodWeek = ResourceKey.For("money.accounts.period.week");
    public static readonly ResourceKey PeriodMonth = ResourceKey.For("money.accounts.period.month");
    public static readonly ResourceKey PeriodAll = ResourceKey.For("money.accounts.period.all");
    public static readonly ResourceKey PeriodName = ResourceKey.For("money.accounts.period.name");
    public static readonly ResourceKey StatementNote = ResourceKey.For("money.accounts.statement.note");
    public static readonly ResourceKey StatementEmptyRange = ResourceKey.For("money.accounts.statement.empty_range");

    // --- What rows and bars read ---

    public static readonly ResourceKey WhatWith = ResourceKey.For("money.accounts.what.with");

    // --- The panel ---

    public static readonly ResourceKey PanelAddTitle = ResourceKey.For("money.accounts.panel.add.title");
    /// <summary>
    /// PanelAddSubtitle is in Labels as panel_add_subtitle, but PanelEditSubtitle is not. The edit
    /// panel's subtitle can only be read as a field.
    /// </summary>
    public static readonly ResourceKey PanelAddSubtitle = ResourceKey.For("money.accounts.panel.add.subtitle");
    public static readonly ResourceKey PanelEditTitle = ResourceKey.For("money.accounts.panel.edit.title");
    public static readonly ResourceKey PanelEditSubtitle = ResourceKey.For("money.accounts.panel.edit.subtitle");
    public static readonly ResourceKey Close = ResourceKey.For("money.accounts.close");
    public static readonly ResourceKey Cancel = ResourceKey.For("money.accounts.cancel");
    /// <summary>
    /// SaveAdd and SaveEdit are separate keys so the add and edit panels each get their own button
    /// text.
    /// </summary>
    public static readonly ResourceKey SaveAdd = ResourceKey.For("money.accounts.save.add");
    public static readonly ResourceKey SaveEdit = ResourceKey.For("money.accounts.save.edit");
    public static readonly ResourceKey FieldKind = ResourceKey.For("money.accounts.field.kind");
    public static readonly ResourceKey FieldName = ResourceKey.For("money.accounts.field.name");
    /// <summary>
    /// In Labels, required follows name_hint and is taken from CommonStringKeys.Required, not from
    /// this class. The page table is therefore not limited to fields declared here.
    /// </summary>
    public static readonly ResourceKey NameHint = ResourceKey.For("money.accounts.name.hint");
    public static readonly ResourceKey FieldBank = ResourceKey.For("money.accounts.field.bank");
    public static readonly ResourceKey FieldProvider = ResourceKey.For("money.accounts.field.provider");
    public static readonly ResourceKey FieldNumber = ResourceKey.For("money.accounts.field.number");
    public static readonly ResourceKey FieldWalletNumber = ResourceKey.For("money.accounts.field.wallet_number");
    public static readonly ResourceKey FieldCounter = ResourceKey.For("money.accounts.field.counter");
    public static readonly ResourceKey CounterHint = ResourceKey.For("money.accounts.counter.hint");
    /// <summary>
    /// FieldUse through SettlesNone each appear in Labels under the same snake_case words, for
    /// example settles_none for SettlesNone.
    /// </summary>
    public static readonly ResourceKey FieldUse = ResourceKey.For("money.accounts.field.use");
    public static readonly ResourceKey UseHint = ResourceKey.For("money.accounts.use.hint");
    public static readonly ResourceKey FieldDrawer = ResourceKey.For("money.accounts.field.drawer");
    public static readonly ResourceKey DrawerHint = ResourceKey.For("money.accounts.drawer.hint");
    public static readonly ResourceKey UseCash = ResourceKey.For("money.accounts.use.cash");
    public static readonly ResourceKey FieldSettles = ResourceKey.For("money.accounts.field.settles");
    public static readonly ResourceKey SettlesHint = ResourceKey.For("money.accounts.settles.hint");
    public static readonly ResourceKey SettlesNone = ResourceKey.For("money.accounts.settles.none");
    /// <summary>
    /// OpeningHint and OpeningHintEdit are separate keys, so the add and edit panels can word the
    /// opening balance differently. Both are in Labels, as is OpeningInvalid.
    /// </summary>
    public static readonly ResourceKey FieldOpening = ResourceKey.For("money.accounts.field.opening");
    public static readonly ResourceKey FieldOpeningDate = ResourceKey.For("money.accounts.field.opening_date");
    public static readonly ResourceKey OpeningHint = ResourceKey.For("money.accounts.opening.hint");
    public static readonly ResourceKey OpeningHintEdit = ResourceKey.For("money.accounts.opening.hint_edit");
    public static readonly ResourceKey OpeningInvalid = ResourceKey.For("money.accounts.opening.invalid");
    /// <summary>
    /// Only SentenceNamePlaceholder and SentenceEdit are in Labels. SentenceAdd and
    /// SentenceAddDated must be read as fields. SentenceAddDated's resource name,
    /// money.accounts.sentence.add.dated, has one more segment than SentenceAdd's.
    /// </summary>
    public static readonly ResourceKey SentenceNamePlaceholder = ResourceKey.For("money.accounts.sentence.name_placeholder");
    public static readonly ResourceKey SentenceAdd = ResourceKey.For("money.accounts.sentence.add");
    public static readonly ResourceKey SentenceAddDated = ResourceKey.For("money.accounts.sentence.add.dated");
    public static readonly ResourceKey SentenceEdit = ResourceKey.For("money.accounts.sentence.edit");
    /// <summary>
    /// KindFixed is listed in Labels as kind_fixed, next to the panel's other entries rather than
    /// the kind group.
    /// </summary>
    public static readonly ResourceKey KindFixed = ResourceKey.For("money.accounts.kind.fixed");

    // --- Notices ---

    public static readonly ResourceKey NoticeAdded = ResourceKey.For("money.accounts.notice.added");
    /// <summary>
    /// NoticeAdded, NoticeSaved, NoticeArchived, NoticeOn and NoticeOff have no entries in Labels.
    /// The two credit notices do, as notice_credit_on and notice_credit_off, listed with the
    /// panel's names.
    /// </summary>
    public static readonly ResourceKey NoticeSaved = ResourceKey.For("money.accounts.notice.saved");
    public static readonly ResourceKey NoticeArchived = ResourceKey.For("money.accounts.notice.archived");
    public static readonly ResourceKey NoticeOn = ResourceKey.For("money.accounts.notice.on");
    public static readonly ResourceKey NoticeOff = ResourceKey.For("money.accounts.notice.off");
    public static readonly ResourceKey NoticeCreditOn = ResourceKey.For("money.accounts.notice.credit_on");
    public static readonly ResourceKey NoticeCreditOff = ResourceKey.For("money.accounts.notice.credit_off");

    // --- The archiving window ---

    public static readonly ResourceKey ArchiveRefuseTitle = ResourceKey.For("money.accounts.archive.refuse.title");
    /// <summary>
    /// The refuse title, lead and text, and the confirm title and text, are not in Labels. Labels
    /// lists only archive_note, archive_move, archive_close, archive_keep and archive_confirm from
    /// this group.
    /// </summary>
    public static readonly ResourceKey ArchiveRefuseLead = ResourceKey.For("money.accounts.archive.refuse.lead");
    public static readonly ResourceKey ArchiveRefuseText = ResourceKey.For("money.accounts.archive.refuse.text");
    public static readonly ResourceKey ArchiveNote = ResourceKey.For("money.accounts.archive.note");
    public static readonly ResourceKey ArchiveMove = ResourceKey.For("money.accounts.archive.move");
    public static readonly ResourceKey ArchiveClose = ResourceKey.For("money.accounts.archive.close");
    public static readonly ResourceKey ArchiveConfirmTitle = ResourceKey.For("money.accounts.archive.confirm.title");
    public static readonly ResourceKey ArchiveConfirmText = ResourceKey.For("money.accounts.archive.confirm.text");
    public static readonly ResourceKey ArchiveKeep = ResourceKey.For("money.accounts.archive.keep");
    public static readonly ResourceKey ArchiveConfirm = ResourceKey.For("money.accounts.archive.confirm");

    // --- The other accounts ---

    public static readonly ResourceKey OtherTitle = ResourceKey.For("money.accounts.other.title");
    /// <summary>
    /// All nine keys of this group are in Labels as other_ followed by the rest of the name. Labels
    /// is filled through the indexer, so if a short name were written twice, the later line would
    /// silently replace the earlier one instead of throwing during type initialisation.
    /// </summary>
    public static readonly ResourceKey OtherCaption = ResourceKey.For("money.accounts.other.caption");
    public static readonly ResourceKey OtherCreditName = ResourceKey.For("money.accounts.other.credit.name");
    public static readonly ResourceKey OtherCreditLine = ResourceKey.For("money.accounts.other.credit.line");
    public static readonly ResourceKey OtherStoreName = ResourceKey.For("money.accounts.other.store.name");
    public static readonly ResourceKey OtherStoreLine = ResourceKey.For("money.accounts.other.store.line");
    public static readonly ResourceKey OtherStoreOn = ResourceKey.For("money.accounts.other.store.on");
    public static readonly ResourceKey OtherStoreOff = ResourceKey.For("money.accounts.other.store.off");
    /// <summary>
    /// This is the last field Labels reads. Static initialisers run in textual order, so the fields
    /// are set before the Labels initialiser below runs. If Labels were moved above them, it would
    /// capture their unset values.
    /// </summary>
    public static readonly ResourceKey OtherStoreLink = ResourceKey.For("money.accounts.other.store.link");

    /// <summary>The page's own key names, alongside the keys they resolve to.</summary>
    public static System.Collections.Generic.IReadOnlyDictionary<string, ResourceKey> Labels { get; } =
        new System.Collections.Generic.Dictionary<string, ResourceKey>(System.StringComparer.Ordinal)
        {
            // The list
            ["intro"] = Intro,
            ["add_button"] = AddButton,
            ["move_button"] = MoveButton,
            ["tile_all_label"] = TileAllLabel,
            ["tile_cash_label"] = TileCashLabel,
            ["tile_bank_label"] = TileBankLabel,
            ["tile_card_label"] = TileCardLabel,
            ["tile_card_line"] = TileCardLine,
            ["tile_wallet_label"] = TileWalletLabel,
            ["chip_active"] = ChipActive,
            ["chip_archived"] = ChipArchived,
            ["chips_name"] = ChipsName,
            ["column_account"] = ColumnAccount,
            ["column_kind"] = ColumnKind,
            ["column_counter"] = ColumnCounter,
            ["column_order"] = ColumnOrder,
            ["column_last"] = ColumnLast,
            ["column_balance"] = ColumnBalance,
            ["kind_cash"] = KindCash,
            ["kind_bank"] = KindBank,
            ["kind_card"] = KindCard,
            ["kind_wallet"] = KindWallet,
            ["kind_other"] = KindOther,
            ["counter_off"] = CounterOff,
            ["last_never"] = LastNever,
            ["info_note"] = InfoNote,
            ["empty_archived"] = EmptyArchived,
            ["empty_active"] = EmptyActive,
            ["refused"] = Refused,
            ["failed"] = Failed,
            ["permission_denied"] = PermissionDenied,

            // The statement
            ["crumb_separator"] = CrumbSeparator,
            ["back"] = Back,
            ["statement_has"] = StatementHas,
            ["statement_not_at_counter"] = StatementNotAtCounter,

            // The right column and its periods
            ["use_label"] = UseLabel,
            ["switch_on"] = SwitchOn,
            ["switch_off"] = SwitchOff,
            ["edit_button"] = EditButton,
            ["archive_button"] = ArchiveButton,
            ["period_week"] = PeriodWeek,
            ["period_month"] = PeriodMonth,
            ["period_all"] = PeriodAll,
            ["period_name"] = PeriodName,
            ["statement_note"] = StatementNote,
            ["statement_empty_range"] = StatementEmptyRange,
            ["source_sale"] = SourceSale,
            ["source_sale_void"] = SourceSaleVoid,
            ["source_return"] = SourceReturn,
            ["source_customer_payment"] = SourceCustomerPayment,
            ["source_supplier_payment"] = SourceSupplierPayment,
            ["source_expense"] = SourceExpense,
            ["source_cash_movement"] = SourceCashMovement,
            ["source_opening"] = SourceOpening,
            ["source_other"] = SourceOther,

            // The panel
            ["panel_add_title"] = PanelAddTitle,
            ["panel_add_subtitle"] = PanelAddSubtitle,
            ["panel_edit_title"] = PanelEditTitle,
            ["close"] = Close,
            ["cancel"] = Cancel,
            ["save_add"] = SaveAdd,
            ["save_edit"] = SaveEdit,
            ["field_kind"] = FieldKind,
            ["field_name"] = FieldName,
            ["name_hint"] = NameHint,
            ["required"] = CommonStringKeys.Required,
            ["field_bank"] = FieldBank,
            ["field_provider"] = FieldProvider,
            ["field_number"] = FieldNumber,
            ["field_wallet_number"] = FieldWalletNumber,
            ["field_counter"] = FieldCounter,
            ["counter_hint"] = CounterHint,
            ["field_use"] = FieldUse,
            ["use_hint"] = UseHint,
            ["field_drawer"] = FieldDrawer,
            ["drawer_hint"] = DrawerHint,
            ["use_cash"] = UseCash,
            ["field_settles"] = FieldSettles,
            ["settles_hint"] = SettlesHint,
            ["settles_none"] = SettlesNone,
            ["field_opening"] = FieldOpening,
            ["field_opening_date"] = FieldOpeningDate,
            ["opening_hint"] = OpeningHint,
            ["opening_hint_edit"] = OpeningHintEdit,
            ["opening_invalid"] = OpeningInvalid,
            ["sentence_name_placeholder"] = SentenceNamePlaceholder,
            ["sentence_edit"] = SentenceEdit,
            ["kind_fixed"] = KindFixed,
            ["notice_credit_on"] = NoticeCreditOn,
            ["notice_credit_off"] = NoticeCreditOff,

            // The archiving window
            ["archive_note"] = ArchiveNote,
            ["archive_move"] = ArchiveMove,
            ["archive_close"] = ArchiveClose,
            ["archive_keep"] = ArchiveKeep,
            ["archive_confirm"] = ArchiveConfirm,

            // The other accounts
            ["other_title"] = OtherTitle,
            ["other_caption"] = OtherCaption,
            ["other_credit_name"] = OtherCreditName,
            ["other_credit_line"] = OtherCreditLine,
            ["other_store_name"] = OtherStoreName,
            ["other_store_line"] = OtherStoreLine,
            ["other_store_on"] = OtherStoreOn,
            ["other_store_off"] = OtherStoreOff,
            ["other_store_link"] = OtherStoreLink,
        };
}

/// <summary>The sentences an account's rejection is told in, one key per verdict.</summary>
public static class MoneyAccountStringKeys
{
    /// <summary>The sentence a verdict is told in, or null for the one that has none. A verdict with no sentence
    /// throws.</summary>
    public static ResourceKey? RefusalFor(TalroVia.Application.Finance.AccountVerdict verdict) =>
        verdict switch
        {
            TalroVia.Application.Finance.AccountVerdict.Applied => null,
            TalroVia.Application.Finance.AccountVerdict.NameRequired => RefusedNameRequired,
            TalroVia.Application.Finance.AccountVerdict.NameTaken => RefusedNameTaken,
            TalroVia.Application.Finance.AccountVerdict.UnknownAccount => RefusedUnknown,
            TalroVia.Application.Finance.AccountVerdict.AccountArchived => RefusedArchived,
            TalroVia.Application.Finance.AccountVerdict.KindLocked => RefusedKindLocked,
            TalroVia.Application.Finance.AccountVerdict.SettlesIntoRequired => RefusedSettlesIntoRequired,
            TalroVia.Application.Finance.AccountVerdict.SettlesIntoNotBank => RefusedSettlesIntoNotBank,
            TalroVia.Application.Finance.AccountVerdict.CashInHandLocked => RefusedCashLocked,
            TalroVia.Application.Finance.AccountVerdict.OpeningBalanceNegative => RefusedOpeningNegative,
            TalroVia.Application.Finance.AccountVerdict.OpeningBalanceOnlyWhenAdding => RefusedOpeningOnlyNew,
            TalroVia.Application.Finance.AccountVerdict.OpeningDateRequired => RefusedOpeningDate,
            TalroVia.Application.Finance.AccountVerdict.LastSelectableMethod => RefusedLastMethod,
            TalroVia.Application.Finance.AccountVerdict.HasBalance => RefusedHasBalance,
            TalroVia.Application.Finance.AccountVerdict.SettlementTarget => RefusedSettlementTarget,
            TalroVia.Application.Finance.AccountVerdict.NoCounterMethod => RefusedNoMethod,
            TalroVia.Application.Finance.AccountVerdict.CardFeeInvalid => RefusedCardFee,
            TalroVia.Application.Finance.AccountVerdict.SettleDelayInvalid => RefusedSettleDelay,
            _ => throw new System.ArgumentOutOfRangeException(
                nameof(verdict),
                verdict,
                "An account verdict with no sentence."),
        };

    /// <summary>The sentence being worked on named a method that needs an account, with none chosen.</summary>
    public static readonly ResourceKey RefusedMethodNeedsAccount = ResourceKey.For("money.accounts.refused.method_needs_account");

    /// <summary>
    /// RefusalFor above maps each verdict it names to one of these fields. For example, NameTaken
    /// gives RefusedNameTaken, named money.accounts.refused.name_taken. Applied gives null, so
    /// callers must read null as success. A value with no arm, such as an int cast to
    /// AccountVerdict, reaches the discard arm and throws ArgumentOutOfRangeException carrying that
    /// value. RefusedMethodNeedsAccount, just above, is the one key here that no verdict maps to.
    /// </summary>
    public static readonly ResourceKey RefusedNameRequired = ResourceKey.For("money.accounts.refused.name_required");
    public static readonly ResourceKey RefusedNameTaken = ResourceKey.For("money.accounts.refused.name_taken");
    public static readonly ResourceKey RefusedUnknown = ResourceKey.For("money.accounts.refused.unknown");
    public static readonly ResourceKey RefusedArchived = ResourceKey.For("money.accounts.refused.archived");
    public static readonly ResourceKey RefusedKindLocked = ResourceKey.For("money.accounts.refused.kind_locked");
    public static readonly ResourceKey RefusedSettlesIntoRequired = ResourceKey.For("money.accounts.refused.settles_into_required");
    public static readonly ResourceKey RefusedSettlesIntoNotBank = ResourceKey.For("money.accounts.refused.settles_into_not_bank");
    /// <summary>
    /// CashInHandLocked maps here; the field name and the verdict name differ.
    /// </summary>
    public static readonly ResourceKey RefusedCashLocked = ResourceKey.For("money.accounts.refused.cash_locked");
    public static readonly ResourceKey RefusedOpeningNegative = ResourceKey.For("money.accounts.refused.opening_negative");
    /// <summary>
    /// OpeningBalanceOnlyWhenAdding maps to this key, and OpeningDateRequired maps to
    /// RefusedOpeningDate just below.
    /// </summary>
    public static readonly ResourceKey RefusedOpeningOnlyNew = ResourceKey.For("money.accounts.refused.opening_only_new");
    public static readonly ResourceKey RefusedOpeningDate = ResourceKey.For("money.accounts.refused.opening_date");
    /// <summary>Archiving the only method left.</summary>
    public static readonly ResourceKey RefusedLastMethod = ResourceKey.For("money.accounts.refused.last_method");
    /// <summary>
    /// HasBalance and SettlementTarget map to these two keys in that order.
    /// </summary>
    public static readonly ResourceKey RefusedHasBalance = ResourceKey.For("money.accounts.refused.has_balance");
    public static readonly ResourceKey RefusedSettlementTarget = ResourceKey.For("money.accounts.refused.settlement_target");
    /// <summary>
    /// NoCounterMethod maps to RefusedNoMethod, CardFeeInvalid to RefusedCardFee, and
    /// SettleDelayInvalid to RefusedSettleDelay. These are the last three arms before the throwing
    /// default.
    /// </summary>
    public static readonly ResourceKey RefusedNoMethod = ResourceKey.For("money.accounts.refused.no_method");
    public static readonly ResourceKey RefusedCardFee = ResourceKey.For("money.accounts.refused.card_fee");
    public static readonly ResourceKey RefusedSettleDelay = ResourceKey.For("money.accounts.refused.settle_delay");
}

/// <summary>The text keys of the payment ways list: the shortcut field, its refusals, the rename notice and the
/// move buttons.</summary>
public static class MoneyAccountsWaysStringKeys
{
    // --- The shortcut and rename lines ---

    public static readonly ResourceKey ShortcutLabel = ResourceKey.For("money.accounts.ways.shortcut.label");
    /// <summary>
    /// These three are the only keys in this class's Labels, as ways_shortcut_label,
    /// ways_shortcut_hint and ways_rename_notice. The ways_ prefix keeps them distinct from the
    /// page table's unprefixed names, such as intro.
    /// </summary>
    public static readonly ResourceKey ShortcutHint = ResourceKey.For("money.accounts.ways.shortcut.hint");
    public static readonly ResourceKey RenameNotice = ResourceKey.For("money.accounts.ways.rename.notice");

    // --- The shortcut guard's words ---

    /// <summary>No shortcut was typed.</summary>
    public static readonly ResourceKey ShortcutNone = ResourceKey.For("money.accounts.ways.shortcut.none");
    /// <summary>Already this way's own.</summary>
    public static readonly ResourceKey ShortcutHeld = ResourceKey.For("money.accounts.ways.shortcut.held");
    /// <summary>Another way already has it.</summary>
    public static readonly ResourceKey ShortcutTaken = ResourceKey.For("money.accounts.ways.shortcut.taken");
    /// <summary>The shortcut could not be read.</summary>
    public static readonly ResourceKey ShortcutUnreadable = ResourceKey.For("money.accounts.ways.shortcut.unreadable");

    // --- Moving a way up and down ---

    public static readonly ResourceKey MoveUp = ResourceKey.For("money.accounts.ways.move.up");
    /// <summary>
    /// None of the move keys is in Labels. MovedUp and MovedDown take their resource names from
    /// ways.notice, not ways.move.
    /// </summary>
    public static readonly ResourceKey MoveDown = ResourceKey.For("money.accounts.ways.move.down");
    public static readonly ResourceKey MovedUp = ResourceKey.For("money.accounts.ways.notice.moved_up");
    public static readonly ResourceKey MovedDown = ResourceKey.For("money.accounts.ways.notice.moved_down");

    /// <summary>This table's own key names, alongside the keys they resolve to.</summary>
    public static System.Collections.Generic.IReadOnlyDictionary<string, ResourceKey> Labels { get; } =
        new System.Collections.Generic.Dictionary<string, ResourceKey>(System.StringComparer.Ordinal)
        {
            ["ways_shortcut_label"] = ShortcutLabel,
            ["ways_shortcut_hint"] = ShortcutHint,
            ["ways_rename_notice"] = RenameNotice,
        };
}
