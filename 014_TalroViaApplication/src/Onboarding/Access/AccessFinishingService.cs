using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Editions;
using TalroVia.Core.Localisation;

namespace TalroVia.Application.Onboarding.Access;

/// <summary>
/// The answer behind the last three buttons, `Create the account`, `Activate this computer`, and
/// `Join this business`.
/// 
/// It offers the owner's inputs and this computer's facts to the cloud. It then seeds the first
/// administrator, seals the datastore to the business and marks setup complete. A second attempt
/// offers the same key.
/// </summary>
public sealed class AccessFinishingService : IAccessFinishing
{
    private readonly IAccessCloudClient cloud;

    private readonly IAccessDeviceFacts device;

    private readonly IAccessSetupStore setup;

    private readonly IDatastoreSealStore seal;

    private readonly IFirstRunSeeding seeder;

    private readonly CountryPresets presets;

    private readonly ISystemRegion region;

    private readonly IEvdeVelAccountLinkStore accountLinks;

    private readonly IIssuedLicenceAcceptor? licence;

    private readonly IFirstRunCompletionHooks completion;

    private readonly IOnboardingStateStore wizardState;

    private readonly IAuditWriter audit;

    private readonly IClock clock;

    private readonly AccessFinishingOptions options;

    public AccessFinishingService(
        IAccessCloudClient cloud,
        IAccessDeviceFacts device,
        IAccessSetupStore setup,
        IDatastoreSealStore seal,
        IFirstRunSeeding seeder,
        CountryPresets presets,
        ISystemRegion region,
        IEvdeVelAccountLinkStore accountLinks,
        IIssuedLicenceAcceptor? licence,
        IFirstRunCompletionHooks completion,
        IOnboardingStateStore wizardState,
        IAuditWriter audit,
        IClock clock,
        AccessFinishingOptions options)
    {
        ArgumentNullException.ThrowIfNull(cloud);
        ArgumentNullException.ThrowIfNull(device);
        ArgumentNullException.ThrowIfNull(setup);
        ArgumentNullException.ThrowIfNull(seal);
        ArgumentNullException.ThrowIfNull(seeder);
        ArgumentNullException.ThrowIfNull(presets);
        ArgumentNullException.ThrowIfNull(region);
        ArgumentNullException.ThrowIfNull(accountLinks);
        ArgumentNullException.ThrowIfNull(completion);
        ArgumentNullException.ThrowIfNull(wizardState);
        ArgumentNullException.ThrowIfNull(audit);
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentNullException.ThrowIfNull(options);

        // A licensed build without the licence port would mark the seal Managed even though it
        // never asked the authority what this device may run. Licensing would not notice until the
        // next online window, which may never come.
        if (options.Licensed && licence is null)
        {
            throw new ArgumentException(
                "A licensed build must be given the licence port.", nameof(licence));
        }

        this.cloud = cloud;
        this.device = device;
        this.setup = setup;
        this.seal = seal;
        this.seeder = seeder;
        this.presets = presets;
        this.region = region;
        this.accountLinks = accountLinks;
        this.licence = licence;
        this.completion = completion;
        this.wizardState = wizardState;
        this.audit = audit;
        this.clock = clock;
        this.options = options;
    }

