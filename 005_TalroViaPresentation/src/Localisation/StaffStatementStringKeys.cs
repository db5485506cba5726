/*
 * Declares every resource key of the staff ledger window as a static readonly field, built by
 * ResourceKey.For from a literal path under stf.statement. and grouped into the sections named by
 * the divider comments. Labels then maps a short label to each field. Each label is the key's path
 * after that prefix with the dot turned into an underscore, so stf.statement.card.earned_range
 * sits under card_earned_range. Static fields initialize in textual order, so Labels, declared
 * last, reads fields that are already set. A new key can be found by label only after it is also
 * added to Labels by hand.
 */
using System.Collections.Generic;
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Localisation;

/// <summary>
/// The translatable strings of the staff ledger window.
/// </summary>
[EditionFeature(Feature.PayStaff)]
public static class StaffStatementStringKeys
{
    // --- window chrome & the summary card ------------------------------

    public static readonly ResourceKey TabTitle =
        ResourceKey.For("stf.statement.tab.title");

    /// <summary>
    /// AsideFrom's path uses an aside segment, while its neighbours in this first section use card,
    /// balance or action. All of them belong to the same section all the same.
    /// </summary>
    public static readonly ResourceKey AsideFrom =
        ResourceKey.For("stf.statement.aside.from");

    /// <summary>
    /// CardBetween and the Card* fields below share the card. segment, so each of their labels in
    /// Labels starts with card_.
    /// </summary>
    public static readonly ResourceKey CardBetween =
        ResourceKey.For("stf.statement.card.between");

    /// <summary>
    /// The three Balance* keys (clear, you_owe, they_owe) have the same endings as AfterClear,
    /// AfterYouOwe and AfterTheyOwe further down. They are separate keys, so editing one set leaves
    /// the other unchanged.
    /// </summary>
    public static readonly ResourceKey BalanceClear =
        ResourceKey.For("stf.statement.balance.clear");

    /// <summary>
    /// BalanceYouOwe and BalanceTheyOwe differ only in you versus they. Mixing them up still
    /// compiles and shows only as the wrong text.
    /// </summary>
    public static readonly ResourceKey BalanceYouOwe =
        ResourceKey.For("stf.statement.balance.you_owe");

    public static readonly ResourceKey BalanceTheyOwe =
        ResourceKey.For("stf.statement.balance.they_owe");

    public static readonly ResourceKey CardEarned =
        ResourceKey.For("stf.statement.card.earned");

    /// <summary>
    /// CardEarnedRange adds _range to CardEarned's path inside the card. segment. It is not one of
    /// the range. keys under the formatting section.
    /// </summary>
    public static readonly ResourceKey CardEarnedRange =
        ResourceKey.For("stf.statement.card.earned_range");

    public static readonly ResourceKey CardPaidThrough =
        ResourceKey.For("stf.statement.card.paid_through");

    public static readonly ResourceKey CardNothingYet =
        ResourceKey.For("stf.statement.card.nothing_yet");

    /// <summary>
    /// CardHeld (card.held) and StateHeldNote (state.held_note) share the word held but have
    /// different segments and labels.
    /// </summary>
    public static readonly ResourceKey CardHeld =
        ResourceKey.For("stf.statement.card.held");

    public static readonly ResourceKey CardLoan =
        ResourceKey.For("stf.statement.card.loan");

    /// <summary>
    /// The three Action* keys share the action. segment. ActionPayOwed adds _owed to ActionPay's
    /// path, the same suffix used by PayTitleOwed, PayConfirmOwed and PayDoneOwed.
    /// </summary>
    public static readonly ResourceKey ActionAdvance =
        ResourceKey.For("stf.statement.action.advance");

    public static readonly ResourceKey ActionPay =
        ResourceKey.For("stf.statement.action.pay");

    public static readonly ResourceKey ActionPayOwed =
        ResourceKey.For("stf.statement.action.pay_owed");

    // --- the table and its lines ---------------------------------------

    public static readonly ResourceKey ColWhen =
        ResourceKey.For("stf.statement.col.when");

    /// <summary>
    /// This key and ColWhen above, together with the four below, use the col. segment, which gives
    /// the labels col_when through col_after.
    /// </summary>
    public static readonly ResourceKey ColWhat =
        ResourceKey.For("stf.statement.col.what");

    public static readonly ResourceKey ColDocument =
        ResourceKey.For("stf.statement.col.document");

    public static readonly ResourceKey ColEarned =
        ResourceKey.For("stf.statement.col.earned");

    public static readonly ResourceKey ColPaid =
        ResourceKey.For("stf.statement.col.paid");

    public static readonly ResourceKey ColAfter =
        ResourceKey.For("stf.statement.col.after");

    /// <summary>
    /// TableEmpty has a table. segment of its own, apart from the col. and line. keys around it.
    /// </summary>
    public static readonly ResourceKey TableEmpty =
        ResourceKey.For("stf.statement.table.empty");

    /// <summary>
    /// Every key from here to LineWhen shares the line. segment. Labels lists them in the same
    /// order as they are declared.
    /// </summary>
    public static readonly ResourceKey LineStarted =
        ResourceKey.For("stf.statement.line.started");

