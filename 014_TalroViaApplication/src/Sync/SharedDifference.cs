#nullable enable
using TalroVia.Core.Editions;
using TalroVia.Domain.Licensing;

namespace TalroVia.Application.Sync;

/// <summary>
/// The entities two machines disagree about.
/// </summary>
/// <param name="Wanted">What this machine is missing and must receive.</param>
/// <param name="Extra">What this machine has that the other does not.</param>
[EditionFeature(Feature.LanSync)]
public sealed record SharedDifference(
    IReadOnlyList<SharedManifestEntry> Wanted,
    IReadOnlyList<SharedManifestEntry> Extra)
{
    /// <summary>Two machines that already agree.</summary>
    public static SharedDifference None { get; } =
        new([], []);

    /// <summary>True when nothing is wanted and nothing is extra.</summary>
    public bool IsEmpty => Wanted.Count == 0 && Extra.Count == 0;
}
