using TalroVia.Core.Editions;

namespace TalroVia.Domain.Sales.SalespersonCommission;

/// <summary>
/// What one <see cref="CommissionRate"/> pays against: a percentage of the credited base, or a
/// flat amount. One rate is one of the two.
/// </summary>
[EditionFeature(Feature.SalespersonCommission)]
public enum CommissionBasis
{
    /// <summary>
    /// A whole number of basis points (10000 = 100%), applied to the credited base. The result is
    /// exact in basis points and rounds once to the presentation scale.
    /// </summary>
    Percentage = 1,

    /// <summary>
    /// A flat amount, paid once when the credited base is positive. Exact in the ledger scale and
    /// rounded once to the presentation scale.
    /// </summary>
    Amount = 2,
}
