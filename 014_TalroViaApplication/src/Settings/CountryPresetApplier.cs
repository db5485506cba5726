#pragma warning disable CA1853
using TalroVia.Application.Onboarding;
using TalroVia.Application.Payments;
using TalroVia.Application.Security;
using TalroVia.Core.Formatting;
using TalroVia.Core.Localisation;
using TalroVia.Core.Monetary;
using TalroVia.Core.Time;

namespace TalroVia.Application.Settings;

/// <summary>
/// Applies a country preset: validates it, writes each stored setting through the settings
/// administration, and changes the business currency through the guarded onboarding
/// foundation operation.
/// </summary>
/// <remarks>
/// Writes are sequential, never a transaction: the first refused step stops the run and the
/// outcome names what was already written and what was left unchanged.
/// </remarks>
public sealed class CountryPresetApplier
{
    private readonly SettingsAdministration administration;
    private readonly ApplyFoundationSettingOperation foundation;
    private readonly MoneyDefaultsRescaler moneyDefaults;

    /// <summary>
    /// Initialises a new instance of the <see cref="CountryPresetApplier"/> class.
    /// </summary>
    /// <param name="administration">The settings administration every ordinary setting goes through; required.</param>
    /// <param name="foundation">The guarded, audited operation that owns the business currency; required.</param>
    /// <param name="moneyDefaults">The rescaler behind the money defaults; required.</param>
    public CountryPresetApplier(
        SettingsAdministration administration,
        ApplyFoundationSettingOperation foundation,
        MoneyDefaultsRescaler moneyDefaults)
    {
        ArgumentNullException.ThrowIfNull(administration, nameof(administration));
        ArgumentNullException.ThrowIfNull(foundation, nameof(foundation));
        ArgumentNullException.ThrowIfNull(moneyDefaults, nameof(moneyDefaults));
        this.administration = administration;
        this.foundation = foundation;
        this.moneyDefaults = moneyDefaults;
    }

    /// <summary>
    /// Applies a country preset on first run: the currency and every terminology setting,
    /// the origin stamp among them.
    /// </summary>
    /// <param name="actor">The user attempting the change.</param>
    /// <param name="preset">The preset to apply; validate it first.</param>
    /// <param name="cancellationToken">The cancellation token for the operation.</param>
    /// <returns>
    /// A task producing the outcome; on any verdict other than
    /// <see cref="CountryPresetVerdict.Applied"/> nothing moves that is not already named in
    /// <see cref="CountryPresetOutcome.Written"/>.
    /// </returns>
    /// <exception cref="ArgumentNullException">
    /// When <paramref name="actor"/> or <paramref name="preset"/> is <see langword="null"/>.
    /// </exception>
    public Task<CountryPresetOutcome> ApplyAsync(
        UserActor actor,
        CountryPreset preset,
        CancellationToken cancellationToken = default) =>
        ApplyAsync(actor, preset, CountryPresetScope.FirstRun, cancellationToken);

