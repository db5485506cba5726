using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Features.Interchange.BulkEdit;

/// <summary>
/// The strip shown while cells are selected, with one row per change that
/// would be made to them.
/// </summary>
[EditionFeature(Feature.BulkEditGrid)]
public sealed partial class BulkEditChangeSelectedView : UserControl
{
    public BulkEditChangeSelectedView() => InitializeComponent();

    /// <summary>
    /// One row of the strip: the title, two values beside it, and a warning
    /// in the warning colour.
    /// </summary>
    internal static Grid BuildChangeRow()
    {
        // The four columns are title, current, proposed and warning; the title column takes
        // whatever width is left after the fixed 140, 140 and 160.
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,140,140,160"),
            Margin = new Thickness(14, 8, 14, 8),
        };

        var title = new TextBlock
        {
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        Grid.SetColumn(title, 0);
        // Bindings resolve against the row's data context, so that object must carry Title,
        // Current, Proposed and Warning.
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        row.Children.Add(title);

        var current = new TextBlock
        {
            HorizontalAlignment = HorizontalAlignment.Right,
        };
        Grid.SetColumn(current, 1);
        current.Classes.Add("hint");
        current.Bind(TextBlock.TextProperty, new Binding("Current"));
        row.Children.Add(current);

        var proposed = new TextBlock
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            FontWeight = FontWeight.SemiBold,
        };
        Grid.SetColumn(proposed, 2);
        proposed.Bind(TextBlock.TextProperty, new Binding("Proposed"));
        row.Children.Add(proposed);

        var warning = new TextBlock
        {
            Margin = new Thickness(12, 0, 0, 0),
        };
        Grid.SetColumn(warning, 3);
        warning.Bind(TextBlock.TextProperty, new Binding("Warning"));
        // The brush follows the resource, so a theme change recolours the warning without the row
        // being rebuilt.
        warning.Bind(
            TextBlock.ForegroundProperty,
            warning.GetResourceObservable("BrarivanWarningTextBrush"));
        row.Children.Add(warning);

        return row;
    }
}
