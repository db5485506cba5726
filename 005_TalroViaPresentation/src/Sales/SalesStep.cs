using TalroVia.Presentation.Containers;

namespace TalroVia.Presentation.Sales;

/// <summary>
/// Names a Sales flow step's container request, so the flow builds the container the ladder picks
/// for it rather than constructing one by hand at each site.
/// </summary>
public static class SalesStep
{
    /// <summary>
    /// The tender step's container request.
    /// </summary>
    public static ContainerRequest Tender { get; } = new(NeedsTheScreenBehindIt: true, FieldCount: 2);

    /// <summary>
    /// The completion step, which retains no back route.
    /// </summary>
    public static ContainerRequest Completion { get; } = new(NeedsTheScreenBehindIt: true, FieldCount: 0);

    /// <summary>
    /// The tier the container ladder assigns <paramref name="step"/>.
    /// </summary>
    public static ContainerTier TierFor(ContainerRequest step) =>
        ContainerLadder.TierFor(step);
}
