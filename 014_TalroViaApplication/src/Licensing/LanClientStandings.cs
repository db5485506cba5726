using System.Diagnostics.CodeAnalysis;
using TalroVia.Core.Editions;

namespace TalroVia.Application.Licensing;

/// <summary>
/// What a LAN client decides about its own copy, once the master's answer has been recorded.
///
/// <para>
/// Every answer starts from the master's view. A missing memory or paid evidence leaves that view as it is; a licence
/// in force takes a lockout from the trial end plus the grace; otherwise the trial end is carried and the memory
/// decides the lockout through <see cref="LicenceStanding.WithLockout"/>.
/// </para>
/// </summary>
[EditionFeature(Feature.LanSealing)]
public static class LanClientStandings
{
    /// <param name="inForce">Whether the master reports a licence in force.</param>
    /// <param name="masterName">The branch's display name, supplied by the caller.</param>
    /// <param name="trialEnd">The master's trial end.</param>
    /// <param name="entitlementNow">Monotonic entitlement-clock reading for the final licence window judgement.</param>
    [SuppressMessage(
        "Design",
        "CA1062:Validate arguments of public methods",
        Justification = "ThrowIfNull is the CA1062-recognised null guard; both parameters are dereferenced.")]
    public static LicenceStanding Build(
        bool inForce,
        string masterName,
        string supportWhatsApp,
        string businessName,
        DateTimeOffset? locksFrom,
        DateTimeOffset? trialEnd,
        LicenceMemoryView? memory,
        LicenceEvidence evidence,
        DateTimeOffset entitlementNow)
    {
        // Only these two are guarded; the other strings are passed through to the standing as
        // given, null included.
        ArgumentNullException.ThrowIfNull(masterName);
        ArgumentNullException.ThrowIfNull(evidence);

        // The master's view: a licence in force carries its own lock time; otherwise the trial
        // locks from its end, and with no trial there is nothing to sell under. No trial end is
        // carried yet.
        var standing = new LicenceStanding(
            inForce ? LicenceStandingKind.Active
                : trialEnd is null ? LicenceStandingKind.Inactive : LicenceStandingKind.TrialRunning,
            null,
            0,
            supportWhatsApp,
            businessName,
            null,
            null,
            null,
            null,
            null,
            masterName,
            inForce ? locksFrom : trialEnd,
            null);

        // A missing memory or paid evidence leaves the master's view as it is.
        if (memory is null || memory.PaidEvidence)
            return standing;

        // A licence in force locks out only once the trial end and its grace have passed.
        if (inForce)
            return trialEnd is { } end
                ? standing with { LocksOutFrom = end + LicenceStanding.TrialLockoutGrace }
                : standing;

        // Only the trial path carries the trial end, so the memory's lockout is judged against it
        // with the entitlement clock rather than wall time.
        return (standing with { TrialEnds = trialEnd }).WithLockout(memory, evidence, entitlementNow);
    }
}