    public static readonly ResourceKey LinePayslip =
        ResourceKey.For("stf.statement.line.payslip");

    /// <summary>
    /// LinePayslipVoided adds _voided to LinePayslip's path. The pair are independent keys,
    /// labelled line_payslip and line_payslip_voided.
    /// </summary>
    public static readonly ResourceKey LinePayslipVoided =
        ResourceKey.For("stf.statement.line.payslip_voided");

    public static readonly ResourceKey LinePayment =
        ResourceKey.For("stf.statement.line.payment");

    public static readonly ResourceKey LineRecovered =
        ResourceKey.For("stf.statement.line.recovered");

    public static readonly ResourceKey LineInstalment =
        ResourceKey.For("stf.statement.line.instalment");

    /// <summary>
    /// LineAdvance and LineLoan each have a _note partner declared right after them. No other line.
    /// key here has one.
    /// </summary>
    public static readonly ResourceKey LineAdvance =
        ResourceKey.For("stf.statement.line.advance");

    public static readonly ResourceKey LineAdvanceNote =
        ResourceKey.For("stf.statement.line.advance_note");

    public static readonly ResourceKey LineLoan =
        ResourceKey.For("stf.statement.line.loan");

    public static readonly ResourceKey LineLoanNote =
        ResourceKey.For("stf.statement.line.loan_note");

    public static readonly ResourceKey LineRepaid =
        ResourceKey.For("stf.statement.line.repaid");

    /// <summary>
    /// The two written-off keys differ only in their last word, advance or loan, which matches the
    /// LineAdvance and LineLoan pair above.
    /// </summary>
    public static readonly ResourceKey LineWrittenOffAdvance =
        ResourceKey.For("stf.statement.line.written_off_advance");

    public static readonly ResourceKey LineWrittenOffLoan =
        ResourceKey.For("stf.statement.line.written_off_loan");

    public static readonly ResourceKey LineOpening =
        ResourceKey.For("stf.statement.line.opening");

    public static readonly ResourceKey LineReclassified =
        ResourceKey.For("stf.statement.line.reclassified");

    /// <summary>
    /// LineTodayWhen adds _when to LineToday's path. LineWhen below is the plain when key, with no
    /// today in its path.
    /// </summary>
    public static readonly ResourceKey LineToday =
        ResourceKey.For("stf.statement.line.today");

    public static readonly ResourceKey LineTodayWhen =
        ResourceKey.For("stf.statement.line.today_when");

    public static readonly ResourceKey LineWillBeOwed =
        ResourceKey.For("stf.statement.line.will_be_owed");

    public static readonly ResourceKey LineWhen =
        ResourceKey.For("stf.statement.line.when");

    // --- the statement after each step ("After this: ..." lines) -------

    public static readonly ResourceKey AfterYouOwe =
        ResourceKey.For("stf.statement.after.you_owe");

    /// <summary>
    /// The after. keys repeat the you_owe, they_owe and clear endings of the balance. keys and add
    /// after.loan. That key shares only its last word with CardLoan's card.loan.
    /// </summary>
    public static readonly ResourceKey AfterTheyOwe =
        ResourceKey.For("stf.statement.after.they_owe");

    public static readonly ResourceKey AfterClear =
        ResourceKey.For("stf.statement.after.clear");

    public static readonly ResourceKey AfterLoan =
        ResourceKey.For("stf.statement.after.loan");

    // --- formatting ------------------------------------------------------

    public static readonly ResourceKey DateShort =
        ResourceKey.For("stf.statement.date.short");

    /// <summary>
    /// RangeSameMonth and RangeMonths are the only keys with the range. segment, just as DateShort
    /// above is the only one with date.
    /// </summary>
    public static readonly ResourceKey RangeSameMonth =
        ResourceKey.For("stf.statement.range.same_month");

    public static readonly ResourceKey RangeMonths =
        ResourceKey.For("stf.statement.range.months");

    // --- the figure's plain notes ---------------------------------------

    public static readonly ResourceKey NoteStart =
        ResourceKey.For("stf.statement.note.start");

    /// <summary>
    /// NoteOwe and NoteOwes differ by a single letter, and so do NoteOweText and NoteOwesText. Each
    /// of the two has its _text partner declared right after it, four keys in all.
    /// </summary>
    public static readonly ResourceKey NoteOwe =
        ResourceKey.For("stf.statement.note.owe");

    public static readonly ResourceKey NoteOweText =
        ResourceKey.For("stf.statement.note.owe_text");

    public static readonly ResourceKey NoteOwes =
        ResourceKey.For("stf.statement.note.owes");

    public static readonly ResourceKey NoteOwesText =
        ResourceKey.For("stf.statement.note.owes_text");

    /// <summary>
    /// NoteNoLoan and NoteHasLoan form a pair whose paths differ only in no_ versus has_.
    /// </summary>
    public static readonly ResourceKey NoteNoLoan =
        ResourceKey.For("stf.statement.note.no_loan");

    public static readonly ResourceKey NoteHasLoan =
        ResourceKey.For("stf.statement.note.has_loan");

