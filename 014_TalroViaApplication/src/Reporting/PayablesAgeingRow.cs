using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Procurement;

namespace TalroVia.Application.Reporting;

/// <summary>
/// One supplier's place on the payables ageing: the amounts by age band
/// and the total still outstanding.
/// </summary>
[EditionFeature(Feature.ProcurementCore)]
public readonly record struct PayablesAgeingRow(
    Guid SupplierUid,
    string SupplierName,
    IReadOnlyList<AgeingBucket> Buckets,
    Money Outstanding,
    bool IsRollUp = false)
{
    /// <summary>
    /// The age bands, or an empty list when none were given.
    /// </summary>
    public IReadOnlyList<AgeingBucket> Rows =>
        Buckets ?? Array.Empty<AgeingBucket>();

    /// <summary>
    /// What <see cref="Outstanding"/> holds above the total of the age bands.
    /// </summary>
    public Money NotOnBill
    {
        get
        {
            // The sum starts at zero in Outstanding's currency, so with no bands the result equals
            // Outstanding.
            var onBill = Money.Zero(Outstanding.Currency);
            foreach (var bucket in Rows) onBill += bucket.Total;
            // Subtracting the band total from Outstanding gives the uncovered part; it is negative
            // when the bands add up to more than Outstanding.
            return Outstanding - onBill;
        }
    }
}
