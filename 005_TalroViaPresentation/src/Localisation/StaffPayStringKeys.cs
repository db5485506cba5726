/*
 * Defines the resource keys that the staff pay screens read their text from: one static
 * ResourceKey per string, each made by ResourceKey.For from a dotted key under the stf.pay prefix.
 * Static initializers run in textual order when the type is first used. The key fields are set
 * first, then the private Own map pairs short underscore label names with those fields, and Labels
 * is built last by joining Own with StaffPayRoundTwoStringKeys.Labels. Callers either read a field
 * directly or look a key up by label name through Labels. Own reads the fields and Labels reads
 * Own, so these three blocks must keep this order.
 */
using System.Collections.Generic;
using System.Linq;
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Localisation;

/// <summary>
/// Resource keys for the staff pay screens, and the label map that binds each
/// short label name used by those screens to its key.
/// </summary>
[EditionFeature(Feature.Staff)]
public static class StaffPayStringKeys
{
    /// <summary>
    /// The label name in Own is the key string with the stf.pay. prefix dropped and the remaining
    /// dots turned into underscores, so stf.pay.page.refused becomes page_refused. That makes it
    /// easy to go from a label seen in screen code back to its field. The required entry does not
    /// fit the pattern, because its key comes from CommonStringKeys. The mapping only works one
    /// way, as the note keys further down show.
    /// </summary>
    public static readonly ResourceKey PageRefused = ResourceKey.For("stf.pay.page.refused");
    public static readonly ResourceKey PageFailed = ResourceKey.For("stf.pay.page.failed");

    // --- the people list ---------------------------------------------
    public static readonly ResourceKey FindPlaceholder = ResourceKey.For("stf.pay.find.placeholder");
    public static readonly ResourceKey FindName = ResourceKey.For("stf.pay.find.name");
    public static readonly ResourceKey FindClear = ResourceKey.For("stf.pay.find.clear");
    /// <summary>
    /// The AdvWho keys further down form a parallel set under stf.pay.adv.who, with their own
    /// placeholder, no_results and clear keys. Text changed in one set does not carry over to the
    /// other.
    /// </summary>
    public static readonly ResourceKey FindNoMatch = ResourceKey.For("stf.pay.find.no_match");

    /// <summary>
    /// The field names drop the button segment that the keys and labels carry: GiveAdvance is
    /// stf.pay.button.give_advance, with the label button_give_advance. Before a key string is
    /// changed, check both searches: give_advance finds lookups by label, and GiveAdvance finds
    /// direct field use.
    /// </summary>
    public static readonly ResourceKey GiveAdvance = ResourceKey.For("stf.pay.button.give_advance");
    public static readonly ResourceKey GiveLoan = ResourceKey.For("stf.pay.button.give_loan");

    public static readonly ResourceKey PayEveryone = ResourceKey.For("stf.pay.button.pay_everyone");
    /// <summary>
    /// PayRow and PayRowName map to stf.pay.button.pay and stf.pay.button.pay_name, with the labels
    /// button_pay and button_pay_name. The field names say Row and the keys do not. PayRow is a
    /// different key from PayEveryone, PayNow and PayTitle, each of which sits under its own
    /// segment.
    /// </summary>
    public static readonly ResourceKey PayRow = ResourceKey.For("stf.pay.button.pay");
    public static readonly ResourceKey PayRowName = ResourceKey.For("stf.pay.button.pay_name");
    public static readonly ResourceKey OpenPerson = ResourceKey.For("stf.pay.button.open_person");

    /// <summary>
    /// Both link keys live under stf.pay.link and appear in Own as link_payslips and link_opening.
    /// LinkOpening shares a word with NoticeOpening (stf.pay.notice.opening), but the two are
    /// separate keys with separate texts.
    /// </summary>
    public static readonly ResourceKey LinkPayslips = ResourceKey.For("stf.pay.link.payslips");
    public static readonly ResourceKey LinkOpening = ResourceKey.For("stf.pay.link.opening");

    /// <summary>
    /// The tile keys come in sets: a base key such as stf.pay.tile.owed, then children ending
    /// .none, .one and .many. Each child extends the base key string by one dotted segment, and its
    /// label joins them with underscores, so stf.pay.tile.loans.one becomes tile_loans_one.
    /// </summary>
    public static readonly ResourceKey TileOwed = ResourceKey.For("stf.pay.tile.owed");
    public static readonly ResourceKey TileOwedNone = ResourceKey.For("stf.pay.tile.owed.none");
    public static readonly ResourceKey TileOwedOne = ResourceKey.For("stf.pay.tile.owed.one");
    public static readonly ResourceKey TileOwedMany = ResourceKey.For("stf.pay.tile.owed.many");
    /// <summary>
    /// TileEarned has a single .desc child, with the label tile_earned_desc, rather than the none,
    /// one and many children of the other tiles.
    /// </summary>
    public static readonly ResourceKey TileEarned = ResourceKey.For("stf.pay.tile.earned");
    public static readonly ResourceKey TileEarnedDesc = ResourceKey.For("stf.pay.tile.earned.desc");
    public static readonly ResourceKey TileAdvances = ResourceKey.For("stf.pay.tile.advances");
    public static readonly ResourceKey TileAdvancesNone = ResourceKey.For("stf.pay.tile.advances.none");
    public static readonly ResourceKey TileAdvancesOne = ResourceKey.For("stf.pay.tile.advances.one");
    public static readonly ResourceKey TileAdvancesMany = ResourceKey.For("stf.pay.tile.advances.many");
    public static readonly ResourceKey TileLoans = ResourceKey.For("stf.pay.tile.loans");
    public static readonly ResourceKey TileLoansNone = ResourceKey.For("stf.pay.tile.loans.none");
    public static readonly ResourceKey TileLoansOne = ResourceKey.For("stf.pay.tile.loans.one");
    public static readonly ResourceKey TileLoansMany = ResourceKey.For("stf.pay.tile.loans.many");

    /// <summary>
    /// The column keys spell out column in the key and the label (column_paid_up_to), while the
    /// field names shorten it to Col. ColPaidUpTo, PaidUpTo and PayUpTo are three separate keys:
    /// stf.pay.column.paid_up_to, stf.pay.row.paid_up_to and stf.pay.pay.up_to.
    /// </summary>
    public static readonly ResourceKey ColPerson = ResourceKey.For("stf.pay.column.person");
    public static readonly ResourceKey ColPaidUpTo = ResourceKey.For("stf.pay.column.paid_up_to");
    public static readonly ResourceKey ColEarnedSince = ResourceKey.For("stf.pay.column.earned_since");
    public static readonly ResourceKey ColOwed = ResourceKey.For("stf.pay.column.owed");

    /// <summary>
    /// This file has five basis keys under stf.pay.basis: month, week, day, hour and none. Code
    /// that picks one by label name chooses among basis_month, basis_week, basis_day, basis_hour
    /// and basis_none in Own.
    /// </summary>
    public static readonly ResourceKey BasisMonth = ResourceKey.For("stf.pay.basis.month");
    public static readonly ResourceKey BasisWeek = ResourceKey.For("stf.pay.basis.week");
    public static readonly ResourceKey BasisDay = ResourceKey.For("stf.pay.basis.day");
    public static readonly ResourceKey BasisHour = ResourceKey.For("stf.pay.basis.hour");
    public static readonly ResourceKey BasisNone = ResourceKey.For("stf.pay.basis.none");

    /// <summary>
    /// The row keys are named differently in code and in strings: NoPayslipYet is
    /// stf.pay.row.no_payslip, PayFrom is stf.pay.row.pay_from, and Held is stf.pay.row.held. The
    /// labels keep the row_ prefix. So row_held here and line_held (LineHeld, further down) are
    /// distinct entries and must not be mixed up.
    /// </summary>
    public static readonly ResourceKey NoPayslipYet = ResourceKey.For("stf.pay.row.no_payslip");
    public static readonly ResourceKey PayFrom = ResourceKey.For("stf.pay.row.pay_from");
    public static readonly ResourceKey PaidUpTo = ResourceKey.For("stf.pay.row.paid_up_to");
    public static readonly ResourceKey ExitMissing = ResourceKey.For("stf.pay.row.exit_missing");
    public static readonly ResourceKey NothingNew = ResourceKey.For("stf.pay.row.nothing_new");
    public static readonly ResourceKey LeftCommissionOwed = ResourceKey.For("stf.pay.row.left_commission_owed");
    public static readonly ResourceKey Held = ResourceKey.For("stf.pay.row.held");

    /// <summary>
    /// BalanceYouOwe and BalanceOwesYou differ only in word order: stf.pay.balance.you_owe and
    /// stf.pay.balance.owes_you. Both are valid keys, so swapping the two fields in screen code
    /// compiles and runs but shows the other text. The same near-twin pattern recurs in
    /// AdvStateOwed/AdvStateOwes and SentWhoOwed/SentWhoOwes.
    /// </summary>
    public static readonly ResourceKey BalanceClear = ResourceKey.For("stf.pay.balance.clear");
    public static readonly ResourceKey BalanceYouOwe = ResourceKey.For("stf.pay.balance.you_owe");
    public static readonly ResourceKey BalanceOwesYou = ResourceKey.For("stf.pay.balance.owes_you");
    /// <summary>
    /// LoanLine and LoanLineNoInstalment are under stf.pay.row (row_loan, row_loan_none), even
    /// though they are declared after the balance keys. The key suffix none becomes NoInstalment in
    /// the field name. RegLoanNoInstalment repeats that naming for its own key,
    /// stf.pay.reg.detail.loan_none.
    /// </summary>
    public static readonly ResourceKey LoanLine = ResourceKey.For("stf.pay.row.loan");
    public static readonly ResourceKey LoanLineNoInstalment = ResourceKey.For("stf.pay.row.loan_none");

