using TalroVia.Core.Monetary;

namespace TalroVia.Application.Finance;

/// <summary>
/// Whether a money movement that would carry an account below zero may proceed, decided the same
/// way everywhere.
/// </summary>
/// <remarks>
/// Every quantity is in the <b>one currency the caller already keeps its balance in</b>. The guard
/// has no <see cref="TalroVia.Core.Monetary.Currency"/> of its own: the caller carries the
/// currency.
/// </remarks>
public static class BelowZeroGuard
{
    /// <summary>
    /// Decides one movement against a balance. Nothing is stored and nothing moves here — the
    /// caller reads the balance, asks once, and books the movement.
    /// </summary>
    public static BelowZeroDecision Decide(
        Money balance,
        Money amount,
        bool consent,
        BelowZeroPolicy policy)
    {
        // After is computed before the decision so every verdict carries it. For example, a
        // balance of 50 and an amount of 80 give an after of -30.
        var after = balance - amount;

        // a zero amount or a covered balance passes whatever the policy is
        if (amount.ScaledUnits <= 0L || balance.ScaledUnits >= amount.ScaledUnits)
        {
            // A covered balance includes landing exactly on zero. For example, 80 against 80
            // proceeds with an after of 0.
            return new BelowZeroDecision(BelowZeroVerdict.Proceed, balance, after);
        }

        // a corrupt cached value must never guess towards the overdrawn answer
        var verdict = policy switch
        {
            BelowZeroPolicy.Allow => BelowZeroVerdict.ProceedOverdrawn,
            BelowZeroPolicy.Refuse => BelowZeroVerdict.Refuse,
            BelowZeroPolicy.Ask => consent ? BelowZeroVerdict.ProceedOverdrawn : BelowZeroVerdict.ConfirmationRequired,
            _ => BelowZeroVerdict.Refuse,
        };

        // Before and after are returned for refusals too, so a caller can show how far below zero
        // the movement would have gone.
        return new BelowZeroDecision(verdict, balance, after);
    }

    /// <inheritdoc cref="Decide(Money, Money, bool, BelowZeroPolicy)"/>
    /// <remarks>The scaled-unit form, for callers that hold their balances as plain scaled units.</remarks>
    public static BelowZeroDecision Decide(
        long balanceScaled,
        long amountScaled,
        TalroVia.Core.Monetary.Currency currency,
        bool consent,
        BelowZeroPolicy policy) =>
        Decide(Money.FromScaledUnits(balanceScaled, currency), Money.FromScaledUnits(amountScaled, currency), consent, policy);

    /// <summary>
    /// These strings are the persisted form of the setting. Changing one means saved values no
    /// longer match and are read back as Ask.
    /// </summary>
    private const string AskToken = "ask";
    private const string AllowToken = "allow";
    private const string RefuseToken = "refuse";

    /// <summary>
    /// Reads the token the setting is stored under. Anything unreadable becomes <see cref="BelowZeroPolicy.Ask"/>.
    /// </summary>
    public static BelowZeroPolicy Parse(string? token) => token switch
    {
        AllowToken => BelowZeroPolicy.Allow,
        RefuseToken => BelowZeroPolicy.Refuse,
        _ => BelowZeroPolicy.Ask,
    };

    /// <summary>The lower-case token a policy is stored as.</summary>
    public static string TokenOf(BelowZeroPolicy policy) => policy switch
    {
        BelowZeroPolicy.Ask => AskToken,
        BelowZeroPolicy.Allow => AllowToken,
        BelowZeroPolicy.Refuse => RefuseToken,
        _ => throw new ArgumentOutOfRangeException(nameof(policy), policy, "That policy has no stored token, so it cannot be saved."),
    };

    /// <summary>Every policy, in the order the setting is offered.</summary>
    public static IReadOnlyList<BelowZeroPolicy> All { get; } = [BelowZeroPolicy.Ask, BelowZeroPolicy.Allow, BelowZeroPolicy.Refuse];
}
