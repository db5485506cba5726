using System;
using Avalonia;
using Avalonia.Controls;

namespace TalroVia.Presentation.Views;

/// <summary>
/// Keeps the text typed in one of these inputs inside the field at every window size
/// by lowering its font size; the size never rises above the design size.
/// </summary>
public static partial class FitInputText
{
    /// <summary>
    /// The smallest font size the text may fall to; below this the digits stop being legible.
    /// </summary>
    public static readonly AttachedProperty<double> MinimumSizeProperty
        = AvaloniaProperty.RegisterAttached<Control, double>("MinimumSize", typeof(FitInputText), 0d);

    public static double GetMinimumSize(Control control) => control.GetValue(MinimumSizeProperty);

    public static void SetMinimumSize(Control control, double value) => control.SetValue(MinimumSizeProperty, value);

    // The measure is exact, so reverting the moment the text is narrower than the field flickers:
    // each change to the size changes the measure.
    private const double Slack = 6d;
    private const double Hysteresis = 12d;

    /// <summary>
    /// The size the text settles on. <paramref name="measuredAtDesign"/> is the text's
    /// width at <paramref name="design"/>.
    /// </summary>
    public static double SizeToFit(double measuredAtDesign, double available, double design, double minimum)
    {
        // Zero or negative widths, and text that already fits, keep the design size.
        if (measuredAtDesign <= 0 || available <= 0 || measuredAtDesign <= available)
        {
            return design;
        }

        // The size scales by the ratio of the available width to the measured width. With a
        // measured width of 200, an available width of 150 and a design size of 24, that gives 18,
        // and a minimum of 20 lifts it to 20. Math.Min stops a minimum above the design size from
        // inverting the clamp bounds.
        return Math.Clamp(design * (available / measuredAtDesign),
            Math.Min(minimum, design), design);
    }
}