    /// <summary>
    /// Applies a country preset in the named scope, stamping the country setting every time the
    /// preset is applied.
    /// </summary>
    /// <param name="actor">The user attempting the change.</param>
    /// <param name="preset">The preset to apply; validate it first.</param>
    /// <param name="scope">Which part of the preset to move, and where the currency change refuses.</param>
    /// <param name="cancellationToken">The cancellation token for the operation.</param>
    /// <returns>
    /// A task producing the outcome; on any verdict other than
    /// <see cref="CountryPresetVerdict.Applied"/> nothing moves that is not already named in
    /// <see cref="CountryPresetOutcome.Written"/>.
    /// </returns>
    /// <exception cref="ArgumentNullException">
    /// When <paramref name="actor"/> or <paramref name="preset"/> is <see langword="null"/>.
    /// </exception>
    public async Task<CountryPresetOutcome> ApplyAsync(
        UserActor actor,
        CountryPreset preset,
        CountryPresetScope scope,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(actor, nameof(actor));
        ArgumentNullException.ThrowIfNull(preset, nameof(preset));

        // Every check up to the first write only reads the preset, so a preset refused here leaves
        // the store exactly as it was and the outcome names nothing written or unchanged.
        if (!BusinessCurrency.CanConstruct(preset.CurrencyCode, preset.MinorUnits))
        {
            return Stop(CountryPresetVerdict.CurrencyUnsupported, Array.Empty<string>(), Array.Empty<string>(), null);
        }

        // The money defaults are rescaled into the new currency later, so a currency the rescaler
        // holds no sizes for is refused now rather than halfway through the writes.
        if (preset.MoneyDefaults is null || !moneyDefaults.IsSized(preset.CurrencyCode))
        {
            return Stop(CountryPresetVerdict.CurrencyUnsupported, Array.Empty<string>(), Array.Empty<string>(), null);
        }

        // The time zone id is written as plain text further down; resolving it first keeps an id
        // the clock cannot read from ever being stored.
        if (!BusinessTimeZone.TryResolve(preset.PrimaryTimeZone, out _))
        {
            return Stop(CountryPresetVerdict.TimeZoneUnresolvable, Array.Empty<string>(), Array.Empty<string>(), null);
        }

        var unstorable = Unstorable(preset);
        if (unstorable is not null)
        {
            return Stop(CountryPresetVerdict.SettingRefused, Array.Empty<string>(), Array.Empty<string>(), unstorable);
        }

        var written = new List<string>();
        var unchanged = new List<string>();
        // Captured before the currency moves, because the rescaler needs the old pair and the
        // later symbol and drawer settings compare against it.
        var previousCurrency = moneyDefaults.Current();

        // The currency comes first, before any ordinary setting is written.
        var currencyMoves = scope != CountryPresetScope.SettingsKeepingCurrency;
        // With the currency kept, the foundation operation is never called, so a business with
        // history can still take the formats of a preset.
        if (currencyMoves)
        {
            var currencyRefused = await CurrencyAsync(
                actor, preset, previousCurrency, scope, written, unchanged, cancellationToken).ConfigureAwait(false);
            if (currencyRefused is not null)
            {
                return currencyRefused.Value;
            }
        }

        // Only first run writes the financial year start; it goes through the foundation operation
        // with afterOnboarding false, like the currency on first run.
        if (scope == CountryPresetScope.FirstRun)
        {
            var yearRefused = await FoundationAsync(
                actor, SettingsCatalog.FinancialYearStartMonth.Id,
                SettingValue.FromNumber(preset.FinancialYearStartMonth),
                afterOnboarding: false, written, unchanged, cancellationToken).ConfigureAwait(false);
            if (yearRefused is not null)
            {
                return yearRefused.Value;
            }
        }

        var values = new List<(string Id, SettingValue Value)>(5)
        {
            (SettingsCatalog.BusinessTimeZoneId.Id, SettingValue.FromText(preset.PrimaryTimeZone)),
            (SettingsCatalog.DateFormat.Id, SettingValue.FromText(preset.DatePattern)),
            (SettingsCatalog.TwelveHourClock.Id, SettingValue.FromFlag(preset.TwelveHourClock)),
            (SettingsCatalog.FirstDayOfWeek.Id, SettingValue.FromNumber((int)preset.FirstDayOfWeek)),
            (SettingsCatalog.DigitGrouping.Id, SettingValue.FromText(preset.Grouping.ToString())),
        };
        // Skipped when the currency stays and differs from the preset's, so decimals, symbol and
        // presentation never describe a currency the business does not hold; for example a held
        // pair of two minor units and a preset of zero keeps the stored display decimals.
        if (currencyMoves || SameCurrency(previousCurrency, preset))
        {
            values.AddRange(new[]
            {
                (SettingsCatalog.DisplayDecimals.Id, SettingValue.FromNumber(preset.MinorUnits)),
                (SettingsCatalog.CurrencyPresentation.Id, SettingValue.FromText(PresentationFor(preset).ToString())),
                (SettingsCatalog.CurrencySymbol.Id, SettingValue.FromText(preset.CurrencySymbol)),
                (SettingsCatalog.CurrencySymbolBefore.Id, SettingValue.FromFlag(preset.SymbolBefore)),
                (SettingsCatalog.CurrencySymbolSpace.Id, SettingValue.FromFlag(SymbolSpaceFor(preset))),
            });
        }

        // Separators do not depend on the currency and are written in every scope.
        values.AddRange(new[]
        {
            (SettingsCatalog.DecimalSeparator.Id, SettingValue.FromText(preset.DecimalSeparator)),
            (SettingsCatalog.GroupSeparator.Id, SettingValue.FromText(preset.GroupSeparator)),
        });

        // The cash rounding step and drawer notes and coins are sized for the preset's currency,
        // so they follow the same rule as the symbol settings.
        if (currencyMoves || SameCurrency(previousCurrency, preset))
        {
            values.AddRange(new[]
            {
                (SettingsCatalog.ChangeRoundingStep.Id, SettingValue.FromText(CashRoundingTokenFor(preset))),
                (SettingsCatalog.DrawerCountNotes.Id, SettingValue.FromText(preset.MoneyDefaults.NotesText)),
                (SettingsCatalog.DrawerCountCoins.Id, SettingValue.FromText(preset.MoneyDefaults.CoinsText)),
            });
        }

        // The country code and preset version go last, so they are stored only once every earlier
        // setting was written or already equal.
        values.AddRange(new[]
        {
            (SettingsCatalog.BusinessCountry.Id, SettingValue.FromText(preset.Code)),
            (SettingsCatalog.BusinessCountryPresetVersion.Id, SettingValue.FromNumber(preset.Version)),
        });

        foreach (var (id, value) in values)
        {
            // Each value is written with its own call; a refusal stops the loop with the earlier
            // writes left in place and listed in the outcome.
            var guarded = await administration.ChangeAsync(
                actor,
                new SettingChange(id, SettingScope.Business, Guid.Empty, value, true),
                cancellationToken).ConfigureAwait(false);

            // A guard that did not execute means the actor may not change settings, so no setting
            // id is named as refused.
            if (guarded.Verdict != GuardVerdict.Executed)
            {
                return Stop(CountryPresetVerdict.NotPermitted, written, unchanged, null);
            }

            switch (guarded.Result.Verdict)
            {
                case SettingChangeVerdict.Applied:
                    written.Add(id);
                    break;
                case SettingChangeVerdict.NoChange:
                    unchanged.Add(id);
                    break;
                // Any verdict other than Applied or NoChange stops the run and names this id as
                // the one refused.
                default:
                    return Stop(CountryPresetVerdict.SettingRefused, written, unchanged, id);
            }
        }

        return new CountryPresetOutcome(CountryPresetVerdict.Applied, written, unchanged, null);
    }

