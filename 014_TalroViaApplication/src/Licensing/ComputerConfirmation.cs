using TalroVia.Application.Onboarding.Access;
using TalroVia.Core.Editions;

namespace TalroVia.Application.Licensing;

/// <summary>
/// A computer-confirmation outcome the shell states plainly: the business is
/// not locked when one of these happens, but a device that depends on the
/// answer waits for the next attempt instead.
/// </summary>
[EditionFeature(Feature.SignedInRenewal)]
public enum ComputerConfirmationOutcome
{
    /// <summary>The desktop now answers as computer #N.</summary>
    Confirmed,

    /// <summary>A different Google account signed in at the prompt.</summary>
    DifferentAccount,

    /// <summary>Google sign-in did not come back.</summary>
    SignInFailed,

    /// <summary>The reply never arrived; try again.</summary>
    NoReply = 6,

    /// <summary>The cloud will not confirm this station right now.</summary>
    NotConfirmed,

    /// <summary>The sign-in window was closed.</summary>
    Cancelled,

    /// <summary>This desktop was never linked, so there is nothing to confirm yet.</summary>
    NoLinkStored,
}

/// <summary>The answer to one confirm-computer attempt.</summary>
[EditionFeature(Feature.SignedInRenewal)]
public sealed record ComputerConfirmationResult(
    ComputerConfirmationOutcome Outcome,
    SignInVerdict SignInFailure = SignInVerdict.None);

/// <summary>
/// Finishes a computer that is waiting for its own confirmation, through the
/// cloud's two-call handshake: a fresh sign-in, the opaque answer redeemed
/// with the binding's own device code, and a second call that returns the
/// station's real details and its renewal token.
/// </summary>
[EditionFeature(Feature.SignedInRenewal)]
public sealed class ComputerConfirmation
{
    /// <summary>
    /// Every collaborator is required; the constructor throws on a null one, so no method here
    /// needs to check them again.
    /// </summary>
    private readonly IGoogleReauthentication _reauthentication;
    private readonly IIdentifyRequestFactory _requests;
    private readonly IAccessCloudClient _client;
    private readonly ISoftFingerprintSource _fingerprint;
    private readonly IDeviceCheckInStore _store;
    private readonly Func<string, LicenceLifecycleResult> _acceptToken;
    private readonly Func<LicenceStanding> _judge;
    private readonly ProductEdition _edition;
    private readonly Guid _actorUid;
    /// <summary>
    /// The same key goes with every add-device call this instance makes, so a repeated attempt
    /// after a lost reply reuses it for that request.
    /// </summary>
    private readonly Guid _idempotencyKey;

    public ComputerConfirmation(
        IGoogleReauthentication reauthentication,
        IIdentifyRequestFactory requests,
        IAccessCloudClient client,
        ISoftFingerprintSource fingerprint,
        IDeviceCheckInStore store,
        Func<string, LicenceLifecycleResult> acceptToken,
        Func<LicenceStanding> judge,
        ProductEdition edition,
        Guid actorUid,
        Guid idempotencyKey)
    {
        _reauthentication = reauthentication ?? throw new ArgumentNullException(nameof(reauthentication));
        _requests = requests ?? throw new ArgumentNullException(nameof(requests));
        _client = client ?? throw new ArgumentNullException(nameof(client));
        _fingerprint = fingerprint ?? throw new ArgumentNullException(nameof(fingerprint));
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _acceptToken = acceptToken ?? throw new ArgumentNullException(nameof(acceptToken));
        _judge = judge ?? throw new ArgumentNullException(nameof(judge));
        _edition = edition;
        _actorUid = actorUid;
        _idempotencyKey = idempotencyKey;
    }

    /// <summary>Whether the user's own browser is available at all.</summary>
    public bool IsAvailable => _reauthentication.IsAvailable;

