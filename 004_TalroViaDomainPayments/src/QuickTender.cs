using TalroVia.Core.Monetary;

namespace TalroVia.Domain.Payments;

/// <summary>One suggested tender amount: the bill total itself, the next multiple of a
/// configured note or coin step above it, or a note large enough to cover it. A suggestion
/// is a convenience for filling in the tendered amount; the cashier may type any
/// other value.</summary>
/// <param name="Tendered">The suggested amount.</param>
/// <param name="Kind">Why it is suggested.</param>
/// <param name="Step">The note or coin step it is built on; zero for the exact total.</param>
public sealed record QuickTenderOption(Money Tendered, QuickTenderKind Kind, decimal Step);

/// <summary>Why a quick-tender option is suggested.</summary>
public enum QuickTenderKind
{
    /// <summary>Exactly the amount due.</summary>
    Exact,

    /// <summary>The next multiple of a configured note or coin step above the amount due.</summary>
    NextStep,

    /// <summary>A configured note large enough to cover the amount due.</summary>
    Denomination,
}

/// <summary>Offers the cashier the amounts most likely to follow the total being paid.</summary>
public static class QuickTender
{
    /// <summary>Keeps the control a short row the cashier takes in at a glance.</summary>
    public const int MaximumOptions = 10;

    /// <summary>The tender suggestions for a total, in one currency: the exact total, then the
    /// next multiple above it for each note or coin step, then every configured note large
    /// enough to cover it, smallest first, up to <see cref="MaximumOptions"/>.</summary>
    /// <param name="totalPayable">The amount the customer owes.</param>
    /// <param name="steps">The configured note and coin steps.</param>
    /// <param name="denominations">The configured notes and coins large enough to suggest.</param>
    public static IReadOnlyList<QuickTenderOption> For(
        Money totalPayable,
        IReadOnlyList<decimal> steps,
        IReadOnlyList<decimal> denominations)
    {
        ArgumentNullException.ThrowIfNull(steps);
        ArgumentNullException.ThrowIfNull(denominations);
        if (totalPayable.IsNegative)
        {
            throw new ArgumentOutOfRangeException(
                nameof(totalPayable), totalPayable.ToString(), "A total payable is non-negative.");
        }

        // Every option is built in the total's currency; steps and notes are taken as amounts in
        // that currency.
        var currency = totalPayable.Currency;
        var total = totalPayable.ToDecimal();
        var options = new List<QuickTenderOption>
        {
            new(totalPayable, QuickTenderKind.Exact, 0m),
        };
        // The exact total is seeded as already seen, so a step or note equal to it is never
        // repeated; duplicates are compared in scaled units, not as decimals.
        var seen = new HashSet<long> { totalPayable.ScaledUnits };

        // The next multiple of a configured note or coin step above the amount, so the cashier
        // rounds up to a convenient note rather than the nearest cent.
        foreach (var (step, tendered) in steps
            .Where(static step => step > 0m)
            .Select(step => (step, NextMultipleAbove(total, step)))
            .Where(candidate => candidate.Item2 > total)
            .OrderBy(static candidate => candidate.Item2)
            .ThenBy(static candidate => candidate.Item1))
        {
            Add(options, seen, currency, tendered, QuickTenderKind.NextStep, step);
        }

        // Only notes strictly above the total are offered; a note equal to it would repeat the
        // exact option.
        foreach (var value in denominations.Where(value => value > total).OrderBy(static value => value))
        {
            Add(options, seen, currency, value, QuickTenderKind.Denomination, value);
        }

        // Truncation keeps the first ten in insertion order, so the exact total and the lowest
        // next-step amounts survive before any note.
        return options.Count > MaximumOptions ? options.GetRange(0, MaximumOptions) : options;
    }

    private static void Add(
        List<QuickTenderOption> options,
        HashSet<long> seen,
        Currency currency,
        decimal value,
        QuickTenderKind kind,
        decimal step)
    {
        var tendered = Money.FromDecimal(value, currency);
        // The first option to reach an amount keeps it, so a note that matches a next-step amount
        // is listed as NextStep with that step.
        if (seen.Add(tendered.ScaledUnits))
        {
            options.Add(new(tendered, kind, step));
        }
    }

    /// <summary>
    /// Rounds the quotient up, then scales back: 37.40 with step 5 gives ceiling(7.48) = 8, so 40.
    /// An exact multiple returns the value itself, which the caller filters out.
    /// </summary>
    private static decimal NextMultipleAbove(decimal value, decimal step) =>
        decimal.Ceiling(value / step) * step;
}
