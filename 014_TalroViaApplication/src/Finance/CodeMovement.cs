using TalroVia.Core.Editions;

namespace TalroVia.Application.Finance;

/// <summary>
/// One account's debit and credit totals for one operating day, the branch's own exactly as
/// <see cref="DayLedger"/> buckets them — a zero day is no row. Net is Debits less Credits: an
/// asset account's balance through the end of that day is the bought-in opening plus the sum of
/// its nets to date, a liability's is the same with the sign reversed, and an income or expense
/// account's period movement is the day's net and summing the days gives the month's.
/// </summary>
[EditionFeature(Feature.Ledger)]
public readonly record struct CodeMovement(int AccountCode, long Debits, long Credits)
{
    /// <summary>Debits less credits: the signed minor units the headquarters currency's exponent places.</summary>
    public long Net => Debits - Credits;
}
