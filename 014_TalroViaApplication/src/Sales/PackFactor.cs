using TalroVia.Core.Quantities;

namespace TalroVia.Application.Sales;

/// <summary>
/// How many base units one line unit stands for. The answer is 1 when the product has no unit,
/// or when the line is sold in a base unit or in the product's own unit. Otherwise it is the
/// line unit's factor to base.
/// </summary>
internal static class PackFactor
{
    /// <summary>
    /// A line unit that shares the product's own unit code counts as 1 even when its factor to base
    /// differs, so a line sold in the product's unit is never scaled a second time.
    /// </summary>
    internal static long Of(Unit lineUnit, Unit? productUnit)
        => productUnit is null || lineUnit.IsBase || string.Equals(lineUnit.Code, productUnit.Code, StringComparison.Ordinal)
            ? 1
            : lineUnit.FactorToBase;
}
