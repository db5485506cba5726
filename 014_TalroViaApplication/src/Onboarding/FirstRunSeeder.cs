using TalroVia.Application.Numbering;
using TalroVia.Application.Payments;
using TalroVia.Application.Security;
using TalroVia.Application.Settings;
using TalroVia.Core.Localisation;
using TalroVia.Core.Numbering;
using TalroVia.Domain.Security;
using TalroVia.Application.Onboarding.Access;
namespace TalroVia.Application.Onboarding;

/// <summary>
///     Seeds a fresh installation from the first-run answers, one step at a time, stopping at the first step that cannot
///     be completed.
/// </summary>
public sealed class FirstRunSeeder(
    IUserStore users,
    IBranchStore branches,
    ILocationStore locations,
    IRegisterStore registers,
    INumberingSeriesStore series,
    IPaymentMethodStore paymentMethods,
    IBusinessProfileStore profiles,
    IOnboardingShopNames shopNames,
    SettingsService settings,
    SettingsAdministration settingsAdministration,
    BusinessConfiguration business,
    NumberingAdministration numbering,
    IBusinessTypeVocabulary vocabulary,
    UserAdministrationService userAdministration,
    RoleAdministration roles,
    PaymentMethodSeeder paymentMethodSeeder,
    RoleSeeder roleSeeder,
    DocumentSeriesSeeder documentSeries,
    CountryPresetApplier countryPresets,
    Guid systemActorUid,
    Guid branchUid,
    BusinessTypeCatalogueApplier? catalogue = null) : IFirstRunSeeding
{
    /// <summary>The setting value of <see cref="SettingsCatalog.TaxRegistrationStatus" /> once the user has answered the question.</summary>
    public const string RegisteredStatus = "registered";

    /// <summary>The setting value of <see cref="SettingsCatalog.TaxRegistrationStatus" /> once the user has answered it the other way.</summary>
    public const string NotRegisteredStatus = "not_registered";

    /// <summary>The branch code a shop offered none carries — the conventional head-office code.</summary>
    public const string DefaultBranchCode = "HO";

    /// <summary>The location kind of a shop floor.</summary>
    private const int ShopFloorKind = 1;

    private readonly IUserStore users = users ?? throw new ArgumentNullException(nameof(users));
    private readonly IBranchStore branches = branches ?? throw new ArgumentNullException(nameof(branches));
    private readonly ILocationStore locations = locations ?? throw new ArgumentNullException(nameof(locations));
    private readonly IRegisterStore registers = registers ?? throw new ArgumentNullException(nameof(registers));
    private readonly INumberingSeriesStore series = series ?? throw new ArgumentNullException(nameof(series));
    private readonly IPaymentMethodStore paymentMethods = paymentMethods ?? throw new ArgumentNullException(nameof(paymentMethods));
    private readonly IBusinessProfileStore profiles = profiles ?? throw new ArgumentNullException(nameof(profiles));
    private readonly IOnboardingShopNames shopNames = shopNames ?? throw new ArgumentNullException(nameof(shopNames));
    private readonly SettingsService settings = settings ?? throw new ArgumentNullException(nameof(settings));
    private readonly SettingsAdministration settingsAdministration = settingsAdministration ?? throw new ArgumentNullException(nameof(settingsAdministration));
    private readonly BusinessConfiguration business = business ?? throw new ArgumentNullException(nameof(business));
    private readonly NumberingAdministration numbering = numbering ?? throw new ArgumentNullException(nameof(numbering));
    private readonly UserAdministrationService userAdministration = userAdministration ?? throw new ArgumentNullException(nameof(userAdministration));
    private readonly RoleAdministration roles = roles ?? throw new ArgumentNullException(nameof(roles));
    private readonly PaymentMethodSeeder paymentMethodSeeder = paymentMethodSeeder ?? throw new ArgumentNullException(nameof(paymentMethodSeeder));
    private readonly RoleSeeder roleSeeder = roleSeeder ?? throw new ArgumentNullException(nameof(roleSeeder));
    private readonly DocumentSeriesSeeder documentSeries = documentSeries ?? throw new ArgumentNullException(nameof(documentSeries));
    private readonly CountryPresetApplier countryPresets = countryPresets ?? throw new ArgumentNullException(nameof(countryPresets));

    private readonly Guid systemActorUid = systemActorUid;
    private readonly Guid branchUid = branchUid;
    private readonly BusinessTypePresetApplier presets = new(settings, settingsAdministration, branchUid);
    private readonly IBusinessTypeVocabulary vocabulary = vocabulary ?? throw new ArgumentNullException(nameof(vocabulary));

    /// <summary>Applies the business type's catalogue, or nothing when none was supplied.</summary>
    private readonly BusinessTypeCatalogueApplier? catalogue = catalogue;

    /// <summary>The length the first administrator's password and PIN must reach, for the caller to validate in place.</summary>
    public int PasswordMinimumLength => userAdministration.PasswordMinimumLength;

    /// <summary>
    ///     The code of the branch the database was seeded with, or an empty string when no branch row exists
    ///     (a database initialised but never seeded).
    /// </summary>
    public string ShopBranchCode => branches.Find(branchUid)?.Code ?? string.Empty;

    /// <summary>
    ///     Seeds everything the first-run sequence owns, stopping short at the first step that cannot be completed so a
    ///     later attempt resumes rather than repeating it.
    /// </summary>
    /// <remarks>
    ///     Authority is checked again before each step, so a sequence that has lost it stops where it stands. The steps run
    ///     in the order the administrator sees them: formats, the business, its type, tax, the shop, numbering, payment
    ///     methods and the Administrator.
    /// </remarks>
    public async Task<FirstRunSeedOutcome> SeedAsync(FirstRunSeed seed,
        Func<bool> authorityHolds, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(seed);
        ArgumentNullException.ThrowIfNull(authorityHolds);

        // Set only by the Administrator step, so an outcome from an earlier stop carries null and
        // one from that step or later carries the account's uid.
        Guid? administrator = null;
        (FirstRunSeedStep Step, Func<UserActor,
            Task<(OnboardingVerdict, int)>> Apply)[] steps =
        [
            (FirstRunSeedStep.Formats, actor => ApplyCountryPresetAsync(actor, seed.Preset, seed.TimeZoneId, cancellationToken)),
            (FirstRunSeedStep.BusinessInfo, actor => ApplyBusinessInfoAsync(actor, ProfileFor(seed), cancellationToken)),
            (FirstRunSeedStep.BusinessType, actor => ApplyBusinessTypeAsync(actor,
                AccessBusinessTypes.PresetOf(seed.BusinessType), _ => { }, _ => { }, cancellationToken)),
            (FirstRunSeedStep.Tax, actor => ApplyTaxAnswersAsync(actor, seed, cancellationToken)),
            (FirstRunSeedStep.Shop, actor => ApplyShopAsync(actor, DefaultShop(), cancellationToken)),
            (FirstRunSeedStep.Numbering, actor => ApplyAllNumberingAsync(actor, cancellationToken)),
            (FirstRunSeedStep.PaymentMethods, _ => Task.FromResult(SeedPaymentMethods())),
            (FirstRunSeedStep.Administrator, async actor =>
            {
                var premade = await ApplyFirstAdministratorAsync(actor, seed.Administrator, cancellationToken)
                    .ConfigureAwait(false);
                // Captured even when the grant that follows was refused, so the caller learns
                // which account was created or reused.
                administrator = premade.AdministratorUid;
                return (premade.Verdict, premade.Detail);
            }),
        ];

        foreach (var (step, apply) in steps)
        {
            // Authority is re-read before each step rather than once up front, so a sequence that
            // loses it mid-run stops at the step it was about to start and reports that step with
            // detail 0.
            if (!authorityHolds())
                return new FirstRunSeedOutcome(OnboardingVerdict.NoBootstrapAuthority, step,
                    0, administrator);

            // A fresh bootstrap actor is built for each step, so every step runs with the same
            // fixed permission set and none inherits state from an earlier one.
            var (verdict, detail) = await apply(BootstrapActor()).ConfigureAwait(false);

            // Any verdict other than Applied ends the run at this step; the steps before it stay
            // applied, which is what lets a retry resume here.
            if (verdict != OnboardingVerdict.Applied)
                return new FirstRunSeedOutcome(verdict, step, detail, administrator);
        }

        // After every step reports Applied, the seed still counts as complete only if an active
        // administrator exists; otherwise it reports AdministratorRequired at the Administrator
        // step so the next attempt resumes there.
        return users.List().Any(each => each.IsAdministrator && each.Status == UserStatus.Active)
            ? new FirstRunSeedOutcome(OnboardingVerdict.Applied, null, 0, administrator)
            : new FirstRunSeedOutcome(OnboardingVerdict.AdministratorRequired, FirstRunSeedStep.Administrator, 0, administrator);
    }

    /// <summary>The authority that seeds, present only while first-run has not completed.</summary>
    /// <remarks>
    ///     Every ordinary entry point names a user, and before first-run completes there is no administrator to name, so the
    ///     seed acts as the system actor holding exactly the permissions its steps need.
    /// </remarks>
    internal UserActor BootstrapActor()
    {
        // Only these permissions are granted, each unbounded; a step needing another would be
        // denied and reported as lost bootstrap authority.
        var permissions = EffectivePermissionSet.Of(
        [
            new KeyValuePair<PermissionKey, PermissionLimit>(Permissions.SettingsManage, PermissionLimit.Unbounded),
            new KeyValuePair<PermissionKey, PermissionLimit>(Permissions.UserManage, PermissionLimit.Unbounded),
            new KeyValuePair<PermissionKey, PermissionLimit>(Permissions.SettingsNumbering, PermissionLimit.Unbounded),
            new KeyValuePair<PermissionKey, PermissionLimit>(PermissionKey.For("settings.tax"),
                PermissionLimit.Unbounded),
            new KeyValuePair<PermissionKey, PermissionLimit>(PermissionKey.For("location.manage"),
                PermissionLimit.Unbounded),
            new KeyValuePair<PermissionKey, PermissionLimit>(Permissions.ProductCreate, PermissionLimit.Unbounded),
            new KeyValuePair<PermissionKey, PermissionLimit>(Permissions.CatalogView, PermissionLimit.Unbounded),
            new KeyValuePair<PermissionKey, PermissionLimit>(Permissions.ProductEdit, PermissionLimit.Unbounded),
            new KeyValuePair<PermissionKey, PermissionLimit>(PermissionKey.For("settings.receipt"), PermissionLimit.Unbounded),
            new KeyValuePair<PermissionKey, PermissionLimit>(Permissions.SettingsBusinessName, PermissionLimit.Unbounded),
        ]);

        return new UserActor(systemActorUid, permissions);
    }

    /// <summary>Whether the branch's effective tax registration status is the registered one.</summary>
    public bool IsTaxRegistered() =>
        string.Equals(
            settings.Effective(SettingsCatalog.TaxRegistrationStatus, new SettingScopeContext(branchUid, null, null)).Value,
            RegisteredStatus, StringComparison.Ordinal);

    /// <summary>
    ///     The first-run Administrator, resolved the same deterministic way whether or not the sequence stopped between
    ///     creating them and granting the role, so a resumed seed grants exactly the account the question seeded.
    /// </summary>
    /// <remarks>The user with the lowest uid.</remarks>
    internal User? StartedAdministrator() =>
        users.List().OrderBy(each => each.Uid).FirstOrDefault();

    /// <summary>Applies the one business profile, or refuses without saving when it cannot validate as one business.</summary>
    internal async Task<(OnboardingVerdict, int Detail)> ApplyBusinessInfoAsync(UserActor actor,
        BusinessProfile profile, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(profile);

        var result = await business.SaveProfile.InvokeAsync(actor, profile, cancellationToken).ConfigureAwait(false);

        // A missing name is raised as NameRequired rather than folded into a generic refusal by
        // Judge.
        if (result.Verdict == GuardVerdict.Executed && result.Result.Verdict == BusinessConfigVerdict.NameRequired)
            return (OnboardingVerdict.NameRequired, (int)BusinessConfigVerdict.NameRequired);

        return Judge(result.Verdict, (int)result.Result.Verdict, result.Result.Verdict == BusinessConfigVerdict.Applied);
    }

    /// <summary>
    ///     Replaces only the profile's business sector, then applies the type's preset, vocabulary and, when supplied, its
    ///     catalogue — handing the preset to <paramref name="record" /> and the vocabulary to
    ///     <paramref name="recordVocabulary" /> as they are applied.
    /// </summary>
    internal async Task<(OnboardingVerdict, int Detail)> ApplyBusinessTypeAsync(UserActor actor, BusinessType type, Action<PresetOutcome> record, Action<VocabularyOutcome> recordVocabulary, CancellationToken cancellationToken)
    {
        var profile = profiles.Read();
        // A type cannot be recorded without a profile to hold it, so a missing profile is reported
        // as NameRequired, the same verdict the business-info step gives for a missing name.
        if (profile is null)
            return (OnboardingVerdict.NameRequired, (int)BusinessConfigVerdict.NameRequired);

        // Read before the profile is saved, so the preset is applied from the type that was there.
        var from = BusinessTypes.Parse(profile.Sector);

        var result = await business.SaveProfile.InvokeAsync(
            actor, profile with { Sector = BusinessTypes.CodeOf(type) }, cancellationToken).ConfigureAwait(false);
        if (result.Verdict != GuardVerdict.Executed || result.Result.Verdict != BusinessConfigVerdict.Applied)
            return Judge(result.Verdict, (int)result.Result.Verdict, false);

        var preset = await presets.ApplyAsync(actor, from, type, cancellationToken).ConfigureAwait(false);
        record(preset);
        // A preset that was not permitted stops the step before the vocabulary or catalogue is
        // applied, even though the new sector has already been saved.
        if (!preset.Permitted)
            return (OnboardingVerdict.NoBootstrapAuthority, 0);

        // The catalogue is applied only when one was supplied.
        recordVocabulary(await vocabulary.ApplyAsync(actor, type, cancellationToken).ConfigureAwait(false));

        if (catalogue is not null)
            await catalogue.ApplyAsync(actor, type, cancellationToken).ConfigureAwait(false);

        // A refusal reported by the preset is raised only after the vocabulary and catalogue have
        // been applied, so those are kept even when the step as a whole is refused.
        return preset.Refusal is { } refused
            ? (OnboardingVerdict.Refused, (int)refused)
            : (OnboardingVerdict.Applied, 0);
    }

    /// <summary>
    ///     The registration number a first-run seed would store for this country, or <c>null</c> when there is no number to
    ///     store — no rule for the country, no answer, or one that was empty once normalised.
    /// </summary>
    public static string? TaxRegistrationNumberOf(FirstRunSeed seed)
    {
        ArgumentNullException.ThrowIfNull(seed);

        if (seed.Preset.TaxRegistration is not { } rule || seed.Profile.TaxRegistration is not { } entered)
            return null;

        var normalised = new TaxRegistrationRule(rule).Normalise(entered.Value);
        // A number that normalises to nothing is treated as no answer rather than stored as an
        // empty value.
        return normalised.Length == 0 ? null : normalised;
    }

    /// <summary>
    ///     Stores the business's tax registration number from the onboarding answer. Skipped, not failed, when the country
    ///     names no rule or the answer is blank.
    /// </summary>
    private async Task<(OnboardingVerdict, int Detail)> ApplyTaxAnswersAsync(UserActor actor, FirstRunSeed seed, CancellationToken cancellationToken)
    {
        var number = TaxRegistrationNumberOf(seed);
        // A missing rule or a blank answer counts as Applied with detail 2, so a country without
        // tax numbers still moves on to the shop.
        if (number is null)
            return (OnboardingVerdict.Applied, 2);

        var set = await settingsAdministration.ChangeAsync(actor,
            new SettingChange(SettingsCatalog.BusinessTaxRegistrationNumber.Id, SettingScope.Business, Guid.Empty,
                SettingValue.FromText(number), true), cancellationToken).ConfigureAwait(false);

        // NoChange also counts as applied, so a retry that stores the same number again does not
        // stop the sequence.
        return Judge(set.Verdict, (int)set.Result.Verdict, set.Result.Verdict
            is SettingChangeVerdict.Applied or SettingChangeVerdict.NoChange);
    }

    /// <summary>
    ///     Names the seeded branch after the typed shop — creating it when it does not exist — then creates a Shop Floor
    ///     and a register only where the branch has none yet.
    /// </summary>
    /// <remarks>
    ///     A seed that stopped after this step finds the same location and register on the retry and passes through.
    /// </remarks>
    internal async Task<(OnboardingVerdict, int Detail)> ApplyShopAsync(UserActor actor, OnboardingShop shop, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(shop);

        // A shop with no name is refused before its code, location or register is considered. A blank BranchCode
        // deliberately falls through to DefaultBranchCode below, not a NameRequired.
        if (string.IsNullOrWhiteSpace(shop.BranchName))
            return (OnboardingVerdict.NameRequired, (int)BusinessConfigVerdict.NameRequired);

        // A blank code falls back to DefaultBranchCode; a typed code is trimmed, so "  K1 " is
        // stored as "K1".
        var code = string.IsNullOrWhiteSpace(shop.BranchCode) ? DefaultBranchCode : shop.BranchCode.Trim();

        // An existing branch row is renamed rather than created again, so both a database seeded
        // with the branch and a retry after this step succeed without a duplicate.
        if (branches.Find(branchUid) is not null)
        {
            var renamed = await business.UpdateBranch.InvokeAsync(actor,
                new EditBranch { Uid = branchUid, Name = shop.BranchName.Trim(), Code = code }, cancellationToken).ConfigureAwait(false);

            var named = Judge(renamed.Verdict, (int)renamed.Result.Verdict, renamed.Result.Verdict == BusinessConfigVerdict.Applied);
            if (named.Verdict != OnboardingVerdict.Applied)
                return named;
        }
        else
        {
            var branched = await business.CreateBranch.InvokeAsync(actor,
                new NewBranch { Uid = branchUid, Name = shop.BranchName.Trim(), Code = code }, cancellationToken).ConfigureAwait(false);

            var named = Judge(branched.Verdict, (int)branched.Result.Verdict, branched.Result.Verdict == BusinessConfigVerdict.Applied);
            if (named.Verdict != OnboardingVerdict.Applied)
                return named;
        }

        // The lowest-uid location is reused so a retry settles on the same one each time; only
        // when the branch has none is a shop floor created.
        var existing = locations.ListOf(branchUid).OrderBy(location => location.Uid).FirstOrDefault();
        Guid locationUid;
        if (existing is not null)
            locationUid = existing.Uid;
        else
        {
            var located = await business.CreateLocation.InvokeAsync(actor,
                new NewLocation { BranchUid = branchUid, Name = shop.LocationName.Trim(), Kind = ShopFloorKind,
                    IsSellableFrom = true }, cancellationToken).ConfigureAwait(false);

            var placed = Judge(located.Verdict, (int)located.Result.Verdict,
                located.Result.Verdict == BusinessConfigVerdict.Applied);
            if (placed.Verdict != OnboardingVerdict.Applied)
                return placed;

            // The new location's uid becomes the register's default sell-from location below.
            locationUid = located.Result.Uid;
        }

        // A register is created only when the branch has none, so a retry after this step passes
        // through without opening a second one.
        if (registers.ListOf(branchUid).Count == 0)
        {
            var opened = await business.CreateRegister.InvokeAsync(actor,
                new NewRegister { BranchUid = branchUid, Name = shop.RegisterName.Trim(), Code = shop.RegisterCode.Trim(),
                    DefaultSellFromUid = locationUid }, cancellationToken).ConfigureAwait(false);

            var registered = Judge(opened.Verdict, (int)opened.Result.Verdict, opened.Result.Verdict == BusinessConfigVerdict.Applied);
            if (registered.Verdict != OnboardingVerdict.Applied)
                return registered;
        }

        return (OnboardingVerdict.Applied, 0);
    }

    /// <summary>
    ///     Saves the one editable invoice series with the administrator's one-time prefix decision, or declines on the door.
    /// </summary>
    /// <remarks>
    ///     Only the invoice series is saved here; an existing series is edited in place by its uid rather than seeded a
    ///     second time.
    /// </remarks>
    internal async Task<(OnboardingVerdict, int Detail)> ApplyNumberingAsync(UserActor actor, OnboardingNumbering request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);

        // An existing invoice series is edited by its uid; with none, Guid.Empty asks the save to
        // create one.
        var invoices = series.FindByBinding(NumberedDocumentType.SalesInvoice, branchUid, registerUid: null);

        var renumbered = await numbering.Save.InvokeAsync(actor, new SaveNumberingSeries(
            invoices?.Uid ?? Guid.Empty, NumberedDocumentType.SalesInvoice, branchUid, null,
            request.Prefix, request.Suffix, request.PaddedWidth, request.StartingNumber, 1L, request.ResetPeriod,
            null, null, true, true), cancellationToken).ConfigureAwait(false);

        // A save with no result, such as one the guard did not run, is judged as a failure with
        // detail 0.
        return renumbered.Result is { } result
            ? Judge(renumbered.Verdict, (int)result.Verdict, result.Verdict is NumberingChangeVerdict.Applied or NumberingChangeVerdict.NoChange)
            : Judge(renumbered.Verdict, 0, false);
    }

    /// <summary>Reports whether at least one payment method exists, refusing only when none does — a resumed step passes through.</summary>
    internal (OnboardingVerdict, int Detail) JudgePaymentMethods() =>
        paymentMethods.List().Count > 0
            ? (OnboardingVerdict.Applied, 0)
            : (OnboardingVerdict.Refused, 0);

    /// <summary>Grants the Administrator role to the first-run Administrator and judges the outcome.</summary>
    internal async Task<(OnboardingVerdict, int Detail)> GrantAdministratorRoleAsync(UserActor actor, Guid userUid, CancellationToken cancellationToken)
    {
        // NoChange counts as success, so granting the role to an account that already holds it on
        // a retry does not stop the sequence.
        var assigned = await roles.Assign.InvokeAsync(actor,
            new RoleAssignment(userUid, ShippedRoles.AdministratorUid), cancellationToken).ConfigureAwait(false);

        return Judge(assigned.Verdict, (int)assigned.Result.Verdict,
            assigned.Result.Verdict is RoleEditVerdict.Applied or RoleEditVerdict.NoChange);
    }

    /// <summary>The typed shop the first run would apply, read from what is already stored and never invented.</summary>
    /// <remarks>
    ///     A business already stores its own name, so the matching shop name is that name rather than a second, divergent
    ///     one. Without a stored name the shipped defaults apply.
    /// </remarks>
    internal OnboardingShop DefaultShop()
    {
        var profile = profiles.Read();

        // With no name on file, the shipped shop, location and register names are used.
        return new OnboardingShop(
            FirstNonBlank(profile?.TradingName, profile?.LegalName, shopNames.ShopName),
            string.Empty, shopNames.LocationName, shopNames.RegisterName, string.Empty);
    }
    private static string FirstNonBlank(string? first, string? second, string third) =>
        string.IsNullOrWhiteSpace(first) ? string.IsNullOrWhiteSpace(second) ? third : second : first;

    /// <summary>Applies the country's defaults under the chosen zone, declining when the country does not offer that zone.</summary>
    private async Task<(OnboardingVerdict, int Detail)> ApplyCountryPresetAsync(UserActor actor, CountryPreset preset,
        string timeZoneId, CancellationToken cancellationToken)
    {
        // The chosen zone must be one the country offers; it then leads the preset's list.
        if (!preset.TimeZones.Contains(timeZoneId, StringComparer.Ordinal))
            return (OnboardingVerdict.TimeZoneUnresolvable, 0);

        // The chosen zone is moved to the front and removed from the rest, so with offered zones
        // A, B, C and chosen B, the list applied is B, A, C.
        var resolved = preset with
        {
            TimeZones = new[] { timeZoneId }.Concat(preset.TimeZones.Where(zone => !string.Equals(zone, timeZoneId, StringComparison.Ordinal))).ToArray(),
        };

        var result = await countryPresets.ApplyAsync(actor, resolved, cancellationToken).ConfigureAwait(false);
        // A preset that was not permitted is reported as lost bootstrap authority, and any verdict
        // not mapped here as a refusal.
        return result.Verdict switch
        {
            CountryPresetVerdict.Applied => (OnboardingVerdict.Applied, 0),
            CountryPresetVerdict.TimeZoneUnresolvable => (OnboardingVerdict.TimeZoneUnresolvable, (int)result.Verdict),
            CountryPresetVerdict.NotPermitted => (OnboardingVerdict.NoBootstrapAuthority, (int)result.Verdict),
            _ => (OnboardingVerdict.Refused, (int)result.Verdict),
        };
    }

    /// <summary>Projects the administrator's typed answers onto the one profile the rest of the system reads.</summary>
    /// <remarks>The country field already holds what the question decoded into, so this stores a value and nothing inferred from it.</remarks>
    private BusinessProfile ProfileFor(FirstRunSeed seed) =>
        (profiles.Read() ?? new BusinessProfile()) with
        {
            TradingName = seed.Profile.Name.Trim(),
            City = seed.Profile.City.Trim(),
            Address = seed.Profile.Address?.Trim() ?? string.Empty,
            Phone = seed.Profile.MobileE164,
            Country = seed.Preset.Code,
        };

    /// <summary>Saves the invoice series, then seeds the remaining document series once it has been applied.</summary>
    private async Task<(OnboardingVerdict, int Detail)> ApplyAllNumberingAsync(UserActor actor, CancellationToken cancellationToken)
    {
        // An invoice reaches a customer, so the invoice series is judged; the other series are seeded only after it.
        var invoices = await ApplyNumberingAsync(actor, OnboardingNumbering.Default, cancellationToken).ConfigureAwait(false);
        // The remaining document series are seeded only once the invoice series has been applied;
        // a refused invoice series stops the step before them.
        if (invoices.Item1 != OnboardingVerdict.Applied)
            return invoices;

        // The other series are seeded as the system actor uid rather than through the bootstrap
        // actor's permissions, and their outcome does not affect the verdict.
        await documentSeries.SeedAsync(systemActorUid, cancellationToken).ConfigureAwait(false);
        return invoices;
    }

    /// <summary>Seeds the payment methods, then judges whether at least one method now exists.</summary>
    private (OnboardingVerdict Verdict, int Detail) SeedPaymentMethods()
    {
        paymentMethodSeeder.Seed();
        return JudgePaymentMethods();
    }

    /// <summary>Seeds the shipped roles, then resolves the first-run Administrator and grants them the Administrator role.</summary>
    /// <remarks>
    ///     Reuses the user with the lowest uid when one exists; otherwise creates the Administrator from the supplied
    ///     credentials. Either way the Administrator role is granted, and the account's uid is returned.
    /// </remarks>
    private async Task<(OnboardingVerdict Verdict, int Detail, Guid? AdministratorUid)>
        ApplyFirstAdministratorAsync(UserActor actor, FirstRunAdministrator administrator, CancellationToken cancellationToken)
    {
        // The shipped roles are seeded first, so the Administrator role exists to be granted.
        roleSeeder.Seed();

        // The lowest-uid user is taken as the administrator begun earlier, so a run that stopped
        // between creating the account and granting the role grants that same account on retry
        // instead of creating another.
        var existing = StartedAdministrator();
        if (existing is not null)
        {
            // An account begun by an earlier attempt is reused and only granted the role, so a retry never creates a
            // second one.
            var reused = await GrantAdministratorRoleAsync(actor, existing.Uid, cancellationToken).ConfigureAwait(false);
            return (reused.Item1, reused.Item2, existing.Uid);
        }

        var result = await userAdministration.CreateAdministratorFromHashesAsync(
            actor, new NewUser { Username = administrator.Username, IsAdministrator = true, FullName = administrator.DisplayName, DisplayName = administrator.DisplayName, PinAsDefault = administrator.PinAsDefault }, administrator.Credentials, cancellationToken).ConfigureAwait(false);

        // An account that was not created, or came back without a uid, refuses the step.
        if (result.Verdict != UserAdministrationVerdict.Accepted || result.UserUid is not { } uid)
            return (OnboardingVerdict.Refused, (int)result.Verdict, null);

        var granted = await GrantAdministratorRoleAsync(actor, uid, cancellationToken).ConfigureAwait(false);

        return (granted.Item1, granted.Item2, uid);
    }

    /// <summary>
    ///     Collapses a <see cref="GuardVerdict" /> and the operation's own detail into the one onboarding verdict.
    /// </summary>
    internal static (OnboardingVerdict Verdict, int Detail) Judge(GuardVerdict guard, int detail, bool succeeded) =>
        guard switch
        {
            GuardVerdict.Executed => succeeded ? (OnboardingVerdict.Applied, detail) : (OnboardingVerdict.Refused, detail),
            GuardVerdict.PermissionDenied => (OnboardingVerdict.NoBootstrapAuthority, detail),
            _ => (OnboardingVerdict.Refused, detail),
        };
}
