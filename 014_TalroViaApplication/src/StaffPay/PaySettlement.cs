using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;

namespace TalroVia.Application.StaffPay;

/// <summary>What one person's payment actually does — ONE value, so the screen that shows the
/// figures and the apply that moves them cannot disagree.</summary>
/// <param name="Net">What they earned this period — negative when they owe more than it.</param>
/// <param name="Recovered">What of the owed lump was taken back out of the held advance.</param>
/// <param name="Instalment">What comes off the loans this time.</param>
/// <param name="PaidNow">What is handed over in hand. It pays what is owed first and only THEN
/// becomes a new advance.</param>
/// <param name="PaidTowardOwed">The part of the payment in hand that clears what they are OWED.</param>
/// <param name="BecameAdvance">What is LEFT of the payment in hand after the owed is cleared.</param>
/// <param name="Before">The standing before this applies.</param>
/// <param name="After">What they are owed, hold and still owe on loans once this applies.</param>
[EditionFeature(Feature.Store)]
public sealed record PaySettlement(Money Net, Money Recovered, Money Instalment, Money PaidNow,
    Money PaidTowardOwed, Money BecameAdvance, PayBalances Before, PayBalances After)
{
    /// <summary>How the instalment splits across the owed loans. Empty when there are no loans.</summary>
    public IReadOnlyList<LoanShare> LoanShares { get; init; } = [];

    /// <summary>How far the net pay is below zero — zero when they earned something.</summary>
    public Money Shortfall => Net.IsNegative ? -Net : Money.Zero(Net.Currency);
}
