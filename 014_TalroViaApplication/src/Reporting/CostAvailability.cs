using TalroVia.Core.Monetary;

namespace TalroVia.Application.Reporting;

/// <summary>What a Stock Valuation row's cost says, once availability and policy have both spoken.</summary>
#pragma warning disable CA1040
[TalroVia.Core.Editions.EditionFeature(TalroVia.Core.Editions.Feature.Reports)]
public enum CostAvailability
{
    /// <summary>A supplier price is on file and this user may see it.</summary>
    Projected = 2,

    /// <summary>A price exists for this product and policy withheld it; the screen says so.</summary>
    Withheld = 1,

    /// <summary>No purchase price had been keyed when the stock was booked — there is no number to show, which is not a zero.</summary>
    NotProjected = 3,
}
#pragma warning restore CA1040
