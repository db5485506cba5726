using TalroVia.Core.Editions;

namespace TalroVia.Application.Inventory;

/// <summary>Sort order for an expiry list — "batch number, product, expiry date".</summary>
[EditionFeature(Feature.MedicineBatch)]
public enum ExpiryListOrder
{
    /// <summary>Earliest expiry first, then batch number, then product name.</summary>
    ByExpiry = 0,

    /// <summary>Batch number, then expiry, then product name.</summary>
    ByBatch = 1
}