    /// <summary>
    /// StateLoadFailed and StateHeldNote sit in the notes section, but their paths use the state.
    /// segment. Their labels therefore begin with state_, not note_.
    /// </summary>
    public static readonly ResourceKey StateLoadFailed =
        ResourceKey.For("stf.statement.state.load_failed");

    public static readonly ResourceKey StateHeldNote =
        ResourceKey.For("stf.statement.state.held_note");

    // --- questions the window asks in a dialog --------------------------

    public static readonly ResourceKey DialogKeep =
        ResourceKey.For("stf.statement.dialog.keep");

    /// <summary>
    /// DialogCancel and DialogKeep above are the first two dialog. keys, labelled dialog_cancel and
    /// dialog_keep.
    /// </summary>
    public static readonly ResourceKey DialogCancel =
        ResourceKey.For("stf.statement.dialog.cancel");

    public static readonly ResourceKey DialogPayingNow =
        ResourceKey.For("stf.statement.dialog.paying_now");

    /// <summary>
    /// DialogPaidFromHint adds _hint to DialogPaidFrom's path. LeftoverKeepHint and
    /// LeftoverWriteOffHint further down are the only other keys with this suffix.
    /// </summary>
    public static readonly ResourceKey DialogPaidFrom =
        ResourceKey.For("stf.statement.dialog.paid_from");

    public static readonly ResourceKey DialogPaidFromHint =
        ResourceKey.For("stf.statement.dialog.paid_from_hint");

    public static readonly ResourceKey DialogOptional =
        ResourceKey.For("stf.statement.dialog.optional");

    /// <summary>
    /// DialogPayingName and DialogPayingNow share the paying_ prefix inside the dialog. segment.
    /// </summary>
    public static readonly ResourceKey DialogPayingName =
        ResourceKey.For("stf.statement.dialog.paying_name");

    // --- pre-confirmation summaries and confirmations --------------------

    public static readonly ResourceKey PayTitle =
        ResourceKey.For("stf.statement.pay.title");

    /// <summary>
    /// The pay. keys come as a plain form and an _owed form for title, confirm and done. Only
    /// confirm and done also have a _nothing form.
    /// </summary>
    public static readonly ResourceKey PayTitleOwed =
        ResourceKey.For("stf.statement.pay.title_owed");

    public static readonly ResourceKey PayConfirm =
        ResourceKey.For("stf.statement.pay.confirm");

    public static readonly ResourceKey PayConfirmOwed =
        ResourceKey.For("stf.statement.pay.confirm_owed");

    /// <summary>
    /// The _nothing suffix seen here and on PayDoneNothing is used again by FinalTitleNothing,
    /// FinalLeadNothing, FinalConfirmNothing and FinalDoneNothing.
    /// </summary>
    public static readonly ResourceKey PayConfirmNothing =
        ResourceKey.For("stf.statement.pay.confirm_nothing");

    public static readonly ResourceKey PayDone =
        ResourceKey.For("stf.statement.pay.done");

    public static readonly ResourceKey PayDoneOwed =
        ResourceKey.For("stf.statement.pay.done_owed");

    public static readonly ResourceKey PayDoneNothing =
        ResourceKey.For("stf.statement.pay.done_nothing");

    // --- the pay-out's Work step -----------------------------------------

    public static readonly ResourceKey WorkingTitlePay =
        ResourceKey.For("stf.statement.working.title_pay");

    /// <summary>
    /// WorkingTitleFinal and WorkingTitlePay just above are the two title_ keys in the working.
    /// segment, which is the largest group in this class.
    /// </summary>
    public static readonly ResourceKey WorkingTitleFinal =
        ResourceKey.For("stf.statement.working.title_final");

    public static readonly ResourceKey WorkingEarned =
        ResourceKey.For("stf.statement.working.earned");

    /// <summary>
    /// Several working keys have a _note partner declared right after them: owed_before, recovered,
    /// instalment, absent, holiday_work, present, half_day, week_off, holiday, correction and
    /// not_below_zero. By contrast, hours_note follows the whole run of hours_ keys rather than any
    /// single one.
    /// </summary>
    public static readonly ResourceKey WorkingOwedBefore =
        ResourceKey.For("stf.statement.working.owed_before");

    public static readonly ResourceKey WorkingOwedBeforeNote =
        ResourceKey.For("stf.statement.working.owed_before_note");

    public static readonly ResourceKey WorkingRecovered =
        ResourceKey.For("stf.statement.working.recovered");

    public static readonly ResourceKey WorkingRecoveredNote =
        ResourceKey.For("stf.statement.working.recovered_note");

    public static readonly ResourceKey WorkingInstalment =
        ResourceKey.For("stf.statement.working.instalment");

    public static readonly ResourceKey WorkingInstalmentNote =
        ResourceKey.For("stf.statement.working.instalment_note");

    public static readonly ResourceKey WorkingShortfall =
        ResourceKey.For("stf.statement.working.shortfall");

    public static readonly ResourceKey WorkingOwedTo =
        ResourceKey.For("stf.statement.working.owed_to");

