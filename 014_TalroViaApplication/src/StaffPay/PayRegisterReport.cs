using TalroVia.Application.Reporting;
using TalroVia.Core.Monetary;
using TalroVia.Core.Editions;

namespace TalroVia.Application.StaffPay;

/// <summary>
/// The Pay register report: its <see cref="PayRegisterRow"/> rows over the
/// report's date range, plus a grand <see cref="Total"/>.
/// The shape carries the tie's inputs the way <see cref="AdvanceLoanReport"/> does: the
/// governing period's <see cref="LedgerWages"/> (null when no period's wages have been
/// calculated yet) and the <see cref="LedgerOwed"/> figure —
/// the tie flags expose whether the total agrees with each.
/// </summary>
[EditionFeature(Feature.PayrollRace)]
public sealed record PayRegisterReport(
    ReportRange Range,
    IReadOnlyList<PayRegisterRow> Rows,
    PayRegisterLine Total,
    int Payslips,
    Money? LedgerWages,
    Money LedgerOwed)
{
    /// <summary>True when the per-person wages sum agrees with the governing period's figure; null
    /// when that period's wages have not been calculated yet (nothing to tie against).</summary>
    public bool? WagesTie => LedgerWages is { } wages ? Total.WagesBooked == wages : null;

    /// <summary>
    /// Always computed, unlike WagesTie: the owed figure is never null, so there is no "nothing to
    /// tie" state. Equality is exact on Money, so any rounding difference between the grand total's
    /// balance and the ledger shows as a failed tie.
    /// </summary>
    public bool OwedTies => Total.Balance == LedgerOwed;
}
