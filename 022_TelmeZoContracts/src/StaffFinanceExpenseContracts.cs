using System.Collections.Generic;

namespace TelmeZo.Contracts;

/// <summary>Read-only audit entry.</summary>
public sealed record StaffFinanceExpenseHistoryEntry(
    int Revision,
    string Action,
    string ChangedAt,
    string ActorId,
    string? Reason,
    StaffFinanceExpense? Before,
    StaffFinanceExpense? After);

/// <summary>Detail response envelope including inlined history.</summary>
public sealed record StaffFinanceExpenseResponse(
    int SchemaVersion,
    StaffFinanceExpense Expense,
    IReadOnlyList<StaffFinanceExpenseHistoryEntry> History);

/// <summary>Cursor-paginated list envelope.</summary>
public sealed record StaffFinanceExpenseList(
    int SchemaVersion,
    IReadOnlyList<StaffFinanceExpense> Expenses,
    string? NextCursor);

/// <summary>Per-currency rollup.</summary>
public sealed record StaffFinanceExpenseSummary(
    int SchemaVersion,
    string? From,
    string? To,
    string Currency,
    int TotalCount,
    long TotalMinor,
    int PaidCount,
    long PaidMinor,
    int PendingCount,
    long PendingMinor,
    int VoidCount,
    long VoidMinor);
