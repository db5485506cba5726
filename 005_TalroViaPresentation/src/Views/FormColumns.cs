/*
 * Lays out the panel's visible children either in one stacked column or, once a finite width
 * reaches BreakWidth, in two columns. Plan decides each child's slot (x and width) and sorts the
 * slots into the stack, the head grid, or the left and right columns. Heights turns the children's
 * measured heights into head row heights and a total height. Measure and arrange both run the
 * plan, and measuredWidth records the measured width so arrange can tell when the children must be
 * measured again.
 */
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;

namespace TalroVia.Presentation.Views;

/// <summary>
/// Draws a form in two columns when there is room and in one when there is not.
/// </summary>
public sealed class FormColumns : Panel
{
    /// <summary>
    /// Children without a zone default to Head, so in two-column mode they fill the paired rows
    /// above the left and right columns.
    /// </summary>
    public static readonly AttachedProperty<FormZone> ZoneProperty =
        AvaloniaProperty.RegisterAttached<FormColumns, Control, FormZone>("Zone", FormZone.Head);

    public static readonly StyledProperty<double> SpacingProperty =
        AvaloniaProperty.Register<FormColumns, double>(nameof(Spacing), 24);

    public static readonly StyledProperty<double> BreakWidthProperty =
        AvaloniaProperty.Register<FormColumns, double>(nameof(BreakWidth), 900);

    static FormColumns()
    {
        // A change to either value can change the column plan, so both trigger a new measure pass.
        AffectsMeasure<FormColumns>(SpacingProperty, BreakWidthProperty);
    }

    public double Spacing
    {
        get => GetValue(SpacingProperty);
        set => SetValue(SpacingProperty, value);
    }

    public double BreakWidth
    {
        get => GetValue(BreakWidthProperty);
        set => SetValue(BreakWidthProperty, value);
    }

    public static FormZone GetZone(Control control) => control.GetValue(ZoneProperty);
    public static void SetZone(Control control, FormZone value) => control.SetValue(ZoneProperty, value);

    // Both passes call Plan before Heights: MeasureOverride's first statement is the Plan
    // call, Heights receives that Layout as a parameter, and ArrangeOverride's first is the
    // second Plan call, so Plan runs once per pass and Heights never runs without its Plan.
    protected override Size MeasureOverride(Size availableSize)
    {
        // Stored so ArrangeOverride can see whether it receives the same width; the initial NaN
        // never equals a finite width.
        measuredWidth = availableSize.Width;
        Layout layout = Plan(availableSize.Width);

        foreach (Slot slot in layout.Slots)
        {
            // Only the width is constrained, so each child reports its natural height for its
            // slot.
            slot.Child.Measure(new Size(slot.Width, double.PositiveInfinity));
        }

        (double height, _) = Heights(layout);
        // With unbounded width the panel asks for its widest slot, which is the 880 fallback
        // whenever there are children, since an unbounded plan is always stacked.
        return new Size(double.IsInfinity(availableSize.Width) ? layout.WidestChild : availableSize.Width, height);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        Layout layout = Plan(finalSize.Width);

        // Measure's answer still holds unless the width changed since; a changed width can
        // flip the plan between one and two columns, so the children are measured again
        // for their new slots.
        if (!measuredWidth.Equals(finalSize.Width))
        {
            foreach (Slot slot in layout.Slots)
            {
                slot.Child.Measure(new Size(slot.Width, double.PositiveInfinity));
            }
        }

        double[] headRows = Heights(layout).rows;
        double y = 0;
        int row = 0;

        // In stacked mode Stack holds every child and Head, Left and Right are empty; in
        // two-column mode Stack is empty. So only one group of loops places anything.
        foreach (Slot slot in layout.Stack)
        {
            slot.Child.Arrange(new Rect(0, y, slot.Width, slot.Child.DesiredSize.Height));
            y += slot.Child.DesiredSize.Height + Spacing;
        }

        // Head slots are laid out HeadColumns at a time; each child in a row is stretched to that
        // row's tallest height.
        for (int r = 0; r < layout.Head.Count; r += layout.HeadColumns)
        {
            double height = headRows[row++];
            for (int c = 0; c < layout.HeadColumns && r + c < layout.Head.Count; c++)
            {
                Slot slot = layout.Head[r + c];
                slot.Child.Arrange(new Rect(slot.X, y, slot.Width, height));
            }
            y += height + Spacing;
        }

        // Both columns start at the same y below the head, so the left and right columns grow
        // independently of each other.
        foreach (List<Slot> column in new[] { layout.Left, layout.Right })
        {
            double yPosition = y;
            foreach (Slot slot in column)
            {
                slot.Child.Arrange(new Rect(slot.X, yPosition, slot.Width, slot.Child.DesiredSize.Height));
                yPosition += slot.Child.DesiredSize.Height + Spacing;
            }
        }

        return finalSize;
    }

