using TalroVia.Core.Editions;

namespace TalroVia.Application.Inventory;

/// <summary>Sort order for an expiry list — Business Reports.md naming "batch number, product, expiry date".</summary>
[EditionFeature(Feature.MedicineBatch)]
public enum ExpiryListOrder
{
    /// <summary>Earliest expiry first, then batch number, then product name — the OPSIM §2.9 reading order.</summary>
    ByExpiry = 0,

    /// <summary>Batch number, then expiry, then product name.</summary>
    ByBatch = 1
}
