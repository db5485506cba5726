using TalroVia.Core.Editions;

namespace TalroVia.Application.Printing;

/// <summary>One way a final per-item label can fail, when a programming interface asks for readiness instead of a label.</summary>
# pragma warning disable HAI002 // Describing why an item can't be labeled, not an exclusion.
[EditionFeature(Feature.BarcodeLabelPrinting)]
public enum WeighedLabelProblem
{
    /// <summary>
    /// Zero: nothing stops the weighed label.
    /// </summary>
    None = 0,

    /// <summary>
    /// No weight has been taken for the item.
    /// </summary>
    NoWeight = 1,

    /// <summary>
    /// The item is not sold by the kilogram.
    /// </summary>
    NotSoldByKilogram = 2,

    /// <summary>
    /// The item has no price.
    /// </summary>
    NoPrice = 3,

    /// <summary>
    /// The item has no code the scale can carry.
    /// </summary>
    NoItemCode = 4,

    /// <summary>
    /// No scale layout is set up.
    /// </summary>
    NoScaleLayout = 5,

    /// <summary>The item has more data than the selected scale protocol can carry; choosing another installed layout is an operator decision.</summary>
    LayoutCannotCarry = 6,

    /// <summary>The integer value cannot be represented by the scale's decimal fields without hiding truncation.</summary>
    PriceTooLarge = 7,

    /// <summary>The integer value exceeds the scale's decimal-field capacity without changing its unit.</summary>
    WeightTooLarge = 8,
}
