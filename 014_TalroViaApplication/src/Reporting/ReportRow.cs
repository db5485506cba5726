using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;

namespace TalroVia.Application.Reporting;

/// <summary>A report's column: what it is called, and how what it holds aligns.</summary>
[EditionFeature(Feature.ReportingSuite)]
public readonly record struct ReportColumn(string Heading, ReportCellKind Kind);

/// <summary>
/// One cell of a report row — what it holds, and, for a numeric cell, the value itself.
/// </summary>
/// <remarks>
/// An amount is carried as a decimal rather than as money: a signed amount — profit is often
/// a loss year to year — is not money at rest, and the arithmetic here sits above the money
/// kernel. The projection builds every cell's text once, in the running culture's own digits
/// and its own separator, so a number formatted here and in the desktop reports window agree
/// unconditionally; <see cref="Number"/> keeps the value for anything that needs to COMPARE
/// two runs cell by cell.
/// </remarks>
/// <param name="Text">The cell's text, as the running culture shows it.</param>
/// <param name="Number">
/// The cell's numeric value for comparison — present when the cell is numeric, the count
/// of money or of things. Null where the cell is a word, a date or a change to a change
/// rate that has no value in it.
/// </param>
[EditionFeature(Feature.ReportingSuite)]
public readonly record struct ReportCell(string Text, decimal? Number)
{
    /// <summary>Builds a text cell.</summary>
    public static ReportCell Of(string text) => new(text ?? string.Empty, null);

    /// <summary>Builds a numeric cell carrying its value alongside how it reads.</summary>
    public static ReportCell Of(string text, decimal number) => new(text ?? string.Empty, number);

    /// <summary>Builds a money cell.</summary>
    public static ReportCell Of(string text, Money amount) => new(text ?? string.Empty, amount.ToDecimal());

    /// <summary>
    /// The figures a Page of this cell charts against the axis of time — congruent with the
    /// row's columns (so <c>Series[k]</c> is the amount the row's k+1-th column shows); every
    /// count reads from zero (a day that brought no sale brought none) and every money is NOT
    /// carried forward (absence means nothing that day happened, not that it stayed). Null, as
    /// it is on nearly every cell: a table row is a fact among facts, and only the two columns
    /// of a one day apart comparison carry a picture of more than two days each.
    /// </summary>
    public IReadOnlyList<decimal>? Series { get; init; }

    /// <summary>Where on the axis of time this cell's fact happened, or null where it did not — a receipt, the day a period starts and the day it ends.</summary>
    public DateTimeOffset? At { get; init; }

    /// <summary>Builds the cell one dated row of a ledger's shows in a date column.</summary>
    public static ReportCell Of(string text, DateTimeOffset at) => new(text ?? string.Empty, null) { At = at };

    /// <summary>
    /// Builds the cell a business day's instant is shown in: the date itself, and the day's
    /// own <paramref name="sequence">sequence number</paramref> added to the tick position as
    /// a whole number of ticks (the unit the clock is built on — exact, and small enough that
    /// no business day's count passes a day's worth of ticks). Every row of a day set this
    /// way is one day by DATE, and still ordered — so a column holding them sorts the days.
    /// </summary>
    public static ReportCell OfDay(string text, DateOnly day, int sequence = 0)
        => new(text ?? string.Empty, null)
        {
            At = new DateTimeOffset(day.ToDateTime(TimeOnly.MinValue), TimeSpan.Zero).AddTicks(sequence),
        };

    /// <summary>A cell with no text and no value.</summary>
    public static ReportCell Empty => new(string.Empty, null);
}

/// <summary>Where a report's row leads — the target the window opens, and its reference.</summary>
[EditionFeature(Feature.ReportingSuite)]
public readonly record struct ReportRowDrill(ReportTarget Target, string Identifier);

/// <summary>One row of a report: its cells, one per column.</summary>
[EditionFeature(Feature.ReportingSuite)]
public readonly record struct ReportRow(params IReadOnlyList<ReportCell> Cells)
{
    /// <summary>The row's cells — alias of <see cref="Cells"/> for the window's row contract.</summary>
    public IReadOnlyList<ReportCell> Values => Cells ?? Array.Empty<ReportCell>();

    /// <summary>
    /// Where this row leads, when it has anywhere yet: a sold line to its sale, a sale to the
    /// customer it was sold to, a credit note to the sale it undid, a contact to its card, an
    /// account to its lines. Null while the family has no living target to reach — a product
    /// to its card while the product screen is still service-shaped, say — so the window's
    /// drill simply has nothing inside to raise, and announces none.
    /// </summary>
    public ReportRowDrill? Drill { get; init; }
}