    /// <summary>
    /// These two keys form a heading-and-body pair under one prefix, labelled empty_heading and
    /// empty_text. The same shape is used by FlagLead/FlagText, AllSentLead/AllSentText and
    /// OpenNoteLead/OpenNoteText.
    /// </summary>
    public static readonly ResourceKey EmptyHeading = ResourceKey.For("stf.pay.empty.heading");
    public static readonly ResourceKey EmptyText = ResourceKey.For("stf.pay.empty.text");

    /// <summary>
    /// The flag keys have a single form (lead, text, detail, detail_no_note) and a many form
    /// (many_lead, many_text). All six are in Own under flag_ labels. FlagDetail and
    /// FlagDetailNoNote are separate keys, so rewording one leaves the other unchanged.
    /// </summary>
    public static readonly ResourceKey FlagLead = ResourceKey.For("stf.pay.flag.lead");
    public static readonly ResourceKey FlagText = ResourceKey.For("stf.pay.flag.text");
    public static readonly ResourceKey FlagDetail = ResourceKey.For("stf.pay.flag.detail");
    public static readonly ResourceKey FlagDetailNoNote = ResourceKey.For("stf.pay.flag.detail_no_note");
    public static readonly ResourceKey FlagManyLead = ResourceKey.For("stf.pay.flag.many_lead");
    public static readonly ResourceKey FlagManyText = ResourceKey.For("stf.pay.flag.many_text");

    /// <summary>
    /// Notice keys live under stf.pay.notice and map to notice_ labels in Own. NoticePaid,
    /// NoticeMadeOnly and NoticeAll are three separate keys. Nothing in this class falls back from
    /// one to another, so a caller must name the exact key it wants.
    /// </summary>
    public static readonly ResourceKey NoticePaid = ResourceKey.For("stf.pay.notice.paid");
    public static readonly ResourceKey NoticeMadeOnly = ResourceKey.For("stf.pay.notice.made_only");
    public static readonly ResourceKey NoticeAll = ResourceKey.For("stf.pay.notice.all");
    public static readonly ResourceKey NoticeAdvance = ResourceKey.For("stf.pay.notice.advance");
    public static readonly ResourceKey NoticeLoan = ResourceKey.For("stf.pay.notice.loan");
    public static readonly ResourceKey NoticeOwedPaid = ResourceKey.For("stf.pay.notice.owed_paid");
    public static readonly ResourceKey NoticeRepaid = ResourceKey.For("stf.pay.notice.repaid");
    public static readonly ResourceKey NoticeInstalment = ResourceKey.For("stf.pay.notice.instalment");
    public static readonly ResourceKey NoticeWrittenOff = ResourceKey.For("stf.pay.notice.written_off");
    public static readonly ResourceKey NoticeOpening = ResourceKey.For("stf.pay.notice.opening");
    public static readonly ResourceKey NoticeVoided = ResourceKey.For("stf.pay.notice.voided");
    /// <summary>
    /// NoticeExitSaved is stf.pay.notice.exit_saved, with the label notice_exit_saved. ExitMissing
    /// above is the row key stf.pay.row.exit_missing, so the two share a word and nothing else.
    /// </summary>
    public static readonly ResourceKey NoticeExitSaved = ResourceKey.For("stf.pay.notice.exit_saved");

    // --- pay one person ----------------------------------------------
    public static readonly ResourceKey PayTitle = ResourceKey.For("stf.pay.pay.title");
    /// <summary>
    /// Most pay-one-person keys sit under stf.pay.pay, so their labels start pay_ (pay_title,
    /// pay_card_title). The up_to keys nest one level deeper, so stf.pay.pay.up_to.today becomes
    /// pay_up_to_today.
    /// </summary>
    public static readonly ResourceKey PayCardTitle = ResourceKey.For("stf.pay.pay.card_title");
    public static readonly ResourceKey PayCardCaption = ResourceKey.For("stf.pay.pay.card_caption");
    public static readonly ResourceKey PayUpTo = ResourceKey.For("stf.pay.pay.up_to");
    /// <summary>
    /// The up_to set is a base key plus five children: name, calendar, today, first and next. Each
    /// child adds one segment to stf.pay.pay.up_to, and each has its own entry in Own.
    /// </summary>
    public static readonly ResourceKey PayUpToName = ResourceKey.For("stf.pay.pay.up_to.name");
    public static readonly ResourceKey PayUpToCalendar = ResourceKey.For("stf.pay.pay.up_to.calendar");
    public static readonly ResourceKey PayUpToToday = ResourceKey.For("stf.pay.pay.up_to.today");
    public static readonly ResourceKey PayUpToFirst = ResourceKey.For("stf.pay.pay.up_to.first");
    public static readonly ResourceKey PayUpToNext = ResourceKey.For("stf.pay.pay.up_to.next");
    /// <summary>
    /// Recover, instalment and paying_now each have a base key and a .hint key. PayNow does not
    /// match its key, stf.pay.pay.paying_now, or its label, pay_paying_now. PayNowHint likewise
    /// maps to pay_paying_now_hint.
    /// </summary>
    public static readonly ResourceKey PayRecover = ResourceKey.For("stf.pay.pay.recover");
    public static readonly ResourceKey PayRecoverHint = ResourceKey.For("stf.pay.pay.recover.hint");
    public static readonly ResourceKey PayInstalment = ResourceKey.For("stf.pay.pay.instalment");
    public static readonly ResourceKey PayInstalmentHint = ResourceKey.For("stf.pay.pay.instalment.hint");
    public static readonly ResourceKey PayNow = ResourceKey.For("stf.pay.pay.paying_now");
    public static readonly ResourceKey PayNowHint = ResourceKey.For("stf.pay.pay.paying_now.hint");
    /// <summary>
    /// PayFromLabel is stf.pay.pay.paid_from (label pay_paid_from), and PayFrom is
    /// stf.pay.row.pay_from (label row_pay_from). The two field names are one word apart and the
    /// key words are swapped, so check the string, not the field name, when choosing between them.
    /// </summary>
    public static readonly ResourceKey PayFromLabel = ResourceKey.For("stf.pay.pay.paid_from");
    public static readonly ResourceKey PayBalanceIn = ResourceKey.For("stf.pay.pay.balance_in");
    public static readonly ResourceKey PayAddLine = ResourceKey.For("stf.pay.pay.add_line");
    /// <summary>
    /// These editor keys share the stf.pay.line prefix with the slip line keys below, so all of
    /// their labels start line_. Own is filled through its indexer, so if a label were repeated
    /// across these groups, the later entry would silently replace the earlier one.
    /// </summary>
    public static readonly ResourceKey LineLabel = ResourceKey.For("stf.pay.line.label");
    public static readonly ResourceKey LinePlaceholder = ResourceKey.For("stf.pay.line.placeholder");
    public static readonly ResourceKey LineAmount = ResourceKey.For("stf.pay.line.amount");
    public static readonly ResourceKey LineDeduction = ResourceKey.For("stf.pay.line.deduction");
    public static readonly ResourceKey LineRemove = ResourceKey.For("stf.pay.line.remove");
    /// <summary>
    /// PayShort, PayNeedAccount and PayBadAmount are stf.pay.pay keys with the labels pay_short,
    /// pay_need_account and pay_bad_amount. AllNeedAccount, under stf.pay.all, is a separate key
    /// with its own text.
    /// </summary>
    public static readonly ResourceKey PayShort = ResourceKey.For("stf.pay.pay.short");
    public static readonly ResourceKey PayNeedAccount = ResourceKey.For("stf.pay.pay.need_account");
    public static readonly ResourceKey PayBadAmount = ResourceKey.For("stf.pay.pay.bad_amount");