    /// <summary>
    /// The salary_ keys come as month and week pairs, salary_month with salary_week and
    /// salary_whole_month with salary_whole_week. They are followed by salary_part and
    /// salary_completes, which have no month or week form.
    /// </summary>
    public static readonly ResourceKey WorkingSalaryMonth =
        ResourceKey.For("stf.statement.working.salary_month");

    public static readonly ResourceKey WorkingSalaryWeek =
        ResourceKey.For("stf.statement.working.salary_week");

    public static readonly ResourceKey WorkingSalaryWholeMonth =
        ResourceKey.For("stf.statement.working.salary_whole_month");

    public static readonly ResourceKey WorkingSalaryWholeWeek =
        ResourceKey.For("stf.statement.working.salary_whole_week");

    public static readonly ResourceKey WorkingSalaryPart =
        ResourceKey.For("stf.statement.working.salary_part");

    public static readonly ResourceKey WorkingSalaryCompletes =
        ResourceKey.For("stf.statement.working.salary_completes");

    public static readonly ResourceKey WorkingAbsent =
        ResourceKey.For("stf.statement.working.absent");

    public static readonly ResourceKey WorkingAbsentNote =
        ResourceKey.For("stf.statement.working.absent_note");

    public static readonly ResourceKey WorkingOvertime =
        ResourceKey.For("stf.statement.working.overtime");

    /// <summary>
    /// WorkingOvertimeMultiple and WorkingOvertimeFixed add _multiple and _fixed to
    /// WorkingOvertime's path. All three are separate keys.
    /// </summary>
    public static readonly ResourceKey WorkingOvertimeMultiple =
        ResourceKey.For("stf.statement.working.overtime_multiple");

    public static readonly ResourceKey WorkingOvertimeFixed =
        ResourceKey.For("stf.statement.working.overtime_fixed");

    /// <summary>
    /// WorkingHolidayWork (holiday_work) and WorkingHoliday (holiday) below share their first word,
    /// so their labels, working_holiday_work and working_holiday, are easy to mix up. The hours_
    /// run adds a third such label, working_hours_holiday.
    /// </summary>
    public static readonly ResourceKey WorkingHolidayWork =
        ResourceKey.For("stf.statement.working.holiday_work");

    public static readonly ResourceKey WorkingHolidayWorkNote =
        ResourceKey.For("stf.statement.working.holiday_work_note");

    public static readonly ResourceKey WorkingPresent =
        ResourceKey.For("stf.statement.working.present");

    public static readonly ResourceKey WorkingPresentNote =
        ResourceKey.For("stf.statement.working.present_note");

    public static readonly ResourceKey WorkingHalfDay =
        ResourceKey.For("stf.statement.working.half_day");

    public static readonly ResourceKey WorkingHalfDayNote =
        ResourceKey.For("stf.statement.working.half_day_note");

    public static readonly ResourceKey WorkingLeave =
        ResourceKey.For("stf.statement.working.leave");

    public static readonly ResourceKey WorkingWeekOff =
        ResourceKey.For("stf.statement.working.week_off");

    public static readonly ResourceKey WorkingWeekOffNote =
        ResourceKey.For("stf.statement.working.week_off_note");

    public static readonly ResourceKey WorkingHoliday =
        ResourceKey.For("stf.statement.working.holiday");

    public static readonly ResourceKey WorkingHolidayNote =
        ResourceKey.For("stf.statement.working.holiday_note");

    /// <summary>
    /// The five hours_ keys start here with worked and status. Three of them, leave, week_off and
    /// holiday, reuse the endings of the day keys above behind an hours_ prefix, and
    /// WorkingHoursNote closes the set.
    /// </summary>
    public static readonly ResourceKey WorkingHoursWorked =
        ResourceKey.For("stf.statement.working.hours_worked");

    public static readonly ResourceKey WorkingHoursStatus =
        ResourceKey.For("stf.statement.working.hours_status");

    public static readonly ResourceKey WorkingHoursLeave =
        ResourceKey.For("stf.statement.working.hours_leave");

    public static readonly ResourceKey WorkingHoursWeekOff =
        ResourceKey.For("stf.statement.working.hours_week_off");

    public static readonly ResourceKey WorkingHoursHoliday =
        ResourceKey.For("stf.statement.working.hours_holiday");

    public static readonly ResourceKey WorkingHoursNote =
        ResourceKey.For("stf.statement.working.hours_note");

    public static readonly ResourceKey WorkingCorrection =
        ResourceKey.For("stf.statement.working.correction");

    public static readonly ResourceKey WorkingCorrectionNote =
        ResourceKey.For("stf.statement.working.correction_note");

    /// <summary>
    /// WorkingNotMarked and WorkingNotBelowZero both start with not_ in their path, so their labels
    /// are working_not_marked and working_not_below_zero.
    /// </summary>
    public static readonly ResourceKey WorkingNotMarked =
        ResourceKey.For("stf.statement.working.not_marked");

    public static readonly ResourceKey WorkingNotBelowZero =
        ResourceKey.For("stf.statement.working.not_below_zero");

    public static readonly ResourceKey WorkingNotBelowZeroNote =
        ResourceKey.For("stf.statement.working.not_below_zero_note");

