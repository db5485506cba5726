/*
 * Builds in code the visual for one bulk-create option row: the name, then either a note or a
 * detail line, and a dismiss button. Every value is bound by property name to the row's data
 * context. A click on the button asks that row view model to remove itself.
 */
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using FluentIcons.Avalonia;
using FluentIcons.Common;
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Features.Variants.BulkCreateOptions;

[EditionFeature(Feature.MultiProduct)]
public sealed partial class BulkCreateOptionsPanel : UserControl
{
    public BulkCreateOptionsPanel() => InitializeComponent();

    private void OnRowLeaveOut(object? sender, RoutedEventArgs e)
    {
        // The button inherits its DataContext from the row cell, so the click reaches the row it
        // belongs to; any other sender or context is ignored.
        if (sender is Button { DataContext: BulkCreateOptionRowViewModel row })
            row.RequestRemove();
    }

    private Control BuildOptionRow()
    {
        var name = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
        name.Bind(TextBlock.TextProperty, new Binding("Name"));
        // The "struck" class stays on the name for as long as IsLeftOut is true.
        name.BindClass("struck", new Binding("IsLeftOut"), null);

        var note = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
        note.Classes.Add("hint");
        note.Bind(TextBlock.TextProperty, new Binding("Note"));
        note.Bind(IsVisibleProperty, new Binding("HasNote"));
        note.Bind(ToolTip.TipProperty, new Binding("Note"));

        var detail = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
        detail.Classes.Add("hint");
        detail.Bind(TextBlock.TextProperty, new Binding("Detail"));
        // The "!" negates HasNote, so the note and the detail line never show together.
        detail.Bind(IsVisibleProperty, new Binding("!HasNote"));

        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(text, 0);
        text.Bind(ToolTip.TipProperty, new Binding("Name"));
        text.Children.Add(name);
        text.Children.Add(note);
        text.Children.Add(detail);

        var icon = new SymbolIcon { Symbol = Symbol.Dismiss };
        // The "!" indexer binds FontSize to a dynamic resource, so the size follows changes to
        // that resource.
        icon[!SymbolIcon.FontSizeProperty] = new DynamicResourceExtension("BrarivanIconInline");

        var leaveOut = new Button
        {
            VerticalAlignment = VerticalAlignment.Center,
            Content = icon
        };
        Grid.SetColumn(leaveOut, 1);
        leaveOut.Classes.Add("chip-cross");
        leaveOut.Bind(IsVisibleProperty, new Binding("CanLeaveOut"));
        leaveOut.Bind(TagProperty, new Binding("Key"));
        leaveOut.Bind(AutomationProperties.NameProperty, new Binding("LeaveOutLabel"));
        leaveOut.Click += OnRowLeaveOut;

        // The star column takes the remaining width so long text trims with an ellipsis, and the
        // Auto column fits the button.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            ColumnSpacing = 8
        };
        grid.Children.Add(text);
        grid.Children.Add(leaveOut);

        var cell = new Border { Child = grid };
        cell.Classes.Add("row-cell");
        // The cell's "added" and "removed" classes follow IsAdded and IsLeftOut on the row, for
        // styling.
        cell.BindClass("added", new Binding("IsAdded"), null);
        cell.BindClass("removed", new Binding("IsLeftOut"), null);
        return cell;
    }
}
