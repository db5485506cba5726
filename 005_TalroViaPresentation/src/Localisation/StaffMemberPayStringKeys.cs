/*
 * Names the localisation keys for a member card's pay tab. Each is a static readonly ResourceKey
 * made once through ResourceKey.For from a string under stf.member. The keys are grouped by
 * section: basis and amount, weekly off, standard hours and shift, overtime, paid offs, history,
 * the change card and the use case's refusals. Labels maps snake_case markup names to a subset of
 * these same instances, plus one key from another class, CommonStringKeys.Required, under
 * required. Like the attendance keys, the class carries EditionFeature naming
 * Feature.StaffAttendance.
 */
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Localisation;

/// <summary>
/// A member's card, How he is paid. The first tab of that card — nested
/// under <c>stf.member.</c>, like the earnings tab's <c>stf.pay.member.</c>.
/// </summary>
[EditionFeature(Feature.StaffAttendance)]
public static class StaffMemberPayStringKeys
{
    /// <summary>
    /// TabTitle and TabDetails are both in Labels, as tab_title and tab_details.
    /// </summary>
    public static readonly ResourceKey TabTitle = ResourceKey.For("stf.member.tab.title");
    /// <summary>The tab's other button.</summary>
    public static readonly ResourceKey TabDetails = ResourceKey.For("stf.member.tab.details");
    /// <summary>The card the pay sits on.</summary>
    public static readonly ResourceKey CardHow = ResourceKey.For("stf.member.card.how");
    /// <summary>
    /// FieldPay, FieldAmount and FieldFrom are in Labels under field_ names; CardHow above is not.
    /// </summary>
    public static readonly ResourceKey FieldPay = ResourceKey.For("stf.member.field.pay");
    /// <summary>A basis's name.</summary>
    public static readonly ResourceKey BasisMonth = ResourceKey.For("stf.member.basis.month");
    public static readonly ResourceKey BasisWeek = ResourceKey.For("stf.member.basis.week");
    public static readonly ResourceKey BasisDay = ResourceKey.For("stf.member.basis.day");
    public static readonly ResourceKey BasisHour = ResourceKey.For("stf.member.basis.hour");
    /// <summary>
    /// BasisNone has no counterpart among the attendance class's pay basis keys, which stop at
    /// month, week, day and hour.
    /// </summary>
    public static readonly ResourceKey BasisNone = ResourceKey.For("stf.member.basis.none");
    /// <summary>
    /// BasisName is a key separate from the five basis values. Like them, it is in Labels, as
    /// basis_name.
    /// </summary>
    public static readonly ResourceKey BasisName = ResourceKey.For("stf.member.basis.name");
    public static readonly ResourceKey FieldAmount = ResourceKey.For("stf.member.field.amount");
    /// <summary>The suffix after the amount — "12000 / month".</summary>
    public static readonly ResourceKey SuffixMonth = ResourceKey.For("stf.member.suffix.month");
    /// <summary>
    /// None of the suffix keys appear in Labels.
    /// </summary>
    public static readonly ResourceKey SuffixWeek = ResourceKey.For("stf.member.suffix.week");
    public static readonly ResourceKey SuffixDay = ResourceKey.For("stf.member.suffix.day");
    public static readonly ResourceKey SuffixHour = ResourceKey.For("stf.member.suffix.hour");
    public static readonly ResourceKey FieldFrom = ResourceKey.For("stf.member.field.from");
    /// <summary>The one sentence the pay card reads back, one per basis.</summary>
    public static readonly ResourceKey SentenceMonth = ResourceKey.For("stf.member.sentence.month");
    /// <summary>
    /// SentenceMonthCalendar is its own key, sentence.month_calendar, next to sentence.month.
    /// SentenceTypeAmount has no basis in its name. No sentence key is in Labels.
    /// </summary>
    public static readonly ResourceKey SentenceMonthCalendar = ResourceKey.For("stf.member.sentence.month_calendar");
    public static readonly ResourceKey SentenceWeek = ResourceKey.For("stf.member.sentence.week");
    public static readonly ResourceKey SentenceDay = ResourceKey.For("stf.member.sentence.day");
    public static readonly ResourceKey SentenceHour = ResourceKey.For("stf.member.sentence.hour");
    public static readonly ResourceKey SentenceNone = ResourceKey.For("stf.member.sentence.none");
    public static readonly ResourceKey SentenceTypeAmount = ResourceKey.For("stf.member.sentence.type_amount");