    /// <summary>
    /// WorkingDaysOne and WorkingDaysOther end in one and other, the names of two CLDR plural
    /// categories. This class holds no rule for choosing between them, so that choice rests with
    /// whoever reads these keys.
    /// </summary>
    public static readonly ResourceKey WorkingDaysOne =
        ResourceKey.For("stf.statement.working.days_one");

    public static readonly ResourceKey WorkingDaysOther =
        ResourceKey.For("stf.statement.working.days_other");

    /// <summary>
    /// The three time_ keys differ by which units their paths name: hours alone, hours with
    /// minutes, or minutes alone.
    /// </summary>
    public static readonly ResourceKey WorkingTimeHours =
        ResourceKey.For("stf.statement.working.time_hours");

    public static readonly ResourceKey WorkingTimeHoursMinutes =
        ResourceKey.For("stf.statement.working.time_hours_minutes");

    public static readonly ResourceKey WorkingTimeMinutes =
        ResourceKey.For("stf.statement.working.time_minutes");

    // --- the sentence over the math block -------------------------------

    public static readonly ResourceKey SentenceLeaves =
        ResourceKey.For("stf.statement.sentence.leaves");

    /// <summary>
    /// SentenceFigures and SentenceLeaves above are the two sentence. keys with no paid_, final_ or
    /// owing_ part.
    /// </summary>
    public static readonly ResourceKey SentenceFigures =
        ResourceKey.For("stf.statement.sentence.figures");

    /// <summary>
    /// SentencePaidClear and SentencePaidOwes differ only in their last word. The final_ keys below
    /// come with four endings: clear, left, written and nothing.
    /// </summary>
    public static readonly ResourceKey SentencePaidClear =
        ResourceKey.For("stf.statement.sentence.paid_clear");

    public static readonly ResourceKey SentencePaidOwes =
        ResourceKey.For("stf.statement.sentence.paid_owes");

    public static readonly ResourceKey SentenceFinalClear =
        ResourceKey.For("stf.statement.sentence.final_clear");

    public static readonly ResourceKey SentenceFinalLeft =
        ResourceKey.For("stf.statement.sentence.final_left");

    public static readonly ResourceKey SentenceFinalWritten =
        ResourceKey.For("stf.statement.sentence.final_written");

    public static readonly ResourceKey SentenceFinalNothing =
        ResourceKey.For("stf.statement.sentence.final_nothing");

    /// <summary>
    /// The three owing_ keys end in advance, loan and both. The both key stands on its own and is
    /// not built from the other two in this class.
    /// </summary>
    public static readonly ResourceKey SentenceOwingAdvance =
        ResourceKey.For("stf.statement.sentence.owing_advance");

    public static readonly ResourceKey SentenceOwingLoan =
        ResourceKey.For("stf.statement.sentence.owing_loan");

    public static readonly ResourceKey SentenceOwingBoth =
        ResourceKey.For("stf.statement.sentence.owing_both");

    // --- the final payment's guard --------------------------------------

    public static readonly ResourceKey FinalTitle =
        ResourceKey.For("stf.statement.final.title");

    /// <summary>
    /// FinalConfirmSettle is a third confirm key alongside FinalConfirm and FinalConfirmNothing.
    /// Title, lead, confirm and done each have a _nothing form.
    /// </summary>
    public static readonly ResourceKey FinalTitleNothing =
        ResourceKey.For("stf.statement.final.title_nothing");

    public static readonly ResourceKey FinalLead =
        ResourceKey.For("stf.statement.final.lead");

    public static readonly ResourceKey FinalLeadNothing =
        ResourceKey.For("stf.statement.final.lead_nothing");

    /// <summary>
    /// FinalLastDay's two longer forms, FinalLastDayPaid and FinalLastDayMissing, are declared at
    /// the end of this section rather than next to it.
    /// </summary>
    public static readonly ResourceKey FinalLastDay =
        ResourceKey.For("stf.statement.final.last_day");

    public static readonly ResourceKey FinalConfirm =
        ResourceKey.For("stf.statement.final.confirm");

    public static readonly ResourceKey FinalConfirmNothing =
        ResourceKey.For("stf.statement.final.confirm_nothing");

    public static readonly ResourceKey FinalConfirmSettle =
        ResourceKey.For("stf.statement.final.confirm_settle");

    /// <summary>
    /// FinalArchiveReason shares the word reason with LeftoverReason and LeftoverReasonMissing. Its
    /// path is under final., however, so its label is final_archive_reason.
    /// </summary>
    public static readonly ResourceKey FinalArchiveReason =
        ResourceKey.For("stf.statement.final.archive_reason");

    public static readonly ResourceKey FinalDone =
        ResourceKey.For("stf.statement.final.done");

    public static readonly ResourceKey FinalDoneNothing =
        ResourceKey.For("stf.statement.final.done_nothing");

    public static readonly ResourceKey FinalNeedsPay =
        ResourceKey.For("stf.statement.final.needs_pay");

    public static readonly ResourceKey FinalPartial =
        ResourceKey.For("stf.statement.final.partial");

