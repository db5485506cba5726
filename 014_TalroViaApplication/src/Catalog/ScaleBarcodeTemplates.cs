/*
 * Supplies the two in-store scale label templates: weight under prefix 21 and price under prefix
 * 22. Each has a fixed Guid, and the two share the same layout arguments.
 */
using TalroVia.Domain.Catalog;

namespace TalroVia.Application.Catalog;

public static class ScaleBarcodeTemplates
{
    private static readonly Guid WeightUid = new("0192d1a0-0000-7000-8000-00000000ae21");
    private static readonly Guid PriceUid = new("0192d1a0-0000-7000-8000-00000000ae22");

    public const string WeightPrefix = "21";
    public const string PricePrefix = "22";
    public const int ItemCodeLength = 5;

    public static BarcodeTemplate Weight { get; } = new(
        WeightUid,
        "Scale label: weight (21)",
        WeightPrefix,
        13,
        2,
        5,
        7,
        5,
        3,
        EmbeddedDataKind.Weight,
        true,
        true,
        true);

    /// <summary>
    /// The price template takes minorUnits in the position where the weight template has a fixed 3.
    /// </summary>
    public static BarcodeTemplate PriceAt(int minorUnits) => new(
        PriceUid,
        "Scale label: price (22)",
        PricePrefix,
        13,
        2,
        5,
        7,
        5,
        minorUnits,
        EmbeddedDataKind.Price,
        true,
        true,
        true);

    // Weight before price.
    public static IReadOnlyList<BarcodeTemplate> For(int minorUnits)
    {
        // The price template is left out when its Validate check fails. Weight is always returned,
        // and it comes first.
        var price = PriceAt(minorUnits);
        return price.Validate()
            ? [Weight, price]
            : [Weight];
    }
}
