using System;
using System.Collections.Generic;
using TalroVia.Core.Editions;
using TalroVia.Presentation.Localisation;

namespace TalroVia.Presentation.Features.StaffPay;

[EditionFeature(Feature.StaffPay)]
public static class StaffPayRoundTwoStringKeys
{
    /// <summary>
    /// Suffix after the displayed correction name on a payslip line:
    /// ', correction by'.
    /// </summary>
    public static readonly ResourceKey LineCorrectionBy = ResourceKey.For("stf.pay.line.correction_by");

    /// <summary>
    /// Note on an advance line of the payslip.
    /// </summary>
    public static readonly ResourceKey AdvanceNote = ResourceKey.For("stf.pay.line.advance_note");

    /// <summary>
    /// The same note without the word 'advance'.
    /// </summary>
    public static readonly ResourceKey AdvanceNoteBare = ResourceKey.For("stf.pay.line.advance_note_bare");

    /// <summary>
    /// Line for days that were not marked on the payslip.
    /// </summary>
    public static readonly ResourceKey NotMarkedLine = ResourceKey.For("stf.pay.line.not_marked_days");
    /// <summary>
    /// Note variants for the not-marked line: the days were taken, or the days were kept.
    /// </summary>
    public static readonly ResourceKey NotMarkedTakenNote = ResourceKey.For("stf.pay.line.not_marked_days.taken_note");
    public static readonly ResourceKey NotMarkedKeptNote = ResourceKey.For("stf.pay.line.not_marked_days.kept_note");

    /// <summary>
    /// Paid-for variant of the not-marked note.
    /// </summary>
    public static readonly ResourceKey NotMarkedPaidNote = ResourceKey.For("stf.pay.line.not_marked_days.paid_note");
    /// <summary>
    /// The tick and its hint for the not-marked days.
    /// </summary>
    public static readonly ResourceKey NotMarkedTick = ResourceKey.For("stf.pay.not_marked.tick");
    public static readonly ResourceKey NotMarkedTickHint = ResourceKey.For("stf.pay.not_marked.tick_hint");

    /// <summary>
    /// Pay-up-to suffixes for the action buttons - the button shows the
    /// date that 'to the end' of the week or month resolves to.
    /// </summary>
    public static readonly ResourceKey UpToWeekEnd = ResourceKey.For("stf.pay.pay.up_to.week_end");
    /// <summary>
    /// The same suffix for the end of the month.
    /// </summary>
    public static readonly ResourceKey UpToMonthEnd = ResourceKey.For("stf.pay.pay.up_to.month_end");

    /// <summary>
    /// A loan continued from the previous month on the statement.
    /// </summary>
    public static readonly ResourceKey LoanCarried = ResourceKey.For("stf.pay.loan.carried");

    /// <summary>
    /// Trailer appended to a calculation line when the deduction is capped:
    /// the actual deduction and what continues to the next month.
    /// </summary>
    public static readonly ResourceKey LoanShareLine = ResourceKey.For("stf.pay.loan.share");

    /// <summary>
    /// One loan row: 'Name: amount'.
    /// </summary>
    public static readonly ResourceKey LoanRowLine = ResourceKey.For("stf.pay.loan.row");

    /// <summary>
    /// The loan row's line when the person paid none this period.
    /// </summary>
    public static readonly ResourceKey LoanRowNone = ResourceKey.For("stf.pay.loan.row_none");

    /// <summary>
    /// Installment editor header and hint for a loan.
    /// </summary>
    public static readonly ResourceKey InstTitleLoan = ResourceKey.For("stf.pay.inst.title_loan");
    /// <summary>
    /// The installment editor's hint shown under the loan title.
    /// </summary>
    public static readonly ResourceKey InstHintLoan = ResourceKey.For("stf.pay.inst.hint_loan");

    /// <summary>
    /// Label for the F pay column, shared by the grid header and the
    /// per-month row so the label never drifts between the two surfaces.
    /// </summary>
    public static readonly ResourceKey SlipPayLabel = ResourceKey.For("stf.pay.slip.f_pay");

    /// <summary>
    /// The sentence the payslip prints when overtime is paid at a
    /// multiple of the rate. '{0}' is the multiple.
    /// </summary>
    public static readonly ResourceKey SlipPayOvertimeMultiple = ResourceKey.For("stf.pay.slip.pay_overtime_multiple");

    /// <summary>
    /// The same sentence when overtime is paid a fixed amount. '{0}' is
    /// the amount.
    /// </summary>
    public static readonly ResourceKey SlipPayOvertimeFixed = ResourceKey.For("stf.pay.slip.pay_overtime_fixed");
    /// <summary>
    /// Listed in Labels under 'open_row_entered'.
    /// </summary>
    public static readonly ResourceKey OpenRowEntered = ResourceKey.For("stf.pay.open.row_entered");

    /// <summary>
    /// Title and change column of the loans table on the statement.
    /// </summary>
    public static readonly ResourceKey LoansTitle = ResourceKey.For("stf.statement.loans.title");
    /// <summary>
    /// LoansTitle and LoansChange are also listed in Labels, so renaming either key changes what
    /// that lookup returns.
    /// </summary>
    public static readonly ResourceKey LoansChange = ResourceKey.For("stf.statement.loans.change");