    /// <summary>The sentence's two phrasings of the off day.</summary>
    public static readonly ResourceKey OffsPaid = ResourceKey.For("stf.member.offs.paid");
    /// <summary>
    /// OffsPaid and OffsUnpaid are not in Labels and are separate from the pays_offs keys below,
    /// which are.
    /// </summary>
    public static readonly ResourceKey OffsUnpaid = ResourceKey.For("stf.member.offs.unpaid");
    /// <summary>
    /// FieldWeeklyOff and WeeklyOffName are in Labels; WeeklyOffShops is not.
    /// </summary>
    public static readonly ResourceKey FieldWeeklyOff = ResourceKey.For("stf.member.field.weekly_off");
    public static readonly ResourceKey WeeklyOffName = ResourceKey.For("stf.member.weekly_off.name");
    public static readonly ResourceKey WeeklyOffShops = ResourceKey.For("stf.member.weekly_off.shops");

    /// <summary>
    /// FieldStandard, StandardName and HoursUnit are in Labels as field_standard, standard_name and
    /// hours_unit; StandardShops is not.
    /// </summary>
    public static readonly ResourceKey FieldStandard = ResourceKey.For("stf.member.field.standard");
    public static readonly ResourceKey StandardShops = ResourceKey.For("stf.member.standard.shops");
    /// <summary>Its shape's name.</summary>
    public static readonly ResourceKey StandardName = ResourceKey.For("stf.member.standard.name");
    public static readonly ResourceKey HoursUnit = ResourceKey.For("stf.member.hours.unit");
    /// <summary>
    /// FieldShift, ShiftExample and ShiftName are in Labels; RefuseShift below is not.
    /// </summary>
    public static readonly ResourceKey FieldShift = ResourceKey.For("stf.member.field.shift");
    public static readonly ResourceKey ShiftExample = ResourceKey.For("stf.member.shift.example");
    /// <summary>Its toggle's name.</summary>
    public static readonly ResourceKey ShiftName = ResourceKey.For("stf.member.shift.name");
    /// <summary>The shift refusal, for a shapeless setting.</summary>
    public static readonly ResourceKey RefuseShift = ResourceKey.For("stf.member.refuse.shift");

    /// <summary>
    /// Every overtime key from OvertimeLabel through OvertimeAmountField is in Labels. The fields
    /// OvertimeOffText and OvertimeOnText map to markup names overtime_off and overtime_on and to
    /// keys overtime.off and overtime.on. RefuseMultiple and RefuseOvertimeAmount are not in
    /// Labels.
    /// </summary>
    public static readonly ResourceKey OvertimeLabel = ResourceKey.For("stf.member.overtime.label");
    public static readonly ResourceKey OvertimeOffText = ResourceKey.For("stf.member.overtime.off");
    public static readonly ResourceKey OvertimeOnText = ResourceKey.For("stf.member.overtime.on");
    public static readonly ResourceKey OvertimeMultiple = ResourceKey.For("stf.member.overtime.multiple");
    public static readonly ResourceKey OvertimeFixed = ResourceKey.For("stf.member.overtime.fixed");
    /// <summary>The toggle's own name.</summary>
    public static readonly ResourceKey OvertimeKindName = ResourceKey.For("stf.member.overtime.kind_name");
    /// <summary>The multiplier's label.</summary>
    public static readonly ResourceKey OvertimeMultipleField = ResourceKey.For("stf.member.overtime.multiple_field");
    /// <summary>The multiplier editor's heading — what the value is of.</summary>
    public static readonly ResourceKey OvertimeTimes = ResourceKey.For("stf.member.overtime.times");
    public static readonly ResourceKey OvertimeAmountField = ResourceKey.For("stf.member.overtime.amount_field");
    /// <summary>For a multiplier the screen cannot carry.</summary>
    public static readonly ResourceKey RefuseMultiple = ResourceKey.For("stf.member.refuse.multiple");
    /// <summary>For an amount the screen cannot carry.</summary>
    public static readonly ResourceKey RefuseOvertimeAmount = ResourceKey.For("stf.member.refuse.overtime_amount");

