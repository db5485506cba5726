using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Localisation;

namespace TalroVia.Application.Settings;

/// <summary>
/// What a re-scaling of the shop's money defaults resolved to.
/// </summary>
public readonly record struct MoneyDefaultsOutcome(
    MoneyDefaultsVerdict Verdict,
    IReadOnlyList<string> Written,
    string? RefusedSetting);

/// <summary>
/// Re-sizes the shop's untouched money defaults when its currency changes.
/// </summary>
public sealed class MoneyDefaultsRescaler
{
    /// <summary>
    /// The rescaler reads stored values through the settings service but never writes them there
    /// directly.
    /// </summary>
    private readonly SettingsService settings;
    /// <summary>
    /// Every write goes through the guarded administration path, so permission, reason and audit
    /// rules still apply to an automatic rescale.
    /// </summary>
    private readonly SettingsAdministration administration;
    private readonly RoleSeeder roles;
    private readonly Func<string, CurrencyMoneyDefaults?> lookup;

    /// <summary>
    /// Creates the rescaler over the shop's settings, the only way the numbers it is to change are changed, and the roles
    /// whose ceilings were derived from them at setup.
    /// </summary>
    public MoneyDefaultsRescaler(
        SettingsService settings,
        SettingsAdministration administration,
        RoleSeeder roles,
        Func<string, CurrencyMoneyDefaults?>? lookup = null)
    {
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(administration);
        ArgumentNullException.ThrowIfNull(roles);
        this.settings = settings;
        this.administration = administration;
        this.roles = roles;
        // With no lookup given, the shipped country presets decide which currencies have a
        // published scale.
        this.lookup = lookup ?? CountryPresets.Shipped.MoneyDefaultsFor;
    }

    /// <summary>The currency the shop currently trades in, and its declared minor-unit count.</summary>
    public (string Code, int MinorUnits) Current() => ShopMoneyScale.CurrencyOf(settings);

    /// <summary>True when a numeric scale is published for <paramref name="currencyCode"/>.</summary>
    public bool IsSized(string currencyCode) => lookup(currencyCode) is not null;

    /// <summary>
    /// Re-sizes every untouched default from <paramref name="from"/> to <paramref name="to"/>.
    /// <para>
    /// <b>Only an untouched default</b> is converted: a session-variance tolerance of R2.00 that the shop had kept at R2.00
    /// across a currency change was kept <i>deliberately</i>, and changing it while it passes as a default would be the
    /// application deciding for a shop that did not decide. So each default is replaced only when what is stored is still
    /// exactly what the catalogue ships for the currency being left.
    /// </para>
    /// </summary>
    public async Task<MoneyDefaultsOutcome> RescaleAsync(
        UserActor actor,
        (string Code, int MinorUnits) from,
        (string Code, int MinorUnits) to,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(actor);

        var written = new List<string>();

        // A destination currency with no published scale leaves the defaults nothing to become.
        var toScale = ShopMoneyScale.ScaleFor(to.Code, to.MinorUnits, lookup);
        // Refused before anything is written, so an unsized destination leaves every setting and
        // role ceiling as it was.
        if (toScale is not { } towards)
        {
            return new MoneyDefaultsOutcome(MoneyDefaultsVerdict.CurrencyUnsized, written, RefusedSetting: null);
        }

        // The scale and the currency's preset lists are looked up separately, and both are needed:
        // the amounts use the scale, the lists use the preset.
        if (lookup(to.Code) is not { } toMoney)
        {
            return new MoneyDefaultsOutcome(MoneyDefaultsVerdict.CurrencyUnsized, written, RefusedSetting: null);
        }

        // A source currency with no published scale, or no change of currency at all, leaves nothing to convert.
        var fromScale = ShopMoneyScale.ScaleFor(from.Code, from.MinorUnits, lookup);
        // The same code with the same minor units is no change, so it reports Applied with nothing
        // written; a change only in minor units still converts.
        if (fromScale is not { } leaving || lookup(from.Code) is not { } fromMoney || (string.Equals(from.Code, to.Code, StringComparison.OrdinalIgnoreCase) && from.MinorUnits == to.MinorUnits))
        {
            return new MoneyDefaultsOutcome(MoneyDefaultsVerdict.Applied, written, RefusedSetting: null);
        }

        foreach (var setting in ScaledAmounts)
        {
            var shipped = setting.Default;
            // A row never stored counts as holding the scaled default, so a fresh shop's defaults are
            // treated as untouched.
            var stored = settings.StoredAt(Business(setting.Id))?.AsNumber() ?? leaving.Apply(shipped);

            // For example, a default of 200 scaled by the leaving currency gives the stored figure
            // an untouched shop holds; any other stored number was chosen by the shop and is left
            // alone.
            if (stored != leaving.Apply(shipped))
            {
                continue;
            }

            // The new value is the shipped default scaled for the new currency, not the old stored
            // number converted, so rounding never drifts across repeated changes.
            if (await ChangeAsync(actor, setting.Id, SettingValue.FromNumber(towards.Apply(shipped)), written, cancellationToken).ConfigureAwait(false) is { } refusal)
            {
                // The first refusal stops the run; the settings already written stay written and
                // are reported in the outcome.
                return refusal;
            }
        }

        foreach (var (setting, catalogued) in Lists)
        {
            var stored = settings.StoredAt(Business(setting.Id))?.AsText() ?? setting.Default;
            // A stored list that cannot be read counts as edited and is skipped, not overwritten.
            var values = CurrencyMoneyDefaults.ReadList(stored);

            // A list counts as untouched only when it matches the leaving currency's preset
            // element for element, in the same order.
            if (values is null || CurrencyMoneyDefaults.ReadList(catalogued(fromMoney)) is not { } untouched || !values.SequenceEqual(untouched))
            {
                continue;
            }

            if (await ChangeAsync(actor, setting.Id, SettingValue.FromText(catalogued(toMoney)), written, cancellationToken).ConfigureAwait(false) is { } refusal)
            {
                return refusal;
            }
        }

        // The role ceilings derived from the defaults at setup are rescaled by the role catalogue itself.
        written.AddRange(await roles.RescaleMoneyCeilingsAsync(leaving, towards, actor.UserUid, cancellationToken).ConfigureAwait(false));

        return new MoneyDefaultsOutcome(MoneyDefaultsVerdict.Applied, written, RefusedSetting: null);
    }

