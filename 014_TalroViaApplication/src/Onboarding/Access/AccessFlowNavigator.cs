using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using TalroVia.Application.Settings;
using TalroVia.Core.Editions;
using TalroVia.Domain.Licensing;

namespace TalroVia.Application.Onboarding.Access;

/// <summary>
/// The page-to-page logic of the setup journey, with no screens in it. It decides what
/// each event moves to and where a stored situation resumes. It also decides what a
/// refused call does to where the journey sits.
/// </summary>
public sealed class AccessFlowNavigator(bool licensed)
{
    /// <summary>Whether this build is licensed.</summary>
    public bool Licensed { get; } = licensed;

    /// <summary>Whether the stored ticket is missing or past its expiry.</summary>
    public static bool IsTicketExpired(AccessSetupState state, DateTimeOffset nowUtc)
    {
        ArgumentNullException.ThrowIfNull(state);
        return state.Ticket is not { } ticket || ticket.ExpiresAtUtc <= nowUtc;
    }

    /// <summary>The next situation a forward control or an interpreted command leads to.</summary>
    public AccessStep Advance(AccessSetupState state, AccessFlowEvent @event)
    {
        ArgumentNullException.ThrowIfNull(state);
        ArgumentNullException.ThrowIfNull(@event);

        AccessSetupState? next = null;
        AdvanceFromMasterPcEvent(state, @event, ref next);
        // A master PC choice already set by the helper above skips this match. If no arm applies,
        // the result stays null and the step reports no move.
        next ??= (state.Page, @event) switch
        {
            (AccessPage.SignInWithGoogle, AccessFlowEvent.SignInStarted)
                when state.Route is null || state.Reconfirming
                => state with { Page = AccessPage.ContinueInBrowser },
            // Abandoning the browser sign-in goes back to the sign-in page.
            (AccessPage.ContinueInBrowser, AccessFlowEvent.SignInAbandoned)
                => state with { Page = AccessPage.SignInWithGoogle },
            (AccessPage.SignInWithGoogle, AccessFlowEvent.ContinueSignedIn)
                when state.Route is { } reconfirmableRoute && !state.Reconfirming
                => state with { Page = PageFor(reconfirmableRoute) },
            (AccessPage.ContinueInBrowser, AccessFlowEvent.Identified identified)
                => Identify(state, identified),
            (AccessPage.ContinueInBrowser, AccessFlowEvent.IdentifyFailed failed)
                => state with { Page = IsRetryable(failed.Failure)
                    ? AccessPage.CannotReachTelmeZo
                    : AccessPage.SignInWithGoogle },
            (AccessPage.CannotReachTelmeZo, AccessFlowEvent.Identified identified)
                => Identify(state, identified),
            (AccessPage.CannotReachTelmeZo, AccessFlowEvent.IdentifyFailed failed)
                => state with { Page = IsRetryable(failed.Failure) ? AccessPage.CannotReachTelmeZo : AccessPage.SignInWithGoogle },
            (AccessPage.CannotReachTelmeZo, AccessFlowEvent.IdentityLost)
                => state with { Page = AccessPage.SignInWithGoogle },
            (not (AccessPage.ContinueInBrowser or AccessPage.FinishingSetup
                    or AccessPage.SettingUpThisComputer or AccessPage.Ready),
                AccessFlowEvent.UseDifferentAccount)
                => ForgetAccount(state),
            (AccessPage.ContinueInBrowser, AccessFlowEvent.Back) when state.Reconfirming
                && state.CallKind is { } reconfirmedCallKind
                => state with { Page = FinishingPageFor(reconfirmedCallKind) },
            var (_, backEvent) when backEvent is AccessFlowEvent.Back => BackFrom(state),
            (AccessPage.BusinessType, AccessFlowEvent.BusinessTypeChosen { Type: var chosen })
                when Enum.IsDefined(chosen)
                => state with { Page = AccessPage.Country, BusinessType = chosen },
            (AccessPage.Country, AccessFlowEvent.CountryChosen { CountryCode: var country, TimeZoneId: var zone })
                when IsCountryCode(country) && !string.IsNullOrWhiteSpace(zone)
                => state with { Page = AccessPage.BusinessProfile, CountryCode = country, TimeZoneId = zone },
            (AccessPage.BusinessProfile, AccessFlowEvent.ProfileEntered { Profile: not null } entered)
                when AccessComputerName.IsAcceptable(entered.ComputerName)
                => state with
                {
                    Page = AccessPage.Administrator,
                    Profile = entered.Profile,
                    ComputerName = AccessComputerName.Normalise(entered.ComputerName),
                },
            (AccessPage.Administrator, AccessFlowEvent.AdministratorEntered { } entered) when IsComplete(entered)
                => Credentials(state, entered, AccessCallKind.Business)
                    with { Page = AccessPage.FinishingSetup },
            (AccessPage.WelcomeBack, AccessFlowEvent.SetUpThisComputerChosen chosen)
                when state.KnownBusiness is { } remembered
                => KeyFor(state, AccessCallKind.Device, chosen.CandidateIdempotencyKey)
                    with
                    {
                        // A name already typed on this computer wins over the name the remembered
                        // business reported.
                        Page = AccessPage.AdministratorReturning,
                        AdministratorUsername = state.AdministratorUsername
                            ?? remembered.AdministratorUsername,
                    },
            (AccessPage.AdministratorReturning, AccessFlowEvent.AdministratorEntered { } entered)
                when IsComplete(entered) && state.KnownBusiness is not null
                    && AccessComputerName.IsAcceptable(entered.ComputerName)
                => Credentials(state, entered, AccessCallKind.Device)
                    with
                    {
                        Page = AccessPage.SettingUpThisComputer,
                        ComputerName = AccessComputerName.Normalise(entered.ComputerName),
                    },
            // A reconfirmation asked for on a completion page sends the journey back to the browser sign-in.
            (AccessPage.FinishingSetup or AccessPage.SettingUpThisComputer, AccessFlowEvent.ConfirmIdentityChosen)
                when state.Reconfirming
                => state with { Page = AccessPage.ContinueInBrowser },
            (AccessPage.FinishingSetup or AccessPage.SettingUpThisComputer, AccessFlowEvent.CallSucceeded)
                => state with { Page = AccessPage.Ready, RegistrationPending = false },
            (AccessPage.FinishingSetup or AccessPage.SettingUpThisComputer, AccessFlowEvent.CallFailed { Failure: var failure })
                => AfterFailedCall(state, failure),
            // A registration left pending on the ready page completes without moving.
            (AccessPage.Ready, AccessFlowEvent.CallSucceeded) when state.RegistrationPending
                => state with { RegistrationPending = false },
            _ => null,
        };

        // An unmoved step hands back the very state it was given, so callers can tell "nothing
        // happened" from a move.
        return next is { } movedTo
            ? new AccessStep(movedTo, Accepted: true)
            : new AccessStep(state, Accepted: false);
    }