    /// <summary>
    /// All three pays_offs keys are in Labels.
    /// </summary>
    public static readonly ResourceKey PaysOffsLabel = ResourceKey.For("stf.member.pays_offs.label");
    public static readonly ResourceKey PaysOffsOn = ResourceKey.For("stf.member.pays_offs.on");
    public static readonly ResourceKey PaysOffsOff = ResourceKey.For("stf.member.pays_offs.off");

    /// <summary>
    /// HistoryTitle, HistoryCaption and the three column keys are in Labels.
    /// </summary>
    public static readonly ResourceKey HistoryTitle = ResourceKey.For("stf.member.history.title");
    public static readonly ResourceKey HistoryCaption = ResourceKey.For("stf.member.history.caption");
    public static readonly ResourceKey ColumnFrom = ResourceKey.For("stf.member.column.from");
    public static readonly ResourceKey ColumnPay = ResourceKey.For("stf.member.column.pay");
    public static readonly ResourceKey ColumnBy = ResourceKey.For("stf.member.column.by");
    /// <summary>A basis's name as the history's column records it — not its button's.</summary>
    public static readonly ResourceKey HistoryMonth = ResourceKey.For("stf.member.history.month");
    /// <summary>
    /// The history's basis keys, HistoryMonth through HistoryNone, sit under stf.member.history,
    /// apart from the basis.* keys, and none are in Labels. HistoryCorrection, HistoryEmpty and
    /// HistoryChange are in Labels.
    /// </summary>
    public static readonly ResourceKey HistoryWeek = ResourceKey.For("stf.member.history.week");
    public static readonly ResourceKey HistoryDay = ResourceKey.For("stf.member.history.day");
    public static readonly ResourceKey HistoryHour = ResourceKey.For("stf.member.history.hour");
    public static readonly ResourceKey HistoryNone = ResourceKey.For("stf.member.history.none");
    /// <summary>A correction's own line, in place of a "from" date.</summary>
    public static readonly ResourceKey HistoryCorrection = ResourceKey.For("stf.member.history.correction");
    public static readonly ResourceKey HistoryEmpty = ResourceKey.For("stf.member.history.empty");
    public static readonly ResourceKey HistoryChange = ResourceKey.For("stf.member.history.change");

    /// <summary>
    /// ChangeTitle is not in Labels; ChangeNote is, as change_note.
    /// </summary>
    public static readonly ResourceKey ChangeTitle = ResourceKey.For("stf.member.change.title");
    /// <summary>The note's own name on the change card.</summary>
    public static readonly ResourceKey ChangeNote = ResourceKey.For("stf.member.change.note");
    /// <summary>
    /// RefuseSamePay sits under stf.member.refuse like the other refusals and is not in Labels.
    /// </summary>
    public static readonly ResourceKey RefuseSamePay = ResourceKey.For("stf.member.refuse.same_pay");

    /// <summary>
    /// AsideNone is in Labels; AsideFrom is not.
    /// </summary>
    public static readonly ResourceKey AsideFrom = ResourceKey.For("stf.member.aside.from");
    public static readonly ResourceKey AsideNone = ResourceKey.For("stf.member.aside.none");
    /// <summary>The giving-up button.</summary>
    public static readonly ResourceKey Cancel = ResourceKey.For("stf.member.cancel");
    /// <summary>The change card's save button.</summary>
    public static readonly ResourceKey Save = ResourceKey.For("stf.member.save");
    /// <summary>
    /// ViewOnly is not in Labels. Cancel and Save above are, and on this screen cancel resolves to
    /// stf.member.cancel rather than the attendance class's stf.attendance.cancel.
    /// </summary>
    public static readonly ResourceKey ViewOnly = ResourceKey.For("stf.member.view_only");