    // --- slip line labels --------------------------------------------
    public static readonly ResourceKey LineEarned = ResourceKey.For("stf.pay.line.earned");
    /// <summary>
    /// LineEarned and LineEarnedSoFar are two keys: stf.pay.line.earned and
    /// stf.pay.line.earned_so_far. The underscores in earned_so_far belong to one key segment, yet
    /// they look the same as the separators the label uses.
    /// </summary>
    public static readonly ResourceKey LineEarnedSoFar = ResourceKey.For("stf.pay.line.earned_so_far");
    public static readonly ResourceKey LineOwedBefore = ResourceKey.For("stf.pay.line.owed_before");
    /// <summary>
    /// Note keys are written two ways. LineOwedBeforeNote is stf.pay.line.owed_before_note, with an
    /// underscore, while LineAbsenceNote is stf.pay.line.absence.note, with a dot. Both give labels
    /// ending _note (line_owed_before_note, line_absence_note). A label therefore cannot be turned
    /// back into its key string mechanically: go through the field or Labels, and copy the form a
    /// key's neighbours use when adding one.
    /// </summary>
    public static readonly ResourceKey LineOwedBeforeNote = ResourceKey.For("stf.pay.line.owed_before_note");
    public static readonly ResourceKey LineAdvanceBack = ResourceKey.For("stf.pay.line.advance_back");
    public static readonly ResourceKey LineInstalment = ResourceKey.For("stf.pay.line.instalment");
    public static readonly ResourceKey LineInstalmentNote = ResourceKey.For("stf.pay.line.instalment_note");
    public static readonly ResourceKey LineOwedTo = ResourceKey.For("stf.pay.line.owed_to");
    public static readonly ResourceKey LineShortfall = ResourceKey.For("stf.pay.line.shortfall");
    /// <summary>
    /// LineHeld, LineHeldNoTime and LineHeldNote are three keys under stf.pay.line. Both variants
    /// use the underscore form, line.held_no_time and line.held_note. They are separate from the
    /// row key Held and from the HeldReason group, which sits under stf.pay.held.
    /// </summary>
    public static readonly ResourceKey LineHeld = ResourceKey.For("stf.pay.line.held");
    public static readonly ResourceKey LineHeldNoTime = ResourceKey.For("stf.pay.line.held_no_time");
    public static readonly ResourceKey LineHeldNote = ResourceKey.For("stf.pay.line.held_note");
    /// <summary>
    /// The unmarked keys come as a single pair and a many pair, each with a note: unmarked,
    /// unmarked_note, unmarked_many and unmarked_many_note. All four use the underscore form
    /// directly under stf.pay.line.
    /// </summary>
    public static readonly ResourceKey LineUnmarked = ResourceKey.For("stf.pay.line.unmarked");
    public static readonly ResourceKey LineUnmarkedNote = ResourceKey.For("stf.pay.line.unmarked_note");
    public static readonly ResourceKey LineUnmarkedMany = ResourceKey.For("stf.pay.line.unmarked_many");
    public static readonly ResourceKey LineUnmarkedManyNote = ResourceKey.For("stf.pay.line.unmarked_many_note");
    /// <summary>
    /// The salary keys nest one level deeper, under stf.pay.line.salary. So LineSalaryWholeMonth is
    /// stf.pay.line.salary.whole_month, with the label line_salary_whole_month. Month and week each
    /// have a plain form and a whole form; share has only one form.
    /// </summary>
    public static readonly ResourceKey LineSalaryMonth = ResourceKey.For("stf.pay.line.salary.month");
    public static readonly ResourceKey LineSalaryWeek = ResourceKey.For("stf.pay.line.salary.week");
    public static readonly ResourceKey LineSalaryWholeMonth = ResourceKey.For("stf.pay.line.salary.whole_month");
    public static readonly ResourceKey LineSalaryWholeWeek = ResourceKey.For("stf.pay.line.salary.whole_week");
    public static readonly ResourceKey LineSalaryShare = ResourceKey.For("stf.pay.line.salary.share");
    /// <summary>
    /// From here on, the note keys use the dotted form: stf.pay.line.absence.note,
    /// stf.pay.line.holiday_work.note, stf.pay.line.days_present.note and so on, through the
    /// correction and commission notes.
    /// </summary>
    public static readonly ResourceKey LineAbsence = ResourceKey.For("stf.pay.line.absence");
    public static readonly ResourceKey LineAbsenceNote = ResourceKey.For("stf.pay.line.absence.note");
    /// <summary>
    /// LineOvertime has two children, .multiple and .fixed, labelled line_overtime_multiple and
    /// line_overtime_fixed. The base key and both children are distinct, so each needs its own
    /// text.
    /// </summary>
    public static readonly ResourceKey LineOvertime = ResourceKey.For("stf.pay.line.overtime");
    public static readonly ResourceKey LineOvertimeMultiple = ResourceKey.For("stf.pay.line.overtime.multiple");
    public static readonly ResourceKey LineOvertimeFixed = ResourceKey.For("stf.pay.line.overtime.fixed");
    public static readonly ResourceKey LineHolidayWork = ResourceKey.For("stf.pay.line.holiday_work");
    public static readonly ResourceKey LineHolidayWorkNote = ResourceKey.For("stf.pay.line.holiday_work.note");
    public static readonly ResourceKey LineDaysPresent = ResourceKey.For("stf.pay.line.days_present");
    public static readonly ResourceKey LineDaysPresentNote = ResourceKey.For("stf.pay.line.days_present.note");
    /// <summary>
    /// From half days to paid holiday, each base key has a note key in the same shape:
    /// stf.pay.line.X and stf.pay.line.X.note, labelled line_X and line_X_note. For example,
    /// LinePaidWeekOff is stf.pay.line.paid_week_off and LinePaidWeekOffNote is
    /// stf.pay.line.paid_week_off.note.
    /// </summary>
    public static readonly ResourceKey LineHalfDays = ResourceKey.For("stf.pay.line.half_days");
    public static readonly ResourceKey LineHalfDaysNote = ResourceKey.For("stf.pay.line.half_days.note");
    public static readonly ResourceKey LinePaidLeave = ResourceKey.For("stf.pay.line.paid_leave");
    public static readonly ResourceKey LinePaidLeaveNote = ResourceKey.For("stf.pay.line.paid_leave.note");
    public static readonly ResourceKey LinePaidWeekOff = ResourceKey.For("stf.pay.line.paid_week_off");
    public static readonly ResourceKey LinePaidWeekOffNote = ResourceKey.For("stf.pay.line.paid_week_off.note");
    public static readonly ResourceKey LinePaidHoliday = ResourceKey.For("stf.pay.line.paid_holiday");
    public static readonly ResourceKey LinePaidHolidayNote = ResourceKey.For("stf.pay.line.paid_holiday.note");
    /// <summary>
    /// LineHours and LineHoursByStatus are different keys. hours_by_status is a single segment, so
    /// its note is stf.pay.line.hours_by_status.note and its label is line_hours_by_status_note.
    /// </summary>
    public static readonly ResourceKey LineHours = ResourceKey.For("stf.pay.line.hours");
    public static readonly ResourceKey LineHoursNote = ResourceKey.For("stf.pay.line.hours.note");
    public static readonly ResourceKey LineHoursByStatus = ResourceKey.For("stf.pay.line.hours_by_status");
    public static readonly ResourceKey LineHoursByStatusNote = ResourceKey.For("stf.pay.line.hours_by_status.note");
    /// <summary>
    /// The correction set has three keys: a base, a .note child and a .not_marked child. The last
    /// has an underscore inside its final segment and appears in Own as line_correction_not_marked.
    /// </summary>
    public static readonly ResourceKey LineCorrection = ResourceKey.For("stf.pay.line.correction");
    public static readonly ResourceKey LineCorrectionNote = ResourceKey.For("stf.pay.line.correction.note");
    public static readonly ResourceKey LineCorrectionNotMarked = ResourceKey.For("stf.pay.line.correction.not_marked");
    /// <summary>
    /// The commission keys have .sales, .returns and .note children under stf.pay.line.commission.
    /// SlipDidCommission and SlipDidCommissionText, declared next, use stf.pay.slip.did instead.
    /// </summary>
    public static readonly ResourceKey LineCommission = ResourceKey.For("stf.pay.line.commission");
    public static readonly ResourceKey LineCommissionSales = ResourceKey.For("stf.pay.line.commission.sales");
    public static readonly ResourceKey LineCommissionReturns = ResourceKey.For("stf.pay.line.commission.returns");
    public static readonly ResourceKey LineCommissionNote = ResourceKey.For("stf.pay.line.commission.note");

    // --- the commission part of a slip ------------------------------
    public static readonly ResourceKey SlipDidCommission = ResourceKey.For("stf.pay.slip.did.commission");
    /// <summary>
    /// SlipDidCommissionText is stf.pay.slip.did.commission_text, with the label
    /// slip_did_commission_text. By key it belongs to the slip.did set, even though it is declared
    /// here. Where a field is declared never changes its key or label.
    /// </summary>
    public static readonly ResourceKey SlipDidCommissionText = ResourceKey.For("stf.pay.slip.did.commission_text");
    /// <summary>
    /// LineNotBelowZero with its note (stf.pay.line.not_below_zero and .note) and LineAdded
    /// (stf.pay.line.added) are line keys declared under the commission heading. They get line_
    /// labels like the rest.
    /// </summary>
    public static readonly ResourceKey LineNotBelowZero = ResourceKey.For("stf.pay.line.not_below_zero");
    public static readonly ResourceKey LineNotBelowZeroNote = ResourceKey.For("stf.pay.line.not_below_zero.note");
    public static readonly ResourceKey LineAdded = ResourceKey.For("stf.pay.line.added");
    /// <summary>
    /// The held keys sit under stf.pay.held and take held_ labels. HeldInstead, HeldInsteadNoAmount
    /// and HeldInsteadButton are three keys (instead, instead_no_amount, instead_button), all
    /// separate from LineHeld and from the row key Held.
    /// </summary>
    public static readonly ResourceKey HeldReason = ResourceKey.For("stf.pay.held.reason");
    public static readonly ResourceKey HeldLeftAt = ResourceKey.For("stf.pay.held.left_at");
    public static readonly ResourceKey HeldSave = ResourceKey.For("stf.pay.held.save");
    public static readonly ResourceKey HeldHint = ResourceKey.For("stf.pay.held.hint");
    public static readonly ResourceKey HeldTimeName = ResourceKey.For("stf.pay.held.time_name");
    public static readonly ResourceKey HeldNeedsTime = ResourceKey.For("stf.pay.held.needs_time");
    public static readonly ResourceKey HeldNoPermission = ResourceKey.For("stf.pay.held.no_permission");
    public static readonly ResourceKey HeldInstead = ResourceKey.For("stf.pay.held.instead");
    public static readonly ResourceKey HeldInsteadNoAmount = ResourceKey.For("stf.pay.held.instead_no_amount");
    public static readonly ResourceKey HeldInsteadButton = ResourceKey.For("stf.pay.held.instead_button");
    /// <summary>
    /// The sent keys, under stf.pay.sent, take sent_ labels. SentWhoNothing, SentWhoOwed and
    /// SentWhoOwes differ by one word each (who_nothing, who_owed, who_owes), so a swapped field
    /// still compiles and runs but shows another text.
    /// </summary>
    public static readonly ResourceKey SentLeave = ResourceKey.For("stf.pay.sent.leave");
    public static readonly ResourceKey SentArrive = ResourceKey.For("stf.pay.sent.arrive");
    public static readonly ResourceKey SentBalances = ResourceKey.For("stf.pay.sent.balances");
    public static readonly ResourceKey SentLater = ResourceKey.For("stf.pay.sent.later");
    public static readonly ResourceKey SentWhoNothing = ResourceKey.For("stf.pay.sent.who_nothing");
    public static readonly ResourceKey SentWhoOwed = ResourceKey.For("stf.pay.sent.who_owed");
    public static readonly ResourceKey SentWhoOwes = ResourceKey.For("stf.pay.sent.who_owes");
    public static readonly ResourceKey SentAdvanceBack = ResourceKey.For("stf.pay.sent.advance_back");
    public static readonly ResourceKey SentInstalment = ResourceKey.For("stf.pay.sent.instalment");
    public static readonly ResourceKey SentExtraAdvance = ResourceKey.For("stf.pay.sent.extra_advance");
    /// <summary>
    /// This file has three refused keys under three prefixes. SentRefused (stf.pay.sent.refused)
    /// differs from Refused (stf.pay.footer.refused) and from PageRefused (stf.pay.page.refused).
    /// </summary>
    public static readonly ResourceKey SentKept = ResourceKey.For("stf.pay.sent.kept");
    public static readonly ResourceKey SentRefused = ResourceKey.For("stf.pay.sent.refused");