    private async Task<CountryPresetOutcome?> CurrencyAsync(
        UserActor actor,
        CountryPreset preset,
        (string Code, int MinorUnits) previousCurrency,
        CountryPresetScope scope,
        List<string> written,
        List<string> unchanged,
        CancellationToken cancellationToken)
    {
        // Any scope after first run asks the foundation operation for the post-onboarding path,
        // where it may refuse with OnboardingComplete, HistoryExists or NotCoordinator.
        var afterOnboarding = scope != CountryPresetScope.FirstRun;
        var currencyOutcome = await FoundationAsync(
            actor, SettingsCatalog.BusinessCurrency.Id, SettingValue.FromText(preset.CurrencyCode),
            afterOnboarding, written, unchanged, cancellationToken).ConfigureAwait(false);
        if (currencyOutcome is not null)
        {
            return currencyOutcome;
        }

        // The minor units are written only after the code succeeded, so a refused code never
        // leaves a new unit count on the old currency.
        var minorUnitsOutcome = await FoundationAsync(
            actor, SettingsCatalog.BusinessCurrencyMinorUnits.Id,
            SettingValue.FromNumber(preset.MinorUnits),
            afterOnboarding, written, unchanged, cancellationToken).ConfigureAwait(false);
        if (minorUnitsOutcome is not null)
        {
            return minorUnitsOutcome;
        }

        var rescaled = await moneyDefaults.RescaleAsync(
            actor,
            previousCurrency,
            (preset.CurrencyCode, preset.MinorUnits),
            cancellationToken).ConfigureAwait(false);
        // Whatever the rescaler wrote counts as written even when its verdict is a refusal, so the
        // outcome still names it.
        written.AddRange(rescaled.Written);
        return rescaled.Verdict switch
        {
            MoneyDefaultsVerdict.Applied => null,
            MoneyDefaultsVerdict.NotPermitted => Stop(CountryPresetVerdict.NotPermitted, written, unchanged, null),
            MoneyDefaultsVerdict.CurrencyUnsized => Stop(
                CountryPresetVerdict.CurrencyUnsupported, written, unchanged, null),
            _ => Stop(CountryPresetVerdict.SettingRefused, written, unchanged, rescaled.RefusedSetting),
        };
    }

    private static bool SameCurrency((string Code, int MinorUnits) held, CountryPreset preset) =>
        string.Equals(held.Code, preset.CurrencyCode, StringComparison.OrdinalIgnoreCase)
        && held.MinorUnits == preset.MinorUnits;

    private static CurrencyPresentation PresentationFor(CountryPreset preset)
    {
        // Only the shipped currency keeps the shipped presentation; any other currency starts
        // in the national form.
        var shipped = FormatProfile.Default.Currency.Code == preset.CurrencyCode
            ? FormatProfile.Default.Presentation
            : CurrencyPresentation.PrefixLocal;
        return shipped;
    }

    /// <summary>
    /// Whether the symbol should be set off from the amount's digits by a space.
    /// </summary>
    private static bool SymbolSpaceFor(CountryPreset preset)
    {
        // An explicit space in the preset always wins, and an empty symbol has no character to
        // judge.
        if (preset.SymbolSpace || preset.CurrencySymbol.Length == 0)
        {
            return preset.SymbolSpace;
        }

        // A letter next to the digits reads with a space; a mark stays flush.
        var adjacent = preset.SymbolBefore ? preset.CurrencySymbol[^1] : preset.CurrencySymbol[0];
        return char.IsLetter(adjacent);
    }