    /// <summary>
    /// Connecting to the master PC. This is offered only from the sign-in page, and only
    /// when no reconfirmation is under way.
    /// </summary>
    private static void AdvanceFromMasterPcEvent(AccessSetupState state, AccessFlowEvent @event, ref AccessSetupState? next)
    {
        // Handled before the main match so that this event moves only from sign-in outside a
        // reconfirmation. Anywhere else it falls to the main match, where no arm takes it.
        if (@event is AccessFlowEvent.ConnectToMasterPcChosen
            && state.Page == AccessPage.SignInWithGoogle && !state.Reconfirming)
        {
            next = state with { Page = AccessPage.ConnectToMasterPc };
        }
    }

    /// <summary>
    /// What a stored situation resumes on: the earliest page its answers support, and
    /// whether the identity must be confirmed again first.
    /// </summary>
    public AccessResume Resume(AccessSetupState state)
    {
        ArgumentNullException.ThrowIfNull(state);

        // An unlicensed build never keeps the used-trial route: it resumes as a new business,
        // matching what Identify does with the same reply.
        if (!licensed && state.Route == IdentifyRoute.TrialUsedOnThisComputer)
        {
            state = state with { Route = IdentifyRoute.NewBusiness };
        }

        // A stored page value outside the enum, such as one saved by a build with other pages,
        // resumes on the sign-in page.
        var page = Enum.IsDefined(state.Page) ? state.Page : AccessPage.SignInWithGoogle;
        // The browser hand-off and the master PC page hold no state worth resuming, so a restart
        // begins again at sign-in.
        if (page is AccessPage.ContinueInBrowser or AccessPage.ConnectToMasterPc)
        {
            page = AccessPage.SignInWithGoogle;
        }

        var resume = EarliestAnswerable(state, page);
        // Resuming on a completion page needs a fresh identity unless a reconfirmation was already
        // under way. The unreachable page always needs one, because the identity call it waits on
        // has to be made again.
        var reconfirmRequired = resume == AccessPage.CannotReachTelmeZo
            || (resume is AccessPage.FinishingSetup or AccessPage.SettingUpThisComputer
                && !state.Reconfirming);
        return new AccessResume(state with { Page = resume }, reconfirmRequired);
    }

