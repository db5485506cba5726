/*
 * Builds the destination cards of the completion screen and lets a press on a card start
 * destination recovery. BuildDestinationItem returns an unbound control tree whose bindings
 * resolve against whatever destination item becomes its DataContext, while the press handler
 * checks the view's own view model. So a press on any card starts recovery whenever that view
 * model reports a jammed destination, whichever card was hit.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using FluentIcons.Avalonia;
using FluentIcons.Common;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Views;

/// <summary>
/// The "payment posted" screen. Each destination card shows its state through the
/// selected / disabled / done / notchosen / live classes, and it is a clickable target
/// that runs the destination recovery.
/// </summary>
public sealed partial class CompletionView : UserControl
{
    public CompletionView() => InitializeComponent();

    /// <summary>
    /// DataContext here is the view's, not the pressed card's, so the sender is not inspected.
    /// </summary>
    private void OnJammedDestinationPressed(object? sender, PointerPressedEventArgs e)
    {
        // The recovery task is discarded rather than awaited, so the handler returns at once;
        // presses while nothing is jammed do nothing.
        if (DataContext is CompletionViewModel vm && vm.HasJammedDestination)
            _ = vm.RecoverDestinationAsync();
    }

    /// <summary>
    /// Every binding uses a relative path with no source, so each value comes from the item later
    /// assigned as DataContext.
    /// </summary>
    private Panel BuildDestinationItem()
    {
        var root = new Panel();

        // Added before the card, so the Panel draws the glow underneath it; it is visible only
        // while the item is selected.
        var glow = new Border { Classes = { "dest-glow" } };
        glow.Bind(Visual.IsVisibleProperty, new Binding("IsSelected"));
        root.Children.Add(glow);

        var card = new Border { Classes = { "dest" } };
        root.Children.Add(card);
        // Each class is toggled on or off as its bound boolean changes, so several can be present
        // at once.
        card.BindClass("selected", new Binding("IsSelected"), null!);
        card.BindClass("disabled", new Binding("IsDisabled"), null!);
        card.BindClass("done", new Binding("IsDone"), null!);
        card.BindClass("notchosen", new Binding("IsNotChosen"), null!);
        card.BindClass("live", new Binding("IsLive"), null!);
        // A binding with no path passes the whole destination item into Tag.
        card.Bind(Control.TagProperty, new Binding());
        // Direct plus Bubble makes presses on the arrow, icon, texts or badges reach the handler
        // as well as presses on the card itself.
        card.AddHandler(PointerPressedEvent, OnJammedDestinationPressed, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        card.Bind(AutomationProperties.NameProperty, new Binding("Label"));

        // The star column takes the remaining width, which keeps the badges pinned at the right
        // edge.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*,Auto"),
            ColumnSpacing = 14
        };
        card.Child = grid;

        var arrow = new SymbolIcon
        {
            Classes = { "dest-arrow" },
            Symbol = Symbol.ArrowRight,
            IconVariant = IconVariant.Filled,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(arrow, 0);
        // Sizes come from resource observables, so they follow later changes to those resources.
        arrow.Bind(SymbolIcon.FontSizeProperty, arrow.GetResourceObservable("BrarivanIconInline"));
        grid.Children.Add(arrow);

        var icon = new SymbolIcon
        {
            Classes = { "dest-icon" },
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(icon, 1);
        icon.Bind(SymbolIcon.SymbolProperty, new Binding("Icon"));
        icon.Bind(SymbolIcon.FontSizeProperty, icon.GetResourceObservable("BrarivanIconControl"));
        grid.Children.Add(icon);

        var texts = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(texts, 2);
        grid.Children.Add(texts);

        var label = new TextBlock
        {
            Classes = { "dest-label" },
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        label.Bind(TextBlock.TextProperty, new Binding("Label"));
        texts.Children.Add(label);

        var detail = new TextBlock
        {
            Classes = { "dest-detail" },
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        detail.Bind(TextBlock.TextProperty, new Binding("Detail"));
        // Hidden when HasDetail is false, so an empty detail takes no space next to the label.
        detail.Bind(Visual.IsVisibleProperty, new Binding("HasDetail"));
        texts.Children.Add(detail);

        var badges = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(badges, 3);
        grid.Children.Add(badges);

        var format = new Border { Classes = { "dest-format" } };
        // Each badge shows only when its Has flag is true.
        format.Bind(Visual.IsVisibleProperty, new Binding("HasFormat"));
        var formatText = new TextBlock();
        formatText.Bind(TextBlock.TextProperty, new Binding("Format"));
        format.Child = formatText;
        badges.Children.Add(format);

        var key = new Border { Classes = { "dest-key" } };
        key.Bind(Visual.IsVisibleProperty, new Binding("HasKey"));
        // Fixed left-to-right so the key text keeps its order inside a right-to-left layout.
        var keyText = new TextBlock { FlowDirection = FlowDirection.LeftToRight };
        keyText.Bind(TextBlock.TextProperty, new Binding("Key"));
        key.Child = keyText;
        badges.Children.Add(key);

        return root;
    }
}
