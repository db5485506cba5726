using TalroVia.Core.Editions;

namespace TalroVia.Application.Inventory;

/// <summary>
/// The result of creating a batch; numbering starts at 1, so the zero value never means Created.
/// </summary>
[EditionFeature(Feature.MedicineBatch)]
public enum BatchCreationVerdict
{
    /// <summary>The batch was written.</summary>
    Created = 1,
    /// <summary>No such product.</summary>
    UnknownProduct,
    /// <summary>The product takes batches individually, but no batch number was given.</summary>
    NumberRequired,
    /// <summary>That product already has a batch with that number — the caller found its own.</summary>
    NumberTaken,
    /// <summary>A stated manufacture date falls after the expiry date — the two are over one clock.</summary>
    ExpiryBeforeManufacture
}
