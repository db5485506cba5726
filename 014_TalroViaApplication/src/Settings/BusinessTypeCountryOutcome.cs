using TalroVia.Application.Security;
using TalroVia.Core.Localisation;

namespace TalroVia.Application.Settings;

/// <summary>What choosing a business country would do to trading, before anything is applied.</summary>
/// <param name="Preset">The country that would be chosen.</param>
/// <param name="CurrentCountry">
/// The business country on record, or the stored default when nothing is chosen yet.
/// </param>
/// <param name="CurrentCurrency">The working currency on record and its minor-unit scale.</param>
/// <param name="HasTraded">
/// Whether a finalised document exists - the test that decides whether the currency may still move.
/// </param>
/// <remarks>
/// Once anything has traded the currency stays and only the choice of country is recorded.
/// </remarks>
public sealed record BusinessCountryPlan(
    CountryPreset Preset,
    string CurrentCountry,
    (string Code, int MinorUnits) CurrentCurrency,
    bool HasTraded)
{
    /// <summary>True when the preset's currency is not the one in use.</summary>
    public bool CurrencyDiffers =>
        !string.Equals(CurrentCurrency.Code, Preset.CurrencyCode, StringComparison.OrdinalIgnoreCase)
        || CurrentCurrency.MinorUnits != Preset.MinorUnits;

    /// <summary>True when the preset's currency would be adopted.</summary>
    public bool CurrencyChanges => CurrencyDiffers && !HasTraded;

    /// <summary>True when a currency is in use already and trading keeps it.</summary>
    public bool CurrencyKept => CurrencyDiffers && HasTraded;

    /// <summary>The currency the business would trade in once applied.</summary>
    public string ResultingCurrency =>
        CurrencyChanges ? Preset.CurrencyCode : CurrentCurrency.Code;

    /// <summary>True when the chosen country is already the business country.</summary>
    public bool SameCountry => string.Equals(CurrentCountry, Preset.Code, StringComparison.OrdinalIgnoreCase);
}

/// <summary>A request to change the business country.</summary>
/// <param name="CountryCode">The country the operator chose.</param>
/// <param name="ExpectedCurrency">
/// The currency the caller was shown for that choice; the request is refused when applying would write another.
/// </param>
/// <param name="ConsequenceAccepted">
/// That the operator has read what the choice does and chosen to proceed.
/// </param>
public readonly record struct BusinessCountryChange(
    string CountryCode,
    string ExpectedCurrency,
    bool ConsequenceAccepted);

/// <summary>The answer of one country request, and what it applied when it could.</summary>
/// <param name="Verdict">How the request went.</param>
/// <param name="Applied">
/// What the apply did, when it was run - null when the request was refused.
/// </param>
public readonly record struct BusinessCountryOutcome(
    BusinessCountryVerdict Verdict,
    CountryPresetOutcome? Applied);

/// <summary>
/// Decides what choosing a country would do to trading, without writing anything.
/// </summary>
public sealed class BusinessCountryPlanner
{
    private readonly CountryPresets presets;
    private readonly SettingsService settings;
    private readonly Onboarding.IBusinessHistoryProbe history;

    /// <summary>Creates the planner.</summary>
    public BusinessCountryPlanner(CountryPresets presets, SettingsService settings, Onboarding.IBusinessHistoryProbe history)
    {
        ArgumentNullException.ThrowIfNull(presets);
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(history);

        this.presets = presets;
        this.settings = settings;
        this.history = history;
    }

    /// <summary>
    /// Describes what choosing <paramref name="countryCode"/> would do, or null when the code is
    /// not one the catalogue lists.
    /// </summary>
    public BusinessCountryPlan? Plan(string countryCode)
    {
        // Finding a preset is not enough; a code the catalogue knows but does not list is treated
        // the same as an unknown one.
        var preset = presets.Find(countryCode);

        if (preset is null || !presets.IsListed(preset))
            return null;

        // The business country is stored once for the whole business, under an empty id, and the
        // catalogue default stands in until one is chosen.
        var country = settings.StoredAt(new SettingKey(SettingsCatalog.BusinessCountry.Id, SettingScope.Business, Guid.Empty))?.AsText()
                      ?? SettingsCatalog.BusinessCountry.Default;

        // Trading history is read at plan time, so the plan reflects whether a finalised document
        // exists at the moment of the request.
        return new BusinessCountryPlan(preset, country, ShopMoneyScale.CurrencyOf(settings), history.HasFinalisedDocument());
    }
}

