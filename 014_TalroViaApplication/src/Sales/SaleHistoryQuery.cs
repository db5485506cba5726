/*
 * Defines immutable data shapes for sale history: a payment row, a full sale document made of a
 * summary, item lines and payments, and the criteria for searching sales.
 */
using TalroVia.Core.Monetary;

namespace TalroVia.Application.Sales;

/// <summary>
/// Each payment row holds Money values for the amount, what was tendered, the change and a separate
/// change round-off.
/// </summary>
public sealed record SaleHistoryPayment(
    int LineNo,
    Guid MethodUid,
    string MethodName,
    Money Amount,
    Money Tendered,
    Money Change,
    Money ChangeRoundOff);

/// <summary>
/// HasTradeIn defaults to false when a caller omits it.
/// </summary>
public sealed record SaleHistoryDocument(
    SaleSummary Summary,
    IReadOnlyList<SaleHistoryLine> Lines,
    IReadOnlyList<SaleHistoryPayment> Payments,
    bool HasTradeIn = false);

/// <summary>
/// As a readonly record struct it compares by value; unset filters default to empty strings or
/// null, with Limit 50, Offset 0, SortBy Date and Descending true.
/// </summary>
public readonly record struct SaleSearch(
    string BusinessNumber = "",
    Guid? CustomerUid = null,
    DateOnly? FromBusinessDay = null,
    DateOnly? ToBusinessDay = null,
    long? MinimumTotalScaledUnits = null,
    long? MaximumTotalScaledUnits = null,
    Guid? ProductUid = null,
    Guid? UserUid = null,
    int Limit = 50,
    string Text = "",
    SaleTextFields TextFields = SaleTextFields.None,
    int Offset = 0,
    SaleSortColumn SortBy = SaleSortColumn.Date,
    bool Descending = true,
    Guid? LocationUid = null,
    IReadOnlyList<Guid>? CustomerUids = null,
    IReadOnlyList<Guid>? ProductUids = null,
    IReadOnlyList<Guid>? UserUids = null);
