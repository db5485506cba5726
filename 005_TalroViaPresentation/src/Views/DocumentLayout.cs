/*
 * Switches a templated grid between two arrangements according to the width offered during
 * measure. Below StackBelow, details sit in an auto-height top row with the lines filling the row
 * beneath; otherwise details take a fixed-width left column and the lines fill the rest.
 * OnApplyTemplate finds the three named parts and applies the current arrangement. MeasureOverride
 * updates the private isStacked flag, raises IsStacked and rebuilds the grid only when the width
 * comparison changes. Arrange does nothing until all three parts are found.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Metadata;
using Avalonia.Controls.Primitives;

namespace TalroVia.Presentation.Views;

/// A document's details beside its lines, or stacked with them when the
/// layout is narrow.
[TemplatePart("PART_Body", typeof(Grid))]
[TemplatePart("PART_Details", typeof(Control))]
[TemplatePart("PART_Lines", typeof(Control))]
public sealed class DocumentLayout : TemplatedControl
{
    public static readonly StyledProperty<object?> HeaderProperty =
        AvaloniaProperty.Register<DocumentLayout, object?>(nameof(Header));
    public static readonly StyledProperty<object?> DetailsProperty =
        AvaloniaProperty.Register<DocumentLayout, object?>(nameof(Details));
    public static readonly StyledProperty<object?> LinesProperty =
        AvaloniaProperty.Register<DocumentLayout, object?>(nameof(Lines));
    /// <summary>
    /// Read only inside Arrange, so a new value shows up the next time the grid is rebuilt.
    /// </summary>
    public static readonly StyledProperty<double> DetailsWidthProperty =
        AvaloniaProperty.Register<DocumentLayout, double>(nameof(DetailsWidth), 320);
    /// <summary>
    /// The comparison is strict: with the default, a width of 899.5 stacks and a width of 900 does
    /// not.
    /// </summary>
    public static readonly StyledProperty<double> StackBelowProperty =
        AvaloniaProperty.Register<DocumentLayout, double>(nameof(StackBelow), 900);
    /// <summary>
    /// IsStacked is read-only: its getter returns the private field, which the measure pass sets
    /// from the width on offer.
    /// </summary>
    public static readonly DirectProperty<DocumentLayout, bool> IsStackedProperty =
        AvaloniaProperty.RegisterDirect<DocumentLayout, bool>(nameof(IsStacked), layout => layout.isStacked);

    public object? Header { get => GetValue(HeaderProperty); set => SetValue(HeaderProperty, value); }
    public object? Details { get => GetValue(DetailsProperty); set => SetValue(DetailsProperty, value); }
    public object? Lines { get => GetValue(LinesProperty); set => SetValue(LinesProperty, value); }
    /// The width the details column is pinned to in the wide
    /// arrangement: the lines get what is left.
    public double DetailsWidth { get => GetValue(DetailsWidthProperty); set => SetValue(DetailsWidthProperty, value); }
    /// The width below which the layout is stacked.
    public double StackBelow { get => GetValue(StackBelowProperty); set => SetValue(StackBelowProperty, value); }
    public bool IsStacked => isStacked;

    private const string BodyPart = "PART_Body";
    private const string DetailsPart = "PART_Details";
    private const string LinesPart = "PART_Lines";

    private Grid? body;
    private Control? details;
    private Control? lines;
    /// <summary>
    /// Starts false, so the first template application lays the grid out wide, and measure switches
    /// it if the offered width is narrower.
    /// </summary>
    private bool isStacked;

    protected override void OnApplyTemplate(TemplateAppliedEventArgs e)
    {
        base.OnApplyTemplate(e);
        body = e.NameScope.Find<Grid>(BodyPart);
        details = e.NameScope.Find<Control>(DetailsPart);
        lines = e.NameScope.Find<Control>(LinesPart);
        // Reapplies whichever arrangement the flag already holds, so a replaced template matches
        // the last measured width.
        Arrange(isStacked);
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        // The grid is rearranged before it is measured, and only when the width crosses StackBelow.
        var stacked = availableSize.Width < StackBelow;
        // Rebuilding only on a change keeps repeated measure passes at an unchanged width from
        // clearing and re-adding the grid definitions. For example, with the flag false, a width
        // of 1200 leaves the grid alone, while 700 flips the flag and rebuilds the grid.
        if (stacked != isStacked)
        {
            // Updates the field and notifies IsStacked listeners in one step.
            SetAndRaise(IsStackedProperty, ref isStacked, stacked);
            Arrange(stacked);
        }
        return base.MeasureOverride(availableSize);
    }

    private void Arrange(bool stacked)
    {
        // If a part is missing, the flag has still been updated but the grid is left as the
        // template defined it.
        if (body is null || details is null || lines is null)
        {
            return;
        }
        // Both collections are emptied first so definitions from the other arrangement do not
        // remain.
        body.ColumnDefinitions.Clear();
        body.RowDefinitions.Clear();
        if (stacked)
        {
            body.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            body.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            body.RowDefinitions.Add(new RowDefinition(GridLength.Star));
            Grid.SetColumn(lines, 0);
            Grid.SetRow(lines, 1);
        }
        else
        {
            body.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(DetailsWidth)));
            body.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            body.RowDefinitions.Add(new RowDefinition(GridLength.Star));
            Grid.SetColumn(lines, 1);
            Grid.SetRow(lines, 0);
        }
        // Details stay in the first cell in both arrangements, so only the lines move.
        Grid.SetColumn(details, 0);
        Grid.SetRow(details, 0);
    }
}