    // --- footer ------------------------------------------------------
    public static readonly ResourceKey Cancel = ResourceKey.For("stf.pay.footer.cancel");
    /// <summary>
    /// The footer fields drop the footer segment from their names: Cancel is stf.pay.footer.cancel,
    /// with the label footer_cancel. In Own, the required label sits between footer_cancel and
    /// footer_close and points at CommonStringKeys.Required, a key that belongs to another class.
    /// Its text is therefore not held under stf.pay.
    /// </summary>
    public static readonly ResourceKey Close = ResourceKey.For("stf.pay.footer.close");
    public static readonly ResourceKey Done = ResourceKey.For("stf.pay.footer.done");
    public static readonly ResourceKey Back = ResourceKey.For("stf.pay.footer.back");
    public static readonly ResourceKey MakePay = ResourceKey.For("stf.pay.footer.make_pay");
    public static readonly ResourceKey MakeLater = ResourceKey.For("stf.pay.footer.make_later");
    public static readonly ResourceKey MakeHeld = ResourceKey.For("stf.pay.footer.make_held");
    public static readonly ResourceKey SaveFailed = ResourceKey.For("stf.pay.footer.save_failed");
    public static readonly ResourceKey Refused = ResourceKey.For("stf.pay.footer.refused");
    /// <summary>
    /// Dash is an ordinary key, stf.pay.footer.dash, with the label footer_dash. This class holds
    /// no literal character for it.
    /// </summary>
    public static readonly ResourceKey Dash = ResourceKey.For("stf.pay.footer.dash");

    // --- pay everyone: the tick list and its result --------------------------
    public static readonly ResourceKey AllTitle = ResourceKey.For("stf.pay.all.title");
    /// <summary>
    /// The pay everyone column keys sit under stf.pay.all.col, with labels such as all_col_person.
    /// They are separate from the list columns (ColPerson and the rest) and from the register
    /// columns (RegColPerson and the rest). That gives three person column keys in this file.
    /// </summary>
    public static readonly ResourceKey AllColPerson = ResourceKey.For("stf.pay.all.col.person");
    public static readonly ResourceKey AllColEarned = ResourceKey.For("stf.pay.all.col.earned");
    public static readonly ResourceKey AllColTaken = ResourceKey.For("stf.pay.all.col.taken");
    public static readonly ResourceKey AllColPaying = ResourceKey.For("stf.pay.all.col.paying");
    public static readonly ResourceKey AllColFrom = ResourceKey.For("stf.pay.all.col.from");
    public static readonly ResourceKey AllColResult = ResourceKey.For("stf.pay.all.col.result");
    /// <summary>
    /// AllSkipped and AllSkipHeld are two keys, stf.pay.all.skipped and stf.pay.all.skip_held.
    /// AllResultSkipped, under stf.pay.all.result, is a third key, and each carries its own text.
    /// </summary>
    public static readonly ResourceKey AllSkipped = ResourceKey.For("stf.pay.all.skipped");
    public static readonly ResourceKey AllSkipHeld = ResourceKey.For("stf.pay.all.skip_held");
    public static readonly ResourceKey AllFix = ResourceKey.For("stf.pay.all.fix");
    public static readonly ResourceKey AllLeaves = ResourceKey.For("stf.pay.all.leaves");
    public static readonly ResourceKey AllAccountName = ResourceKey.For("stf.pay.all.account_name");
    public static readonly ResourceKey AllPayingName = ResourceKey.For("stf.pay.all.paying_name");
    /// <summary>
    /// The all.sent keys are a lead, a text and two outcome keys, none and bad. Their labels are
    /// all_sent_lead, all_sent_text, all_sent_none and all_sent_bad.
    /// </summary>
    public static readonly ResourceKey AllSentLead = ResourceKey.For("stf.pay.all.sent.lead");
    public static readonly ResourceKey AllSentText = ResourceKey.For("stf.pay.all.sent.text");
    public static readonly ResourceKey AllSentNone = ResourceKey.For("stf.pay.all.sent.none");
    public static readonly ResourceKey AllSentBad = ResourceKey.For("stf.pay.all.sent.bad");
    public static readonly ResourceKey AllMake = ResourceKey.For("stf.pay.all.make");
    public static readonly ResourceKey AllOver = ResourceKey.For("stf.pay.all.over");
    public static readonly ResourceKey AllNeedAccount = ResourceKey.For("stf.pay.all.need_account");
    public static readonly ResourceKey AllNoAccounts = ResourceKey.For("stf.pay.all.no_accounts");
    /// <summary>
    /// The result keys nest under stf.pay.all.result: title, made, made_later, not_made, summary
    /// and skipped. made_later is one segment, giving all_result_made_later. AllRetry sits directly
    /// under stf.pay.all.
    /// </summary>
    public static readonly ResourceKey AllResultTitle = ResourceKey.For("stf.pay.all.result.title");
    public static readonly ResourceKey AllResultMade = ResourceKey.For("stf.pay.all.result.made");
    public static readonly ResourceKey AllResultMadeLater = ResourceKey.For("stf.pay.all.result.made_later");
    public static readonly ResourceKey AllResultNotMade = ResourceKey.For("stf.pay.all.result.not_made");
    public static readonly ResourceKey AllResultSummary = ResourceKey.For("stf.pay.all.result.summary");
    public static readonly ResourceKey AllResultSkipped = ResourceKey.For("stf.pay.all.result.skipped");
    public static readonly ResourceKey AllRetry = ResourceKey.For("stf.pay.all.retry");

    // --- give an advance / give a loan --------------------------------
    public static readonly ResourceKey AdvTitle = ResourceKey.For("stf.pay.adv.title");
    /// <summary>
    /// The advance keys use stf.pay.adv. The who keys nest under stf.pay.adv.who, giving labels
    /// such as adv_who_placeholder, adv_who_no_results and adv_who_option.
    /// </summary>
    public static readonly ResourceKey AdvWho = ResourceKey.For("stf.pay.adv.who");
    public static readonly ResourceKey AdvWhoPlaceholder = ResourceKey.For("stf.pay.adv.who.placeholder");
    public static readonly ResourceKey AdvWhoNoResults = ResourceKey.For("stf.pay.adv.who.no_results");
    public static readonly ResourceKey AdvWhoClear = ResourceKey.For("stf.pay.adv.who.clear");
    public static readonly ResourceKey AdvWhoOption = ResourceKey.For("stf.pay.adv.who.option");
    /// <summary>
    /// AdvInfoNone is stf.pay.adv.info_none, with an underscore. The three state keys nest as
    /// stf.pay.adv.state.clear, .owed and .owes. They parallel BalanceClear, BalanceYouOwe and
    /// BalanceOwesYou but are separate keys with their own texts.
    /// </summary>
    public static readonly ResourceKey AdvInfo = ResourceKey.For("stf.pay.adv.info");
    public static readonly ResourceKey AdvInfoNone = ResourceKey.For("stf.pay.adv.info_none");
    public static readonly ResourceKey AdvStateClear = ResourceKey.For("stf.pay.adv.state.clear");
    public static readonly ResourceKey AdvStateOwed = ResourceKey.For("stf.pay.adv.state.owed");
    public static readonly ResourceKey AdvStateOwes = ResourceKey.For("stf.pay.adv.state.owes");
    public static readonly ResourceKey AdvAmount = ResourceKey.For("stf.pay.adv.amount");
    public static readonly ResourceKey AdvFrom = ResourceKey.For("stf.pay.adv.from");
    public static readonly ResourceKey AdvWhatFor = ResourceKey.For("stf.pay.adv.what_for");
    public static readonly ResourceKey AdvNotePlaceholder = ResourceKey.For("stf.pay.adv.note_placeholder");
    public static readonly ResourceKey AdvMore = ResourceKey.For("stf.pay.adv.more");
    public static readonly ResourceKey AdvSentText = ResourceKey.For("stf.pay.adv.sent.text");
    public static readonly ResourceKey AdvGive = ResourceKey.For("stf.pay.adv.give");
    public static readonly ResourceKey AdvGiveNone = ResourceKey.For("stf.pay.adv.give_none");
    /// <summary>
    /// The loan keys are under stf.pay.loan. LoanInstalment has a .hint child, and LoanStarts has
    /// .name and .hint children. The sent keys nest as stf.pay.loan.sent.text and
    /// stf.pay.loan.sent.none.
    /// </summary>
    public static readonly ResourceKey LoanTitle = ResourceKey.For("stf.pay.loan.title");
    public static readonly ResourceKey LoanInstalment = ResourceKey.For("stf.pay.loan.instalment");
    public static readonly ResourceKey LoanInstalmentHint = ResourceKey.For("stf.pay.loan.instalment.hint");
    public static readonly ResourceKey LoanStarts = ResourceKey.For("stf.pay.loan.starts");
    public static readonly ResourceKey LoanStartsName = ResourceKey.For("stf.pay.loan.starts.name");
    public static readonly ResourceKey LoanStartsHint = ResourceKey.For("stf.pay.loan.starts.hint");
    public static readonly ResourceKey LoanSentText = ResourceKey.For("stf.pay.loan.sent.text");
    public static readonly ResourceKey LoanSentNone = ResourceKey.For("stf.pay.loan.sent.none");
    public static readonly ResourceKey LoanGive = ResourceKey.For("stf.pay.loan.give");
    public static readonly ResourceKey LoanGiveNone = ResourceKey.For("stf.pay.loan.give_none");
    public static readonly ResourceKey LoanTooBig = ResourceKey.For("stf.pay.loan.too_big");

