namespace TalroVia.Application.Finance;

using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;

/// <summary>A Current/Prior pair with its variance, as an amount and as a percent.</summary>
[EditionFeature(Feature.AdvancedReporting)]
public readonly record struct Comparative(Money Current, Money Prior)
{
    /// <summary>Current less Prior, in the presenting currency.</summary>
    public Money Variance => this.Current - this.Prior;

    /// <summary>
    /// Variance as a percent of the absolute Prior, one decimal. Null when Prior is zero: a percent of nothing is not hidden as zero.
    /// </summary>
    public decimal? VariancePercent => this.Prior.ScaledUnits == 0 ? null : decimal.Round(
        decimal.Divide((decimal)this.Variance.ScaledUnits * 100, Math.Abs(this.Prior.ScaledUnits)),
        1);
}
