using TalroVia.Application.Reporting;
using TalroVia.Core.Monetary;
using TalroVia.Core.Editions;

namespace TalroVia.Application.StaffPay;

/// <summary>
/// One <see cref="AdvanceLoanReport"/> row: a staff person and their
/// advance and loan totals. <see cref="Name"/> is a
/// snapshot of their name at the moment the report was cut, not a live link.
/// </summary>
[EditionFeature(Feature.PayrollRace)]
public sealed record AdvanceLoanRow(string Name, AdvanceLoanLine Line);

/// <summary>
/// The Advances &amp; loans register: staff advances and
/// staff loans, with its <see cref="Rows"/> and the
/// <see cref="Advance"/>/<see cref="Loan"/> grand totals. <see cref="AsAt"/> is the day
/// this snapshot was cut.
/// <see cref="Ties"/> is true when <see cref="Advance"/> equals <see cref="LedgerAdvances"/>
/// and <see cref="Loan"/> equals <see cref="LedgerLoans"/>.
/// </summary>
[EditionFeature(Feature.PayrollRace)]
public sealed record AdvanceLoanReport(DateOnly AsAt, IReadOnlyList<AdvanceLoanRow> Rows, Money Advance, Money Loan, Money LedgerAdvances, Money LedgerLoans)
{
    /// <summary>
    /// Both grand totals must match their ledger balances; a mismatch in either alone makes the
    /// register fail to tie. The check is exact equality, so the totals need to be built with the
    /// same rounding as the ledger figures.
    /// </summary>
    public bool Ties => Advance == LedgerAdvances && Loan == LedgerLoans;
}
