using System.Linq;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.LogicalTree;

namespace TalroVia.Presentation.Views;

/// <summary>Lays a label beside its control while there is room and below it when there is not. Label then Control, in that order.</summary>
public sealed partial class LabelAndControl : Avalonia.Controls.Panel
{
    /// <summary>
    /// Width held for the label when side by side; changing it or Spacing re-runs measure, since
    /// either can flip the layout.
    /// </summary>
    public static readonly StyledProperty<double> MinLabelWidthProperty =
        AvaloniaProperty.Register<LabelAndControl, double>(nameof(MinLabelWidth), 220);

    public static readonly StyledProperty<double> SpacingProperty =
        AvaloniaProperty.Register<LabelAndControl, double>(nameof(Spacing), 16);

    private bool arrangedSideBySide;

    static LabelAndControl()
    {
        AffectsMeasure<LabelAndControl>(MinLabelWidthProperty, SpacingProperty);
    }

    public double MinLabelWidth
    {
        get => GetValue(MinLabelWidthProperty);
        set => SetValue(MinLabelWidthProperty, value);
    }

    public double Spacing
    {
        get => GetValue(SpacingProperty);
        set => SetValue(SpacingProperty, value);
    }

    /// <summary>The label and the control, each null when it is missing or not visible.</summary>
    private (Control? Label, Control? Control) Parts()
    {
        // Position, not type, decides the role: the first child is the label and the second the
        // control, and any further children are not part of the layout.
        var label = Children.Count > 0 && Children[0].IsVisible ? Children[0] : null;
        var control = Children.Count > 1 && Children[1].IsVisible ? Children[1] : null;

        return (label, control);
    }

    /// <summary>Whether the control beside the label fits in the width offered, asked of a fresh measure so the answer does not depend on the size each child last had. Infinite width fits - there is nothing to constrain against, and asking would measure a control to no purpose.</summary>
    private bool FitsSideBySide(double width, Control? control)
    {
        // A segmented toggle always goes below its label, however wide the space offered.
        if (control is null || HoldsSegmentedToggle(control)) return false;
        if (double.IsInfinity(width)) return true;

        // An unconstrained measure gives the control's natural width. With MinLabelWidth 220 and
        // Spacing 16, a control 300 wide fits beside the label only when at least 536 is offered.
        control.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));

        return MinLabelWidth + Spacing + control.DesiredSize.Width <= width;
    }

    /// <summary>Whether the control is, or holds, a segmented toggle (a <see cref="SegmentedPanel"/> or a list styled "segmented").</summary>
    private static bool HoldsSegmentedToggle(Control control) =>
        IsSegmented(control) || control.GetLogicalDescendants().OfType<Control>().Any(IsSegmented);

    private static bool IsSegmented(Control control) => control is SegmentedPanel || control.Classes.Contains("segmented");
}