    /// <inheritdoc />
    public async Task<AccessFinishingOutcome> FinishAsync(
        Action<AccessFinishingStage>? stageFinished = null,
        CancellationToken cancellationToken = default)
    {
        var stored = setup.Read();
        // A stored record already marked complete yields no state, so a finished setup returns
        // NotReady here and is never run a second time through this path.
        var state = stored is not null && !stored.IsComplete ? stored.State : null;
        if (state is not { Page: AccessPage.FinishingSetup or AccessPage.SettingUpThisComputer }
            || state.IdempotencyKey is not { } key
            || state.CallKind is not { } kind
            || SeedFor(state) is not { } seed)
        {
            return new AccessFinishingOutcome(AccessFinishingResult.NotReady);
        }

        var business = kind == AccessCallKind.Business;
        // Read before the call, so any seal left by an earlier attempt is compared against the
        // business the cloud names in this answer.
        var sealedBefore = seal.Read();
        var facts = await device.ReadAsync(cancellationToken).ConfigureAwait(false);
        var ticket = TicketFor(state);

        var answer = await CallAsync(state, key, business, facts, ticket, cancellationToken).ConfigureAwait(false);

        // A ticket that expired on the way is dropped and the call offered once more, so the
        // authority can spend the key on its own. Only that one failure is retried, only once, and
        // never on a licensed build.
        if (answer.Failure is { Kind: AccessCallFailureKind.TicketExpired } && ticket is not null && !options.Licensed)
        {
            // Clearing the ticket also changes how a second TicketExpired is read below: with no
            // ticket left, it counts as offline rather than a failed call.
            ticket = null;
            answer = await CallAsync(state, key, business, facts, ticket, cancellationToken).ConfigureAwait(false);
        }

        var source = business ? DatastoreSealSource.BusinessCreated : DatastoreSealSource.DeviceAdded;

        if (answer.Failure is { } failure)
        {
            // An unlicensed build that cannot reach the authority finishes here and registers later.
            var offline = !options.Licensed
                && (failure.Kind == AccessCallFailureKind.Unreachable
                    || (failure.Kind == AccessCallFailureKind.TicketExpired && ticket is null));

            // Offline covers an unreachable cloud, or an expired ticket after the ticket was
            // already dropped. On a licensed build every failure is returned as CallFailed and
            // nothing local is written.
            return offline
                ? await FinishPendingAsync(state, seed, source, stageFinished, cancellationToken).ConfigureAwait(false)
                : new AccessFinishingOutcome(AccessFinishingResult.CallFailed, failure);
        }

        var businessId = answer.BusinessId;
        stageFinished?.Invoke(AccessFinishingStage.AccountAnswered);

        // A datastore already sealed to another business must not be taken over.
        if (sealedBefore?.BusinessId is { } sealedTo && sealedTo != businessId)
        {
            // This returns before seeding, linking or sealing, so nothing local is written for the
            // other business and setup stays incomplete.
            return new AccessFinishingOutcome(AccessFinishingResult.SealedToAnotherBusiness);
        }

        IssuedLicenceVerdict? verdict = null;
        // The token is a trial issued on creation or a token issued on joining. Either way it is
        // checked against the business the cloud just named.
        if (licence is not null && answer.Token is { } token)
        {
            verdict = licence.Accept(token, businessId);
            if (verdict == IssuedLicenceVerdict.ForAnotherBusiness)
            {
                return new AccessFinishingOutcome(AccessFinishingResult.SealedToAnotherBusiness);
            }
        }
        else
        {
            // A licence port with no token records the device as managed without a licence. On an
            // unlicensed build with no port, nothing is recorded.
            licence?.RecordManagedWithoutLicence();
        }

        if (options.Licensed)
        {
            // LicenceSettled is reported only on licensed builds, so a progress display on an
            // unlicensed build never receives that stage.
            stageFinished?.Invoke(AccessFinishingStage.LicenceSettled);
        }

        // A joining computer seeds from the business's own record when the cloud sent one.
        if (!business && answer.Record is { } record && SeedFor(state, record) is { } recorded)
        {
            // The record replaces the seed only when it can be built. Otherwise the seed built
            // from local state at the start is kept.
            seed = recorded;
        }

        // AuthorityHolds is passed as a callback, so the seeder can recheck that setup is still
        // unfinished at the moment it writes.
        var seeded = await seeder.SeedAsync(seed, AuthorityHolds, cancellationToken).ConfigureAwait(false);
        if (!seeded.Seeded || seeded.AdministratorUid is not { } administrator)
        {
            return new AccessFinishingOutcome(AccessFinishingResult.SeedRefused, Seed: seeded);
        }

        // Linking runs before sealing. If the seal is refused below, the account link and its
        // audit entry stay written.
        await LinkAccountAsync(state, administrator, cancellationToken).ConfigureAwait(false);

        // The seal store makes its own check. This catches a seal written after sealedBefore was
        // read.
        if (seal.Seal(businessId, source, clock.Effective) == DatastoreSealVerdict.SealedToAnotherBusiness)
        {
            return new AccessFinishingOutcome(AccessFinishingResult.SealedToAnotherBusiness);
        }

        // Reached only after seeding and sealing succeed. Every earlier return leaves setup
        // incomplete, so the same idempotency key can be offered again.
        Complete();
        stageFinished?.Invoke(AccessFinishingStage.Prepared);

        // The false marks that registration is not pending.
        return new AccessFinishingOutcome(
            AccessFinishingResult.Finished,
            Shop: new AccessFinishedShop(businessId, answer.ComputerNumber, answer.Standing, administrator, false, verdict));
    }

