/*
 * Holds a negotiated cost reduced to one base unit. It keeps the quoted pack price only when the
 * quote covered more than one base unit, so that exact amount can be given back for the same
 * factor.
 */
namespace TalroVia.Domain.Procurement;

using TalroVia.Core.Monetary;

public sealed record AgreedCost(
    Money PerBaseUnit,
    QuotedCost? Quoted,
    DateOnly EffectiveDay)
{
    public static AgreedCost FromBase(Money perBaseUnit, DateOnly effectiveDay) => new(perBaseUnit, Quoted: null, effectiveDay);

    public static AgreedCost FromQuote(Money amount, long rootFactor, Guid? packUid, DateOnly effectiveDay)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(rootFactor, 1L);

        Money perBase = rootFactor == 1L
            ? amount
            : amount.Divide(rootFactor);

        return new AgreedCost(perBase, rootFactor == 1L ? null : new QuotedCost(amount, rootFactor, packUid), effectiveDay);
    }

    /// <summary>
    /// If the factor matches the stored quote, the quoted amount is returned as written. For
    /// example, a quote of 10.00 for a factor of 3 stores 10.00/3 per base unit, yet CostFor(3)
    /// still returns 10.00.
    /// </summary>
    public Money CostFor(long rootFactor) =>
        Quoted is { } q && q.RootFactor == rootFactor
            ? q.Amount
            : rootFactor == 1L
                ? PerBaseUnit
                : PerBaseUnit.Multiply(rootFactor);
}