    /// <summary>
    /// The page a stored page falls back to. If the answers it needs are missing, this is
    /// the earliest page where they can be given again.
    /// </summary>
    private static AccessPage EarliestAnswerable(AccessSetupState state, AccessPage page)
    {
        if (page is AccessPage.SignInWithGoogle or AccessPage.CannotReachTelmeZo)
        {
            return page;
        }
        // Every page past sign-in except the unreachable page needs a settled route, a Google
        // subject and a ticket. If any is missing, the journey restarts at sign-in. "Ready" is
        // checked after this, so a ready state without them also falls back.
        if (state.Route is not { } route || state.GoogleSubject is null || state.Ticket is null)
        {
            return AccessPage.SignInWithGoogle;
        }
        if (page == AccessPage.Ready)
        {
            return page;
        }
        if (page == AccessPage.TrialAlreadyUsed)
        {
            // A stored trial-used page whose route has since changed resumes on the landing page
            // of the current route.
            return route == IdentifyRoute.TrialUsedOnThisComputer ? page : PageFor(route);
        }
        if (route == IdentifyRoute.KnownBusiness)
        {
            // A known-business route without the remembered business cannot show the welcome page,
            // so the identity is asked for again.
            if (state.KnownBusiness is null)
            {
                return AccessPage.SignInWithGoogle;
            }
            if (page is AccessPage.AdministratorReturning or AccessPage.SettingUpThisComputer)
            {
                // These pages stand only on a device exchange already begun.
                if (state.IdempotencyKey is null || state.CallKind != AccessCallKind.Device)
                {
                    return AccessPage.WelcomeBack;
                }
            }
            // This check runs after the key check, so a device exchange with no credentials
            // resumes on the returning administrator page, not the welcome page.
            if (page == AccessPage.SettingUpThisComputer && !HasCredentials(state))
            {
                return AccessPage.AdministratorReturning;
            }
            return page is AccessPage.WelcomeBack or AccessPage.AdministratorReturning
                or AccessPage.SettingUpThisComputer
                    ? page
                    : AccessPage.WelcomeBack;
        }
        // Any route other than new or known business, including the trial-used route, resumes only
        // on its own landing page.
        if (route != IdentifyRoute.NewBusiness)
        {
            return PageFor(route);
        }
        if (page is not (AccessPage.BusinessType or AccessPage.Country or AccessPage.BusinessProfile
            or AccessPage.Administrator or AccessPage.FinishingSetup))
        {
            return AccessPage.BusinessType;
        }
        // The new-business checks run in page order. Each one sends the journey back to the first
        // page whose answer is missing. For example, a stored administrator page with a business
        // type but no country resumes on the country page.
        if (page != AccessPage.BusinessType && state.BusinessType is null)
        {
            return AccessPage.BusinessType;
        }
        if (page is not (AccessPage.BusinessType or AccessPage.Country)
            && (state.CountryCode is null || state.TimeZoneId is null))
        {
            return AccessPage.Country;
        }
        if (page is AccessPage.Administrator or AccessPage.FinishingSetup && state.Profile is null)
        {
            return AccessPage.BusinessProfile;
        }
        if (page == AccessPage.FinishingSetup)
        {
            // The finishing page needs credentials and a business exchange key. A key left over
            // from a device exchange does not count.
            if (!HasCredentials(state) || state.IdempotencyKey is null
                || state.CallKind != AccessCallKind.Business)
            {
                return AccessPage.Administrator;
            }
        }
        return page;
    }