    /// <summary>
    /// The request that creates the business, or <see langword="null"/> while an input is missing.
    /// </summary>
    public static CreateBusinessRequest? BusinessRequest(
        AccessSetupState state,
        Guid key,
        AccessDeviceFacts facts,
        ProductEdition edition)
    {
        ArgumentNullException.ThrowIfNull(state);
        ArgumentNullException.ThrowIfNull(facts);

        // A username that is only whitespace counts as missing, the same rule SeedFor applies.
        if (state.BusinessType is not { } businessType
            || state.CountryCode is not { } countryCode
            || state.Profile is not { } profile
            || string.IsNullOrWhiteSpace(state.AdministratorUsername))
        {
            return null;
        }

        return new CreateBusinessRequest(
            state.Ticket?.Value,
            key,
            businessType,
            countryCode,
            profile,
            state.AdministratorUsername,
            profile.OwnerName,
            facts.Device,
            facts.SoftFingerprint,
            facts.MachineSignals,
            edition,
            state.ComputerName);
    }

    /// <summary>
    /// The request that joins this computer to a business, or <see langword="null"/> with no ticket.
    /// </summary>
    public static AddDeviceRequest? DeviceRequest(
        AccessSetupState state,
        Guid key,
        AccessDeviceFacts facts,
        ProductEdition edition)
    {
        ArgumentNullException.ThrowIfNull(state);
        ArgumentNullException.ThrowIfNull(facts);

        // Only the ticket is required to join. The business inputs are not checked here.
        if (state.Ticket is not { } ticket)
        {
            return null;
        }

        return new AddDeviceRequest(ticket.Value, key, facts.Device, facts.SoftFingerprint, edition, state.ComputerName);
    }

    /// <summary>
    /// The ticket to offer. An unlicensed build drops one that has already expired.
    /// </summary>
    private string? TicketFor(AccessSetupState state)
    {
        // A licensed build still offers an expired ticket, so the authority decides, and the retry
        // in FinishAsync never applies to it.
        if (!options.Licensed && AccessFlowNavigator.IsTicketExpired(state, clock.Effective))
        {
            return null;
        }

        return state.Ticket?.Value;
    }