    /// <summary>
    /// Signs in, lets the cloud answer, adds the station, and records the
    /// returned details. Never throws for an ordinary outcome — it returns one.
    /// </summary>
    public async Task<ComputerConfirmationResult> ConfirmAsync(
        GoogleSignInBrowserPage callbackPage,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(callbackPage);

        // The token comes from a fresh sign-in.
        var reauthentication = await _reauthentication
            .ReauthenticateAsync(GoogleReauthenticationPurpose.ConfirmComputer, _actorUid,
                callbackPage, cancellationToken)
            .ConfigureAwait(false);

        // Only the four non-success verdicts return here; any other verdict falls through to
        // reading the token.
        switch (reauthentication.Verdict)
        {
            case GoogleReauthenticationVerdict.DifferentAccount:
                return new ComputerConfirmationResult(ComputerConfirmationOutcome.DifferentAccount);
            case GoogleReauthenticationVerdict.Cancelled:
                return new ComputerConfirmationResult(ComputerConfirmationOutcome.Cancelled);
            case GoogleReauthenticationVerdict.NoLinkStored:
                return new ComputerConfirmationResult(ComputerConfirmationOutcome.NoLinkStored);
            case GoogleReauthenticationVerdict.Failed:
                return new ComputerConfirmationResult(
                    ComputerConfirmationOutcome.SignInFailed, reauthentication.Failure);
        }

        // A success verdict without a readable raw token still counts as a failed sign-in,
        // reported as a token failure.
        if (!reauthentication.TryReadRawIdToken(out var rawIdToken))
        {
            return new ComputerConfirmationResult(
                ComputerConfirmationOutcome.SignInFailed, SignInVerdict.TokenFailed);
        }

        // The identify request is built from the fresh token, and its device code is sent again in
        // the add-device call, so both calls name the same device.
        var identify = await _requests.CreateAsync(rawIdToken, cancellationToken).ConfigureAwait(false);
        var identified = await _client.IdentifyAsync(identify, cancellationToken).ConfigureAwait(false);

        // The identify answer is opaque; its ticket is the only thing taken from it, and a missing
        // value ends the attempt before any device is added.
        if (identified.Value is not { } identity)
        {
            return Failed(identified.Failure);
        }

        var added = await _client.AddDeviceAsync(
                new AddDeviceRequest(
                    identity.Ticket.Value,
                    _idempotencyKey,
                    identify.Device,
                    _fingerprint.Read(),
                    _edition,
                    null),
                cancellationToken)
            .ConfigureAwait(false);

        // Nothing is written to the store before this point, so a failure in either call leaves
        // the remembered state exactly as it was.
        if (added.Value is not { } result)
        {
            return Failed(added.Failure);
        }

        // Record the station's own numbering. The confirm deadline is a
        // presentation time, so it clears too — a confirmed station has none.
        var state = _store.Read() ?? DeviceCheckInState.None;
        // Only the confirm deadline, number and support contacts change; the other remembered
        // fields carry over from the stored state, or from the empty state when none exists.
        _store.Write(state with
        {
            ConfirmByUtc = null,
            ComputerNumber = result.ComputerNumber,
            SupportPhoneE164 = result.SupportContact.PhoneE164,
            SupportWhatsAppE164 = result.SupportContact.WhatsAppE164,
        });

        // A token is optional in the reply; without one the station is still confirmed and the
        // current licence stays in force.
        if (result.IssuedToken is { } token)
        {
            _acceptToken(token.Token);
        }

        // The standing is judged again after the store write and token acceptance so that it sees
        // the new number and token; its result is not used here.
        _judge();
        return new ComputerConfirmationResult(ComputerConfirmationOutcome.Confirmed);
    }

    /// <summary>
    /// Unreachable and rate-limited calls may succeed on a later attempt, so they report no reply;
    /// every other failure kind reports that the cloud declined.
    /// </summary>
    private static ComputerConfirmationResult Failed(AccessCallFailure failure) =>
        new(failure.Kind is AccessCallFailureKind.Unreachable or AccessCallFailureKind.RateLimited
                ? ComputerConfirmationOutcome.NoReply
                : ComputerConfirmationOutcome.NotConfirmed);
}
