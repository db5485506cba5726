/*
 * Holds paging, filter and sort options as a positional record; every parameter has a default, so
 * callers name only what they set, e.g. new ReturnHistorySearch(Limit: 50).
 */
using System.Collections.Generic;

namespace TalroVia.Application.Sales;

/// <summary>
/// By default: 25 rows from offset 0, descending order, empty Number and Reason, null for other
/// filters. Record equality compares the list parameters by reference, not content.
/// </summary>
public sealed record ReturnHistorySearch(
    int Limit = 25,
    int Offset = 0,
    System.Guid? CustomerUid = null,
    string Number = "",
    System.Guid? UserUid = null,
    string Reason = "",
    ReturnOutcomeKind? Outcome = null,
    System.DateOnly? FromBusinessDay = null,
    System.DateOnly? ToBusinessDay = null,
    bool SortByValue = false,
    bool Descending = true,
    IReadOnlyList<System.Guid>? CustomerUids = null,
    IReadOnlyList<System.Guid>? UserUids = null,
    IReadOnlyList<string>? Reasons = null,
    IReadOnlyList<ReturnOutcomeKind>? Outcomes = null,
    IReadOnlyList<ReturnReceiptKind>? Receipts = null,
    IReadOnlyList<ReturnStatusKind>? Statuses = null,
    bool RowsOnly = false);
