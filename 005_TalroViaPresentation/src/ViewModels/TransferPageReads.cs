using TalroVia.Application.Inventory;
using TalroVia.Application.Procurement;
using TalroVia.Application.Sales;
using TalroVia.Application.Security;
using TalroVia.Application.Settings;
using TalroVia.Core;
using TalroVia.Core.Editions;
using TalroVia.Core.Quantities;
using TalroVia.Domain.Customers;
using TalroVia.Domain.Inventory;
using TalroVia.Domain.Payments;
using TalroVia.Domain.Security;

namespace TalroVia.Presentation.ViewModels;

/// <summary>Ships the transfer bundle (the list, the settings chain, the create-transfer
/// preview) into the gated reads registry.</summary>
[EditionFeature(Feature.TransfersInterUnit)]
public sealed record TransferPageReads(
    Func<IReadOnlyList<Location>> Places, IProductNameQuery Names, IStockedProductQuery Products,
    IBatchStore Batches, Func<Guid, Guid, IReadOnlyList<(Batch Batch, Quantity OnHand)>> BatchesAt,
    Func<Guid, Guid, IReadOnlyList<TransferLineRequest>, TransferApprovalPreview> Preview,
    Func<Guid, string> NameOf,
    Func<DateOnly> Today, Func<DateTimeOffset, DateOnly> DayOf,
    TalroVia.Application.Catalog.PackStockReader PackStock = null, TalroVia.Application.Catalog.IProductPicking Picking = null,
    ISerialStore Serials = null, Func<Guid, Guid, Quantity?> OnHandAt = null);

/// <summary>A place the team sends stock from or to.</summary>
[EditionFeature(Feature.TransfersInterUnit)]
public sealed record TransferPlaceViewModel(Guid Uid, string Name);

/// <summary>An on-the-road shipment's row view-data.</summary>
[EditionFeature(Feature.TransfersInterUnit)]
public readonly record struct TransferOnTheRoadViewModel(string Number, string Route, string DaysOut, string Value);

/// <summary>The route table's view-data (one source → destination pairing's throughput).</summary>
[EditionFeature(Feature.TransfersInterUnit)]
public readonly record struct TransferRouteViewModel(string Route, string Transfers, string Discrepancy, string TransitDays);
