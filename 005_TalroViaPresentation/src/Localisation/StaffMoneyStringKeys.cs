/*
 * Holds the staff Money text keys as public static readonly ResourceKey fields, each built once
 * from a dotted string under the "stf.money." prefix. This class has no name-to-key dictionary
 * like the members class, so each key can be reached only through its field. Because the prefix
 * differs from "staff.members.", no string here can coincide with one in the members class.
 */
namespace TalroVia.Presentation.Localisation;

/// <summary>
/// Every user-facing string on the staff Money section as a stable key.
/// </summary>
public static class StaffMoneyStringKeys
{
    /// <summary>
    /// What* and Kind* both have salary, advance and loan keys, but these are separate strings. For
    /// example, "stf.money.what.salary" and "stf.money.kind.salary" are different keys.
    /// WhatSalaryLater and WhatHidden have no Kind* counterpart.
    /// </summary>
    public static readonly ResourceKey WhatSalary = ResourceKey.For("stf.money.what.salary");
    public static readonly ResourceKey WhatSalaryLater = ResourceKey.For("stf.money.what.salary_later");
    public static readonly ResourceKey WhatAdvance = ResourceKey.For("stf.money.what.advance");
    public static readonly ResourceKey WhatLoan = ResourceKey.For("stf.money.what.loan");
    public static readonly ResourceKey WhatHidden = ResourceKey.For("stf.money.what.hidden");
    public static readonly ResourceKey KindSalary = ResourceKey.For("stf.money.kind.salary");
    public static readonly ResourceKey KindAdvance = ResourceKey.For("stf.money.kind.advance");
    public static readonly ResourceKey KindLoan = ResourceKey.For("stf.money.kind.loan");
    /// <summary>
    /// ChipName uses the singular segment, giving "stf.money.chip.name". The members class spells
    /// its counterpart "staff.members.chips.name".
    /// </summary>
    public static readonly ResourceKey ChipName = ResourceKey.For("stf.money.chip.name");
    public static readonly ResourceKey ChipAll = ResourceKey.For("stf.money.chip.all");
    public static readonly ResourceKey ChipStaff = ResourceKey.For("stf.money.chip.staff");
    public static readonly ResourceKey ChipSales = ResourceKey.For("stf.money.chip.sales");
    public static readonly ResourceKey ChipExpenses = ResourceKey.For("stf.money.chip.expenses");
    public static readonly ResourceKey ChipTransfers = ResourceKey.For("stf.money.chip.transfers");
    public static readonly ResourceKey PeriodSameMonth = ResourceKey.For("stf.money.period.same_month");
    public static readonly ResourceKey PeriodSpan = ResourceKey.For("stf.money.period.span");
    /// <summary>
    /// Each Source* key ends in a single segment. Multi-word names join their words with
    /// underscores, as in "payslip_void", "loan_repaid" and "written_off", instead of adding
    /// further dotted levels.
    /// </summary>
    public static readonly ResourceKey SourcePayslip = ResourceKey.For("stf.money.source.payslip");
    public static readonly ResourceKey SourcePayslipVoid = ResourceKey.For("stf.money.source.payslip_void");
    public static readonly ResourceKey SourcePayment = ResourceKey.For("stf.money.source.payment");
    public static readonly ResourceKey SourceAdvance = ResourceKey.For("stf.money.source.advance");
    public static readonly ResourceKey SourceLoan = ResourceKey.For("stf.money.source.loan");
    public static readonly ResourceKey SourceLoanRepaid = ResourceKey.For("stf.money.source.loan_repaid");
    public static readonly ResourceKey SourceWrittenOff = ResourceKey.For("stf.money.source.written_off");
    public static readonly ResourceKey SourceOpening = ResourceKey.For("stf.money.source.opening");
    /// <summary>
    /// Salaries keys use an extra dotted level for the "tile", "col", "row" and "notice" groups.
    /// For example, SalariesTileNotYetLine is "stf.money.salaries.tile.not_yet_line". Flat entries
    /// such as SalariesTableName use an underscore instead, as in "stf.money.salaries.table_name".
    /// </summary>
    public static readonly ResourceKey SalariesTitle = ResourceKey.For("stf.money.salaries.title");
    public static readonly ResourceKey SalariesBack = ResourceKey.For("stf.money.salaries.back");
    public static readonly ResourceKey SalariesSeparator = ResourceKey.For("stf.money.salaries.separator");
    public static readonly ResourceKey SalariesRange = ResourceKey.For("stf.money.salaries.range");
    public static readonly ResourceKey SalariesTileTotal = ResourceKey.For("stf.money.salaries.tile.total");
    public static readonly ResourceKey SalariesTileTotalLine = ResourceKey.For("stf.money.salaries.tile.total_line");
    public static readonly ResourceKey SalariesTilePayslips = ResourceKey.For("stf.money.salaries.tile.payslips");
    public static readonly ResourceKey SalariesTilePayslipsLine = ResourceKey.For("stf.money.salaries.tile.payslips_line");
    public static readonly ResourceKey SalariesTileNotYet = ResourceKey.For("stf.money.salaries.tile.not_yet");
    public static readonly ResourceKey SalariesTileNotYetLine = ResourceKey.For("stf.money.salaries.tile.not_yet_line");
    public static readonly ResourceKey SalariesColWhen = ResourceKey.For("stf.money.salaries.col.when");
    public static readonly ResourceKey SalariesColWhat = ResourceKey.For("stf.money.salaries.col.what");
    public static readonly ResourceKey SalariesColDocument = ResourceKey.For("stf.money.salaries.col.document");
    public static readonly ResourceKey SalariesColBy = ResourceKey.For("stf.money.salaries.col.by");
    public static readonly ResourceKey SalariesColAmount = ResourceKey.For("stf.money.salaries.col.amount");
    public static readonly ResourceKey SalariesTableName = ResourceKey.For("stf.money.salaries.table_name");
    /// <summary>
    /// SalariesRowHand, SalariesRowHandPlain and SalariesRowHandWhere are three distinct keys under
    /// "row.". The suffixes belong to the last segment ("hand_plain", "hand_where") and are not a
    /// further level.
    /// </summary>
    public static readonly ResourceKey SalariesRowPayslip = ResourceKey.For("stf.money.salaries.row.payslip");
    public static readonly ResourceKey SalariesRowVoid = ResourceKey.For("stf.money.salaries.row.void");
    public static readonly ResourceKey SalariesRowHand = ResourceKey.For("stf.money.salaries.row.hand");
    public static readonly ResourceKey SalariesRowHandPlain = ResourceKey.For("stf.money.salaries.row.hand_plain");
    public static readonly ResourceKey SalariesRowHandWhere = ResourceKey.For("stf.money.salaries.row.hand_where");
    public static readonly ResourceKey SalariesFlag = ResourceKey.For("stf.money.salaries.flag");
    public static readonly ResourceKey SalariesTotal = ResourceKey.For("stf.money.salaries.total");
    public static readonly ResourceKey SalariesNoticeTwice = ResourceKey.For("stf.money.salaries.notice.twice");
    public static readonly ResourceKey SalariesNoticeBasis = ResourceKey.For("stf.money.salaries.notice.basis");
    public static readonly ResourceKey SalariesNoticeBasisNoAdvance = ResourceKey.For("stf.money.salaries.notice.basis_no_advance");
    public static readonly ResourceKey SalariesEmpty = ResourceKey.For("stf.money.salaries.empty");
    public static readonly ResourceKey SalariesMore = ResourceKey.For("stf.money.salaries.more");
    public static readonly ResourceKey SalariesClient = ResourceKey.For("stf.money.salaries.client");
    public static readonly ResourceKey SalariesRefused = ResourceKey.For("stf.money.salaries.refused");
    /// <summary>
    /// OwedColOwed and OwedLineOwed share the tail "owed" but differ in the "col" and "line"
    /// segment. They are therefore separate keys.
    /// </summary>
    public static readonly ResourceKey OwedTab = ResourceKey.For("stf.money.owed.tab");
    public static readonly ResourceKey OwedTableName = ResourceKey.For("stf.money.owed.table_name");
    public static readonly ResourceKey OwedColPerson = ResourceKey.For("stf.money.owed.col.person");
    public static readonly ResourceKey OwedColOwed = ResourceKey.For("stf.money.owed.col.owed");
    public static readonly ResourceKey OwedColAdvance = ResourceKey.For("stf.money.owed.col.advance");
    public static readonly ResourceKey OwedColLoan = ResourceKey.For("stf.money.owed.col.loan");
    public static readonly ResourceKey OwedLineOwed = ResourceKey.For("stf.money.owed.line.owed");
    public static readonly ResourceKey OwedLineAdvances = ResourceKey.For("stf.money.owed.line.advances");
    public static readonly ResourceKey OwedLineLoans = ResourceKey.For("stf.money.owed.line.loans");
    public static readonly ResourceKey OwedLinePeople = ResourceKey.For("stf.money.owed.line.people");
    public static readonly ResourceKey OwedEmpty = ResourceKey.For("stf.money.owed.empty");
    public static readonly ResourceKey OwedNoteApart = ResourceKey.For("stf.money.owed.note.apart");
    public static readonly ResourceKey OwedTieAgrees = ResourceKey.For("stf.money.owed.tie.agrees");
    public static readonly ResourceKey OwedTieDiffers = ResourceKey.For("stf.money.owed.tie.differs");
    /// <summary>
    /// The Expenses keys sit under "stf.money.expenses." and not under "salaries". The payslip
    /// entries there add a further "payslips" level, as in "stf.money.expenses.payslips.row".
    /// </summary>
    public static readonly ResourceKey ExpensesPayslipsTitle = ResourceKey.For("stf.money.expenses.payslips.title");
    public static readonly ResourceKey ExpensesPayslipsCaption = ResourceKey.For("stf.money.expenses.payslips.caption");
    public static readonly ResourceKey ExpensesPayslipsRow = ResourceKey.For("stf.money.expenses.payslips.row");
    public static readonly ResourceKey ExpensesPayslipsOpen = ResourceKey.For("stf.money.expenses.payslips.open");
    public static readonly ResourceKey ExpensesPayslipsTotal = ResourceKey.For("stf.money.expenses.payslips.total");
    public static readonly ResourceKey ExpensesFlag = ResourceKey.For("stf.money.expenses.flag");
    public static readonly ResourceKey ExpensesNotice = ResourceKey.For("stf.money.expenses.notice");
    /// <summary>
    /// Because the class exposes only fields, adding a key means adding one field here. There is no
    /// second list to keep in step with it.
    /// </summary>
    public static readonly ResourceKey ExpensesUnavailable = ResourceKey.For("stf.money.expenses.unavailable");
}