    private static bool HasCredentials(AccessSetupState state)
        => !string.IsNullOrEmpty(state.AdministratorUsername) && !string.IsNullOrEmpty(state.PasswordHash)
            && !string.IsNullOrEmpty(state.PinHash);

    // ── Transitions ──────────────────────────────────────────────────────────────

    /// <summary>
    /// The outcome of the identity call, by the route it settled. A changed identity
    /// drops the pending exchange. A reconfirmation of an unchanged identity returns to
    /// its completion page.
    /// </summary>
    private AccessSetupState Identify(AccessSetupState state, AccessFlowEvent.Identified identified)
    {
        var result = identified.Result;
        var route = result.Route;
        if (!licensed && route == IdentifyRoute.TrialUsedOnThisComputer)
        {
            // An unlicensed build treats a used trial as a new business.
            route = IdentifyRoute.NewBusiness;
        }
        // Ordinal comparison, because the subject is an opaque account identifier, not text to be
        // matched loosely.
        var sameSubject = string.Equals(state.GoogleSubject, identified.GoogleSubject, StringComparison.Ordinal);
        // The pending exchange, the administrator name and the return to a completion page all
        // survive only when both the account and the route are unchanged.
        var kept = sameSubject && state.Route == route;

        var identified_ = state with
        {
            Route = route,
            GoogleEmail = result.AccountEmail,
            GoogleSubject = identified.GoogleSubject,
            Ticket = result.Ticket,
            Reconfirming = false,
            KnownBusiness = route == IdentifyRoute.KnownBusiness ? result.KnownBusiness : null,
        };
        // A changed account or route carries no pending exchange.
        if (!kept)
        {
            // Clearing the key means the next completion call gets a fresh idempotency key, not
            // one tied to the earlier account or route.
            identified_ = identified_ with { IdempotencyKey = null, CallKind = null };
        }
        if (route == IdentifyRoute.KnownBusiness)
        {
            // A remembered business brings its own facts. The administrator name carries
            // over only when the identity is unchanged.
            identified_ = identified_ with
            {
                BusinessType = null,
                CountryCode = null,
                TimeZoneId = null,
                Profile = null,
                AdministratorUsername = kept ? state.AdministratorUsername : null,
            };
        }

        // A reconfirmation that confirms the same identity and route resumes the interrupted
        // completion call. It carries the same idempotency key, so the retry is not a second
        // exchange.
        if (state.Reconfirming && kept && state.CallKind is { } retriedCallKind)
        {
            return identified_ with { Page = FinishingPageFor(retriedCallKind) };
        }
        return identified_ with { Page = PageFor(route) };
    }

    /// <summary>
    /// "Use a different Google Account": back to the sign-in page. Nothing of the old
    /// account's answer is kept.
    /// </summary>
    private static AccessSetupState ForgetAccount(AccessSetupState state) => state with
    {
        Page = AccessPage.SignInWithGoogle,
        Route = null,
        GoogleEmail = null,
        GoogleSubject = null,
        Ticket = null,
        Reconfirming = false,
        KnownBusiness = null,
        IdempotencyKey = null,
        CallKind = null,
        PasswordHash = null,
        PinHash = null,
        // A remembered business's account name belongs to that business: the new
        // sign-in never inherits it.
        AdministratorUsername = state.Route == IdentifyRoute.KnownBusiness
            ? null
            : state.AdministratorUsername,
    };