    public static readonly ResourceKey FinalLastDayPaid =
        ResourceKey.For("stf.statement.final.last_day_paid");

    public static readonly ResourceKey FinalLastDayMissing =
        ResourceKey.For("stf.statement.final.last_day_missing");

    // --- the advance --------------------------------------------------

    public static readonly ResourceKey AdvanceTitle =
        ResourceKey.For("stf.statement.advance.title");

    /// <summary>
    /// AdvanceEarned and AdvanceEarnedNone pair by a _none suffix, not the _nothing suffix of the
    /// pay. and final. keys. The two suffixes produce different labels.
    /// </summary>
    public static readonly ResourceKey AdvanceEarned =
        ResourceKey.For("stf.statement.advance.earned");

    public static readonly ResourceKey AdvanceEarnedNone =
        ResourceKey.For("stf.statement.advance.earned_none");

    public static readonly ResourceKey AdvanceAmount =
        ResourceKey.For("stf.statement.advance.amount");

    /// <summary>
    /// AdvanceAmountName and AdvanceAmountMissing both add to AdvanceAmount's path.
    /// DialogPayingName and LeftoverName are the other keys whose paths end in name.
    /// </summary>
    public static readonly ResourceKey AdvanceAmountName =
        ResourceKey.For("stf.statement.advance.amount_name");

    public static readonly ResourceKey AdvanceFrom =
        ResourceKey.For("stf.statement.advance.from");

    public static readonly ResourceKey AdvanceWhatFor =
        ResourceKey.For("stf.statement.advance.what_for");

    public static readonly ResourceKey AdvanceAdvisory =
        ResourceKey.For("stf.statement.advance.advisory");

    public static readonly ResourceKey AdvanceAmountMissing =
        ResourceKey.For("stf.statement.advance.amount_missing");

    public static readonly ResourceKey AdvanceSentence =
        ResourceKey.For("stf.statement.advance.sentence");

    public static readonly ResourceKey AdvanceConfirm =
        ResourceKey.For("stf.statement.advance.confirm");

    /// <summary>
    /// AdvanceConfirmEmpty is the only key with an _empty suffix. Its label is
    /// advance_confirm_empty.
    /// </summary>
    public static readonly ResourceKey AdvanceConfirmEmpty =
        ResourceKey.For("stf.statement.advance.confirm_empty");

    /// <summary>
    /// In Labels the advance_ entries are listed after the refusal_ ones. That order has no effect
    /// on lookup, and Dictionary does not promise any order when it is enumerated.
    /// </summary>
    public static readonly ResourceKey AdvanceDone =
        ResourceKey.For("stf.statement.advance.done");

    // --- the leftover half of the final payment ------------------------

    public static readonly ResourceKey LeftoverTitle =
        ResourceKey.For("stf.statement.leftover.title");

    /// <summary>
    /// LeftoverKeep and LeftoverWriteOff each have a _hint partner declared right after them. The
    /// path keeps the underscore in write_off, so the label is leftover_write_off.
    /// </summary>
    public static readonly ResourceKey LeftoverKeep =
        ResourceKey.For("stf.statement.leftover.keep");

    public static readonly ResourceKey LeftoverKeepHint =
        ResourceKey.For("stf.statement.leftover.keep_hint");

    public static readonly ResourceKey LeftoverWriteOff =
        ResourceKey.For("stf.statement.leftover.write_off");

    public static readonly ResourceKey LeftoverWriteOffHint =
        ResourceKey.For("stf.statement.leftover.write_off_hint");

    public static readonly ResourceKey LeftoverReason =
        ResourceKey.For("stf.statement.leftover.reason");

    /// <summary>
    /// LeftoverReasonMissing shares the _missing suffix with AdvanceAmountMissing and
    /// FinalLastDayMissing.
    /// </summary>
    public static readonly ResourceKey LeftoverReasonMissing =
        ResourceKey.For("stf.statement.leftover.reason_missing");

    public static readonly ResourceKey LeftoverName =
        ResourceKey.For("stf.statement.leftover.name");

    // --- refusals, as they belong in this window -----------------------

    public static readonly ResourceKey RefusalNoAccount =
        ResourceKey.For("stf.statement.refusal.no_account");

    /// <summary>
    /// RefusalNoAccount and RefusalNoAccounts differ only by a final s in both path and label. A
    /// label with one letter wrong can therefore find the other key instead of failing, and the
    /// Dictionary's default string comparison is case-sensitive.
    /// </summary>
    public static readonly ResourceKey RefusalNoAccounts =
        ResourceKey.For("stf.statement.refusal.no_accounts");

    public static readonly ResourceKey RefusalInsufficient =
        ResourceKey.For("stf.statement.refusal.insufficient");

    /// <summary>
    /// Looking up a label that is not in Labels through the indexer throws KeyNotFoundException,
    /// while TryGetValue returns false.
    /// </summary>
    public static readonly ResourceKey RefusalReadFailed =
        ResourceKey.For("stf.statement.refusal.read_failed");

