/*
 * Turns the installed version string, the fetch outcome and the candidate list into one
 * UpdateCheckReport. The checks run in a fixed order: installed build, fetch outcome, empty list,
 * channel admission of every URL, then version parsing. The first check that fails decides the
 * verdict, and that report carries no offer. Only a verified fetch with at least one newer
 * candidate that is not IsPreRelease yields UpdateAvailable.
 */
using TalroVia.Core.Editions;

namespace TalroVia.Application.Updates;

public static class UpdateAvailability
{
    public static UpdateCheckReport Evaluate(
        string installedVersion,
        UpdateFetchOutcome outcome,
        IReadOnlyList<UpdateCandidate> candidates,
        UpdateChannel? channel = null)
    {
        // An installed version that fails to parse, or is not IsRelease, returns before the
        // outcome is read, so even an Unreachable fetch reports NotAReleaseBuild.
        if (!ReleaseVersion.TryParse(installedVersion, out var installed) || !installed.IsRelease)
            return new UpdateCheckReport(UpdateCheckVerdict.NotAReleaseBuild, null);

        switch (outcome)
        {
            case UpdateFetchOutcome.Unreachable:
                return new UpdateCheckReport(UpdateCheckVerdict.Unreachable, null);

            case UpdateFetchOutcome.SignatureRejected:
                return new UpdateCheckReport(UpdateCheckVerdict.Untrusted, null);

            case UpdateFetchOutcome.Malformed:
                return new UpdateCheckReport(UpdateCheckVerdict.Malformed, null);

            case UpdateFetchOutcome.Verified:
                break;

            // Any other enum value, such as an undefined integer cast to UpdateFetchOutcome, is
            // reported as Malformed.
            default:
                return new UpdateCheckReport(UpdateCheckVerdict.Malformed, null);
        }

        if (candidates is null || candidates.Count is 0)
            return new UpdateCheckReport(UpdateCheckVerdict.UpToDate, null);

        // Every URL is checked before any version is compared, so one candidate the channel does
        // not admit makes the whole list Untrusted. A null channel rejects any non-empty list.
        foreach (var candidate in candidates)
        {
            if (channel is null || !channel.Admits(candidate.DownloadUrl))
                return new UpdateCheckReport(UpdateCheckVerdict.Untrusted, null);
        }

        UpdateCandidate? best = null;
        var bestVersion = default(ReleaseVersion);

        foreach (var candidate in candidates)
        {
            // Likewise, one unparseable version makes the whole report Malformed, even after a
            // better candidate was found.
            if (!ReleaseVersion.TryParse(candidate.Version, out var version))
                return new UpdateCheckReport(UpdateCheckVerdict.Malformed, null);

            // Example: installed 2.0, candidates 1.9, 2.0, 2.1 and 2.2, where 2.2 is IsPreRelease.
            // 1.9 and 2.0 are not newer and 2.2 is a pre-release, so 2.1 is offered.
            if (version.IsPreRelease || version <= installed) continue;

            // The strict comparison keeps the first of equal versions in list order.
            if (best is null || version > bestVersion)
            {
                best = candidate;
                bestVersion = version;
            }
        }

        if (best is null)
            return new UpdateCheckReport(UpdateCheckVerdict.UpToDate, null);

        // The offer uses the parsed version's ToString rather than the candidate's raw string.
        var offer = new UpdateOffer(
            Version: bestVersion.ToString(),
            DownloadUrl: best.DownloadUrl,
            SizeInBytes: best.SizeInBytes,
            IsCritical: best.IsCritical,
            Summary: UpdateSummary.Sanitise(best.Summary));

        return new UpdateCheckReport(UpdateCheckVerdict.UpdateAvailable, offer);
    }
}
