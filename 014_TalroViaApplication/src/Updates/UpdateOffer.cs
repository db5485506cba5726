/*
 * Immutable results of an update check. HasOffer is true only when the verdict is UpdateAvailable
 * and an offer is present.
 */
using TalroVia.Core.Editions;

namespace TalroVia.Application.Updates;

public sealed record UpdateOffer(string Version, string DownloadUrl, long SizeInBytes, bool IsCritical, string? Summary = null);

public sealed record UpdateCheckReport(UpdateCheckVerdict Verdict, UpdateOffer? Offer)
{
    public bool HasOffer => Verdict == UpdateCheckVerdict.UpdateAvailable && Offer is not null;
}
