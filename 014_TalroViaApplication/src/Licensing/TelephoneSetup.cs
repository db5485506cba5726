using TalroVia.Core.Capabilities;
using TalroVia.Core.Editions;
using TalroVia.Domain.Licensing;

namespace TalroVia.Application.Licensing;

/// <summary>What the activation screen's telephone panel shows right now.</summary>
[EditionFeature(Feature.Licensing)]
public sealed record TelephoneSetupOffer(
    TelephoneSetupAvailability Availability,
    /// <summary>Present only when Availability is Offered.</summary>
    TelephoneChallengeRecord? Challenge,
    /// <summary>The window's edge, null only when there is no ticket to open it.</summary>
    DateTimeOffset? ClosesAt,
    /// <summary>The live trial when one already runs.</summary>
    TelephoneGrant? Trial);

/// <summary>
/// What one submitted telephone answer means to the start-up screen.
/// </summary>
[EditionFeature(Feature.Licensing)]
public sealed record TelephoneSetupResult(
    /// <summary>Null when the window closed or the device is unknown.</summary>
    TelephoneAnswer? Answer,
    /// <summary>Present only for a correct answer — the trial that began on it.</summary>
    TelephoneGrant? Trial)
{
    public bool WindowClosed => Answer is null;
}

[EditionFeature(Feature.Licensing)]
public sealed class TelephoneSetup
{
    private readonly TelephoneCeremony ceremony;
    private readonly ITelephoneGrantStore grants;
    private readonly Func<Onboarding.Access.AccessSetupState> state;
    private readonly Func<Guid?> deviceId;
    private readonly IClock clock;

    public TelephoneSetup(
        TelephoneCeremony ceremony,
        ITelephoneGrantStore grants,
        Func<Onboarding.Access.AccessSetupState> state,
        Func<Guid?> deviceId,
        IClock clock)
    {
        this.ceremony = ceremony ?? throw new ArgumentNullException(nameof(ceremony));
        this.grants = grants ?? throw new ArgumentNullException(nameof(grants));
        this.state = state ?? throw new ArgumentNullException(nameof(state));
        this.deviceId = deviceId ?? throw new ArgumentNullException(nameof(deviceId));
        this.clock = clock ?? throw new ArgumentNullException(nameof(clock));
    }

    public TelephoneSetupOffer Begin()
    {
        // The edge is worked out before the checks so every outcome, even a refusal, reports it.
        var closesAt = TelephoneSetupWindow.ClosesAt(state().Ticket);

        // A running trial wins every other answer — this person already had theirs.
        var live = grants.ReadLive();
        // Order matters: a running trial is reported before the once-only check, which would also
        // be true for it.
        if (live is { Kind: TelephoneGrantKind.Trial })
        {
            return new TelephoneSetupOffer(
                TelephoneSetupAvailability.AlreadyStarted, null, closesAt, live);
        }

        // A trial that expired still counts as one — the ONE allowed trial was used.
        if (grants.TrialEverGranted())
        {
            return new TelephoneSetupOffer(
                TelephoneSetupAvailability.AlreadyRegistered, null, closesAt, null);
        }

        // Without a device id no challenge can be tied to this machine.
        if (deviceId() is not { } device)
        {
            return new TelephoneSetupOffer(
                TelephoneSetupAvailability.NoDevice, null, closesAt, null);
        }

        // A missing ticket counts as closed; the edge itself is already outside the window.
        if (closesAt is not { } closing || clock.Effective >= closing)
        {
            return new TelephoneSetupOffer(
                TelephoneSetupAvailability.WindowClosed, null, closesAt, null);
        }

        var challenge = ceremony.Show(TelephoneChallengePurpose.Setup, device);
        return new TelephoneSetupOffer(
            TelephoneSetupAvailability.Offered, challenge, closesAt, null);
    }

    public TelephoneSetupResult Answer(string typed)
    {
        ArgumentNullException.ThrowIfNull(typed);
        // The window is checked again here because time may have passed since Begin showed the
        // challenge.
        if (deviceId() is not { } device
            || !TelephoneSetupWindow.IsOpen(state().Ticket, clock.Effective))
        {
            return new TelephoneSetupResult(null, null);
        }

        var answer = ceremony.Answer(TelephoneChallengePurpose.Setup, device, typed);
        if (answer.Kind != TelephoneAnswerKind.Accepted)
        {
            return new TelephoneSetupResult(answer, null);
        }

        // The trial is granted only on an accepted answer, keyed by the ceremony id that earned
        // it.
        var trial = grants.GrantTrial(answer.Challenge.CeremonyUid, clock.Effective);
        return new TelephoneSetupResult(answer, trial);
    }
}

/// <summary>
/// The start-up window's edge — shared by Begin and Answer, so it is defined exactly once.
/// </summary>
[EditionFeature(Feature.Licensing)]
public static class TelephoneSetupWindow
{
    public static readonly TimeSpan TicketLifetime = TimeSpan.FromHours(24);
    public static readonly TimeSpan AfterSignIn = TimeSpan.FromHours(72);

    /// <summary>ExpiresAtUtc minus 24 hours is sign-in; plus 72 hours is the edge.</summary>
    public static DateTimeOffset? ClosesAt(Onboarding.Access.OnboardingTicket? ticket)
    {
        if (ticket is not { } t)
        {
            return null;
        }

        // For a ticket expiring at 12:00 on day 2, sign-in was 12:00 on day 1 and the window
        // closes at 12:00 on day 4.
        return t.ExpiresAtUtc - TicketLifetime + AfterSignIn;
    }

    public static bool IsOpen(Onboarding.Access.OnboardingTicket? ticket, DateTimeOffset now)
    {
        // Uses the same strict bound as Begin, so both agree at the exact edge.
        return ClosesAt(ticket) is { } edge && now < edge;
    }
}
