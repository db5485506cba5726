namespace TalroVia.Presentation.Localisation;

/// <summary>
/// The words about a purchase order line's cost, kept beside their code.
/// </summary>
public static class PurchaseCostStringKeys
{
    // Why the cost box is empty.
    public static readonly ResourceKey PoNotListed = ResourceKey.For("po.line.not-listed");

    /// <summary>
    /// Each key gives one reason the line's cost box is empty.
    /// </summary>
    public static readonly ResourceKey PoAgreed = ResourceKey.For("po.line.agreed");
}