    private Layout Plan(double width)
    {
        List<Control> visible = Children.Where(child => child.IsVisible).ToList();
        // An unbounded width always stacks, because there is no column width to halve.
        bool columned = !double.IsInfinity(width) && width >= BreakWidth;
        // Stacked slots need a finite width to measure against, so 880 stands in when the width is
        // unbounded.
        double slackWidth = double.IsInfinity(width) ? 880 : width;
        var layout = new Layout();

        if (!columned)
        {
            foreach (Control child in visible)
            {
                Slot slot = new(child, 0, slackWidth);
                layout.Slots.Add(slot);
                layout.Stack.Add(slot);
            }
            return layout;
        }

        // For example, width 1000 and Spacing 24 give two columns 488 wide, with the right column
        // starting at x 512.
        double columnWidth = (width - Spacing) / 2;
        layout.HeadColumns = 2;
        foreach (Control child in visible)
        {
            switch (GetZone(child))
            {
                case FormZone.Left:
                    layout.Add(layout.Left, new Slot(child, 0, columnWidth));
                    break;
                case FormZone.Right:
                    layout.Add(layout.Right, new Slot(child, columnWidth + Spacing, columnWidth));
                    break;
                default:
                    int index = layout.Head.Count;
                    // Head slots alternate between the left and right column by arrival order, so
                    // the third head child starts a new row at x 0.
                    layout.Add(layout.Head, new Slot(child, index % 2 == 0 ? 0 : columnWidth + Spacing, columnWidth));
                    break;
            }
        }

        return layout;
    }

    private (double height, double[] rows) Heights(Layout layout)
    {
        if (layout.Stack.Count > 0)
        {
            // N stacked children have N - 1 gaps between them.
            double stackHeight = layout.Stack.Sum(slot => slot.Child.DesiredSize.Height) + Spacing * System.Math.Max(0, layout.Stack.Count - 1);
            return (stackHeight, System.Array.Empty<double>());
        }

        var rows = new List<double>();
        for (int r = 0; r < layout.Head.Count; r += layout.HeadColumns)
        {
            double height = 0;
            for (int c = 0; c < layout.HeadColumns && r + c < layout.Head.Count; c++)
            {
                height = System.Math.Max(height, layout.Head[r + c].Child.DesiredSize.Height);
            }
            rows.Add(height);
        }

        // This counts one gap below every head row, including the last one, which separates the
        // head from the columns.
        double headHeight = rows.Sum() + Spacing * rows.Count;
        double left = ColumnHeight(layout.Left);
        double right = ColumnHeight(layout.Right);
        double columned = System.Math.Max(left, right);
        double total = headHeight + columned;
        // If both columns are empty, the gap after the last head row has nothing below it and is
        // removed; with no head rows there was no gap to remove.
        return (columned > 0 || rows.Count == 0 ? total : total - Spacing, rows.ToArray());
    }

    private double ColumnHeight(List<Slot> column)
        => column.Count == 0 ? 0 : column.Sum(slot => slot.Child.DesiredSize.Height) + Spacing * (column.Count - 1);

    private sealed record Slot(Control Child, double X, double Width);

    // The width of the last measure pass.
    private double measuredWidth = double.NaN;

    /// <summary>
    /// Slots holds every slot exactly once, whichever group it belongs to, so measuring and
    /// WidestChild can cover all children without checking the mode.
    /// </summary>
    private sealed class Layout
    {
        public List<Slot> Slots { get; } = new();
        public List<Slot> Stack { get; } = new();
        public List<Slot> Head { get; } = new();
        public List<Slot> Left { get; } = new();
        public List<Slot> Right { get; } = new();
        /// <summary>
        /// Stays 1 in stacked mode, where Head is empty; Plan sets it to 2 for the two-column grid.
        /// </summary>
        public int HeadColumns { get; set; } = 1;
        public double WidestChild => Slots.Count == 0 ? 0 : Slots.Max(slot => slot.Width);

        public void Add(List<Slot> list, Slot slot)
        {
            list.Add(slot);
            Slots.Add(slot);
        }
    }
}