    /// <summary>
    /// The names of the pay table and the registration table, reached through the Labels lookup
    /// below.
    /// </summary>
    public static readonly ResourceKey PayTableName = ResourceKey.For("stf.pay.table_name");
    public static readonly ResourceKey RegTableName = ResourceKey.For("stf.pay.reg.table_name");

    /// <summary>
    /// Maps plain-string label names to their keys. A repeated name in this initializer throws when
    /// the type is first used, so each name must stay unique. The names are matched exactly, and a
    /// name not listed here is absent from the lookup.
    /// </summary>
    public static IReadOnlyDictionary<string, ResourceKey> Labels { get; } = new Dictionary<string, ResourceKey>
    {
        ["pay_table_name"] = PayTableName,
        ["reg_table_name"] = RegTableName,
        ["open_row_entered"] = OpenRowEntered,
        ["slip_f_pay"] = SlipPayLabel,
        ["loans_title"] = LoansTitle,
        ["loans_change"] = LoansChange,
    };
}

/// <summary>
/// Maps verdicts to their wording. Each switch below throws ArgumentOutOfRangeException for any
/// value it does not list, so a verdict added to either enum needs an arm here or showing it will
/// throw.
/// </summary>
[EditionFeature(Feature.StaffPay)]
public static class StaffPayVerdictText
{
    /// <summary>
    /// The key of a clock verdict's wording; <see langword="null"/> for
    /// the two with no line of their own.
    /// </summary>
    public static ResourceKey? KeyOf(Application.StaffPay.StaffPayVerdict verdict) => verdict switch
    {
        Application.StaffPay.StaffPayVerdict.Applied or Application.StaffPay.StaffPayVerdict.Replayed => null,
        Application.StaffPay.StaffPayVerdict.NoChange => StaffPayVerdictStringKeys.NoChange,
        Application.StaffPay.StaffPayVerdict.NotCoordinator => StaffPayVerdictStringKeys.NotCoordinator,
        Application.StaffPay.StaffPayVerdict.UnknownPerson => StaffPayVerdictStringKeys.UnknownPerson,
        Application.StaffPay.StaffPayVerdict.BeforeJoining => StaffPayVerdictStringKeys.BeforeJoining,
        Application.StaffPay.StaffPayVerdict.AfterLeaving => StaffPayVerdictStringKeys.AfterLeaving,
        Application.StaffPay.StaffPayVerdict.FutureDayNotPresent => StaffPayVerdictStringKeys.FutureNotPresent,
        Application.StaffPay.StaffPayVerdict.OwnPastDay => StaffPayVerdictStringKeys.OwnPastDay,
        Application.StaffPay.StaffPayVerdict.PastDayNeedsPermission => StaffPayVerdictStringKeys.PastNeedsPermission,
        Application.StaffPay.StaffPayVerdict.InvalidTimes => StaffPayVerdictStringKeys.InvalidTimes,
        Application.StaffPay.StaffPayVerdict.AlreadyIn => StaffPayVerdictStringKeys.AlreadyIn,
        Application.StaffPay.StaffPayVerdict.NotIn => StaffPayVerdictStringKeys.NotIn,
        Application.StaffPay.StaffPayVerdict.NoteTooLong => StaffPayVerdictStringKeys.NoteTooLong,
        Application.StaffPay.StaffPayVerdict.OwnPay => StaffPayVerdictStringKeys.OwnPay,
        Application.StaffPay.StaffPayVerdict.InvalidPay => StaffPayVerdictStringKeys.InvalidPay,
        Application.StaffPay.StaffPayVerdict.DatedInsideAPaidRange => StaffPayVerdictStringKeys.DatedInsidePaidRange,
        Application.StaffPay.StaffPayVerdict.InvalidProfile => StaffPayVerdictStringKeys.InvalidProfile,
        Application.StaffPay.StaffPayVerdict.InvalidRules => StaffPayVerdictStringKeys.InvalidRules,
        Application.StaffPay.StaffPayVerdict.InvalidHoliday => StaffPayVerdictStringKeys.InvalidHoliday,
        Application.StaffPay.StaffPayVerdict.UnknownHoliday => StaffPayVerdictStringKeys.UnknownHoliday,
        Application.StaffPay.StaffPayVerdict.AlreadyRemoved => StaffPayVerdictStringKeys.AlreadyRemoved,
        Application.StaffPay.StaffPayVerdict.InvalidStatus => StaffPayVerdictStringKeys.InvalidStatus,
        _ => throw new ArgumentOutOfRangeException(nameof(verdict), verdict, null),
    };

    /// <summary>
    /// The wording of a read verdict, over the same sentences as a clock
    /// save.
    /// </summary>
    public static ResourceKey? KeyOf(Application.StaffPay.StaffPayReadVerdict verdict) => verdict switch
    {
        Application.StaffPay.StaffPayReadVerdict.Read => null,
        Application.StaffPay.StaffPayReadVerdict.NotCoordinator => StaffPayVerdictStringKeys.NotCoordinator,
        Application.StaffPay.StaffPayReadVerdict.UnknownPerson => StaffPayVerdictStringKeys.UnknownPerson,
        _ => throw new ArgumentOutOfRangeException(nameof(verdict), verdict, null),
    };
}
