using TalroVia.Core.Editions;

namespace TalroVia.Application.Reporting;

/// <summary>
/// Where a batch came from: the supplier, the receipt that brought it in, and the day it was
/// received. Empty names and a null day when none is recorded.
/// </summary>
[EditionFeature(Feature.InventoryTracking)]
public readonly record struct BatchOrigin(
    string SupplierName,
    string ReceiptReference,
    DateOnly? ReceivedOn);