    // --- write down what a person already owes / has (opening balances) ----
    public static readonly ResourceKey OpenTitle = ResourceKey.For("stf.pay.open.title");
    /// <summary>
    /// The opening keys are under stf.pay.open. The four column keys use open.col, labelled
    /// open_col_owed, open_col_advance, open_col_loan and open_col_instalment. They are distinct
    /// from the owed and instalment keys elsewhere in this class.
    /// </summary>
    public static readonly ResourceKey OpenIntro = ResourceKey.For("stf.pay.open.intro");
    public static readonly ResourceKey OpenColOwed = ResourceKey.For("stf.pay.open.col.owed");
    public static readonly ResourceKey OpenColAdvance = ResourceKey.For("stf.pay.open.col.advance");
    public static readonly ResourceKey OpenColLoan = ResourceKey.For("stf.pay.open.col.loan");
    public static readonly ResourceKey OpenColInstalment = ResourceKey.For("stf.pay.open.col.instalment");
    public static readonly ResourceKey OpenBoxName = ResourceKey.For("stf.pay.open.box_name");
    public static readonly ResourceKey OpenNoteLead = ResourceKey.For("stf.pay.open.note_lead");
    public static readonly ResourceKey OpenNoteText = ResourceKey.For("stf.pay.open.note_text");
    /// <summary>
    /// OpenSave, OpenNothing, OpenRowSaved and OpenNothingToEnter are four separate keys. nothing
    /// and nothing_to_enter differ only by a suffix, so a lookup of open_nothing never returns the
    /// longer text.
    /// </summary>
    public static readonly ResourceKey OpenSave = ResourceKey.For("stf.pay.open.save");
    public static readonly ResourceKey OpenNothing = ResourceKey.For("stf.pay.open.nothing");
    public static readonly ResourceKey OpenRowSaved = ResourceKey.For("stf.pay.open.row_saved");
    public static readonly ResourceKey OpenNothingToEnter = ResourceKey.For("stf.pay.open.nothing_to_enter");

    // --- a person's own window ----------------------------------------
    public static readonly ResourceKey PersonSubtitle = ResourceKey.For("stf.pay.person.subtitle");
    /// <summary>
    /// The person window keys are under stf.pay.person, and the action keys nest under
    /// stf.pay.person.act. Their labels read like person_act_pay_owed, while the field names drop
    /// the Person part (ActPayOwed).
    /// </summary>
    public static readonly ResourceKey PersonBalance = ResourceKey.For("stf.pay.person.balance");
    public static readonly ResourceKey PersonAdvanceLine = ResourceKey.For("stf.pay.person.advance_line");
    public static readonly ResourceKey PersonLoanLine = ResourceKey.For("stf.pay.person.loan_line");
    public static readonly ResourceKey PersonActions = ResourceKey.For("stf.pay.person.actions");
    public static readonly ResourceKey ActPayOwed = ResourceKey.For("stf.pay.person.act.pay_owed");
    public static readonly ResourceKey ActAdvance = ResourceKey.For("stf.pay.person.act.advance");
    public static readonly ResourceKey ActRepay = ResourceKey.For("stf.pay.person.act.repay");
    public static readonly ResourceKey ActInstalment = ResourceKey.For("stf.pay.person.act.instalment");
    /// <summary>
    /// The key spells writeoff as one word (stf.pay.person.act.writeoff_advance), while the
    /// write-off dialog keys below use wo. A search for write_off finds neither.
    /// </summary>
    public static readonly ResourceKey ActWriteOffAdvance = ResourceKey.For("stf.pay.person.act.writeoff_advance");
    public static readonly ResourceKey ActWriteOffLoan = ResourceKey.For("stf.pay.person.act.writeoff_loan");
    public static readonly ResourceKey ActNothing = ResourceKey.For("stf.pay.person.act.nothing");

    // --- pay what is owed ---------------------------------------------
    public static readonly ResourceKey OwedTitle = ResourceKey.For("stf.pay.owed.title");
    /// <summary>
    /// The pay-owed keys, under stf.pay.owed, are labelled owed_title, owed_amount, owed_from,
    /// owed_go and owed_hint. OwedFrom is a separate key from AdvFrom, PayFromLabel and the other
    /// from keys.
    /// </summary>
    public static readonly ResourceKey OwedAmount = ResourceKey.For("stf.pay.owed.amount");
    public static readonly ResourceKey OwedFrom = ResourceKey.For("stf.pay.owed.from");
    public static readonly ResourceKey OwedGo = ResourceKey.For("stf.pay.owed.go");
    public static readonly ResourceKey OwedHint = ResourceKey.For("stf.pay.owed.hint");

    // --- repay an advance / a loan ------------------------------------
    public static readonly ResourceKey RepayTitle = ResourceKey.For("stf.pay.repay.title");
    /// <summary>
    /// The repay keys are under stf.pay.repay. RepayInto and RepaySent have no counterpart in the
    /// pay-owed group, which has from where this group has into.
    /// </summary>
    public static readonly ResourceKey RepayAmount = ResourceKey.For("stf.pay.repay.amount");
    public static readonly ResourceKey RepayInto = ResourceKey.For("stf.pay.repay.into");
    public static readonly ResourceKey RepaySent = ResourceKey.For("stf.pay.repay.sent");
    public static readonly ResourceKey RepayGo = ResourceKey.For("stf.pay.repay.go");
    public static readonly ResourceKey RepayHint = ResourceKey.For("stf.pay.repay.hint");

    // --- change a loan's monthly amount -------------------------------
    public static readonly ResourceKey InstTitle = ResourceKey.For("stf.pay.inst.title");
    /// <summary>
    /// The instalment dialog uses the short prefix inst, so its labels are inst_title, inst_amount,
    /// inst_hint, inst_sent and inst_go. These are apart from pay_instalment, loan_instalment,
    /// line_instalment and the other instalment keys.
    /// </summary>
    public static readonly ResourceKey InstAmount = ResourceKey.For("stf.pay.inst.amount");
    public static readonly ResourceKey InstHint = ResourceKey.For("stf.pay.inst.hint");
    public static readonly ResourceKey InstSent = ResourceKey.For("stf.pay.inst.sent");
    public static readonly ResourceKey InstGo = ResourceKey.For("stf.pay.inst.go");

    // --- write off / clear -------------------------------------------
    public static readonly ResourceKey WoTitleAdvance = ResourceKey.For("stf.pay.wo.title_advance");
    /// <summary>
    /// The write-off keys use wo as their segment. The title and what keys each have an advance
    /// form and a loan form (title_advance, title_loan, what_advance, what_loan). Amount, reason,
    /// sent, go and need_reason have one form each. WoReasonHint nests as stf.pay.wo.reason.hint.
    /// </summary>
    public static readonly ResourceKey WoTitleLoan = ResourceKey.For("stf.pay.wo.title_loan");
    public static readonly ResourceKey WoAmount = ResourceKey.For("stf.pay.wo.amount");
    public static readonly ResourceKey WoReason = ResourceKey.For("stf.pay.wo.reason");
    public static readonly ResourceKey WoReasonHint = ResourceKey.For("stf.pay.wo.reason.hint");
    public static readonly ResourceKey WoWhatAdvance = ResourceKey.For("stf.pay.wo.what_advance");
    public static readonly ResourceKey WoWhatLoan = ResourceKey.For("stf.pay.wo.what_loan");
    public static readonly ResourceKey WoSent = ResourceKey.For("stf.pay.wo.sent");
    public static readonly ResourceKey WoGo = ResourceKey.For("stf.pay.wo.go");
    public static readonly ResourceKey WoNeedReason = ResourceKey.For("stf.pay.wo.need_reason");

