/*
 * Declares the inputs for listing expenses, recording a new expense and voiding one; the two write
 * records can carry an optional function that builds an audit event from the operation's outcome.
 */
using TalroVia.Core.Auditing;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Finance;
using TalroVia.Domain.Payments;

namespace TalroVia.Application.Finance;

/// <summary>Filter for expense queries.</summary>
public readonly record struct ExpenseQuery(DateOnly From, DateOnly To, int Limit)
{
    public string? Term { get; init; }

    /// <summary>
    /// Fixes the limit at 100 and leaves Term null.
    /// </summary>
    public static ExpenseQuery Between(DateOnly from, DateOnly to) => new(from, to, Limit: 100);
}

public sealed record NewExpense(
    Guid CategoryUid,
    Guid AccountUid,
    Money Amount,
    string Payee = "",
    string Reference = "",
    string Note = "",
    Guid? ApprovedBy = null,
    Guid? RequestUid = null)
{
    /// <summary>
    /// Null when not set; otherwise maps an ExpenseOutcome to an AuditEvent.
    /// </summary>
    public Func<ExpenseOutcome, AuditEvent>? AuditWithin { get; init; }

    /// <summary>
    /// False unless set in an initializer.
    /// </summary>
    public bool AllowOverdraft { get; init; }
}

public sealed record VoidExpenseWrite(Guid ExpenseUid, string Reason, Guid ActorUid)
{
    public Func<ExpenseVoidOutcome, AuditEvent>? AuditWithin { get; init; }
}
