/*
 * Holds one immutable expense entry: who was paid, how much, when it occurred and on which
 * business day. It adds init-only links to an account and a category, a note and author name, and
 * voiding details.
 */
using TalroVia.Core.Monetary;

namespace TalroVia.Domain.Finance;

public sealed record ExpenseRecord(
    Guid Uid,
    string DocumentNumber,
    string CategoryName,
    string AccountName,
    string Payee,
    Money Amount,
    DateTimeOffset OccurredAtUtc,
    DateOnly BusinessDay)
{
    public Guid AccountUid { get; init; }
    public Guid CategoryUid { get; init; }
    public string Note { get; init; } = string.Empty;
    public string ByName { get; init; } = string.Empty;
    public bool IsVoided { get; init; }
    public DateTimeOffset? VoidedAtUtc { get; init; }
    public string VoidReason { get; init; } = string.Empty;
    public string VoidedByName { get; init; } = string.Empty;
}