    /// <summary>The page a Back leads to; <c>null</c> where there is no Back.</summary>
    private static AccessSetupState? BackFrom(AccessSetupState state) => state.Page switch
    {
        AccessPage.BusinessType => state with { Page = AccessPage.SignInWithGoogle },
        AccessPage.ConnectToMasterPc => state with { Page = AccessPage.SignInWithGoogle },
        AccessPage.Country => state with { Page = AccessPage.BusinessType },
        AccessPage.BusinessProfile => state with { Page = AccessPage.Country },
        AccessPage.Administrator => state with { Page = AccessPage.BusinessProfile },
        AccessPage.WelcomeBack => state with { Page = AccessPage.SignInWithGoogle },
        AccessPage.AdministratorReturning => state with { Page = AccessPage.WelcomeBack },
        _ => null,
    };

    /// <summary>The administrator segment's completion as the segment's full content.</summary>
    private static AccessSetupState Credentials(
        AccessSetupState state,
        AccessFlowEvent.AdministratorEntered entered,
        AccessCallKind kind) => KeyFor(state, kind, entered.CandidateIdempotencyKey) with
        {
            AdministratorUsername = entered.Username.Trim(),
            PasswordHash = entered.PasswordHash,
            PinHash = entered.PinHash,
            PinAsDefault = entered.PinAsDefault,
        };

    /// <summary>
    /// Pins the exchange's one identifier. A key already recorded for the same kind is
    /// kept, so retries carry the first one.
    /// </summary>
    private static AccessSetupState KeyFor(
        AccessSetupState state,
        AccessCallKind kind,
        Guid candidate)
    {
        // Reusing the recorded key for the same kind lets the service recognise a retry as the
        // same request. A key recorded for the other kind is replaced.
        if (state.IdempotencyKey is { } kept && state.CallKind == kind)
        {
            return state with { IdempotencyKey = kept, CallKind = kind };
        }
        return state with { IdempotencyKey = candidate, CallKind = kind };
    }

    /// <summary>Marks the identity as needing to be confirmed again.</summary>
    private static AccessSetupState Reconfirm(AccessSetupState state) => state with
    {
        Reconfirming = true,
    };

    /// <summary>The completion page of an exchange of this kind.</summary>
    private static AccessPage FinishingPageFor(AccessCallKind kind) => kind == AccessCallKind.Business
        ? AccessPage.FinishingSetup
        : AccessPage.SettingUpThisComputer;

    /// <summary>
    /// Where a refused completion call leaves the journey. Ticket and identity refusals
    /// ask for reconfirmation. A taken username or a rejected field goes back to the page
    /// where it is entered. An unreachable service in an unlicensed build goes on to
    /// "Ready" with the registration pending.
    /// </summary>
    private AccessSetupState AfterFailedCall(AccessSetupState state, AccessCallFailure failure)
    {
        // Whether the failed call was the new-business one.
        var sitsUnderTheMachine = state.Page == AccessPage.FinishingSetup;
        // Arm order matters. Unreachable is caught first only in an unlicensed build. In a
        // licensed build it falls to the last arm and the page stays put. A used-trial refusal in
        // an unlicensed build also falls through and leaves the state as it is.
        return failure.Kind switch
        {
            AccessCallFailureKind.Unreachable when !licensed => state with
            {
                Page = AccessPage.Ready,
                RegistrationPending = true,
            },
            AccessCallFailureKind.TicketExpired or AccessCallFailureKind.TicketRequired
                or AccessCallFailureKind.TicketDeviceMismatch
                => Reconfirm(state),
            AccessCallFailureKind.BusinessExists or AccessCallFailureKind.NoBusinessForAccount
                => Reconfirm(state),
            AccessCallFailureKind.UsernameTaken => state with
            {
                Page = sitsUnderTheMachine
                    ? AccessPage.Administrator
                    : AccessPage.AdministratorReturning,
            },
            AccessCallFailureKind.TrialUsedOnThisComputer when licensed => state with
            {
                Page = AccessPage.TrialAlreadyUsed,
                Route = IdentifyRoute.TrialUsedOnThisComputer,
            },
            AccessCallFailureKind.FieldRejected when IsRecordedAtSignIn(failure.Field)
                => Reconfirm(state),
            AccessCallFailureKind.FieldRejected => state with
            {
                // The rejected field's path names the page where it is entered again.
                Page = PageOwning(failure.Field, sitsUnderTheMachine) ?? state.Page,
            },
            _ => state,
        };
    }

