using TalroVia.Core.Monetary;

namespace TalroVia.Application.Printing;

/// <summary>
/// One row of a receipt's tax-by-rate breakdown: the tax name, rate, taxable base
/// and tax at that rate.
/// </summary>
/// <param name="Name">The tax name — <see cref="string.Empty"/> for the untaxed row.</param>
/// <param name="Rate">The tax rate; <see cref="TaxRate.Zero"/> for the untaxed row.</param>
/// <param name="Base">The taxable base at this rate.</param>
/// <param name="Tax">The tax at this rate.</param>
public readonly record struct FinalisedTaxRate(string Name, TaxRate Rate, Money Base, Money Tax)
{
    /// <summary>
    /// Whether this is the untaxed (zero-rated / not-applicable) group.
    /// </summary>
    public bool IsUntaxed => Rate.IsZero;
}
