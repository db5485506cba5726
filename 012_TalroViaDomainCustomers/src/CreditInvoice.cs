namespace TalroVia.Domain.Customers;

/// <summary>
/// One credit sale's settlement obligation: which sale, on whose account, by what date, and
/// how that date was derived.
/// </summary>
/// <remarks>
/// Pure data — no database. Produced by the application layer when a sale reaches
/// a terminal credit state, consumed by the aging bucketing and the debt feed. It carries
/// the derivation and not just the date because a date with no derivation cannot be
/// bucketed, reminded, or defended: an aged receivable whose due date shows every receipt
/// "current" is a looser machine than no ledger at all.
/// </remarks>
/// <param name="SaleUid">The credit sale this obligation settles.</param>
/// <param name="CustomerUid">The account the obligation is against.</param>
/// <param name="DueDate">The derived due date — the kernel's answer, or the override stamped on the sale.</param>
/// <param name="DerivedFromPeriodDays">Carried so the UI can render "n days terms" without re-reading the customer record.</param>
/// <param name="Origin">How the date was arrived at — the literacy line the receivables view prints beside it; an override is visibly an override.</param>
/// <param name="IsRevised">Whether a line has been removed after the date was set; a credit note revises the whole document, because compaction would renumber it.</param>
public readonly record struct CreditInvoice(
    Guid SaleUid,
    Guid CustomerUid,
    DateOnly DueDate,
    int DerivedFromPeriodDays,
    CreditDueOrigin Origin,
    bool IsRevised)
{
    /// <summary>
    /// Days past due as of <paramref name="businessDay"/>; zero when the business day has not
    /// passed the due date.
    /// </summary>
    /// <remarks>
    /// Clamped at zero so an invoice due today or in the future reads as "not overdue" rather
    /// than a negative age — an invoice due tomorrow shows no overdue days. Injected rather
    /// than read from a clock: the value is a pure function of the business day, which is
    /// folded from the offline-first event log like every other business date in the system
    /// — an OS-clock read would make trading stock combinator-unpinnable by a clock set wrong.
    /// </remarks>
    public int DaysOverdue(DateOnly businessDay)
    {
        // DayNumber counts days from a fixed epoch, so the subtraction is a plain day count with
        // no month or leap-year handling; due 10 March, business day 13 March gives 3.
        int days = businessDay.DayNumber - DueDate.DayNumber;
        // Clamping leaves zero for both "due today" and "due later", so a caller cannot tell those
        // apart from this value alone; an invoice due the day after reads 0, never -1.
        return days > 0 ? days : 0;
    }
}
