/*
 * Builds the cell controls for a table of purchase bills. Each builder returns a new control tree
 * whose bindings resolve against the row item, so the same builder serves every bill. The one
 * exception is the enter-their-bill button: FromTable points its bindings at the enclosing
 * BrarivanTable, so its label and visibility come from the page. Money figures go inside a
 * right-aligned FitFigure.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace TalroVia.Presentation.Views;

public sealed partial class PurchaseBillsPageView : UserControl
{
    /// <summary>
    /// Stacks the supplier name over an optional hint line. The name ends in an ellipsis when it
    /// runs too long.
    /// </summary>
    private static Control BuildSupplierCell()
    {
        var panel = new StackPanel
        {
            Spacing = 2,
            VerticalAlignment = VerticalAlignment.Center
        };

        var name = new TextBlock();
        panel.Children.Add(name);
        name.Bind(TextBlock.TextProperty, new Binding("SupplierName"));
        name.TextTrimming = TextTrimming.CharacterEllipsis;

        var hint = new TextBlock();
        panel.Children.Add(hint);
        hint.Bind(TextBlock.TextProperty, new Binding("SupplierHint"));
        hint.Classes.Add("hint");
        // The hint is hidden while HasSupplierHint is false, and the stack then lays out only the
        // name.
        hint.Bind(Visual.IsVisibleProperty, new Binding("HasSupplierHint"));

        return panel;
    }

    private static Control BuildReferenceCell()
    {
        var reference = new TextBlock();
        reference.Bind(TextBlock.TextProperty, new Binding("Reference"));
        reference.VerticalAlignment = VerticalAlignment.Center;
        reference.TextTrimming = TextTrimming.CharacterEllipsis;
        // Pins the reference to left-to-right, whatever flow direction it would otherwise inherit
        // from the layout.
        reference.FlowDirection = FlowDirection.LeftToRight;
        return reference;
    }

    private static Control BuildTotalCell()
    {
        var fit = new FitFigure
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center
        };

        var total = new TextBlock();
        fit.Child = total;
        total.Bind(TextBlock.TextProperty, new Binding("TotalText"));
        total.Classes.Add("figure");
        total.Classes.Add("strong");
        // NoWrap keeps the whole amount on one line inside the FitFigure rather than splitting its
        // digits across lines.
        total.TextWrapping = TextWrapping.NoWrap;

        return fit;
    }

    /// <summary>
    /// This builder is an instance method, not static, because it attaches the instance handler
    /// OnEnterTheirBill to the button.
    /// </summary>
    private Control BuildEnterTheirBillButton()
    {
        var button = new Button();
        button.Classes.Add("secondary");
        button.HorizontalAlignment = HorizontalAlignment.Left;
        button.Click += OnEnterTheirBill;
        // Resolves against the enclosing BrarivanTable's DataContext rather than the row item, so the
        // label and visibility come from the page, not from each bill.
        button.Bind(ContentControl.ContentProperty, FromTable("DataContext.Labels.EnterTheirBill"));
        button.Bind(Visual.IsVisibleProperty, FromTable("DataContext.CanEnterTheirBill"));
        return button;
    }

    private static Control BuildTitleCell()
    {
        var panel = new StackPanel
        {
            Spacing = 2,
            VerticalAlignment = VerticalAlignment.Center
        };

        var title = new TextBlock();
        panel.Children.Add(title);
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        title.FontWeight = FontWeight.SemiBold;
        title.TextWrapping = TextWrapping.Wrap;

        var subtitle = new TextBlock();
        panel.Children.Add(subtitle);
        subtitle.Bind(TextBlock.TextProperty, new Binding("Subtitle"));
        subtitle.Classes.Add("hint");
        subtitle.Bind(Visual.IsVisibleProperty, new Binding("HasSubtitle"));
        // The subtitle is pinned to left-to-right, as the reference is, while the title keeps the
        // inherited direction.
        subtitle.FlowDirection = FlowDirection.LeftToRight;

        return panel;
    }

    /// <summary>
    /// Unlike the total and balance cells, this one sets no FitFigure wrapper and no alignment.
    /// </summary>
    private static Control BuildPaidCell()
    {
        var paid = new TextBlock();
        paid.Bind(TextBlock.TextProperty, new Binding("PaidText"));
        paid.Classes.Add("figure");
        return paid;
    }

    private static Control BuildBalanceCell()
    {
        var fit = new FitFigure
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center
        };

        var balance = new TextBlock();
        fit.Child = balance;
        balance.Bind(TextBlock.TextProperty, new Binding("BalanceText"));
        balance.Classes.Add("figure");
        balance.Classes.Add("strong");
        // The "danger" class is present only while the row's IsOverdue is true. For example, an
        // overdue bill shows its balance with both the "strong" and "danger" classes.
        balance.BindClass("danger", new Binding("IsOverdue"), null!);
        balance.TextWrapping = TextWrapping.NoWrap;

        return fit;
    }

    /// <summary>
    /// Walks up to the nearest BrarivanTable ancestor; until the cell sits under one, these bindings
    /// yield no value.
    /// </summary>
    private static Binding FromTable(string path) =>
        new(path)
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(BrarivanTable)
            }
        };
}