/// <summary>
/// Writes the chosen country and, while nothing has traded, its currency.
/// </summary>
/// <remarks>
/// Origination: <see cref="OriginationClass.CoordinatorOnly"/>, and blocked while locked.
/// </remarks>
public sealed class ChangeBusinessCountryOperation : GuardedOperation<BusinessCountryChange, BusinessCountryOutcome>
{
    private readonly CountryPresets presets;
    private readonly CountryPresetApplier applier;
    private readonly BusinessCountryPlanner planner;

    /// <summary>Creates the operation.</summary>
    public ChangeBusinessCountryOperation(
        CountryPresets presets,
        CountryPresetApplier applier,
        SettingsService settings,
        Onboarding.IBusinessHistoryProbe history,
        Core.Auditing.IAuditWriter audit,
        Guid branchUid,
        Guid? registerUid,
        BranchRoleSource? branchRole = null)
        : base(audit, branchUid, registerUid, branchRole)
    {
        ArgumentNullException.ThrowIfNull(presets);
        ArgumentNullException.ThrowIfNull(applier);
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(history);

        this.presets = presets;
        this.applier = applier;
        // The operation builds its own planner over the same presets, so the plan it checks uses
        // the catalogue the applier writes from.
        planner = new BusinessCountryPlanner(presets, settings, history);
    }

    /// <inheritdoc />
    protected override PermissionKey RequiredPermission => Permissions.SettingsManage;

    /// <inheritdoc />
    protected override OriginationClass Originates => OriginationClass.CoordinatorOnly;

    /// <inheritdoc />
    protected override bool BlockedWhileLocked => true;

    /// <inheritdoc />
    protected override Core.Auditing.AuditEntityType RefusedEntityType => Core.Auditing.AuditEntityType.Setting;

    /// <inheritdoc />
    protected override async Task<BusinessCountryOutcome> ExecuteAsync(
        UserActor actor,
        BusinessCountryChange request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);

        // A null plan means the code is unknown or unlisted, and the request is refused before
        // confirmation is even considered.
        var plan = planner.Plan(request.CountryCode);
        if (plan is null)
            return new BusinessCountryOutcome(BusinessCountryVerdict.NotListed, null);

        // Without the operator's acceptance nothing is applied, even when the choice would leave
        // the currency as it is.
        if (!request.ConsequenceAccepted)
            return new BusinessCountryOutcome(BusinessCountryVerdict.ConfirmationRequired, null);

        // Refused before anything is written.
        if (!string.Equals(plan.ResultingCurrency, request.ExpectedCurrency?.Trim(), StringComparison.OrdinalIgnoreCase))
            return new BusinessCountryOutcome(BusinessCountryVerdict.PlanChanged, null);

        // A currency change needs money defaults for the currency now in use; without them the
        // stored amounts cannot be moved to the new scale, so the request is refused.
        if (plan.CurrencyChanges && presets.MoneyDefaultsFor(plan.CurrentCurrency.Code) is null)
            return new BusinessCountryOutcome(BusinessCountryVerdict.CurrencyCannotBeRescaled, null);

        // Once anything has traded, only the country is applied and the currency is held;
        // otherwise the preset is applied in full.
        var scope = plan.HasTraded ? CountryPresetScope.SettingsKeepingCurrency : CountryPresetScope.SettingsBeforeTrading;

        var outcome = await applier
            .ApplyAsync(actor, plan.Preset, scope, cancellationToken)
            .ConfigureAwait(false);

        // An incomplete apply still returns what it did, under Incomplete, so the caller can
        // see a partial write.
        return new BusinessCountryOutcome(
            outcome.Complete ? BusinessCountryVerdict.Applied : BusinessCountryVerdict.Incomplete,
            outcome);
    }
}
