/*
 * Builds the returns history grid's cell templates in code rather than markup, and forwards page
 * show and hide events to the view model. Each static template ignores its arguments and calls a
 * builder that assembles a fresh control tree. The bindings name no source, so they resolve
 * against whatever data context the host gives each generated control. The detail, status and
 * amount builders read named properties from that context, while the text templates show the
 * context object itself.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using TalroVia.Presentation.Navigation;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Views;

public sealed partial class ReturnsHistoryView : UserControl, IPageViewLifecycle
{

    /// <summary>
    /// The templates are shared statically, but each build call returns a new control, so no
    /// control instance is reused across cells.
    /// </summary>
    public static IDataTemplate DetailLinesTemplate { get; } =
        new FuncDataTemplate<object>((_, _) => BuildDetailLines());

    public static IDataTemplate StatusTemplate { get; } =
        new FuncDataTemplate<object>((_, _) => BuildStatus());

    public static IDataTemplate AmountRowTemplate { get; } =
        new FuncDataTemplate<object>((_, _) => BuildAmountRow());

    /// <summary>
    /// The compact and full text templates differ only in vertical margin: 2 versus 4 above and
    /// below.
    /// </summary>
    public static IDataTemplate CompactTextTemplate { get; } =
        new FuncDataTemplate<object>((_, _) => BuildWrappedText(2));

    public static IDataTemplate TextTemplate { get; } =
        new FuncDataTemplate<object>((_, _) => BuildWrappedText(4));

    /// <summary>Each showing tells the view model, which reloads the returns whenever the page opens.</summary>
    public void OnPageShown(bool firstTime) => model.OnShown(firstTime);

    /// <summary>Hiding the page tells the view model, which stops its reads.</summary>
    public void OnPageHidden() => model.OnHidden();

    private static Control BuildDetailLines()
    {
        var panel = new StackPanel { Spacing = 2 };

        var title = new TextBlock { TextWrapping = TextWrapping.Wrap };
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        panel.Children.Add(title);

        var subtitle = new TextBlock
        {
            Classes = { "hint", "tabular" },
            TextWrapping = TextWrapping.Wrap,
        };
        subtitle.Bind(TextBlock.TextProperty, new Binding("Subtitle"));
        // The subtitle row appears only when HasSubtitle is true, so items without one show just
        // the title and detail.
        subtitle.Bind(Visual.IsVisibleProperty, new Binding("HasSubtitle"));
        panel.Children.Add(subtitle);

        var detail = new TextBlock
        {
            Classes = { "hint" },
            TextWrapping = TextWrapping.Wrap,
        };
        // Unlike the subtitle, the detail line has no visibility binding and is always laid out.
        detail.Bind(TextBlock.TextProperty, new Binding("Detail"));
        panel.Children.Add(detail);

        return panel;
    }

    private static Control BuildStatus()
    {
        var panel = new StackPanel { Spacing = 4 };

        // Left alignment keeps the pill at its content width instead of stretching it across the
        // cell.
        var pill = new StatusPill { HorizontalAlignment = HorizontalAlignment.Left };
        pill.Bind(StatusPill.TextProperty, new Binding("StatusText"));
        pill.Bind(StatusPill.ToneProperty, new Binding("StatusTone"));
        panel.Children.Add(pill);

        var note = new TextBlock
        {
            Classes = { "hint" },
            TextWrapping = TextWrapping.Wrap,
        };
        note.Bind(TextBlock.TextProperty, new Binding("Note"));
        note.Bind(Visual.IsVisibleProperty, new Binding("HasNote"));
        panel.Children.Add(note);

        return panel;
    }

    private static Control BuildAmountRow()
    {
        // The label takes the remaining width in the star column, and the value sits right in the
        // Auto column sized to its text.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new Thickness(0, 4),
        };

        var label = new TextBlock();
        label.Bind(TextBlock.TextProperty, new Binding("Label"));
        grid.Children.Add(label);

        var value = new TextBlock
        {
            Classes = { "tabular" },
            FontWeight = FontWeight.SemiBold,
        };
        // Column 1 is the Auto column, and the label stays in the default column 0.
        Grid.SetColumn(value, 1);
        value.Bind(TextBlock.TextProperty, new Binding("Value"));
        grid.Children.Add(value);

        return grid;
    }

    private static Control BuildWrappedText(double verticalMargin)
    {
        var text = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, verticalMargin),
        };
        // A binding with no path targets the data context itself, so the whole item becomes the
        // text.
        text.Bind(TextBlock.TextProperty, new Binding());
        return text;
    }
}
