using System.Diagnostics.CodeAnalysis;
using TalroVia.Core.Editions;

namespace TalroVia.Application.Licensing;

/// <summary>
/// What one member's durable copy recorded about this shop's standing.
/// </summary>
[EditionFeature(Feature.LanSealing)]
public sealed record LicenceMemoryView(
    DateTimeOffset? TrialEnd,
    DateTimeOffset LatestSeen,
    bool PaidEvidence,
    int StartsAfterEnd,
    Guid? BusinessUid,
    bool AnyCopyRejected);
