using TalroVia.Core.Devices;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Catalog;

namespace TalroVia.Application.Sales;

/// <param name="DeviceType">Device catalogue — only used for a serial-tracked
/// <see cref="ProductType.Stocked"/> product; ignored otherwise.</param>
public readonly record struct QuickProductRequest(
    string Name,
    Money Price,
    string UnitCode,
    ProductType Type = ProductType.Stocked,
    bool TracksSerials = false,
    string Code = "",
    IReadOnlyList<WarrantyCover>? WarrantyCovers = null,
    DeviceType DeviceType = DeviceType.None);