    private static string CashRoundingTokenFor(CountryPreset preset)
    {
        if (preset.CashRounding is not { } increment)
        {
            return "none";
        }

        // Unstorable has already refused any increment without a matching step, so StepOf is not
        // null when this runs.
        return ChangeRoundingSettings.TokenFor(StepOf(increment)!.Value);
    }

    private static RoundOffStep? StepOf(decimal increment)
    {
        foreach (RoundOffStep candidate in Enum.GetValues(typeof(RoundOffStep)))
        {
            // None and Custom have no fixed size to match an increment against.
            if (candidate is RoundOffStep.None or RoundOffStep.Custom)
            {
                continue;
            }

            if (RoundOffSteps.Size(candidate) == increment)
            {
                return candidate;
            }
        }

        return null;
    }

    /// <summary>
    /// Names the first preset value that would not round-trip through the setting store, in the
    /// id the settings services report, or null with every value writable.
    /// </summary>
    /// <remarks>
    /// Decided before the first write, so a refusal here leaves every setting untouched.
    /// </remarks>
    private static string? Unstorable(CountryPreset preset)
    {
        if (!FormatProfileResolver.IsCurrencySymbol(preset.CurrencySymbol))
        {
            return SettingsCatalog.CurrencySymbol.Id;
        }

        if (!FormatProfileResolver.IsSeparator(preset.DecimalSeparator, FormatProfile.DecimalSeparators))
        {
            return SettingsCatalog.DecimalSeparator.Id;
        }

        // A group separator equal to the decimal separator would make amounts unreadable, so it is
        // refused even when each glyph is allowed alone.
        if (!FormatProfileResolver.IsSeparator(preset.GroupSeparator, FormatProfile.GroupSeparators)
            || preset.GroupSeparator == preset.DecimalSeparator)
        {
            return SettingsCatalog.GroupSeparator.Id;
        }

        // A rounding step must exist for the increment and fit the preset's currency, built from
        // its code and minor units.
        return preset.CashRounding is { } increment
            && (StepOf(increment) is not { } step
                || !RoundOffSteps.FitsCurrency(step, Currency.Create(preset.CurrencyCode, preset.MinorUnits)))
            ? SettingsCatalog.ChangeRoundingStep.Id
            : null;
    }

    private static CountryPresetOutcome Stop(
        CountryPresetVerdict verdict,
        IReadOnlyList<string> written,
        IReadOnlyList<string> unchanged,
        string? refused) =>
        new(verdict, written, unchanged, refused);

    private async Task<CountryPresetOutcome?> FoundationAsync(
        UserActor actor,
        string id,
        SettingValue value,
        bool afterOnboarding,
        List<string> written,
        List<string> unchanged,
        CancellationToken cancellationToken) =>
        Judge(
            await foundation.InvokeAsync(
                actor, new FoundationSettingChange(id, value, afterOnboarding), cancellationToken)
                .ConfigureAwait(false),
            id, written, unchanged);

    private static CountryPresetOutcome? Judge(
        GuardedOutcome<FoundationSettingOutcome> applied,
        string id,
        List<string> written,
        List<string> unchanged)
    {
        if (applied.Verdict != GuardVerdict.Executed)
        {
            return Stop(CountryPresetVerdict.NotPermitted, written, unchanged, null);
        }

        return applied.Result.Verdict switch
        {
            FoundationSettingVerdict.Applied => Record(null),
            FoundationSettingVerdict.NoChange => Record(true),
            FoundationSettingVerdict.CurrencyUnsupported => Stop(
                CountryPresetVerdict.CurrencyUnsupported, written, unchanged, id),
            FoundationSettingVerdict.OnboardingComplete => Stop(
                CountryPresetVerdict.OnboardingComplete, written, unchanged, id),
            FoundationSettingVerdict.HistoryExists => Stop(
                CountryPresetVerdict.HistoryExists, written, unchanged, id),
            FoundationSettingVerdict.NotCoordinator => Stop(
                CountryPresetVerdict.NotCoordinator, written, unchanged, id),
            _ => Stop(CountryPresetVerdict.SettingRefused, written, unchanged, id),
        };

        // A null argument records the id as written and any value as unchanged; returning null
        // lets the caller carry on.
        CountryPresetOutcome? Record(bool? noChange)
        {
            if (noChange is null)
            {
                written.Add(id);
            }
            else
            {
                unchanged.Add(id);
            }

            return null;
        }
    }
}
