/*
 * Immutable record types describing staff finance expenses: a request to update one, a request to
 * void one, and the stored expense.
 */
using System.Text.Json.Serialization;

namespace TelmeZo.Contracts;

/// <summary>
/// Mirrors the expense's editable fields; Id, Revision and the audit timestamps are absent.
/// </summary>
public sealed record StaffFinanceExpenseUpdateRequest(
    int ExpectedRevision,
    string BusinessId,
    FinanceExpenseCategory Category,
    string Description,
    string Vendor,
    long AmountMinor,
    string Currency,
    FinanceExpenseStatus Status,
    string PaymentMethod,
    string PaymentMethodLabel,
    string PaymentReference,
    string OccurredAt);

/// <summary>
/// Holds only an expected revision and a reason, none of the expense fields.
/// </summary>
public sealed record StaffFinanceExpenseVoidRequest(
    int ExpectedRevision,
    string Reason);

/// <summary>
/// VoidReason and VoidedAt are the only nullable members here.
/// </summary>
public sealed record StaffFinanceExpense(
    string Id,
    string BusinessId,
    FinanceExpenseCategory Category,
    string Description,
    string Vendor,
    long AmountMinor,
    string Currency,
    FinanceExpenseStatus Status,
    string PaymentMethod,
    string PaymentMethodLabel,
    string PaymentReference,
    string OccurredAt,
    string RecordedAt,
    string ActorId,
    int Revision,
    string CreatedAt,
    string UpdatedAt,
    string? VoidReason,
    string? VoidedAt);
