using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Media;

namespace TalroVia.Presentation.Views;

public sealed partial class SalesHistoryView : UserControl
{
    /// <summary>
    /// A quiet note: a heading beside its figure on one row, and below them a wrapped hint
    /// that shows only while its flag is set. The paths name the bound item's members.
    /// </summary>
    private static Control BuildQuietNote(string headingPath, string figurePath, string hintPath, string showHintPath)
    {
        var heading = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            TextWrapping = TextWrapping.Wrap,
        };
        Grid.SetColumn(heading, 0);
        heading.Bind(TextBlock.TextProperty, new Binding(headingPath));

        var figure = new TextBlock
        {
            FontWeight = FontWeight.Bold,
        };
        Grid.SetColumn(figure, 1);
        figure.Bind(TextBlock.TextProperty, new Binding(figurePath));
        figure.Classes.Add("tabular");

        // The heading takes the star column and wraps, while the figure's Auto column keeps its
        // full width, so a long heading never squeezes the number.
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            ColumnSpacing = 12,
        };
        row.Children.Add(heading);
        row.Children.Add(figure);

        var hint = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
        };
        hint.Bind(TextBlock.TextProperty, new Binding(hintPath));
        // While the flag is false the hint is hidden and takes no space in the stack, so the note
        // shrinks to the single row.
        hint.Bind(Visual.IsVisibleProperty, new Binding(showHintPath));
        hint.Classes.Add("hint");

        var stack = new StackPanel
        {
            Spacing = 2,
        };
        stack.Children.Add(row);
        stack.Children.Add(hint);

        // The bottom margin of 8 keeps consecutive notes apart.
        var note = new Border
        {
            Margin = new Thickness(0, 0, 0, 8),
            Child = stack,
        };
        note.Classes.Add("quiet-note");
        return note;
    }
}
