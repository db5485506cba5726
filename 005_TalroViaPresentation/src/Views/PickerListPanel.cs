using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.VisualTree;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Views;

/// <summary>
/// The list a <see cref="PickerBox"/> opens in its popover: the matching options (title, detail and trailing
/// figure), the line shown when nothing matches, and up to two actions under the list. It is bound to the box's
/// <see cref="PickerListModel"/>; a click on a row chooses it.
/// </summary>
public sealed class PickerListPanel : Border
{
    private const int PreparedRows = 8;

    private readonly ListBox list;

    public PickerListPanel()
    {
        Classes.Add("picker-list");
        list = new ListBox
        {
            MaxHeight = 360,
            Focusable = false,
            ItemTemplate = new FuncDataTemplate<PickerListRow>((_, _) => BuildRow()),
        };
        list.Bind(ItemsControl.ItemsSourceProperty, new Binding(nameof(PickerListModel.Rows)));
        list.AddHandler(PointerReleasedEvent, OnRowReleased, RoutingStrategies.Bubble, handledEventsToo: true);

        var noResults = new TextBlock { Margin = new Thickness(12, 8), TextWrapping = TextWrapping.Wrap };
        noResults.Classes.Add("hint");
        noResults.Bind(TextBlock.TextProperty, new Binding(nameof(PickerListModel.NoResultsText)));
        noResults.Bind(IsVisibleProperty, new Binding(nameof(PickerListModel.ShowNoResults)));

        var action = new Button { HorizontalAlignment = HorizontalAlignment.Stretch, Margin = new Thickness(12, 4) };
        action.Classes.Add("link");
        action.Bind(ContentControl.ContentProperty, new Binding(nameof(PickerListModel.ActionText)));
        action.Bind(IsVisibleProperty, new Binding(nameof(PickerListModel.HasAction)));
        action.Click += (_, _) => (DataContext as PickerListModel)?.RequestAction();

        var secondAction = new Button { HorizontalAlignment = HorizontalAlignment.Stretch, Margin = new Thickness(12, 4) };
        secondAction.Classes.Add("link");
        secondAction.Bind(ContentControl.ContentProperty, new Binding(nameof(PickerListModel.SecondActionText)));
        secondAction.Bind(IsVisibleProperty, new Binding(nameof(PickerListModel.HasSecondAction)));
        secondAction.Click += (_, _) => (DataContext as PickerListModel)?.RequestSecondAction();

        Child = new StackPanel { Children = { list, noResults, action, secondAction } };
        list.Bind(Avalonia.Automation.AutomationProperties.NameProperty, new Binding(nameof(PickerListModel.BoxName)));
    }

    /// <summary>
    /// Builds the shared surface once, with a few blank rows laid out, so the first real opening is quick. Does
    /// nothing while a popover is open.
    /// </summary>
    public static void PrepareIn(PopoverLayer layer)
    {
        ArgumentNullException.ThrowIfNull(layer);
        if (layer.OpenSurface is not null)
            return;

        PickerListPanel panel = layer.Surface(() => new PickerListPanel());
        var model = new PickerListModel();
        model.SetMatches(Enumerable.Range(0, PreparedRows).Select(index => new PickerOption(index, string.Empty)).ToList(), null);
        panel.DataContext = model;
        layer.Prepare(panel);
    }

    /// <summary>Brings the highlighted row into view.</summary>
    public void ScrollToCursor()
    {
        if (DataContext is PickerListModel { HighlightedIndex: >= 0 } model)
            list.ScrollIntoView(model.HighlightedIndex);
    }

    private void OnRowReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (e.InitialPressMouseButton != MouseButton.Left || DataContext is not PickerListModel model)
            return;
        if (e.Source is Visual source && source.FindAncestorOfType<ListBoxItem>(includeSelf: true)?.DataContext is PickerListRow row)
        {
            e.Handled = true;
            model.Choose(row);
        }
    }

    // One option: its title over its detail, and the trailing figure on the right; the highlighted row is marked.
    private static Control BuildRow()
    {
        var title = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
        title.Bind(TextBlock.TextProperty, new Binding(nameof(PickerListRow.Title)));
        var detail = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
        detail.Classes.Add("hint");
        detail.Bind(TextBlock.TextProperty, new Binding(nameof(PickerListRow.Detail)));
        detail.Bind(IsVisibleProperty, new Binding(nameof(PickerListRow.HasDetail)));
        var trailing = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        trailing.Classes.Add("figure");
        trailing.Bind(TextBlock.TextProperty, new Binding(nameof(PickerListRow.Trailing)));
        trailing.Bind(IsVisibleProperty, new Binding(nameof(PickerListRow.HasTrailing)));
        trailing.BindClass("negative", new Binding(nameof(PickerListRow.TrailingIsNegative)), null);
        Grid.SetColumn(trailing, 1);

        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            ColumnSpacing = 12,
            Children = { new StackPanel { Children = { title, detail } }, trailing },
        };
        var host = new Border { Child = row, Padding = new Thickness(12, 6) };
        host.BindClass("highlighted", new Binding(nameof(PickerListRow.IsHighlighted)), null);
        return host;
    }
}
