using TalroVia.Application.Onboarding.Access;
using TalroVia.Core.Editions;
using TalroVia.Domain.Licensing;

namespace TalroVia.Application.Licensing;

/// <summary>The one answer to "is this POS running a licence, and if so, in good standing?".</summary>
[EditionFeature(Feature.Licensing)]
public sealed record LicenceStanding(
    LicenceStandingKind Kind,
    DateTimeOffset? TrialEnds,
    LicenceLifecycleFailure Failure,
    string? SupportWhatsApp,
    string? BusinessName,
    ProductEdition? LicensedEdition = null,
    ProductEdition? AsideEdition = null,
    IReadOnlyList<SubscriptionClaim>? Subscriptions = null,
    DateTimeOffset? ConfirmBy = null,
    int? ComputerNumber = null,
    string? MasterPcName = null,
    DateTimeOffset? LocksFrom = null,
    DateTimeOffset? LocksOutFrom = null)
{
    /// <summary>
    /// The grace a lapsed trial keeps before the software closes for good.
    /// </summary>
    public static readonly TimeSpan TrialLockoutGrace = TimeSpan.FromDays(7);

    /// <summary>
    /// The starts counted after an ended trial at which the software closes for good, grace or not.
    /// </summary>
    public const int TrialLockoutStarts = 20;

    /// <summary>A LAN client's computer column: the muted host-name line it shows.</summary>
    public bool IsLanClient => MasterPcName is not null;

    /// <summary>Whether POS is stopped — the only thing the locked page's body switch asks.</summary>
    public bool IsLocked => Kind is LicenceStandingKind.TrialEnded or LicenceStandingKind.Inactive
        or LicenceStandingKind.WrongEdition or LicenceStandingKind.UpdateRequired
        or LicenceStandingKind.ConfirmComputerLapsed or LicenceStandingKind.TrialLockedOut;

    /// <summary>Whether the software is closed <i>for good</i>.</summary>
    public bool IsLockedOut => Kind == LicenceStandingKind.TrialLockedOut;

    /// <summary>
    /// Whether the software closes <b>now</b>, at this instant.
    /// </summary>
    /// <remarks>
    /// Anything already locked out is already out; otherwise the lockout starts at
    /// <see cref="LocksOutFrom"/>, judged against the given entitlement clock.
    /// </remarks>
    public bool LocksOutAt(DateTimeOffset entitlementNow) => IsLockedOut
        || LocksOutFrom is { } locksOutFrom && entitlementNow >= locksOutFrom;

    /// <summary>The one decision about whether POS is stopped; everything else asks this.</summary>
    /// <remarks>
    /// Anything already locked stays locked; otherwise POS stops from <see cref="LocksFrom"/> on.
    /// </remarks>
    public bool LocksAt(DateTimeOffset effectiveNow) => IsLocked
        || LocksFrom is { } locksFrom && effectiveNow >= locksFrom;

    /// <summary>Whether POS is stopped at the given boundary: at
    /// <see cref="LicenceBoundary.LicenceCheck"/> only when it is also restricted now.</summary>
    /// <remarks>
    /// On every other boundary this is <see cref="IsLocked"/> alone.
    /// </remarks>
    public bool RestrictsAt(LicenceBoundary boundary, bool restrictedNow)
        => boundary == LicenceBoundary.LicenceCheck ? IsLocked && restrictedNow : IsLocked;

    /// <summary>The second able entitlement, left <i>portable</i> — or this, unchanged.</summary>
    public LicenceStanding WithAside(LicenceTokenClaims? aside)
    {
        if (aside is null) return this;

        var portable = this with { AsideEdition = aside.Edition };
        // An aside with no edition only records a null AsideEdition, and the kind is left
        // unchanged.
        if (aside.Edition is not { } edition) return portable;                     // Pro-PC aside: invisible here.
        // Only a trial that has ended or an inactive standing gives way to the aside. A running or
        // active standing just carries the aside edition along.
        if (Kind is not (LicenceStandingKind.TrialEnded or LicenceStandingKind.Inactive)) return portable;

        // Dates are cleared so the wrong-edition lock rests on IsLocked. The aside's contact and
        // business name win, falling back to the current ones when it has none.
        return portable with
        {
            // The wrong-edition full surface.
            Kind = LicenceStandingKind.WrongEdition,
            TrialEnds = null,
            LocksFrom = null,
            Failure = LicenceLifecycleFailure.OtherEdition,
            LicensedEdition = edition,
            SupportWhatsApp = aside.SupportWhatsApp ?? SupportWhatsApp,
            BusinessName = aside.BusinessName ?? BusinessName,
            Subscriptions = aside.Subscriptions,
        };
    }

    /// <summary>Layers the lifecycle check-in's PC facts over a standing a paid activation left
    /// without them, and the confirm-by-date demotion — which <i>sets</i>
    /// <see cref="LocksFrom"/> and opens the modal on arrival.</summary>
    public LicenceStanding WithCheckIn(DeviceCheckInState? checkIn, DateTimeOffset effectiveNow)
    {
        if (checkIn is null) return this;

        // Values the standing already holds win, and the check-in only fills the gaps.
        var layered = this with
        {
            ComputerNumber = ComputerNumber ?? checkIn.ComputerNumber,
            BusinessName = BusinessName ?? checkIn.BusinessName,
            SupportWhatsApp = SupportWhatsApp ?? checkIn.SupportWhatsAppE164,
        };

        // NotManaged is returned before the Blocked check, so a blocked check-in does not lock it.
        if (Kind == LicenceStandingKind.NotManaged) return layered;         // The offline grandfather stands.
        // Blocked overrides every other kind, including one already locked, and clears its dates,
        // so Inactive locks through IsLocked alone.
        if (checkIn.LastStanding == CloudStanding.Blocked)                  // The switch, never overridden.
            return layered with { Kind = LicenceStandingKind.Inactive, TrialEnds = null, LocksFrom = null };

        // A standing already locked keeps its own lock.
        if (IsLocked || checkIn.ConfirmByUtc is not { } confirmBy) return layered;

        // At exactly confirmBy the standing is lapsed. The lock date stays the earlier of the
        // licence's own lock and confirmBy, so a confirm-by date never extends selling.
        return layered with
        {
            Kind = effectiveNow < confirmBy
                ? LicenceStandingKind.ConfirmComputer
                : LicenceStandingKind.ConfirmComputerLapsed,
            ConfirmBy = confirmBy,
            LocksFrom = Earliest(LocksFrom, confirmBy),
        };
    }

    /// <summary>
    /// Layers the remembered trial over the standing: the earlier of the standing's own trial end
    /// and the one the licence memory kept, so removing a trial token never restarts a trial. Once
    /// that trial has ended the standing is ended; it closes for good when the grace has passed on
    /// the entitlement clock or when <see cref="TrialLockoutStarts"/> starts have been counted
    /// after the end.
    /// </summary>
    /// <remarks>
    /// A missing memory or paid evidence leaves the standing as it is, and so does a standing in
    /// force. An unmanaged PC with no trace of ever being managed keeps its standing.
    /// </remarks>
    public LicenceStanding WithLockout(LicenceMemoryView? memory, LicenceEvidence evidence, DateTimeOffset entitlementNow)
    {
        ArgumentNullException.ThrowIfNull(evidence);

        if (memory is null || memory.PaidEvidence) return this;
        if (Kind == LicenceStandingKind.Active) return this;
        if (Kind == LicenceStandingKind.NotManaged && !evidence.IsManaged) return this;
        if (Earliest(TrialEnds, memory.TrialEnd) is not { } trialEnd) return this;

        var locksOutFrom = trialEnd + TrialLockoutGrace;
        var trial = this with
        {
            TrialEnds = trialEnd,
            LocksFrom = Earliest(LocksFrom, trialEnd),
            LocksOutFrom = Earliest(LocksOutFrom, locksOutFrom),
        };

        // A trial still running only carries its dates.
        if (entitlementNow < trialEnd) return trial;

        if (entitlementNow >= locksOutFrom || memory.StartsAfterEnd >= TrialLockoutStarts)
            return trial with { Kind = LicenceStandingKind.TrialLockedOut };

        // Ended but not yet closed: a standing that would still sell is ended; one already locked
        // keeps its own reason.
        return Kind is LicenceStandingKind.NotManaged or LicenceStandingKind.TrialRunning
            ? trial with { Kind = LicenceStandingKind.TrialEnded }
            : trial;
    }

    /// <summary>
    /// What joins the <b>strip</b>: nothing to be said about <c>NotManaged</c> or a healthy <c>Active</c>.
    /// </summary>
    public bool HasStatusItem => Kind is not (LicenceStandingKind.NotManaged or LicenceStandingKind.Active);

    /// <summary>
    /// The judgement, given a <b>decoded</b> cloud outcome and whether this PC is managed.
    /// </summary>
    /// <remarks>
    /// An accepted token is <c>Active</c>, or the subscription's dated shape: a <i>past</i> end is
    /// ended, a <i>future</i> one still running; both carry the claim's lock date.
    ///
    /// <para>The telephone's <c>Activation</c> grant counts as active. The <c>Trial</c> grant drives
    /// the trial flow, locking from the trial's end.</para>
    /// </remarks>
    public static LicenceStanding Judge(
        LicenceLifecycleResult licence, bool managed,
        DateTimeOffset effectiveNow, TelephoneGrant? telephone = null)
    {
        ArgumentNullException.ThrowIfNull(licence);

        // A telephone activation is checked before anything else, so it even outranks a sibling
        // edition's token. It carries no LocksFrom, so no date ever stops selling under it.
        if (telephone is { Kind: TelephoneGrantKind.Activation })
            return new(LicenceStandingKind.Active, null, LicenceLifecycleFailure.None,
                licence.Token?.Claims.SupportWhatsApp, licence.Token?.Claims.BusinessName,
                Subscriptions: licence.Token?.Claims.Subscriptions);

        // A sibling edition's licence — judged before the timer. A code this build cannot
        // name as an edition is not a sibling to name.
        if (licence is { Failure: LicenceLifecycleFailure.OtherEdition, Token: { } sibling })
        {
            var siblingClaims = sibling.Claims;
            // A token whose edition code this build cannot map to an edition is judged not genuine, so inactive,
            // rather than a wrong edition.
            return new(siblingClaims is { EditionCode: not null, Edition: null }
                    ? LicenceStandingKind.Inactive : LicenceStandingKind.WrongEdition,
                null, licence.Failure,
                siblingClaims.SupportWhatsApp, siblingClaims.BusinessName,
                siblingClaims.Edition,
                Subscriptions: siblingClaims.Subscriptions);
        }

        if (licence is { Accepted: true, Token: { } accepted })
        {
            var claims = accepted.Claims;
            if (claims.Kind == LicenceKind.Subscription)
            {
                // The end instant itself already counts as ended. A subscription with no expiry
                // takes the ended branch, with TrialEnds null.
                return claims.SubscriptionExpiry is { } ends && effectiveNow < ends
                    ? new(LicenceStandingKind.TrialRunning, ends, LicenceLifecycleFailure.None,
                        claims.SupportWhatsApp, claims.BusinessName, claims.Edition,
                        Subscriptions: claims.Subscriptions,
                        LocksFrom: LocksFromLicence(claims))
                    : new(LicenceStandingKind.TrialEnded, claims.SubscriptionExpiry,
                        LicenceLifecycleFailure.None,
                        claims.SupportWhatsApp, claims.BusinessName, claims.Edition,
                        Subscriptions: claims.Subscriptions,
                        LocksFrom: LocksFromLicence(claims));
            }

            return new(LicenceStandingKind.Active, null, LicenceLifecycleFailure.None,
                claims.SupportWhatsApp, claims.BusinessName, claims.Edition,
                Subscriptions: claims.Subscriptions,
                LocksFrom: LocksFromLicence(claims));
        }

        // This is reached only when no sibling or accepted token matched. A trial grant without an
        // end date falls through to the managed check.
        if (telephone is { Kind: TelephoneGrantKind.Trial } trial && trial.Ends is { } ends2)
            return new(effectiveNow < ends2
                    ? LicenceStandingKind.TrialRunning : LicenceStandingKind.TrialEnded,
                ends2, LicenceLifecycleFailure.None, null, null,
                LocksFrom: ends2);

        // An unmanaged PC with nothing granted keeps selling with no status item.
        if (!managed) return new(LicenceStandingKind.NotManaged, null, LicenceLifecycleFailure.None, null, null);

        // A managed PC with nothing usable is inactive and keeps the cloud failure so the screen can say why.
        return new(LicenceStandingKind.Inactive, null, licence.Failure, null, null);
    }

    /// <summary>The instant at which a claim stops authorising selling: just past <c>HardExpiry</c>
    /// for a lifetime, the earlier of that and the subscription's end for a subscription.
    /// <c>null</c> is "the claim does not stop anything".</summary>
    public static DateTimeOffset? LocksFromLicence(LicenceTokenClaims claims)
    {
        ArgumentNullException.ThrowIfNull(claims);
        // HardExpiry itself still sells, because LocksAt stops at LocksFrom inclusive, so the lock
        // starts one tick after it. MaxValue means no end, and adding a tick to it would overflow,
        // so it maps to null.
        var lifetime = claims.HardExpiry < DateTimeOffset.MaxValue
            ? claims.HardExpiry.AddTicks(1) : (DateTimeOffset?)null;
        return claims.Kind switch
        {
            LicenceKind.Subscription => Earliest(claims.SubscriptionExpiry, lifetime),
            _ => lifetime,
        };
    }

    /// <summary>
    /// A null bound means "no limit", so it loses to any date, and two nulls give null. For
    /// example, the subscription ends on the 10th and HardExpiry falls on the 20th plus a tick, so
    /// the result is the 10th.
    /// </summary>
    private static DateTimeOffset? Earliest(DateTimeOffset? first, DateTimeOffset? second) => first switch
    {
        { } a when second is { } b => a <= b ? a : b,
        not null => first,
        _ => second,
    };

    /// <summary>
    /// Whether the confirmation modal opens on this standing's arrival: a confirm-by date
    /// due or lapsed, as set by <see cref="WithCheckIn"/>.
    /// </summary>
    public bool OpensConfirmation => Kind is LicenceStandingKind.ConfirmComputer or LicenceStandingKind.ConfirmComputerLapsed;
}
