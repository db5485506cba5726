using System.Collections.Generic;
using System.Linq;
using TalroVia.Core.Editions;

namespace TalroVia.Application.Licensing;

/// <summary>One copy's independently rejected read, outcome 3.2.2.</summary>
[EditionFeature(Feature.Licensing)]
public sealed record LicenceMemoryRejection(string CopyName, LicenceMemoryRejectionReason Reason);
/// <summary>One read of one section's copy-resident half.</summary>
[EditionFeature(Feature.Licensing)]
public sealed record LicenceMemoryCopyRead(
    string Name, LicenceMemoryRecord Record, bool Rejected = false, bool Authenticated = false);
/// <summary>Outcome 3.1.8: the per-field merge, every copy's failure independent.</summary>
[EditionFeature(Feature.Licensing)]
public sealed record LicenceMemoryMergeResult(LicenceMemoryRecord Record,
    IReadOnlyList<LicenceMemoryRejection> Rejections, bool AnyCopyPresent)
{
    /// <summary>
    /// True only when some rejection names TagFailed or UnverifiedToken; rejections for any other reason
    /// leave it false, and so does an empty list. It is therefore independent of AnyCopyPresent,
    /// which is set by the caller.
    /// </summary>
    public bool AnyCopyRejected => Rejections.Any(rejection => rejection.Reason is
        LicenceMemoryRejectionReason.TagFailed or LicenceMemoryRejectionReason.UnverifiedToken);
}