    /// <summary>The use case's own refusals, one each.</summary>
    public static readonly ResourceKey RefusePaidThrough = ResourceKey.For("stf.member.refuse.paid_through");
    /// <summary>
    /// None of the refusals from RefusePaidThrough to RefuseNoWorkingDay is in Labels, and neither
    /// is Saved.
    /// </summary>
    public static readonly ResourceKey RefuseFromMissing = ResourceKey.For("stf.member.refuse.from_missing");
    public static readonly ResourceKey RefuseAmount = ResourceKey.For("stf.member.refuse.amount");
    public static readonly ResourceKey RefuseHours = ResourceKey.For("stf.member.refuse.hours");
    public static readonly ResourceKey RefuseNoWorkingDay = ResourceKey.For("stf.member.refuse.no_working_day");
    public static readonly ResourceKey Saved = ResourceKey.For("stf.member.saved");

    /// <summary>
    /// NothingChanged and the three refused keys are not in Labels. The refused keys sit under
    /// stf.member.refused, a different path from the stf.member.refuse keys above, so the two
    /// groups' strings never coincide.
    /// </summary>
    public static readonly ResourceKey NothingChanged = ResourceKey.For("stf.member.nothing_changed");
    public static readonly ResourceKey RefusedNotPermitted = ResourceKey.For("stf.member.refused.not_permitted");
    public static readonly ResourceKey RefusedLocked = ResourceKey.For("stf.member.refused.locked");
    /// <summary>
    /// As in the attendance class, every field must stay above Labels so it is assigned before the
    /// initialiser reads it. CommonStringKeys.Required is read from another class, whose static
    /// fields are initialised before that first access.
    /// </summary>
    public static readonly ResourceKey RefusedFailed = ResourceKey.For("stf.member.refused.failed");
    /// <summary>The screen's own first-load failure.</summary>
    public static readonly ResourceKey LoadFailed = ResourceKey.For("stf.member.load_failed");

    /// <summary>The keys the screen's markup looks up, by the name it uses for each.</summary>
    public static IReadOnlyDictionary<string, ResourceKey> Labels { get; } = new Dictionary<string, ResourceKey>
    {
        ["tab_title"] = TabTitle,
        ["tab_details"] = TabDetails,
        ["field_pay"] = FieldPay,
        ["basis_month"] = BasisMonth,
        ["basis_week"] = BasisWeek,
        ["basis_day"] = BasisDay,
        ["basis_hour"] = BasisHour,
        ["basis_none"] = BasisNone,
        ["basis_name"] = BasisName,
        ["field_amount"] = FieldAmount,
        ["field_from"] = FieldFrom,
        ["field_weekly_off"] = FieldWeeklyOff,
        ["weekly_off_name"] = WeeklyOffName,
        ["field_standard"] = FieldStandard,
        ["standard_name"] = StandardName,
        ["hours_unit"] = HoursUnit,
        ["field_shift"] = FieldShift,
        ["required"] = CommonStringKeys.Required,
        ["shift_example"] = ShiftExample,
        ["shift_name"] = ShiftName,
        ["overtime_label"] = OvertimeLabel,
        ["overtime_off"] = OvertimeOffText,
        ["overtime_on"] = OvertimeOnText,
        ["overtime_multiple"] = OvertimeMultiple,
        ["overtime_fixed"] = OvertimeFixed,
        ["overtime_kind_name"] = OvertimeKindName,
        ["overtime_multiple_field"] = OvertimeMultipleField,
        ["overtime_times"] = OvertimeTimes,
        ["overtime_amount_field"] = OvertimeAmountField,
        ["pays_offs_label"] = PaysOffsLabel,
        ["pays_offs_on"] = PaysOffsOn,
        ["pays_offs_off"] = PaysOffsOff,
        ["history_title"] = HistoryTitle,
        ["history_caption"] = HistoryCaption,
        ["column_from"] = ColumnFrom,
        ["column_pay"] = ColumnPay,
        ["column_by"] = ColumnBy,
        ["history_correction"] = HistoryCorrection,
        ["history_empty"] = HistoryEmpty,
        ["history_change"] = HistoryChange,
        ["change_note"] = ChangeNote,
        ["aside_none"] = AsideNone,
        ["cancel"] = Cancel,
        ["save"] = Save,
    };
}
