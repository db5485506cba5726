using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;

namespace TalroVia.Application.StaffPay;

/// <summary>One loan and what it stands at — everything a payslip needs to say how the deduction was taken.</summary>
/// <param name="GivenOn">
/// When the money was handed over — needed to read a <i>dated</i> repayment ("60 of the 250 I gave
/// on the 1st") against the loan it belongs to.
/// </param>
/// <param name="Outstanding">Lent less repaid as of the date of the pay computation.</param>
/// <param name="Instalment">
/// The standing default — the head offers this figure first. It does not commit the read, so what
/// was <i>taken</i> travels separately as <see cref="LoanShare"/>s.
/// </param>
[EditionFeature(Feature.Hr)]
public sealed record LoanStanding(
    Guid LoanUid,
    int DocumentType,
    string DocumentNumber,
    DateOnly GivenOn,
    Money Amount,
    Money Instalment,
    Money Outstanding)
{
    /// <summary>
    /// What is <i>offered</i> for this loan when none was named — the most the default instalment
    /// can take. Never more than what is owed, so an almost-repaid loan does not open with a
    /// deduction larger than its whole balance.
    /// </summary>
    public Money Due => Instalment <= Outstanding ? Instalment : Outstanding;
}

/// <summary>One loan's share of an instalment — what is <i>taken</i>, which may be any amount.</summary>
[EditionFeature(Feature.Hr)]
public sealed record LoanShare(Guid LoanUid, Money Amount);

/// <summary>How part-money moves across loans, oldest loan first.</summary>
[EditionFeature(Feature.Hr)]
public static class LoanAllocations
{
    /// <summary>The sum of what would be taken by default — what the deductions line opens with.</summary>
    public static Money DefaultInstalment(IReadOnlyList<LoanStanding> loans, Currency currency)
    {
        ArgumentNullException.ThrowIfNull(loans);
        // Each loan adds at most its balance, so this never exceeds Outstanding for the same
        // loans.
        return loans.Aggregate(Money.Zero(currency), (total, loan) => total + loan.Due);
    }

    /// <summary>
    /// The sum still owed across the loans offered — what a default instalment resolves to when
    /// what remains is less than a full instalment.
    /// </summary>
    public static Money Outstanding(IReadOnlyList<LoanStanding> loans, Currency currency)
    {
        ArgumentNullException.ThrowIfNull(loans);
        return loans.Aggregate(Money.Zero(currency), (total, loan) => total + loan.Outstanding);
    }

    /// <summary>
    /// Splits an instalment across loans, oldest first — honouring each loan's own instalment
    /// where the amount allows, and spilling into whatever is left afterwards (a younger loan at
    /// the head's figure beats leaving money untaken while an elder loan is still standing).
    /// </summary>
    public static IReadOnlyList<LoanShare> Instalments(IReadOnlyList<LoanStanding> loans, Money total)
    {
        ArgumentNullException.ThrowIfNull(loans);

        // Works in scaled integer units so the split is exact and the shares sum to no more than
        // the total, with no rounding drift.
        var remaining = total.ScaledUnits;
        var taken = new long[loans.Count];

        // First pass gives each loan, oldest first, up to its default instalment. Example: loans
        // due 100 and 50 with a total of 200 take 100 and 50, leaving 50 for the second pass.
        for (var i = 0; i < loans.Count && remaining > 0; i++)
        {
            var share = Math.Min(remaining, loans[i].Due.ScaledUnits);
            taken[i] = share;
            remaining -= share;
        }

        // Second pass spreads what is left, again oldest first, up to each loan's full outstanding
        // balance; anything beyond the sum of all balances stays untaken and appears in no share.
        for (var i = 0; i < loans.Count && remaining > 0; i++)
        {
            // Never negative, since the first pass took at most Due, which never exceeds
            // Outstanding.
            var spare = loans[i].Outstanding.ScaledUnits - taken[i];
            var share = Math.Min(remaining, spare);
            taken[i] += share;
            remaining -= share;
        }

        return Shares(loans, taken, total.Currency);
    }

    /// <summary>
    /// Splits a part-money (a dated repayment) across loans, oldest first, never past what a loan
    /// stands at. The caller validates the total first; what is left over is quietly unapplied.
    /// </summary>
    public static IReadOnlyList<LoanShare> OldestFirst(IReadOnlyList<LoanStanding> loans, Money amount)
    {
        ArgumentNullException.ThrowIfNull(loans);

        var remaining = amount.ScaledUnits;
        var taken = new long[loans.Count];

        for (var i = 0; i < loans.Count && remaining > 0; i++)
        {
            // Capped at the balance only, not the instalment, so a dated repayment clears the
            // oldest loan fully before touching the next.
            var share = Math.Min(remaining, loans[i].Outstanding.ScaledUnits);
            taken[i] = share;
            remaining -= share;
        }

        return Shares(loans, taken, amount.Currency);
    }

    private static List<LoanShare> Shares(IReadOnlyList<LoanStanding> loans, long[] taken, Currency currency)
    {
        var shares = new List<LoanShare>();
        for (var i = 0; i < loans.Count; i++)
            if (taken[i] > 0) shares.Add(new LoanShare(loans[i].LoanUid, Money.FromScaledUnits(taken[i], currency)));
        return shares;
    }
}
