/*
 * Builds the bill page's pieces as static factories that return new Avalonia control trees. Each
 * one binds TextBlocks by property name, so the values come from whatever DataContext the caller
 * places the tree under. They share no state and can be called in any order.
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
    /// The title wraps across lines. The subtitle is shown only when HasSubtitle is true, and it is
    /// laid out left-to-right.
    /// </summary>
    private static StackPanel BuildHeading() => new StackPanel
    {
        Spacing = 2,
        VerticalAlignment = VerticalAlignment.Center,
        Children =
        {
            new TextBlock { Classes = { "strong" }, [!TextBlock.TextProperty] = new Binding("Title"), TextWrapping = TextWrapping.Wrap },
            new TextBlock { Classes = { "hint" }, [!TextBlock.TextProperty] = new Binding("Subtitle"), [!Visual.IsVisibleProperty] = new Binding("HasSubtitle"), FlowDirection = FlowDirection.LeftToRight },
        }
    };

    private static TextBlock BuildFigure() => new TextBlock
    {
        Classes = { "figure", "strong" },
        [!TextBlock.TextProperty] = new Binding("Value"),
    };

    private static StackPanel BuildRow()
    {
        // NoWrap keeps the amount on one line inside its FitFigure.
        var amount = new TextBlock { Classes = { "figure" }, [!TextBlock.TextProperty] = new Binding("AmountText"), TextWrapping = TextWrapping.NoWrap };
        // IsOverdue drives both the warning class here and the DueHint's visibility below, so an
        // overdue row gets the styled amount and its hint together.
        amount.BindClass("warning", new Binding("IsOverdue"), null);

        return new StackPanel
        {
            Spacing = 2,
            VerticalAlignment = VerticalAlignment.Center,
            Children =
            {
                new FitFigure { HorizontalAlignment = HorizontalAlignment.Right, Child = amount },
                new TextBlock { Classes = { "hint" }, [!TextBlock.TextProperty] = new Binding("DueHint"), HorizontalAlignment = HorizontalAlignment.Right, [!Visual.IsVisibleProperty] = new Binding("IsOverdue") },
            }
        };
    }

    /// <summary>
    /// The balance text has the warning class set directly, so it keeps that style whatever the
    /// data says.
    /// </summary>
    private static FitFigure BuildHeaderRow() => new FitFigure
    {
        HorizontalAlignment = HorizontalAlignment.Right,
        VerticalAlignment = VerticalAlignment.Center,
        Child = new TextBlock { Classes = { "figure", "strong", "warning" }, [!TextBlock.TextProperty] = new Binding("BalanceText"), TextWrapping = TextWrapping.NoWrap },
    };

    /// <summary>
    /// Unlike the balance, the total has no warning class.
    /// </summary>
    private static FitFigure BuildAdviceLine() => new FitFigure
    {
        HorizontalAlignment = HorizontalAlignment.Right,
        VerticalAlignment = VerticalAlignment.Center,
        Child = new TextBlock { Classes = { "figure", "strong" }, [!TextBlock.TextProperty] = new Binding("TotalText"), TextWrapping = TextWrapping.NoWrap }
    };
}
