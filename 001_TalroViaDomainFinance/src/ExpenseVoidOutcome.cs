using TalroVia.Core.Monetary;

namespace TalroVia.Domain.Finance;

/// <summary>The outcome of voiding an expense.</summary>
/// <param name="Verdict">What happened.</param>
/// <param name="VoidUid">The <i>void</i>'s identity — <see cref="Guid.Empty"/> unless voided.</param>
/// <param name="ExpenseNumber">The EXPENSE's printed reference — empty unless voided.</param>
/// <param name="AccountName">The display name of the expense account — empty unless voided. The UI must not
/// look this up itself: an account is never retired and the chart is ported, so the mapping
/// would survive — but the rule that books against a name belongs to the core.</param>
/// <param name="Amount">What the void booked — the expense's taxed total.</param>
public readonly record struct ExpenseVoidOutcome(
    ExpenseVoidVerdict Verdict,
    Guid VoidUid,
    string ExpenseNumber,
    string AccountName,
    Money Amount)
{
    /// <summary>A refusal — a verdict only, with no amount to report.</summary>
    public static ExpenseVoidOutcome Refused(ExpenseVoidVerdict verdict, Currency currency) =>
        new(verdict, Guid.Empty, string.Empty, string.Empty, Money.Zero(currency));

    /// <summary>True when the expense was voided. A replay is a <i>refusal</i>: the UI reacts to a
    /// repeated void differently from a first one (a reprint is not offered when nothing printed).</summary>
    public bool Applied => Verdict == ExpenseVoidVerdict.Voided;
}
