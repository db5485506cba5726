using TalroVia.Core.Monetary;

namespace TalroVia.Application.Sales;

/// <summary>
/// The persisted spellings of <see cref="NoReceiptMode"/> in settings, and their conversion
/// to and from the mode.
/// </summary>
public static class NoReceiptModes
{
    public const string OffToken = "off";
    public const string ExchangeAndCreditToken = "exchange_and_credit";
    public const string MoneyBackToken = "money_back";

    /// <summary>
    /// Any mode other than off or money back is stored as exchange and credit.
    /// </summary>
    public static string TokenOf(NoReceiptMode mode) => mode switch
    {
        NoReceiptMode.Off => OffToken,
        NoReceiptMode.MoneyBack => MoneyBackToken,
        _ => ExchangeAndCreditToken,
    };

    /// <summary>
    /// An unknown or misspelled token reads as off, so a bad setting disables no-receipt returns
    /// instead of allowing them.
    /// </summary>
    public static NoReceiptMode Parse(string token) => token switch
    {
        ExchangeAndCreditToken => NoReceiptMode.ExchangeAndCredit,
        MoneyBackToken => NoReceiptMode.MoneyBack,
        _ => NoReceiptMode.Off,
    };

    public static IReadOnlyList<string> Tokens { get; } = [OffToken, ExchangeAndCreditToken, MoneyBackToken];
}

/// <summary>
/// The no-receipt settings: the mode, the per-return and per-day limits, the sold check and
/// the lookback in days.
/// </summary>
public sealed record NoReceiptPolicy(
    NoReceiptMode Mode,
    Money PerReturnLimit,
    Money PerDayLimit,
    bool SoldCheck,
    int LookbackDays)
{
    /// <summary>
    /// The shipped limits are in scaled units, so their value in whole money depends on the
    /// currency's scale; the per-day limit is five times the per-return limit.
    /// </summary>
    public static NoReceiptPolicy Shipped(Currency currency) => new(
        NoReceiptMode.ExchangeAndCredit,
        Money.FromScaledUnits(50_000_000, currency),
        Money.FromScaledUnits(250_000_000, currency),
        true, 365);

    public bool IsOffered => Mode != NoReceiptMode.Off;

    /// <summary>
    /// Only money-back mode pays out cash; exchange and credit never does.
    /// </summary>
    public bool AllowsCash => Mode == NoReceiptMode.MoneyBack;
}
