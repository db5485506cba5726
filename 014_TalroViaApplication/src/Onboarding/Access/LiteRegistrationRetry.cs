/*
 * Registers a device in the background by replaying a staged setup request to the cloud. TryAsync
 * lets only one attempt run at a time and remembers an outcome that should not be retried.
 * AttemptAsync works only while the datastore seal is pending, and it reads the staged state and
 * decides whether to send a ticket. CallAsync then either creates a business or adds a device. A
 * Lite device whose ticket failed gets one more call without a ticket. On success the licence
 * token is accepted, the datastore is sealed, the staged state is saved as no longer pending, and
 * Registered is raised.
 */
using TalroVia.Core.Capabilities;
using TalroVia.Core.Editions;

namespace TalroVia.Application.Onboarding.Access;

/// <summary>What one background registration attempt did with the saved request.</summary>
public sealed record LiteRegistrationOutcome(
    LiteRegistrationResult Result,
    Guid? BusinessId = null,
    AccessCallFailure? Failure = null);

/// <summary>
/// Registers a <c>Lite</c> device in the background until it is known, or until the ticket is known to be the thing wrong
/// rather than the cloud or the network.
/// </summary>
/// <remarks>
/// <see cref="BackgroundRegistrationClasses"/> decides which failures are tried again later and which stop the retry.
/// </remarks>
public sealed class LiteRegistrationRetry
{
    /// <summary>Two hours between background attempts.</summary>
    public static readonly TimeSpan Every = TimeSpan.FromHours(2);

    private readonly IAccessCloudClient cloud;
    private readonly IAccessDeviceFacts device;
    private readonly IAccessSetupStore setup;
    private readonly IDatastoreSealStore seal;
    /// <summary>
    /// Optional; when null, an issued token is not checked against the business and sealing goes
    /// ahead.
    /// </summary>
    private readonly IIssuedLicenceAcceptor? licence;
    private readonly IClock clock;
    private readonly ProductEdition edition;

    /// <summary>
    /// 1 while an attempt is in flight, 0 otherwise; it is set and cleared only by TryAsync.
    /// </summary>
    private int running;
    /// <summary>
    /// Once set, every later call returns this outcome without contacting the cloud.
    /// </summary>
    private LiteRegistrationOutcome? stoppedWith;

    public LiteRegistrationRetry(
        IAccessCloudClient cloud,
        IAccessDeviceFacts device,
        IAccessSetupStore setup,
        IDatastoreSealStore seal,
        IIssuedLicenceAcceptor? licence,
        IClock clock,
        ProductEdition edition)
    {
        ArgumentNullException.ThrowIfNull(cloud);
        ArgumentNullException.ThrowIfNull(device);
        ArgumentNullException.ThrowIfNull(setup);
        ArgumentNullException.ThrowIfNull(seal);
        ArgumentNullException.ThrowIfNull(clock);
        this.cloud = cloud;
        this.device = device;
        this.setup = setup;
        this.seal = seal;
        this.licence = licence;
        this.clock = clock;
        this.edition = edition;
    }

    /// <summary>Raised once the device is registered and the datastore is sealed to its business.</summary>
    public event EventHandler? Registered;

    /// <summary>Makes one attempt if there is a saved, still-wanted request to make.</summary>
    /// <remarks>
    /// An attempt that was refused or needs a sign-in stays spent (<see cref="stoppedWith"/>) for the rest of this session.
    /// </remarks>
    public async Task<LiteRegistrationOutcome> TryAsync(CancellationToken cancellationToken = default)
    {
        // An overlapping caller gets Busy at once rather than waiting, and it does not see the
        // cached stop.
        if (Interlocked.Exchange(ref running, 1) == 1)
        {
            return new LiteRegistrationOutcome(LiteRegistrationResult.Busy);
        }

        try
        {
            if (stoppedWith is { } done)
            {
                return done;
            }

            var outcome = await AttemptAsync(cancellationToken).ConfigureAwait(false);
            // Only these two results are cached; StillUnreachable, NotStaged, NothingPending and
            // SealedToAnotherBusiness all let the next call try again.
            if (outcome.Result is LiteRegistrationResult.Refused or LiteRegistrationResult.NeedsSignIn)
            {
                stoppedWith = outcome;
            }

            return outcome;
        }
        finally
        {
            // This runs in finally, so an exception or a cancellation cannot leave later calls
            // stuck on Busy.
            Volatile.Write(ref running, 0);
        }
    }

