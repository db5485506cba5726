namespace TalroVia.Application.Reporting;

/// <summary>
/// Which part of the expiry report is being composed.
/// </summary>
#pragma warning disable CA1040
[TalroVia.Core.Editions.EditionFeature(TalroVia.Core.Editions.Feature.Reports)]
public enum ExpiryScope
{
    /// <summary>The amber shelf read — on sale today, not yet due.</summary>
    Warning = 1,

    /// <summary>The red shelf read — past due in the business's own days.</summary>
    Expired = 2,

    /// <summary>A chosen business-date window over both of the above; rows past due count once.</summary>
    Within = 3,
}
#pragma warning restore CA1040