    // --- the payslip window -------------------------------------------
    public static readonly ResourceKey SlipBack = ResourceKey.For("stf.pay.slip.back");
    /// <summary>
    /// The payslip window keys use stf.pay.slip. The four badge keys nest under slip.badge (paid,
    /// part, unpaid, voided), with labels such as slip_badge_paid.
    /// </summary>
    public static readonly ResourceKey SlipBadgePaid = ResourceKey.For("stf.pay.slip.badge.paid");
    public static readonly ResourceKey SlipBadgePart = ResourceKey.For("stf.pay.slip.badge.part");
    public static readonly ResourceKey SlipBadgeUnpaid = ResourceKey.For("stf.pay.slip.badge.unpaid");
    public static readonly ResourceKey SlipBadgeVoided = ResourceKey.For("stf.pay.slip.badge.voided");
    public static readonly ResourceKey SlipBy = ResourceKey.For("stf.pay.slip.by");
    public static readonly ResourceKey SlipVoid = ResourceKey.For("stf.pay.slip.void");
    public static readonly ResourceKey SlipDetails = ResourceKey.For("stf.pay.slip.details");
    /// <summary>
    /// The f segment keeps the same form in field, key and label: stf.pay.slip.f.person becomes
    /// slip_f_person. SlipFPaidFrom (slip.f.paid_from) and SlipPaidFrom (slip.paid_from) are
    /// different keys one segment apart.
    /// </summary>
    public static readonly ResourceKey SlipFPerson = ResourceKey.For("stf.pay.slip.f.person");
    public static readonly ResourceKey SlipFPeriod = ResourceKey.For("stf.pay.slip.f.period");
    public static readonly ResourceKey SlipFMade = ResourceKey.For("stf.pay.slip.f.made");
    public static readonly ResourceKey SlipFBy = ResourceKey.For("stf.pay.slip.f.by");
    public static readonly ResourceKey SlipFPaidFrom = ResourceKey.For("stf.pay.slip.f.paid_from");
    public static readonly ResourceKey SlipFPayment = ResourceKey.For("stf.pay.slip.f.payment");
    public static readonly ResourceKey SlipFOwedAfter = ResourceKey.For("stf.pay.slip.f.owed_after");
    public static readonly ResourceKey SlipFNothing = ResourceKey.For("stf.pay.slip.f.nothing");
    public static readonly ResourceKey SlipWorking = ResourceKey.For("stf.pay.slip.working");
    public static readonly ResourceKey SlipWorkingCaption = ResourceKey.For("stf.pay.slip.working_caption");
    public static readonly ResourceKey SlipPaidFrom = ResourceKey.For("stf.pay.slip.paid_from");
    public static readonly ResourceKey SlipPaidNote = ResourceKey.For("stf.pay.slip.paid_note");
    /// <summary>
    /// SlipDidCaption is stf.pay.slip.did_caption, a sibling of slip.did rather than a child.
    /// SlipDidDown is stf.pay.slip.did.down, a child. Their labels, slip_did_caption and
    /// slip_did_down, look alike, which is another case where a label does not show the key's
    /// shape. The wages, advances, loans and owed children carry further underscore variants such
    /// as advances_down and owed_some.
    /// </summary>
    public static readonly ResourceKey SlipDid = ResourceKey.For("stf.pay.slip.did");
    public static readonly ResourceKey SlipDidCaption = ResourceKey.For("stf.pay.slip.did_caption");
    public static readonly ResourceKey SlipDidDown = ResourceKey.For("stf.pay.slip.did.down");
    public static readonly ResourceKey SlipDidWages = ResourceKey.For("stf.pay.slip.did.wages");
    public static readonly ResourceKey SlipDidWagesText = ResourceKey.For("stf.pay.slip.did.wages_text");
    public static readonly ResourceKey SlipDidAdvances = ResourceKey.For("stf.pay.slip.did.advances");
    public static readonly ResourceKey SlipDidAdvancesDown = ResourceKey.For("stf.pay.slip.did.advances_down");
    public static readonly ResourceKey SlipDidAdvancesClear = ResourceKey.For("stf.pay.slip.did.advances_clear");
    public static readonly ResourceKey SlipDidLoans = ResourceKey.For("stf.pay.slip.did.loans");
    public static readonly ResourceKey SlipDidLoansDown = ResourceKey.For("stf.pay.slip.did.loans_down");
    public static readonly ResourceKey SlipDidOwed = ResourceKey.For("stf.pay.slip.did.owed");
    public static readonly ResourceKey SlipDidOwedNone = ResourceKey.For("stf.pay.slip.did.owed_none");
    public static readonly ResourceKey SlipDidOwedSome = ResourceKey.For("stf.pay.slip.did.owed_some");
    /// <summary>
    /// These four keys sit directly under stf.pay.slip. The voided keys here are separate from
    /// SlipBadgeVoided, RegVoided and NoticeVoided.
    /// </summary>
    public static readonly ResourceKey SlipNever = ResourceKey.For("stf.pay.slip.never");
    public static readonly ResourceKey SlipVoidedInfo = ResourceKey.For("stf.pay.slip.voided_info");
    public static readonly ResourceKey SlipVoidedAdvance = ResourceKey.For("stf.pay.slip.voided_advance");
    public static readonly ResourceKey SlipNotLatest = ResourceKey.For("stf.pay.slip.not_latest");

    // --- void a payment ----------------------------------------------
    public static readonly ResourceKey VoidTitle = ResourceKey.For("stf.pay.void.title");
    /// <summary>
    /// The void reasons come in pairs of a short key and a _line key under stf.pay.void.reason:
    /// mistake and mistake_line, figures and figures_line, person and person_line. VoidKeep and
    /// VoidKeepLine follow the same pattern one level up.
    /// </summary>
    public static readonly ResourceKey VoidQuestion = ResourceKey.For("stf.pay.void.question");
    public static readonly ResourceKey VoidConsequence = ResourceKey.For("stf.pay.void.consequence");
    public static readonly ResourceKey VoidKeep = ResourceKey.For("stf.pay.void.keep");
    public static readonly ResourceKey VoidKeepLine = ResourceKey.For("stf.pay.void.keep_line");
    public static readonly ResourceKey VoidHint = ResourceKey.For("stf.pay.void.hint");
    public static readonly ResourceKey VoidReasonMistake = ResourceKey.For("stf.pay.void.reason.mistake");
    public static readonly ResourceKey VoidReasonMistakeLine = ResourceKey.For("stf.pay.void.reason.mistake_line");
    public static readonly ResourceKey VoidReasonFigures = ResourceKey.For("stf.pay.void.reason.figures");
    public static readonly ResourceKey VoidReasonFiguresLine = ResourceKey.For("stf.pay.void.reason.figures_line");
    public static readonly ResourceKey VoidReasonPerson = ResourceKey.For("stf.pay.void.reason.person");
    public static readonly ResourceKey VoidReasonPersonLine = ResourceKey.For("stf.pay.void.reason.person_line");

    // --- the payments register ----------------------------------------
    public static readonly ResourceKey RegTitle = ResourceKey.For("stf.pay.reg.title");
    /// <summary>
    /// The register keys use stf.pay.reg. The four tab keys nest under reg.tab, while RegTabsName
    /// is reg.tabs_name, with plural tabs. So reg_tabs_name does not share the reg_tab_ prefix its
    /// neighbours have.
    /// </summary>
    public static readonly ResourceKey RegBack = ResourceKey.For("stf.pay.reg.back");
    public static readonly ResourceKey RegTabsName = ResourceKey.For("stf.pay.reg.tabs_name");
    public static readonly ResourceKey RegTabPayslips = ResourceKey.For("stf.pay.reg.tab.payslips");
    public static readonly ResourceKey RegTabPayments = ResourceKey.For("stf.pay.reg.tab.payments");
    public static readonly ResourceKey RegTabAdvances = ResourceKey.For("stf.pay.reg.tab.advances");
    public static readonly ResourceKey RegTabLoans = ResourceKey.For("stf.pay.reg.tab.loans");
    /// <summary>
    /// The register column keys nest under reg.col. Their number, when and amount columns have no
    /// match among the list or pay everyone column keys.
    /// </summary>
    public static readonly ResourceKey RegColNumber = ResourceKey.For("stf.pay.reg.col.number");
    public static readonly ResourceKey RegColPerson = ResourceKey.For("stf.pay.reg.col.person");
    public static readonly ResourceKey RegColDetails = ResourceKey.For("stf.pay.reg.col.details");
    public static readonly ResourceKey RegColWhen = ResourceKey.For("stf.pay.reg.col.when");
    public static readonly ResourceKey RegColAmount = ResourceKey.For("stf.pay.reg.col.amount");
    public static readonly ResourceKey RegEmpty = ResourceKey.For("stf.pay.reg.empty");
    public static readonly ResourceKey RegVoided = ResourceKey.For("stf.pay.reg.voided");
    public static readonly ResourceKey RegOpen = ResourceKey.For("stf.pay.reg.open");
    public static readonly ResourceKey RegLimit = ResourceKey.For("stf.pay.reg.limit");
    /// <summary>
    /// The detail keys nest under stf.pay.reg.detail, but the field names put the record type first
    /// and Detail last: RegPayslipDetail is stf.pay.reg.detail.payslip, with the label
    /// reg_detail_payslip. The NoSlip, NoNote and NoInstalment fields map to payment_no_slip,
    /// advance_no_note and loan_none.
    /// </summary>
    public static readonly ResourceKey RegPayslipDetail = ResourceKey.For("stf.pay.reg.detail.payslip");
    public static readonly ResourceKey RegPaymentDetail = ResourceKey.For("stf.pay.reg.detail.payment");
    public static readonly ResourceKey RegPaymentNoSlip = ResourceKey.For("stf.pay.reg.detail.payment_no_slip");
    public static readonly ResourceKey RegAdvanceDetail = ResourceKey.For("stf.pay.reg.detail.advance");
    public static readonly ResourceKey RegAdvanceNoNote = ResourceKey.For("stf.pay.reg.detail.advance_no_note");
    public static readonly ResourceKey RegLoanDetail = ResourceKey.For("stf.pay.reg.detail.loan");
    public static readonly ResourceKey RegLoanNoInstalment = ResourceKey.For("stf.pay.reg.detail.loan_none");