    private async Task<MoneyDefaultsOutcome?> ChangeAsync(UserActor actor, string id, SettingValue value, List<string> written, CancellationToken cancellationToken)
    {
        // The consequence was accepted with the country change that asked for the rescale, so the
        // write goes through the same door, and is audited the same way, as a person's change.
        var outcome = await administration.ChangeAsync(actor, new SettingChange(id, SettingScope.Business, Guid.Empty, value, ConsequenceAccepted: true), cancellationToken).ConfigureAwait(false);

        if (outcome.Verdict != GuardVerdict.Executed)
        {
            // A guard refusal names no setting, because the refusal is about the actor, not the
            // value.
            return new MoneyDefaultsOutcome(MoneyDefaultsVerdict.NotPermitted, written, RefusedSetting: null);
        }

        switch (outcome.Result.Verdict)
        {
            case SettingChangeVerdict.Applied: written.Add(id); return null;
            // NoChange is not added to the written list, so the outcome lists only rows that
            // actually changed.
            case SettingChangeVerdict.NoChange: return null;
            default: return new MoneyDefaultsOutcome(MoneyDefaultsVerdict.SettingRefused, written, id);
        }
    }

    private static SettingKey Business(string id) => new(id, SettingScope.Business, Guid.Empty);

    /// <summary>The integer defaults a scale is applied to, and whose exact stored number it is asked.</summary>
    public static IReadOnlyList<SettingDefinition<long>> ScaledAmounts { get; } =
    [
        SettingsCatalog.SessionVarianceToleranceScaledUnits,
        SettingsCatalog.DocumentRoundOffMaximumScaledUnits,
        SettingsCatalog.ChangeRoundingMaximumScaledUnits,
    ];

    /// <summary>The catalogued lists, their setting against which preset of the currency reproduces them.</summary>
    public static IReadOnlyList<(SettingDefinition<string> Setting, Func<CurrencyMoneyDefaults, string> Catalogued)> Lists { get; } =
    [
        (SettingsCatalog.QuickTenderSteps, static money => money.QuickTenderStepsText),
        (SettingsCatalog.DrawerCountNotes, static money => money.NotesText),
        (SettingsCatalog.DrawerCountCoins, static money => money.CoinsText),
    ];
}
