using System.Runtime.CompilerServices;
using TalroVia.Core.Localisation;
using TalroVia.Core.Monetary;

namespace TalroVia.Application.Settings;

/// <summary>
/// Reads the shop's currency and the decimal scale to show its money at, from the settings that are
/// the configuration for both.
/// </summary>
/// <remarks>
/// Held apart from <c>CountryPresets</c> in <c>TalroVia.Core.Localisation</c>: the answer needs the
/// shop's settings, and the localisation catalogue cannot name <see cref="SettingsService"/>.
/// </remarks>
public static class ShopMoneyScale
{
    /// <summary>
    /// The shop's currency and minor-unit count as the settings hold them, applying the catalogue's
    /// default where the till has not been set.
    /// </summary>
    public static (string Code, int MinorUnits) CurrencyOf(SettingsService settings)
    {
        // Fails fast here rather than on the first StoredAt call.
        ArgumentNullException.ThrowIfNull(settings);
        // A stored setting that is not text makes AsText throw, and so does this call; only a
        // missing setting falls back to the default.
        var storedCode = settings.StoredAt(Business(SettingsCatalog.BusinessCurrency.Id))?.AsText();
        // Trimmed and upper-cased after the fallback, so a stored " usd " and the default go
        // through the same form, e.g. " usd " becomes "USD".
        var code = (storedCode ?? SettingsCatalog.BusinessCurrency.Default).Trim().ToUpperInvariant();
        // Same rule as the code: absent means default, present but of another kind throws.
        var minorUnits = settings.StoredAt(Business(SettingsCatalog.BusinessCurrencyMinorUnits.Id))?.AsNumber()
            ?? SettingsCatalog.BusinessCurrencyMinorUnits.Default;
        // Narrowed to int without a range check; ScaleFor takes the long again and checks it
        // before use.
        return (code, (int)minorUnits);
    }

    /// <summary>
    /// The decimal scale to show the shop's money at — the saved currency's own.
    /// </summary>
    /// <remarks>
    /// An unrecognised currency, or a minor-unit count that cannot be traded, answers <c>null</c>,
    /// and the caller leaves the scale alone.
    /// </remarks>
    public static MoneyDefaultScale? ScaleOf(
        SettingsService settings,
        Func<string, CurrencyMoneyDefaults?>? lookup = null)
    {
        // Reads the saved pair, so the scale always matches the saved currency and never a pending
        // edit.
        var (code, minorUnits) = CurrencyOf(settings);
        return ScaleFor(code, minorUnits, lookup);
    }

    /// <summary>
    /// <see cref="ScaleOf"/>, but reading a code and unit count the caller has in hand instead of
    /// the settings — which is what a preview is: the values someone is CHOOSING, before anything
    /// has been saved, so reading the saved currency would label one currency's amount with
    /// another's symbol.
    /// </summary>
    public static MoneyDefaultScale? ScaleFor(
        string code,
        long minorUnits,
        Func<string, CurrencyMoneyDefaults?>? lookup = null)
    {
        // The lookup runs only for a tradeable unit count, so the int cast below cannot see a
        // value that failed that check; a null lookup uses the shipped catalogue.
        var defaults = Currency.IsTradeableMinorUnits(minorUnits) ? (lookup ?? CountryPresets.Shipped.MoneyDefaultsFor)(code) : null;
        // Null when the catalogue has no entry for the code, and the caller then keeps its current
        // scale.
        return defaults is null ? null : defaults.At((int)minorUnits);
    }

    // Business-scoped keys carry an empty scope id.

    private static SettingKey Business(string id) => new(id, SettingScope.Business, Guid.Empty);
}
