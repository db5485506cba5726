using TalroVia.Application.Settings;
using TalroVia.Core;
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;

namespace TalroVia.Application.Sales;

/// <summary>
/// The configured trade-in ceiling, in the session currency — the number
/// <see cref="TradeInAdmission"/> refuses against.
/// </summary>
/// <remarks>
/// The ceiling is re-read on every call, so a settings change applies to the very next decision.
/// The comparison is on raw scaled units; the currency rides along only so <see cref="Current"/>
/// can return a <see cref="Money"/>.
/// </remarks>
[EditionFeature(Feature.RetailSales)]
public sealed class TradeInLimit
{
    private readonly Func<long> scaledUnits;
    private readonly Currency currency;

    public TradeInLimit(Func<long> scaledUnits, Currency currency)
    {
        ArgumentNullException.ThrowIfNull(scaledUnits);
        this.scaledUnits = scaledUnits;
        this.currency = currency;
    }

    /// <summary>The limit over a settings service and a scope.</summary>
    public static TradeInLimit Over(ISettingsService settings, SettingScopeContext scope, Currency currency)
    {
        ArgumentNullException.ThrowIfNull(settings);
        var resolved = scope;
        return new TradeInLimit(
            () => settings.Effective(SettingsCatalog.TradeInLimitSetting, resolved).Value,
            currency);
    }

    /// <summary>The configured ceiling, or <see langword="null"/> where it is zero or below.</summary>
    public Money? Current
    {
        get
        {
            var units = scaledUnits();
            // A zero or negative setting yields null, so callers see no limit instead of a zero
            // ceiling.
            return units > 0 ? Money.FromScaledUnits(units, currency) : null;
        }
    }

    /// <summary>
    /// Whether a figure EXCEEDS the configured limit in integer scaled units. Where the limit is
    /// zero or below it is treated as unconfigured, and a figure exceeds nothing.
    /// </summary>
    public bool IsAboveLimit(Money value)
    {
        var limit = scaledUnits();
        // The ceiling is read once, so both tests use the same figure. The comparison is strictly
        // greater than: with a limit of 50000 units, a value of 50000 needs no approval and 50001
        // does.
        return limit > 0 && value.ScaledUnits > limit;
    }
}