    /// <summary>
    /// This private map from label name to key is filled by a collection initializer through the
    /// indexer. A label written twice would therefore not fail; the later entry would silently
    /// replace the earlier one. The map uses the default string comparer, which is ordinal and
    /// case-sensitive, so Button_pay does not find button_pay. It must stay below every field it
    /// names, because a field declared after it would still hold its default value when read here.
    /// </summary>
    private static readonly Dictionary<string, ResourceKey> Own = new()
    {
        ["page_refused"] = PageRefused,
        ["page_failed"] = PageFailed,
        ["find_placeholder"] = FindPlaceholder,
        ["find_name"] = FindName,
        ["find_clear"] = FindClear,
        ["find_no_match"] = FindNoMatch,
        ["button_give_advance"] = GiveAdvance,
        ["button_give_loan"] = GiveLoan,
        ["button_pay_everyone"] = PayEveryone,
        ["button_pay"] = PayRow,
        ["button_pay_name"] = PayRowName,
        ["button_open_person"] = OpenPerson,
        ["link_payslips"] = LinkPayslips,
        ["link_opening"] = LinkOpening,
        ["tile_owed"] = TileOwed,
        ["tile_owed_none"] = TileOwedNone,
        ["tile_owed_one"] = TileOwedOne,
        ["tile_earned"] = TileEarned,
        ["tile_earned_desc"] = TileEarnedDesc,
        ["tile_advances"] = TileAdvances,
        ["tile_advances_none"] = TileAdvancesNone,
        ["tile_advances_one"] = TileAdvancesOne,
        ["tile_loans"] = TileLoans,
        ["tile_loans_none"] = TileLoansNone,
        ["tile_loans_one"] = TileLoansOne,
        ["column_person"] = ColPerson,
        ["column_paid_up_to"] = ColPaidUpTo,
        ["column_earned_since"] = ColEarnedSince,
        ["column_owed"] = ColOwed,
        ["basis_month"] = BasisMonth,
        ["basis_week"] = BasisWeek,
        ["basis_day"] = BasisDay,
        ["basis_hour"] = BasisHour,
        ["basis_none"] = BasisNone,
        ["row_no_payslip"] = NoPayslipYet,
        ["row_pay_from"] = PayFrom,
        ["row_paid_up_to"] = PaidUpTo,
        ["row_exit_missing"] = ExitMissing,
        ["row_nothing_new"] = NothingNew,
        ["row_left_commission_owed"] = LeftCommissionOwed,
        ["row_held"] = Held,
        ["balance_clear"] = BalanceClear,
        ["balance_you_owe"] = BalanceYouOwe,
        ["balance_owes_you"] = BalanceOwesYou,
        ["row_loan"] = LoanLine,
        ["row_loan_none"] = LoanLineNoInstalment,
        ["empty_heading"] = EmptyHeading,
        ["empty_text"] = EmptyText,
        ["flag_lead"] = FlagLead,
        ["flag_text"] = FlagText,
        ["flag_detail"] = FlagDetail,
        ["flag_detail_no_note"] = FlagDetailNoNote,
        ["flag_many_lead"] = FlagManyLead,
        ["flag_many_text"] = FlagManyText,
        ["notice_paid"] = NoticePaid,
        ["notice_made_only"] = NoticeMadeOnly,
        ["notice_all"] = NoticeAll,
        ["notice_advance"] = NoticeAdvance,
        ["notice_loan"] = NoticeLoan,
        ["notice_owed_paid"] = NoticeOwedPaid,
        ["notice_repaid"] = NoticeRepaid,
        ["notice_instalment"] = NoticeInstalment,
        ["notice_written_off"] = NoticeWrittenOff,
        ["notice_voided"] = NoticeVoided,
        ["notice_exit_saved"] = NoticeExitSaved,
        ["pay_title"] = PayTitle,
        ["pay_card_title"] = PayCardTitle,
        ["pay_card_caption"] = PayCardCaption,
        ["pay_up_to"] = PayUpTo,
        ["pay_up_to_name"] = PayUpToName,
        ["pay_up_to_calendar"] = PayUpToCalendar,
        ["pay_up_to_today"] = PayUpToToday,
        ["pay_up_to_first"] = PayUpToFirst,
        ["pay_up_to_next"] = PayUpToNext,
        ["pay_recover"] = PayRecover,
        ["pay_recover_hint"] = PayRecoverHint,
        ["pay_instalment"] = PayInstalment,
        ["pay_instalment_hint"] = PayInstalmentHint,
        ["pay_paying_now"] = PayNow,
        ["pay_paying_now_hint"] = PayNowHint,
        ["pay_paid_from"] = PayFromLabel,
        ["pay_balance_in"] = PayBalanceIn,
        ["pay_add_line"] = PayAddLine,
        ["line_label"] = LineLabel,
        ["line_placeholder"] = LinePlaceholder,
        ["line_amount"] = LineAmount,
        ["line_deduction"] = LineDeduction,
        ["line_remove"] = LineRemove,
        ["pay_short"] = PayShort,
        ["pay_need_account"] = PayNeedAccount,
        ["pay_bad_amount"] = PayBadAmount,
        ["line_earned"] = LineEarned,
        ["line_earned_so_far"] = LineEarnedSoFar,
        ["line_owed_before"] = LineOwedBefore,
        ["line_owed_before_note"] = LineOwedBeforeNote,
        ["line_advance_back"] = LineAdvanceBack,
        ["line_instalment"] = LineInstalment,
        ["line_instalment_note"] = LineInstalmentNote,
        ["line_owed_to"] = LineOwedTo,
        ["line_shortfall"] = LineShortfall,
        ["line_held"] = LineHeld,
        ["line_held_no_time"] = LineHeldNoTime,
        ["line_held_note"] = LineHeldNote,
        ["line_unmarked"] = LineUnmarked,
        ["line_unmarked_note"] = LineUnmarkedNote,
        ["line_unmarked_many_note"] = LineUnmarkedManyNote,
        ["line_salary_month"] = LineSalaryMonth,
        ["line_salary_week"] = LineSalaryWeek,
        ["line_salary_whole_month"] = LineSalaryWholeMonth,
        ["line_salary_whole_week"] = LineSalaryWholeWeek,
        ["line_salary_share"] = LineSalaryShare,
        ["line_absence_note"] = LineAbsenceNote,
        ["line_overtime"] = LineOvertime,
        ["line_overtime_multiple"] = LineOvertimeMultiple,
        ["line_overtime_fixed"] = LineOvertimeFixed,
        ["line_holiday_work_note"] = LineHolidayWorkNote,
        ["line_days_present_note"] = LineDaysPresentNote,
        ["line_half_days"] = LineHalfDays,
        ["line_half_days_note"] = LineHalfDaysNote,
        ["line_paid_leave"] = LinePaidLeave,
        ["line_paid_leave_note"] = LinePaidLeaveNote,
        ["line_paid_week_off"] = LinePaidWeekOff,
        ["line_paid_week_off_note"] = LinePaidWeekOffNote,
        ["line_paid_holiday"] = LinePaidHoliday,
        ["line_paid_holiday_note"] = LinePaidHolidayNote,
        ["line_hours"] = LineHours,
        ["line_hours_by_status"] = LineHoursByStatus,
        ["line_hours_by_status_note"] = LineHoursByStatusNote,
        ["line_correction"] = LineCorrection,
        ["line_correction_note"] = LineCorrectionNote,
        ["line_correction_not_marked"] = LineCorrectionNotMarked,
        ["line_commission"] = LineCommission,
        ["line_commission_note"] = LineCommissionNote,
        ["slip_did_commission"] = SlipDidCommission,
        ["slip_did_commission_text"] = SlipDidCommissionText,
        ["line_not_below_zero"] = LineNotBelowZero,
        ["line_not_below_zero_note"] = LineNotBelowZeroNote,
        ["line_added"] = LineAdded,
        ["held_reason"] = HeldReason,
        ["held_left_at"] = HeldLeftAt,
        ["held_save"] = HeldSave,
        ["held_hint"] = HeldHint,
        ["held_time_name"] = HeldTimeName,
        ["held_needs_time"] = HeldNeedsTime,
        ["held_no_permission"] = HeldNoPermission,
        ["held_instead"] = HeldInstead,
        ["held_instead_no_amount"] = HeldInsteadNoAmount,
        ["held_instead_button"] = HeldInsteadButton,
        ["sent_leave"] = SentLeave,
        ["sent_arrive"] = SentArrive,
        ["sent_balances"] = SentBalances,
        ["sent_later"] = SentLater,
        ["sent_who_nothing"] = SentWhoNothing,
        ["sent_who_owed"] = SentWhoOwed,
        ["sent_who_owes"] = SentWhoOwes,
        ["sent_advance_back"] = SentAdvanceBack,
        ["sent_instalment"] = SentInstalment,
        ["sent_extra_advance"] = SentExtraAdvance,
        ["sent_kept"] = SentKept,
        ["sent_refused"] = SentRefused,
        ["footer_cancel"] = Cancel,
        ["required"] = CommonStringKeys.Required,
        ["footer_close"] = Close,
        ["footer_done"] = Done,
        ["footer_back"] = Back,
        ["footer_make_pay"] = MakePay,
        ["footer_make_later"] = MakeLater,
        ["footer_make_held"] = MakeHeld,
        ["footer_save_failed"] = SaveFailed,
        ["footer_refused"] = Refused,
        ["footer_dash"] = Dash,
        ["all_title"] = AllTitle,
        ["all_col_person"] = AllColPerson,
        ["all_col_earned"] = AllColEarned,
        ["all_col_taken"] = AllColTaken,
        ["all_col_paying"] = AllColPaying,
        ["all_col_from"] = AllColFrom,
        ["all_col_result"] = AllColResult,
        ["all_skipped"] = AllSkipped,
        ["all_fix"] = AllFix,
        ["all_leaves"] = AllLeaves,
        ["all_account_name"] = AllAccountName,
        ["all_paying_name"] = AllPayingName,
        ["all_sent_lead"] = AllSentLead,
        ["all_sent_text"] = AllSentText,
        ["all_sent_none"] = AllSentNone,
        ["all_sent_bad"] = AllSentBad,
        ["all_make"] = AllMake,
        ["all_over"] = AllOver,
        ["all_need_account"] = AllNeedAccount,
        ["all_no_accounts"] = AllNoAccounts,
        ["all_result_title"] = AllResultTitle,
        ["all_result_made"] = AllResultMade,
        ["all_result_made_later"] = AllResultMadeLater,
        ["all_result_not_made"] = AllResultNotMade,
        ["all_result_summary"] = AllResultSummary,
        ["all_result_skipped"] = AllResultSkipped,
        ["all_retry"] = AllRetry,
        ["adv_title"] = AdvTitle,
        ["adv_who"] = AdvWho,
        ["adv_who_placeholder"] = AdvWhoPlaceholder,
        ["adv_who_no_results"] = AdvWhoNoResults,
        ["adv_who_clear"] = AdvWhoClear,
        ["adv_who_option"] = AdvWhoOption,
        ["adv_info"] = AdvInfo,
        ["adv_info_none"] = AdvInfoNone,
        ["adv_state_clear"] = AdvStateClear,
        ["adv_state_owed"] = AdvStateOwed,
        ["adv_state_owes"] = AdvStateOwes,
        ["adv_amount"] = AdvAmount,
        ["adv_from"] = AdvFrom,
        ["adv_what_for"] = AdvWhatFor,
        ["adv_note_placeholder"] = AdvNotePlaceholder,
        ["adv_more"] = AdvMore,
        ["adv_sent_text"] = AdvSentText,
        ["adv_give"] = AdvGive,
        ["adv_give_none"] = AdvGiveNone,
        ["loan_title"] = LoanTitle,
        ["loan_instalment"] = LoanInstalment,
        ["loan_instalment_hint"] = LoanInstalmentHint,
        ["loan_starts"] = LoanStarts,
        ["loan_starts_name"] = LoanStartsName,
        ["loan_starts_hint"] = LoanStartsHint,
        ["loan_sent_none"] = LoanSentNone,
        ["loan_give"] = LoanGive,
        ["loan_give_none"] = LoanGiveNone,
        ["loan_too_big"] = LoanTooBig,
        ["open_title"] = OpenTitle,
        ["open_intro"] = OpenIntro,
        ["open_col_owed"] = OpenColOwed,
        ["open_col_advance"] = OpenColAdvance,
        ["open_col_loan"] = OpenColLoan,
        ["open_col_instalment"] = OpenColInstalment,
        ["open_box_name"] = OpenBoxName,
        ["open_note_lead"] = OpenNoteLead,
        ["open_note_text"] = OpenNoteText,
        ["open_save"] = OpenSave,
        ["open_nothing"] = OpenNothing,
        ["open_row_saved"] = OpenRowSaved,
        ["open_nothing_to_enter"] = OpenNothingToEnter,
        ["person_subtitle"] = PersonSubtitle,
        ["person_balance"] = PersonBalance,
        ["person_advance_line"] = PersonAdvanceLine,
        ["person_loan_line"] = PersonLoanLine,
        ["person_actions"] = PersonActions,
        ["person_act_pay_owed"] = ActPayOwed,
        ["person_act_advance"] = ActAdvance,
        ["person_act_repay"] = ActRepay,
        ["person_act_instalment"] = ActInstalment,
        ["person_act_writeoff_advance"] = ActWriteOffAdvance,
        ["person_act_writeoff_loan"] = ActWriteOffLoan,
        ["person_act_nothing"] = ActNothing,
        ["owed_title"] = OwedTitle,
        ["owed_amount"] = OwedAmount,
        ["owed_from"] = OwedFrom,
        ["owed_go"] = OwedGo,
        ["owed_hint"] = OwedHint,
        ["repay_title"] = RepayTitle,
        ["repay_amount"] = RepayAmount,
        ["repay_into"] = RepayInto,
        ["repay_sent"] = RepaySent,
        ["repay_go"] = RepayGo,
        ["repay_hint"] = RepayHint,
        ["inst_title"] = InstTitle,
        ["inst_amount"] = InstAmount,
        ["inst_hint"] = InstHint,
        ["inst_sent"] = InstSent,
        ["inst_go"] = InstGo,
        ["wo_title_advance"] = WoTitleAdvance,
        ["wo_title_loan"] = WoTitleLoan,
        ["wo_amount"] = WoAmount,
        ["wo_reason"] = WoReason,
        ["wo_reason_hint"] = WoReasonHint,
        ["wo_what_advance"] = WoWhatAdvance,
        ["wo_what_loan"] = WoWhatLoan,
        ["wo_sent"] = WoSent,
        ["wo_go"] = WoGo,
        ["wo_need_reason"] = WoNeedReason,
        ["slip_back"] = SlipBack,
        ["slip_badge_paid"] = SlipBadgePaid,
        ["slip_badge_part"] = SlipBadgePart,
        ["slip_badge_unpaid"] = SlipBadgeUnpaid,
        ["slip_badge_voided"] = SlipBadgeVoided,
        ["slip_by"] = SlipBy,
        ["slip_void"] = SlipVoid,
        ["slip_details"] = SlipDetails,
        ["slip_f_person"] = SlipFPerson,
        ["slip_f_period"] = SlipFPeriod,
        ["slip_f_made"] = SlipFMade,
        ["slip_f_by"] = SlipFBy,
        ["slip_f_paid_from"] = SlipFPaidFrom,
        ["slip_f_payment"] = SlipFPayment,
        ["slip_f_owed_after"] = SlipFOwedAfter,
        ["slip_f_nothing"] = SlipFNothing,
        ["slip_working"] = SlipWorking,
        ["slip_working_caption"] = SlipWorkingCaption,
        ["slip_paid_from"] = SlipPaidFrom,
        ["slip_paid_note"] = SlipPaidNote,
        ["slip_did"] = SlipDid,
        ["slip_did_caption"] = SlipDidCaption,
        ["slip_did_down"] = SlipDidDown,
        ["slip_did_wages"] = SlipDidWages,
        ["slip_did_wages_text"] = SlipDidWagesText,
        ["slip_did_advances"] = SlipDidAdvances,
        ["slip_did_advances_down"] = SlipDidAdvancesDown,
        ["slip_did_advances_clear"] = SlipDidAdvancesClear,
        ["slip_did_loans"] = SlipDidLoans,
        ["slip_did_loans_down"] = SlipDidLoansDown,
        ["slip_did_owed"] = SlipDidOwed,
        ["slip_did_owed_none"] = SlipDidOwedNone,
        ["slip_did_owed_some"] = SlipDidOwedSome,
        ["slip_never"] = SlipNever,
        ["slip_voided_info"] = SlipVoidedInfo,
        ["slip_voided_advance"] = SlipVoidedAdvance,
        ["slip_not_latest"] = SlipNotLatest,
        ["void_title"] = VoidTitle,
        ["void_question"] = VoidQuestion,
        ["void_consequence"] = VoidConsequence,
        ["void_keep"] = VoidKeep,
        ["void_keep_line"] = VoidKeepLine,
        ["void_hint"] = VoidHint,
        ["void_reason_mistake"] = VoidReasonMistake,
        ["void_reason_mistake_line"] = VoidReasonMistakeLine,
        ["void_reason_figures"] = VoidReasonFigures,
        ["void_reason_figures_line"] = VoidReasonFiguresLine,
        ["void_reason_person"] = VoidReasonPerson,
        ["void_reason_person_line"] = VoidReasonPersonLine,
        ["reg_title"] = RegTitle,
        ["reg_back"] = RegBack,
        ["reg_tabs_name"] = RegTabsName,
        ["reg_tab_payslips"] = RegTabPayslips,
        ["reg_tab_payments"] = RegTabPayments,
        ["reg_tab_advances"] = RegTabAdvances,
        ["reg_tab_loans"] = RegTabLoans,
        ["reg_col_number"] = RegColNumber,
        ["reg_col_person"] = RegColPerson,
        ["reg_col_details"] = RegColDetails,
        ["reg_col_when"] = RegColWhen,
        ["reg_col_amount"] = RegColAmount,
        ["reg_empty"] = RegEmpty,
        ["reg_voided"] = RegVoided,
        ["reg_open"] = RegOpen,
        ["reg_limit"] = RegLimit,
        ["reg_detail_payslip"] = RegPayslipDetail,
        ["reg_detail_payment"] = RegPaymentDetail,
        ["reg_detail_payment_no_slip"] = RegPaymentNoSlip,
        ["reg_detail_advance"] = RegAdvanceDetail,
        ["reg_detail_advance_no_note"] = RegAdvanceNoNote,
        ["reg_detail_loan"] = RegLoanDetail,
        ["reg_detail_loan_none"] = RegLoanNoInstalment
    };

    /// <summary>
    /// Public lookup by label name. Concat yields the pairs of Own and then those of
    /// StaffPayRoundTwoStringKeys.Labels, and ToDictionary copies them into a new dictionary.
    /// ToDictionary throws ArgumentException if any label name is in both maps. Because this runs
    /// in the type initializer, that failure shows up as a TypeInitializationException on the first
    /// use of any field of this class. The indexer throws KeyNotFoundException for an unknown name,
    /// and TryGetValue avoids that. Example: Labels["footer_done"] returns Done, whose key is
    /// stf.pay.footer.done.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, ResourceKey> Labels =
        Own.Concat(Features.StaffPay.StaffPayRoundTwoStringKeys.Labels).ToDictionary(P => P.Key, P => P.Value);
}
