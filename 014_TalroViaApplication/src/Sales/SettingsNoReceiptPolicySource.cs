using TalroVia.Application.Settings;
using TalroVia.Core.Monetary;

namespace TalroVia.Application.Sales;

/// <summary>
/// A fixed policy that does not follow settings edits.
/// </summary>
public sealed class FixedNoReceiptPolicySource(NoReceiptPolicy policy) : INoReceiptPolicySource
{
    public NoReceiptPolicy Current { get; set; } = policy;
}

/// <summary>
/// Reads the policy live from the settings store: the mode, the per-return and per-day
/// limits, the sold check and the lookback. Values are clamped on read. Negative limits
/// become 0, and the lookback stays within 1 to 3650 days.
/// </summary>
public sealed class SettingsNoReceiptPolicySource(
    ISettingsService settings, SettingScopeContext context, Currency currency)
    : INoReceiptPolicySource
{
    private readonly ISettingsService settings = settings ?? throw new ArgumentNullException(nameof(settings));

    /// <summary>
    /// The policy is built again on every read, so settings edits take effect on the next return
    /// without a restart.
    /// </summary>
    public NoReceiptPolicy Current
        => new(
            NoReceiptModes.Parse(settings.Effective(
                SettingsCatalog.ReturnsNoReceiptMode, context).Value),
            Money.FromScaledUnits(Math.Max(0,
                settings.Effective(SettingsCatalog.ReturnsNoReceiptLimitPerReturn, context).Value), currency),
            Money.FromScaledUnits(Math.Max(0,
                settings.Effective(SettingsCatalog.ReturnsNoReceiptLimitPerDay, context).Value), currency),
            settings.Effective(SettingsCatalog.ReturnsNoReceiptSoldCheck, context).Value,
            (int)Math.Clamp(
                settings.Effective(SettingsCatalog.ReturnsNoReceiptLookbackDays, context).Value,
                1, 3650));
}
