using System.Diagnostics.CodeAnalysis;
using TalroVia.Core.Monetary;

namespace TalroVia.Domain.Finance;

// The Money & Treasury account — a numbered store-level fund store.
// Generalised from the old CashDrawer: one account
// holds the currency per tender family (one per bank for MobileWallet), with a
// settlement lifecycle (AWAITING) for the delay modes. Pure
// domain — `Money` math and the currency are applied by the service layer.
public sealed record FinancialAccount(
    Guid Uid,
    [property: SuppressMessage("Design", "CA1720:Identifier contains type name", Justification = "Code: numbering convention per KLCSchema_Accounts.Segment1.")]
    int Code,
    string Name,
    AccountKind Kind,
    string AccountNumber,
    string BankName,
    AccountStatus Status)
{
    /// <summary>Settles-into link. Null means "self-settle". Circular links
    /// are rejected at Save; depth uncapped.</summary>
    public Guid? SettlesIntoUid { get; init; }

    /// <summary>Fee percentage in 1/100 %. Local kinds always 0.</summary>
    public int CardFeeHundredths { get; init; } = 0;

    /// <summary>Settlement delay in days. 0 = immediate, positive = business-day delay.</summary>
    public int SettleAfterDays { get; init; } = 1;

    /// <summary>How settlements are triggered.</summary>
    public CardSettleMode SettleMode { get; init; } = CardSettleMode.Automatic;

    /// <summary>System key identifying model-owned auto-maintained accounts (eg "CARDS_FEES"). Empty for user accounts.</summary>
    public string SystemKey { get; init; } = string.Empty;

    public bool IsActive => Status == AccountStatus.Active;
}

// A fund account and its current position (signed balance — negative = overdrawn).
public readonly record struct AccountPosition(FinancialAccount Account, Money Balance);

/// <summary>Card-fee deduction and settle-due-day rules — pure, shared by the sale-save write and the register-close settlement run.</summary>
public static class CardSettlementRules
{
    /// <summary>Fee cap = 20.00%.</summary>
    public const int MaxFeeHundredths = 2000;

    /// <summary>Settlement delay cap = 10 business days.</summary>
    public const int MaxDelayDays = 10;

    /// <summary>Default settlement delay = 1 business day.</summary>
    public const int DefaultDelayDays = 1;

    /// <summary>Fee deducted from a gross card sale: round HALF UP to the cents the till actually moves; nothing when the account has no fee.</summary>
    public static Money FeeOf(Money gross, int feeHundredths)
    {
        // A zero or negative fee, and a zero or negative gross, both yield a zero fee in the
        // gross's own currency, so no fee is ever taken from a refund.
        if (feeHundredths <= 0 || gross.ScaledUnits <= 0)
        {
            return Money.Zero(gross.Currency);
        }
        decimal percent = feeHundredths / 100m;
        // Hundredths become a fraction in two steps: 250 is 2.50%, a factor of 0.025. A gross of
        // 19.99 gives 0.49975, which rounds half up to 0.50.
        return gross.Multiply(percent / 100m, RoundingMode.HalfUp).RoundLineTotal(RoundingMode.HalfUp).Value;
    }

    /// <summary>The day a movement on <paramref name="saleDay"/> credits the parent account: that day plus N business days (Mon–Fri; holidays deferred — v1.1).</summary>
    public static DateOnly DueDay(DateOnly saleDay, int delayDays)
    {
        DateOnly day = saleDay;
        // A negative delay is treated as 0.
        int remaining = Math.Max(0, delayDays);
        while (remaining > 0)
        {
            day = day.AddDays(1);
            // Only weekdays use up the delay, so a Friday or Saturday sale with a delay of 1 is
            // due on Monday.
            if (day.DayOfWeek is not (DayOfWeek.Saturday or DayOfWeek.Sunday))
            {
                remaining--;
            }
        }
        // With a delay of 0 the sale day itself comes back, even when it falls on a weekend.
        return day;
    }
}
