using TalroVia.Core.Editions;

namespace TalroVia.Application.Reporting;

/// <summary>
/// One lot a batch number could name: the batch, its product, the number itself and when it
/// expires (null when it does not).
/// </summary>
[EditionFeature(Feature.InventoryTracking)]
public readonly record struct BatchTraceCandidate(
    Guid BatchUid,
    Guid ProductUid,
    string ProductName,
    string BatchNo,
    DateOnly? ExpiresOn);