    /// <summary>
    /// The page that owns a field path as the service spells it. The result is
    /// <c>null</c> when no page of these forms owns the field.
    /// </summary>
    public static AccessPage? PageOwning(string field, bool business)
    {
        // An empty or null field path gives no page, so the caller stays on the current page.
        if (string.IsNullOrEmpty(field))
        {
            return null;
        }
        if (field.StartsWith("/administrator", StringComparison.Ordinal))
        {
            return business ? AccessPage.Administrator : AccessPage.AdministratorReturning;
        }
        // The computer name is entered on the profile page for a new business, and with the
        // administrator entry for an existing one.
        if (field.StartsWith("/device/computer_name", StringComparison.Ordinal))
        {
            return business ? AccessPage.BusinessProfile : AccessPage.AdministratorReturning;
        }
        // A device exchange has no business-level pages, so the remaining prefixes are looked up
        // only for the new-business form.
        if (!business)
        {
            return null;
        }
        return field.StartsWith("/business_type", StringComparison.Ordinal)
                ? AccessPage.BusinessType
            : field.StartsWith("/country", StringComparison.Ordinal)
                ? AccessPage.Country
            : field.StartsWith("/profile", StringComparison.Ordinal)
                ? AccessPage.BusinessProfile
            : (AccessPage?)null;
    }

    /// <summary>
    /// The fields recorded at sign-in. Their rejection calls for reconfirmation, because
    /// no page exists where they could be edited.
    /// </summary>
    public static bool IsRecordedAtSignIn(string field) => field is "/device"
        or "/device/recovery_secret"
        or "/machine_signals";

    // ── Practical rules ──────────────────────────────────────────────────────────

    /// <summary>The page an identification lands on for its route.</summary>
    private static AccessPage PageFor(IdentifyRoute route) => route switch
    {
        IdentifyRoute.NewBusiness => AccessPage.BusinessType,
        IdentifyRoute.KnownBusiness => AccessPage.WelcomeBack,
        IdentifyRoute.TrialUsedOnThisComputer => AccessPage.TrialAlreadyUsed,
        _ => AccessPage.SignInWithGoogle,
    };

    /// <summary>
    /// Only unreachable and rate-limited identity failures keep the retry page. Any other failure
    /// returns to sign-in.
    /// </summary>
    private static bool IsRetryable(AccessCallFailure failure)
        => failure.Kind is AccessCallFailureKind.Unreachable or AccessCallFailureKind.RateLimited;

    /// <summary>Whether an administrator entry carries everything its completion call needs.</summary>
    private static bool IsComplete(AccessFlowEvent.AdministratorEntered entered)
        => !string.IsNullOrWhiteSpace(entered.Username) && !string.IsNullOrEmpty(entered.PasswordHash)
            && !string.IsNullOrEmpty(entered.PinHash)
            && entered.CandidateIdempotencyKey != Guid.Empty;

    /// <summary>
    /// Exactly two characters, both in 'A' to 'Z'.
    /// </summary>
    private static bool IsCountryCode(string? code)
        => code is { Length: 2 }
            && char.IsAsciiLetterUpper(code[0]) && char.IsAsciiLetterUpper(code[1]);
}

/// <summary>
/// The short lower-case hexadecimal code shown beside a computer's name to tell
/// computers apart. It identifies a computer and is no credential.
/// </summary>
[EditionFeature(Feature.ComputerIdentityCode)]
public static class ComputerIdentityCode
{
    /// <summary>
    /// Twelve hex characters are the first six bytes of the SHA-256 digest.
    /// </summary>
    public const int Length = 12;

    private const string ComputerCodeDomain = "brarivan-computer-code-v1";

    /// <summary>The code derived from a device's identifier.</summary>
    public static string ForDevice(Guid deviceUid)
        => Convert.ToHexString(TelephoneChallengeCodec.DeviceReferenceFor(
            deviceUid.ToString("D", System.Globalization.CultureInfo.InvariantCulture))).ToLowerInvariant();

