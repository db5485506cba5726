using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;

namespace TalroVia.Application.StaffPay;

/// <summary>What one person is owed, what they are holding and what they still owe on loans.</summary>
/// <param name="Owed">What they are owed and have not been paid.</param>
/// <param name="Advance">What was handed over in hand and not yet earned.</param>
/// <param name="Loan">What is out on loan and still unpaid.</param>
[EditionFeature(Feature.Store)]
public sealed record PayBalances(Money Owed, Money Advance, Money Loan)
{
    /// <summary>What is owed once the held advance is taken off.</summary>
    public Money Pay => Owed - Advance;

    /// <summary>
    /// Every balance carries the given currency, so it can be summed with that currency's pay.
    /// </summary>
    public static PayBalances None(Currency currency)
        => new(Money.Zero(currency), Money.Zero(currency), Money.Zero(currency));
}
