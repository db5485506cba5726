/*
 * Builds, in code rather than markup, the visual trees for one cash session entry and the summary
 * of its closing. Every control binds by property name to whatever DataContext it inherits, so
 * neither method takes or sets data. An entry shows stamp, title and amount in one header row,
 * then optional notes, then a ContentControl bound to ClosingDetail. That ContentControl turns a
 * SessionCloseViewModel into the closing summary through a data template.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Views;

public sealed partial class CashManagementView : UserControl
{

    /// <summary>
    /// Static, so each call returns a fresh tree; the bindings resolve only once the returned
    /// Border gets a DataContext that has Stamp, Title, AmountText, Notes and ClosingDetail.
    /// </summary>
    private static Control BuildSessionEntry()
    {
        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            ColumnSpacing = 12
        };

        // Left-to-right is forced so the stamp keeps its reading order even inside a right-to-left
        // parent.
        var stamp = new StampText
        {
            FlowDirection = FlowDirection.LeftToRight,
            FontWeight = FontWeight.SemiBold
        };
        Grid.SetColumn(stamp, 0);
        stamp.Bind(StampText.StampProperty, new Binding("Stamp"));
        header.Children.Add(stamp);

        var title = new TextBlock { TextWrapping = TextWrapping.Wrap };
        Grid.SetColumn(title, 1);
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        header.Children.Add(title);

        // With MinWidth 100 and right alignment, amounts in stacked entries line up in a column of
        // at least that width.
        var amount = new TextBlock
        {
            FlowDirection = FlowDirection.LeftToRight,
            TextAlignment = TextAlignment.Right,
            MinWidth = 100
        };
        Grid.SetColumn(amount, 2);
        amount.Bind(TextBlock.TextProperty, new Binding("AmountText"));
        header.Children.Add(amount);

        var notes = new TextBlock();
        notes.Bind(TextBlock.TextProperty, new Binding("Notes"));
        // When Notes is null or empty the block is hidden, so the StackPanel leaves no gap for it.
        notes.Bind(Visual.IsVisibleProperty, new Binding("Notes") { Converter = StringConverters.IsNotNullOrEmpty });
        notes.Classes.Add("hint");

        var closing = new ContentControl();
        closing.Bind(ContentControl.ContentProperty, new Binding("ClosingDetail"));
        // The template is used only when ClosingDetail is a SessionCloseViewModel, and the built
        // summary then binds to that object; a null ClosingDetail leaves the area empty.
        closing.DataTemplates.Add(new FuncDataTemplate<SessionCloseViewModel>((_, _) => BuildSessionCloseSummary()));

        var content = new StackPanel { Spacing = 3 };
        content.Children.Add(header);
        content.Children.Add(notes);
        content.Children.Add(closing);

        return new Border
        {
            Padding = new Thickness(0, 6),
            Margin = new Thickness(0, 2),
            Child = content
        };
    }

    /// <summary>
    /// Uses the same stamp and title header as an entry, without the amount column.
    /// </summary>
    private static Control BuildSessionCloseSummary()
    {
        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            ColumnSpacing = 12
        };

        var stamp = new StampText { FlowDirection = FlowDirection.LeftToRight };
        Grid.SetColumn(stamp, 0);
        stamp.Bind(StampText.StampProperty, new Binding("Stamp"));
        header.Children.Add(stamp);

        var title = new TextBlock { TextWrapping = TextWrapping.Wrap };
        Grid.SetColumn(title, 1);
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        header.Children.Add(title);

        var details = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*"),
            ColumnSpacing = 16
        };

        var time = new TextBlock { FlowDirection = FlowDirection.LeftToRight };
        Grid.SetColumn(time, 0);
        time.Bind(TextBlock.TextProperty, new Binding("TimeText"));
        details.Children.Add(time);

        var cashier = new TextBlock { FlowDirection = FlowDirection.LeftToRight };
        Grid.SetColumn(cashier, 1);
        cashier.Bind(TextBlock.TextProperty, new Binding("CashierName"));
        details.Children.Add(cashier);

        // The star column gives notes the width left after time and cashier, so long notes wrap
        // there instead of widening the grid.
        var notes = new TextBlock
        {
            TextAlignment = TextAlignment.Right,
            TextWrapping = TextWrapping.Wrap
        };
        Grid.SetColumn(notes, 2);
        notes.Bind(TextBlock.TextProperty, new Binding("Notes"));
        details.Children.Add(notes);

        var content = new StackPanel { Spacing = 3 };
        content.Children.Add(header);
        content.Children.Add(details);
        return content;
    }
}
