using TalroVia.Presentation.Containers;

namespace TalroVia.Presentation.Sales;

/// <summary>
/// The selling screen's input boxes: the ONE place each box's ladder request is declared.
/// The quantity, batch and serial boxes weigh 2; the variant, line price, line quantity and
/// line discount boxes weigh 1.
/// </summary>
public static class SalesCapture
{
    /// <summary>The ladder tier for a request — delegating here keeps every copy on the ONE count-to-tier rule.</summary>
    public static ContainerTier TierFor(ContainerRequest capture) => ContainerLadder.TierFor(capture);

    /// <summary>The unit buttons' quantity box.</summary>
    public static ContainerRequest Quantity { get; } = new(
        FieldCount: 2);

    /// <summary>
    /// The batch box has the same request as the quantity box, including its weight of 2.
    /// </summary>
    public static ContainerRequest Batch { get; } = new(
        FieldCount: 2);

    /// <summary>
    /// Weight 1, the same as the other per-line boxes.
    /// </summary>
    public static ContainerRequest Variant { get; } = new(
        FieldCount: 1);

    /// <summary>
    /// A line price box weighs 1; only the quantity, batch and serial boxes weigh 2.
    /// </summary>
    public static ContainerRequest LinePrice { get; } = new(
        FieldCount: 1);

    /// <summary>A cart line's quantity box.</summary>
    public static ContainerRequest LineQuantity { get; } = new(
        FieldCount: 1);

    /// <summary>
    /// A line discount box weighs 1.
    /// </summary>
    public static ContainerRequest LineDiscount { get; } = new(
        FieldCount: 1);

    /// <summary>The serial box.</summary>
    public static ContainerRequest Serial { get; } = new(
        FieldCount: 2);

    /// <summary>Every request above.</summary>
    public static IReadOnlyList<ContainerRequest> All { get; } =
    [
        Quantity, Batch, Variant, LinePrice, LineDiscount, Serial, LineQuantity,
    ];
}
