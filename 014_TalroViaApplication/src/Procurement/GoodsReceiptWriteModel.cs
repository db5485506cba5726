/*
 * Defines read-only records for the goods receipt list: each row carries the supplier, order, bill
 * and voided details of one receipt, and a page groups rows with a total count plus a
 * waiting-for-bill count and money value.
 */
using System;
using System.Collections.Generic;
using TalroVia.Core.Monetary;

namespace TalroVia.Application.Procurement;

/// <summary>Slim list projection for the PO Receive window.</summary>
public sealed record GoodsReceiptRow(
    Guid ReceiptUid,
    string DocumentNumber,
    Guid SupplierUid,
    string SupplierName,
    Guid? OrderUid,
    string OrderNumber,
    Guid LocationUid,
    DateTimeOffset ReceivedAtUtc,
    string DeliveryReference,
    Money Total,
    int LineCount,
    bool IsVoided,
    bool NoBillExpected,
    string BillNumber,
    bool WaitingForBill,
    string FirstProductName = "",
    Guid? BillUid = null);

/// <summary>Page for the Receive list with its waiting-for-bill summary.</summary>
public sealed record GoodsReceiptListPage(
    System.Collections.Generic.IReadOnlyList<GoodsReceiptRow> Rows,
    int TotalCount,
    int WaitingForBill,
    Money WaitingForBillValue)
{
    /// <summary>
    /// When a page is built with null Rows, Items returns an empty array, so callers can enumerate
    /// it without a null check; Rows itself still returns null.
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<GoodsReceiptRow> Items => Rows ?? Array.Empty<GoodsReceiptRow>();
}