    private async Task<LiteRegistrationOutcome> AttemptAsync(CancellationToken cancellationToken)
    {
        var seal = this.seal.Read();
        // `not` binds tighter than `or`: a missing or non-pending seal gives NothingPending, and
        // so does a pending seal whose source is TelephoneSetup.
        if (seal is not { IsPending: true } or { Source: DatastoreSealSource.TelephoneSetup })
        {
            return new LiteRegistrationOutcome(LiteRegistrationResult.NothingPending);
        }

        var stored = setup.Read();
        // The staged setup must be complete and carry both an idempotency key and a call kind;
        // otherwise nothing can be replayed.
        if (stored is not { IsComplete: true, State.IdempotencyKey: { } key, State.CallKind: { } kind })
        {
            return new LiteRegistrationOutcome(LiteRegistrationResult.NotStaged);
        }

        var state = stored.State;
        var business = kind == AccessCallKind.Business;
        var facts = await device.ReadAsync(cancellationToken).ConfigureAwait(false);
        // Expiry counts only for Lite. A ticket expiring at 10:00 read at exactly 10:00 is expired
        // because the test is <=. A ticket with no expiry gives a null comparison, which is false,
        // so it is kept.
        var expiredTicket = state.Ticket?.ExpiresAtUtc <= clock.Effective && edition == ProductEdition.Lite;
        var ticket = state.Ticket is { } value && !expiredTicket ? value.Value : null;
        // Outside Lite, a device add with no usable ticket is treated as not staged rather than
        // being sent.
        if (!business && ticket is null && edition != ProductEdition.Lite)
        {
            return new LiteRegistrationOutcome(LiteRegistrationResult.NotStaged);
        }

        var attempt = await CallAsync(state, key, business, facts, ticket, cancellationToken).ConfigureAwait(false);

        // Lite retries once without the ticket. Ticket is cleared so that the classification below
        // judges the second call as ticketless.
        if (attempt.Failure is { } failed && BackgroundRegistrationClasses.Of(failed, ticket is not null) == BackgroundRegistrationClass.SendWithoutTicket &&
            edition == ProductEdition.Lite)
        {
            attempt = await CallAsync(state, key, business, facts, null, cancellationToken).ConfigureAwait(false);
            ticket = null;
        }

        if (attempt.NotStaged)
        {
            return new LiteRegistrationOutcome(LiteRegistrationResult.NotStaged);
        }

        if (attempt.Failure is { } failure)
        {
            // The default arm also catches SendWithoutTicket when the edition is not Lite, which
            // turns it into NeedsSignIn.
            return BackgroundRegistrationClasses.Of(failure, ticket is not null) switch
            {
                BackgroundRegistrationClass.RetryLater => new LiteRegistrationOutcome(LiteRegistrationResult.StillUnreachable, Failure: failure),
                BackgroundRegistrationClass.RefusedForGood => new LiteRegistrationOutcome(LiteRegistrationResult.Refused, Failure: failure),
                _ => new LiteRegistrationOutcome(LiteRegistrationResult.NeedsSignIn, Failure: failure),
            };
        }

        var businessId = attempt.BusinessId;
        var token = attempt.Token;
        // Any verdict other than ForAnotherBusiness lets registration continue to the seal.
        if (licence is not null && token is not null && licence.Accept(token, businessId) == IssuedLicenceVerdict.ForAnotherBusiness)
        {
            return new LiteRegistrationOutcome(LiteRegistrationResult.SealedToAnotherBusiness);
        }

        // The seal source follows the call kind, so a business creation seals as BusinessCreated
        // and a device add as DeviceAdded.
        var source = business ? DatastoreSealSource.BusinessCreated : DatastoreSealSource.DeviceAdded;
        if (this.seal.Seal(businessId, source, clock.Effective) == DatastoreSealVerdict.SealedToAnotherBusiness)
        {
            return new LiteRegistrationOutcome(LiteRegistrationResult.SealedToAnotherBusiness);
        }

        // The state is saved with the pending flag cleared only after the seal succeeded; the
        // event fires last.
        setup.Save(state with { RegistrationPending = false }, clock.Effective);
        Registered?.Invoke(this, EventArgs.Empty);
        return new LiteRegistrationOutcome(LiteRegistrationResult.Registered, businessId);
    }

    private async Task<CallOutcome> CallAsync(
        AccessSetupState state,
        Guid key,
        bool business,
        AccessDeviceFacts facts,
        string? ticket,
        CancellationToken cancellationToken)
    {
        if (business)
        {
            var body = AccessFinishingService.BusinessRequest(state, key, facts, edition);
            if (body is null)
            {
                // BusinessRequest returned null, so there was no business body to send.
                return CallOutcome.Unstaged;
            }

            var result = await cloud.CreateBusinessAsync(body with { Ticket = ticket }, cancellationToken).ConfigureAwait(false);
            // A failed call carries Guid.Empty and no token; callers look only at Failure in that
            // case.
            return result.Value is { } created
                ? new CallOutcome(created.BusinessId, created.IssuedTrial, null)
                : new CallOutcome(Guid.Empty, null, result.Failure);
        }

        var device = await cloud.AddDeviceAsync(
                new AddDeviceRequest(ticket, key, facts.Device, facts.SoftFingerprint, edition, state.ComputerName),
                cancellationToken)
            .ConfigureAwait(false);
        return device.Value is { } added
            ? new CallOutcome(added.BusinessId, added.IssuedToken, null)
            : new CallOutcome(Guid.Empty, null, device.Failure);
    }

    /// <summary>
    /// Per-call result: a business id and token on success, a Failure on error, or NotStaged when
    /// no body could be built.
    /// </summary>
    private sealed record CallOutcome(Guid BusinessId, IssuedLicenceToken? Token, AccessCallFailure? Failure, bool NotStaged = false)
    {
        /// <remarks>No request for this kind was staged, which is a <see cref="LiteRegistrationResult.NotStaged"/>.</remarks>
        public static readonly CallOutcome Unstaged = new(Guid.Empty, null, null, NotStaged: true);
    }
}