    /// <summary>
    /// RefusalNotPaid is the last field before Labels. A new key must be declared above Labels,
    /// because the dictionary would read a static field placed after it before that field's
    /// initializer runs. Labels is filled through the indexer, so a repeated label silently keeps
    /// the later key instead of throwing.
    /// </summary>
    public static readonly ResourceKey RefusalNotPaid =
        ResourceKey.For("stf.statement.refusal.not_paid");

    // --- every key above by its short label -----------------------------

    public static IReadOnlyDictionary<string, ResourceKey> Labels { get; } =
        new Dictionary<string, ResourceKey>
        {
            ["tab_title"] = TabTitle,
            ["aside_from"] = AsideFrom,
            ["card_between"] = CardBetween,
            ["balance_clear"] = BalanceClear,
            ["balance_you_owe"] = BalanceYouOwe,
            ["balance_they_owe"] = BalanceTheyOwe,
            ["card_earned"] = CardEarned,
            ["card_earned_range"] = CardEarnedRange,
            ["card_paid_through"] = CardPaidThrough,
            ["card_nothing_yet"] = CardNothingYet,
            ["card_held"] = CardHeld,
            ["card_loan"] = CardLoan,
            ["action_advance"] = ActionAdvance,
            ["action_pay"] = ActionPay,
            ["action_pay_owed"] = ActionPayOwed,
            ["col_when"] = ColWhen,
            ["col_what"] = ColWhat,
            ["col_document"] = ColDocument,
            ["col_earned"] = ColEarned,
            ["col_paid"] = ColPaid,
            ["col_after"] = ColAfter,
            ["table_empty"] = TableEmpty,
            ["line_started"] = LineStarted,
            ["line_payslip"] = LinePayslip,
            ["line_payslip_voided"] = LinePayslipVoided,
            ["line_payment"] = LinePayment,
            ["line_recovered"] = LineRecovered,
            ["line_instalment"] = LineInstalment,
            ["line_advance"] = LineAdvance,
            ["line_advance_note"] = LineAdvanceNote,
            ["line_loan"] = LineLoan,
            ["line_loan_note"] = LineLoanNote,
            ["line_repaid"] = LineRepaid,
            ["line_written_off_advance"] = LineWrittenOffAdvance,
            ["line_written_off_loan"] = LineWrittenOffLoan,
            ["line_opening"] = LineOpening,
            ["line_reclassified"] = LineReclassified,
            ["line_today"] = LineToday,
            ["line_today_when"] = LineTodayWhen,
            ["line_will_be_owed"] = LineWillBeOwed,
            ["line_when"] = LineWhen,
            ["after_you_owe"] = AfterYouOwe,
            ["after_they_owe"] = AfterTheyOwe,
            ["after_clear"] = AfterClear,
            ["after_loan"] = AfterLoan,
            ["date_short"] = DateShort,
            ["range_same_month"] = RangeSameMonth,
            ["range_months"] = RangeMonths,
            ["note_start"] = NoteStart,
            ["note_owe"] = NoteOwe,
            ["note_owe_text"] = NoteOweText,
            ["note_owes"] = NoteOwes,
            ["note_owes_text"] = NoteOwesText,
            ["note_no_loan"] = NoteNoLoan,
            ["note_has_loan"] = NoteHasLoan,
            ["state_load_failed"] = StateLoadFailed,
            ["state_held_note"] = StateHeldNote,
            ["dialog_keep"] = DialogKeep,
            ["dialog_cancel"] = DialogCancel,
            ["dialog_paying_now"] = DialogPayingNow,
            ["dialog_paid_from"] = DialogPaidFrom,
            ["dialog_paid_from_hint"] = DialogPaidFromHint,
            ["dialog_optional"] = DialogOptional,
            ["dialog_paying_name"] = DialogPayingName,
            ["pay_title"] = PayTitle,
            ["pay_title_owed"] = PayTitleOwed,
            ["pay_confirm"] = PayConfirm,
            ["pay_confirm_owed"] = PayConfirmOwed,
            ["pay_confirm_nothing"] = PayConfirmNothing,
            ["pay_done"] = PayDone,
            ["pay_done_owed"] = PayDoneOwed,
            ["pay_done_nothing"] = PayDoneNothing,
            ["working_title_pay"] = WorkingTitlePay,
            ["working_title_final"] = WorkingTitleFinal,
            ["working_earned"] = WorkingEarned,
            ["working_owed_before"] = WorkingOwedBefore,
            ["working_owed_before_note"] = WorkingOwedBeforeNote,
            ["working_recovered"] = WorkingRecovered,
            ["working_recovered_note"] = WorkingRecoveredNote,
            ["working_instalment"] = WorkingInstalment,
            ["working_instalment_note"] = WorkingInstalmentNote,
            ["working_shortfall"] = WorkingShortfall,
            ["working_owed_to"] = WorkingOwedTo,
            ["working_salary_month"] = WorkingSalaryMonth,
            ["working_salary_week"] = WorkingSalaryWeek,
            ["working_salary_whole_month"] = WorkingSalaryWholeMonth,
            ["working_salary_whole_week"] = WorkingSalaryWholeWeek,
            ["working_salary_part"] = WorkingSalaryPart,
            ["working_salary_completes"] = WorkingSalaryCompletes,
            ["working_absent"] = WorkingAbsent,
            ["working_absent_note"] = WorkingAbsentNote,
            ["working_overtime"] = WorkingOvertime,
            ["working_overtime_multiple"] = WorkingOvertimeMultiple,
            ["working_overtime_fixed"] = WorkingOvertimeFixed,
            ["working_holiday_work"] = WorkingHolidayWork,
            ["working_holiday_work_note"] = WorkingHolidayWorkNote,
            ["working_present"] = WorkingPresent,
            ["working_present_note"] = WorkingPresentNote,
            ["working_half_day"] = WorkingHalfDay,
            ["working_half_day_note"] = WorkingHalfDayNote,
            ["working_leave"] = WorkingLeave,
            ["working_week_off"] = WorkingWeekOff,
            ["working_week_off_note"] = WorkingWeekOffNote,
            ["working_holiday"] = WorkingHoliday,
            ["working_holiday_note"] = WorkingHolidayNote,
            ["working_hours_worked"] = WorkingHoursWorked,
            ["working_hours_status"] = WorkingHoursStatus,
            ["working_hours_leave"] = WorkingHoursLeave,
            ["working_hours_week_off"] = WorkingHoursWeekOff,
            ["working_hours_holiday"] = WorkingHoursHoliday,
            ["working_hours_note"] = WorkingHoursNote,
            ["working_correction"] = WorkingCorrection,
            ["working_correction_note"] = WorkingCorrectionNote,
            ["working_not_marked"] = WorkingNotMarked,
            ["working_not_below_zero"] = WorkingNotBelowZero,
            ["working_not_below_zero_note"] = WorkingNotBelowZeroNote,
            ["working_days_one"] = WorkingDaysOne,
            ["working_days_other"] = WorkingDaysOther,
            ["working_time_hours"] = WorkingTimeHours,
            ["working_time_hours_minutes"] = WorkingTimeHoursMinutes,
            ["working_time_minutes"] = WorkingTimeMinutes,
            ["sentence_leaves"] = SentenceLeaves,
            ["sentence_figures"] = SentenceFigures,
            ["sentence_paid_clear"] = SentencePaidClear,
            ["sentence_paid_owes"] = SentencePaidOwes,
            ["sentence_final_clear"] = SentenceFinalClear,
            ["sentence_final_left"] = SentenceFinalLeft,
            ["sentence_final_written"] = SentenceFinalWritten,
            ["sentence_final_nothing"] = SentenceFinalNothing,
            ["sentence_owing_advance"] = SentenceOwingAdvance,
            ["sentence_owing_loan"] = SentenceOwingLoan,
            ["sentence_owing_both"] = SentenceOwingBoth,
            ["final_title"] = FinalTitle,
            ["final_title_nothing"] = FinalTitleNothing,
            ["final_lead"] = FinalLead,
            ["final_lead_nothing"] = FinalLeadNothing,
            ["final_last_day"] = FinalLastDay,
            ["final_confirm"] = FinalConfirm,
            ["final_confirm_nothing"] = FinalConfirmNothing,
            ["final_confirm_settle"] = FinalConfirmSettle,
            ["final_archive_reason"] = FinalArchiveReason,
            ["final_done"] = FinalDone,
            ["final_done_nothing"] = FinalDoneNothing,
            ["final_needs_pay"] = FinalNeedsPay,
            ["final_partial"] = FinalPartial,
            ["final_last_day_paid"] = FinalLastDayPaid,
            ["final_last_day_missing"] = FinalLastDayMissing,
            ["leftover_title"] = LeftoverTitle,
            ["leftover_keep"] = LeftoverKeep,
            ["leftover_keep_hint"] = LeftoverKeepHint,
            ["leftover_write_off"] = LeftoverWriteOff,
            ["leftover_write_off_hint"] = LeftoverWriteOffHint,
            ["leftover_reason"] = LeftoverReason,
            ["leftover_reason_missing"] = LeftoverReasonMissing,
            ["leftover_name"] = LeftoverName,
            ["refusal_no_account"] = RefusalNoAccount,
            ["refusal_no_accounts"] = RefusalNoAccounts,
            ["refusal_insufficient"] = RefusalInsufficient,
            ["refusal_read_failed"] = RefusalReadFailed,
            ["refusal_not_paid"] = RefusalNotPaid,
            ["advance_title"] = AdvanceTitle,
            ["advance_earned"] = AdvanceEarned,
            ["advance_earned_none"] = AdvanceEarnedNone,
            ["advance_amount"] = AdvanceAmount,
            ["advance_amount_name"] = AdvanceAmountName,
            ["advance_from"] = AdvanceFrom,
            ["advance_what_for"] = AdvanceWhatFor,
            ["advance_advisory"] = AdvanceAdvisory,
            ["advance_amount_missing"] = AdvanceAmountMissing,
            ["advance_sentence"] = AdvanceSentence,
            ["advance_confirm"] = AdvanceConfirm,
            ["advance_confirm_empty"] = AdvanceConfirmEmpty,
            ["advance_done"] = AdvanceDone,
        };
}
