namespace TalroVia.Presentation.Containers;

/// <summary>
/// The second panel's geometry as a pure function of the first.
/// </summary>
public static class ContainerGeometry
{
    /// <summary>
    /// How far the second panel's right edge sits from the first panel's right edge.
    /// </summary>
    public const double SecondPanelInset = 32;

    /// <summary>
    /// The width the second panel is laid out at, given the first panel's width.
    /// </summary>
    /// <remarks>
    /// The second panel is the first panel's width less <see cref="SecondPanelInset"/>, never below zero.
    /// A width that is not a finite number is returned unchanged.
    /// </remarks>
    /// <param name="firstPanelWidth">The first panel's width, in effective pixels.</param>
    public static double SecondPanelWidthFrom(double firstPanelWidth)
    {
        // NaN or infinity would survive the subtraction and Math.Max unchanged anyway; returning
        // early makes that explicit.
        if (double.IsNaN(firstPanelWidth) || double.IsInfinity(firstPanelWidth))
        {
            return firstPanelWidth;
        }

        // With the 32 inset, a 400 wide first panel gives 368, and a 20 wide one gives 0 rather
        // than -12.
        return Math.Max(0, firstPanelWidth - SecondPanelInset);
    }
}