    /// <summary>
    /// The code derived from a business and a computer's hardware hash. The result is
    /// <c>null</c> when no hash is known.
    /// </summary>
    public static string? ForHardware(Guid businessUid, AccessPlatform platform, ReadOnlyMemory<byte>? hardwareHash)
    {
        // An absent hash and an empty one both give no code.
        if (hardwareHash is not { Length: > 0 } hash)
        {
            return null;
        }

        // A NUL separator keeps the parts from running together, and the domain string keeps this
        // hash apart from other uses of the same inputs. Changing any part, or its order, changes
        // every code already shown.
        var material = string.Join(
            '\0',
            ComputerCodeDomain,
            businessUid.ToString("D", CultureInfo.InvariantCulture),
            MachineSignalHash.WireName(platform),
            MachineSignalHash.ToWire(hash.Span));
        // The upper-case hex from Convert is cut to the first 12 characters and then lower-cased.
        // For example, a digest starting "3FA91C0B22D7…" gives "3fa91c0b22d7".
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(material)))
            .Substring(0, Length)
            .ToLowerInvariant();
    }
}

/// <summary>
/// The business type presets and coming-soon markers, kept apart from any page's
/// widget code.
/// </summary>
public static class AccessBusinessTypes
{
    /// <summary>The ready-made catalogue preset a chosen business type selects.</summary>
    public static BusinessType PresetOf(AccessBusinessType type) => type switch
    {
        AccessBusinessType.GroceryGeneral => BusinessType.Kiryana,
        AccessBusinessType.Bakery => BusinessType.Bakery,
        AccessBusinessType.Pharmacy => BusinessType.Pharmacy,
        AccessBusinessType.ClothingFootwear => BusinessType.Apparel,
        AccessBusinessType.Shoes => BusinessType.Shoes,
        AccessBusinessType.Supermarket => BusinessType.Supermarket,
        AccessBusinessType.MobilesElectronics => BusinessType.Electronics,
        AccessBusinessType.Computers => BusinessType.Computers,
        AccessBusinessType.Appliances => BusinessType.Appliances,
        AccessBusinessType.Stationery => BusinessType.Stationery,
        AccessBusinessType.Cosmetics => BusinessType.Cosmetics,
        AccessBusinessType.RestaurantCafe => BusinessType.Restaurant,
        AccessBusinessType.WholesaleDistribution => BusinessType.Wholesale,
        AccessBusinessType.Services => BusinessType.General,
        AccessBusinessType.Other => BusinessType.General,
        _ => throw new ArgumentOutOfRangeException(nameof(type), type, "Not one of P2's business types."),
    };

    /// <summary>Whether a type is marked coming soon.</summary>
    public static bool IsComingSoon(AccessBusinessType type)
        => type is AccessBusinessType.Shoes or AccessBusinessType.Supermarket
            or AccessBusinessType.MobilesElectronics;
}

/// <summary>What a background registration attempt does after each kind of failure.</summary>
public static class BackgroundRegistrationClasses
{
    /// <param name="failure">The refusal the attempt met.</param>
    /// <param name="sentTicket">Whether the attempt carried a ticket.</param>
    public static BackgroundRegistrationClass Of(AccessCallFailure failure, bool sentTicket)
    {
        ArgumentNullException.ThrowIfNull(failure);

        // With no ticket sent, an expired-ticket reply is treated as transient and the attempt is
        // retried later.
        return failure.Kind switch
        {
            // Transient: try again later.
            AccessCallFailureKind.Unreachable or AccessCallFailureKind.ClockSkew
                or AccessCallFailureKind.RateLimited
                => BackgroundRegistrationClass.RetryLater,
            // An expired ticket that was sent needs a fresh sign-in.
            AccessCallFailureKind.TicketExpired
                => sentTicket
                    ? BackgroundRegistrationClass.SignInAgain
                    : BackgroundRegistrationClass.RetryLater,
            AccessCallFailureKind.TicketRequired or AccessCallFailureKind.TicketDeviceMismatch
                => BackgroundRegistrationClass.SignInAgain,
            // Any other refusal is for good.
            _ => BackgroundRegistrationClass.RefusedForGood,
        };
    }
}
