using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;
using TalroVia.Domain.Catalog;

namespace TalroVia.Application.Sales;

/// <summary>A persisted sale line rebuilt for history and full-invoice printing.</summary>
public sealed record SaleHistoryLine(
    Guid Uid,
    int LineNo,
    Guid ProductUid,
    string ProductName,
    string Sku,
    Quantity Quantity,
    Money UnitPrice,
    Money Discount,
    Money Net,
    Money Tax,
    Money Gross,
    string BatchNo = "",
    string SerialNo = "",
    string Imei2 = "",
    int? WarrantyMonths = null,
    Guid? BatchUid = null,
    bool InPack = false,
    string Barcode = "",
    string PromotionName = "",
    Money? PromotionDiscount = null,
    Guid? SerialUid = null,
    // The per-line warranty change recorded at sale time. Null for lines sold
    // without a warranty action.
    string? WarrantyJson = null,
    // The sold unit's snapshot facts as recorded at sale time. Null for
    // non-serial lines / older rows.
    string? UnitFactsJson = null,
    // The warranty installed with the sale, so the print carries its codes.
    SoldWarranty? InstalledWarranty = null,
    // The line MRP at capture and what the sale saved against it, so a reprint
    // shows the same figures as the invoice printed on the day. Null on a line
    // without an MRP.
    Money? Mrp = null,
    Money? MrpSaving = null,
    // The line's share of the sale's header-level invoice discount. Null for
    // older rows and for sales without a header discount.
    Money? InvoiceDiscount = null)
{
    /// <summary>
    /// Returns the same value as Uid under a second name. Two lines with the same Uid share an
    /// Identity even when their other figures differ, while the record's own equality still
    /// compares every member. Code that matches lines by Identity will therefore treat an edited
    /// line as the same line.
    /// </summary>
    public Guid Identity => Uid;
}