    /// <inheritdoc />
    public async Task<AccessFinishingOutcome> FinishPendingAsync(
        DatastoreSealSource source,
        Action<AccessFinishingStage>? stageFinished = null,
        CancellationToken cancellationToken = default)
    {
        var stored = setup.Read();
        if (stored is not null && stored.IsComplete)
        {
            // A setup that is already complete reports FinishedRegistrationPending with no shop,
            // whichever way it was finished, so a repeated call changes nothing.
            return new AccessFinishingOutcome(AccessFinishingResult.FinishedRegistrationPending);
        }

        var state = stored?.State;
        // Unlike FinishAsync, only the FinishingSetup page is accepted, and no call kind is
        // required.
        if (state is not { Page: AccessPage.FinishingSetup, IdempotencyKey: var key }
            || key is null
            || SeedFor(state) is not { } seed)
        {
            return new AccessFinishingOutcome(AccessFinishingResult.NotReady);
        }

        return await FinishPendingAsync(state, seed, source, stageFinished, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Finishes without an answer from the cloud. The seal is recorded as pending and registration
    /// is left for later.
    /// </summary>
    private async Task<AccessFinishingOutcome> FinishPendingAsync(
        AccessSetupState state,
        FirstRunSeed seed,
        DatastoreSealSource source,
        Action<AccessFinishingStage>? stageFinished,
        CancellationToken cancellationToken)
    {
        // Seeding is restart-safe, and once setup finishes here the account has to exist.
        var seeded = await seeder.SeedAsync(seed, AuthorityHolds, cancellationToken).ConfigureAwait(false);
        if (!seeded.Seeded || seeded.AdministratorUid is not { } administrator)
        {
            return new AccessFinishingOutcome(AccessFinishingResult.SeedRefused, Seed: seeded);
        }

        await LinkAccountAsync(state, administrator, cancellationToken).ConfigureAwait(false);

        seal.RecordPending(source, clock.Effective);
        Complete();
        stageFinished?.Invoke(AccessFinishingStage.Prepared);

        return new AccessFinishingOutcome(
            AccessFinishingResult.FinishedRegistrationPending,
            Shop: new AccessFinishedShop(BusinessId: null, null, null, administrator, true, null));
    }

    /// <summary>
    /// Whether setup has not finished yet. Once it has, seeding again would stamp the business a
    /// second time.
    /// </summary>
    private bool AuthorityHolds()
    {
        var stored = setup.Read();
        // A missing record counts as not holding, so seeding is refused when there is no setup
        // state at all.
        return stored is not null && !stored.IsComplete;
    }

    private void Complete()
    {
        // Hooks first.
        completion.Run();

        var when = clock.Effective;
        // Setup is marked complete only after the hooks return. If a hook throws, setup stays
        // incomplete and AuthorityHolds remains true for a retry.
        setup.Complete(when);

        // After it, so the wizard's own completion is the last word.
        wizardState.RecordCompletion(when);
    }

    /// <summary>
    /// Keeps the account this computer signed in with on the same business as its register.
    /// </summary>
    /// <remarks>
    /// What the person chose or typed wins outright. A returning person who picks the remembered
    /// account is writing a record that has not moved, and skipping that write is what keeps
    /// finishing setup with no network on a machine already linked.
    /// </remarks>
    private async Task LinkAccountAsync(AccessSetupState state, Guid administrator, CancellationToken cancellationToken)
    {
        if (state.GoogleSubject is not { Length: > 0 } subject || state.GoogleEmail is not { Length: > 0 } email)
        {
            return;
        }

        var before = await accountLinks.ReadAsync(cancellationToken).ConfigureAwait(false);
        // Only the subject is compared, ordinally. An email that changed under the same subject is
        // not rewritten and is not audited.
        if (before is not null && string.Equals(before.Subject, subject, StringComparison.Ordinal))
        {
            return;
        }

        // The display name falls back from the profile owner to the known business's
        // administrator, and then to an empty string.
        await accountLinks.WriteAsync(new StoredAccountLink
        {
            Subject = subject,
            Email = email,
            EmailVerifiedAtEffectiveUtc = clock.Effective,
            DisplayName = state.Profile?.OwnerName ?? state.KnownBusiness?.AdministratorDisplayName ?? string.Empty
        }, cancellationToken).ConfigureAwait(false);

        await audit.WriteAsync(new AuditEvent
        {
            Action = AuditAction.EvdeVelAccountLinked,
            EntityType = AuditEntityType.User,
            ActorUid = administrator,
            BeforeValue = before is null ? AuditValue.Absent : AuditValue.FromText(Label(before.Subject, before.Email)),
            AfterValue = AuditValue.FromText(Label(subject, email)),
            BranchUid = options.BranchUid,
            OnlineState = AuditOnlineState.Unknown
        }, cancellationToken).ConfigureAwait(false);
    }

    private static string Label(string subject, string email) =>
        FormattableString.Invariant($"{subject} <{email}>");

    /// <summary>
    /// Offers the call once, with the ticket it is given.
    /// </summary>
    private async Task<CallAnswer> CallAsync(
        AccessSetupState state,
        Guid key,
        bool business,
        AccessDeviceFacts facts,
        string? ticket,
        CancellationToken cancellationToken)
    {
        if (business)
        {
            var request = BusinessRequest(state, key, facts, options.Edition) with { Ticket = ticket };
            var created = await cloud.CreateBusinessAsync(request, cancellationToken).ConfigureAwait(false);
            // A trial issued on creation travels in the token slot, so the licence acceptor treats
            // it the same way as a token issued on joining.
            return created.Value is { } value
                ? new CallAnswer(value.BusinessId, value.ComputerNumber, value.Standing, value.IssuedTrial, null)
                : new CallAnswer(Guid.Empty, 0, null, null, created.Failure, null);
        }

        // A licensed build cannot spend the key with no ticket, and must not be handed a managed
        // licence it never asked for. The person is told their session expired.
        if (ticket is null && options.Licensed)
        {
            // This failure is built locally and the cloud is never called. Because the build is
            // licensed, FinishAsync does not retry it and returns CallFailed.
            return new CallAnswer(
                Guid.Empty, 0, null, null,
                new AccessCallFailure(AccessCallFailureKind.TicketExpired, string.Empty, string.Empty, null, 0),
                null);
        }

        // The ticket can be null here only on an unlicensed build. The authority then spends the
        // key without one.
        var join = new AddDeviceRequest(ticket, key, facts.Device, facts.SoftFingerprint, options.Edition, state.ComputerName);
        var added = await cloud.AddDeviceAsync(join, cancellationToken).ConfigureAwait(false);
        return added.Value is { } device
            ? new CallAnswer(device.BusinessId, device.ComputerNumber, device.Standing, device.IssuedToken, null, device.Record)
            : new CallAnswer(Guid.Empty, 0, null, null, added.Failure, null);
    }

    /// <summary>
    /// The seed built from what this computer holds, for when no server record provides one.
    /// </summary>
    /// <remarks>
    /// Only buildable once its inputs are truly there. A stored draft from an earlier version may
    /// be missing a piece the new wizard asks about, and then there is nothing to finish.
    /// </remarks>
    private FirstRunSeed? SeedFor(AccessSetupState state)
    {
        // Prepared off the UI thread when the password and PIN were asked for. Nothing below
        // hashes, so this returns straight away.
        if (string.IsNullOrWhiteSpace(state.AdministratorUsername)
            || AccessCredentials.Decode(state.PasswordHash, state.PinHash) is not { } credentials)
        {
            return null;
        }

        if (state.CallKind == AccessCallKind.Business)
        {
            if (state.Profile is not { } profile
                || state.BusinessType is not { } businessType
                || presets.Find(state.CountryCode) is not { } preset
                || string.IsNullOrWhiteSpace(state.TimeZoneId))
            {
                return null;
            }

            return new FirstRunSeed(
                profile,
                preset,
                state.TimeZoneId,
                businessType,
                new FirstRunAdministrator(state.AdministratorUsername, profile.OwnerName, credentials, state.PinAsDefault));
        }

        // A returning shop has no profile on hand until the cloud refresh has run once, so the
        // founding row gets what this computer knows.
        if (state.KnownBusiness is not { } known)
        {
            return null;
        }

        // Without a profile, the preset comes from this computer's region rather than from a
        // country the owner chose, and the business type falls back to Other.
        var defaults = presets.DefaultFor(region.RegionCode, region.TimeZoneId);
        var remembered = region.TimeZoneId;
        // The remembered zone is kept only if the preset lists it exactly. For example, a region
        // whose zone is not in the preset's list gets the preset's primary zone instead.
        var timeZone = remembered is not null && defaults.TimeZones.Contains(remembered, StringComparer.Ordinal)
            ? remembered
            : defaults.PrimaryTimeZone;

        return new FirstRunSeed(
            new AccessBusinessProfile(known.Name, known.AdministratorDisplayName, string.Empty, null, string.Empty, null),
            defaults,
            timeZone,
            AccessBusinessType.Other,
            new FirstRunAdministrator(state.AdministratorUsername, known.AdministratorDisplayName, credentials, state.PinAsDefault));
    }

    /// <summary>
    /// The seed built from the business record the cloud gave back when this computer joined.
    /// </summary>
    /// <remarks>
    /// The server's record wins, and what this computer knows fills a name that was left blank.
    /// </remarks>
    private FirstRunSeed? SeedFor(AccessSetupState state, BusinessRecord record)
    {
        if (state.KnownBusiness is not { } known
            || string.IsNullOrWhiteSpace(state.AdministratorUsername)
            || AccessCredentials.Decode(state.PasswordHash, state.PinHash) is not { } credentials)
        {
            return null;
        }

        // A country code the presets do not know falls back to this computer's region default, so
        // a joining computer still seeds.
        var preset = presets.Find(record.CountryCode) ?? presets.DefaultFor(region.RegionCode, region.TimeZoneId);
        var remembered = region.TimeZoneId;
        var timeZone = remembered is not null && preset.TimeZones.Contains(remembered, StringComparer.Ordinal)
            ? remembered
            : preset.PrimaryTimeZone;

        return new FirstRunSeed(
            record.Profile with
            {
                Name = string.IsNullOrWhiteSpace(record.Profile.Name) ? known.Name : record.Profile.Name,
                OwnerName = string.IsNullOrWhiteSpace(record.Profile.OwnerName) ? known.AdministratorDisplayName : record.Profile.OwnerName
            },
            preset,
            timeZone,
            record.BusinessType,
            new FirstRunAdministrator(state.AdministratorUsername, known.AdministratorDisplayName, credentials, state.PinAsDefault));
    }

    /// <summary>The answer to the call once it has been put.</summary>
    private sealed record CallAnswer(
        Guid BusinessId,
        int ComputerNumber,
        CloudLicenceStanding? Standing,
        IssuedLicenceToken? Token,
        AccessCallFailure? Failure,
        BusinessRecord? Record = null);
}
