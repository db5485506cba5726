#nullable enable
using TalroVia.Core.Editions;
using TalroVia.Domain.Licensing;

namespace TalroVia.Application.Sync;

/// <summary>
/// One row the application stepped over, and why.
/// </summary>
/// <param name="Kind">The dataset the row belonged to.</param>
/// <param name="Arriving">The revision that arrived.</param>
/// <param name="Held">The revision held locally.</param>
/// <param name="Subject">What the refusal is about.</param>
/// <param name="Reason">Why.</param>
[EditionFeature(Feature.LanSync)]
public sealed record SharedRefusal(
    SharedEntityKind Kind,
    Guid Arriving,
    Guid Held,
    string Subject,
    SharedRefusalReason Reason);

/// <summary>
/// What a dataset's <c>Apply</c> came back with.
/// </summary>
[EditionFeature(Feature.LanSync)]
public sealed record SharedApplyOutcome(
    int Written,
    IReadOnlyList<SharedRefusal> Refusals)
{
    /// <summary>Nothing written and nothing refused.</summary>
    public static SharedApplyOutcome Empty { get; } =
        new(0, []);
}
