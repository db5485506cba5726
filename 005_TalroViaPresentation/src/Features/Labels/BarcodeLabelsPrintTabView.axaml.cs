/*
 * Connects the Labels print tab's controls to the BarcodeLabelsPrintTabViewModel held in
 * DataContext. Clicks, key presses and lost focus are passed on to that model. Each handler reads
 * the model through Model at the moment it runs, so when no such model is set, the handler does
 * nothing. Actions that return a task are not awaited; they are handed to Observe, which passes
 * them to ViewTasks. Device rows are built in code, with relative bindings that resolve against
 * each row's own DataContext.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using TalroVia.Application.Sales;
using TalroVia.Core.Editions;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.Features.Labels;

/// <summary>
/// Code-behind for the Labels &rarr; Print tab
/// (<see cref="BarcodeLabelsPrintTabView" />).
///
/// Handlers forward into <see cref="BarcodeLabelsPrintTabViewModel" /> and observe the task they
/// start.
/// </summary>
[EditionFeature(Feature.ProductLabels)]
public sealed partial class BarcodeLabelsPrintTabView : UserControl
{
    public BarcodeLabelsPrintTabView()
    {
        InitializeComponent();
        // The tab's keys are read on the way down, so they work with the keyboard in the search box too;
        // the tab itself takes the keyboard on a click on its blank area.
        Focusable = true;
        // Without a background the blank area would not receive pointer hits, so a click there
        // could never give the tab focus.
        Background = Avalonia.Media.Brushes.Transparent;
        // Tunnel order lets the tab see a key before the focused child does, and setting Handled
        // keeps the child from seeing it.
        AddHandler(KeyDownEvent, OnTabKeyDown, RoutingStrategies.Tunnel);
    }

    /// <summary>The test key prints what the tab's test button prints; the clear key empties the list.</summary>
    private void OnTabKeyDown(object? sender, KeyEventArgs e)
    {
        // Keys do nothing while any dialog is open, so they cannot change the list behind the
        // dialog.
        if (Model is not { IsAnyDialogOpen: false } model) return;
        // Clear is checked first, so if one key matched both commands, it would clear the list and
        // not print.
        if (model.PageKeys.Matches(SalesCommand.LabelsClearList, e))
        {
            e.Handled = true;
            model.Clear();
        }
        else if (model.PageKeys.Matches(SalesCommand.LabelsTestPrint, e))
        {
            // The key counts as handled even when neither test can run. A one-label test is
            // preferred, and the test sheet is used only when that is unavailable.
            e.Handled = true;
            if (model.CanTest) Observe(model.TestOneAsync());
            else if (model.CanTestSheet) Observe(model.PrintTestSheetAsync());
        }
    }

    /// <summary>The tab over its model, as the page composes it.</summary>
    public BarcodeLabelsPrintTabView(BarcodeLabelsPrintTabViewModel model)
        : this()
    {
        // A null model fails here, before DataContext is set; the parameterless constructor leaves
        // DataContext to whoever hosts the view.
        ArgumentNullException.ThrowIfNull(model);
        DataContext = model;
    }

    /// <summary>
    /// Null when DataContext is missing or of another type.
    /// </summary>
    private BarcodeLabelsPrintTabViewModel? Model => DataContext as BarcodeLabelsPrintTabViewModel;

    /// <summary>Adds a picked product (or variant) to the table.</summary>
    private void OnProductPicked(object? sender, ProductPickedEventArgs e)
    {
        if (Model is { } model)
        {
            // The add runs without being awaited.
            Observe(model.AddPickAsync(e.Pick));
        }

        // The search selection is cleared at once, even with no model and before the add finishes,
        // so the same product can be picked again.
        Search.ClearSelection();
    }

    private void OnSetAll(object? sender, RoutedEventArgs e)
    {
        Model?.SetAll();
    }

    /// <summary>
    /// Commits a typed weight the moment the user leaves its box &mdash; the picked header weight
    /// changes the page count and the composed label.
    /// </summary>
    private void OnWeightLostFocus(object? sender, RoutedEventArgs e)
    {
        // The button's DataContext is the table row; rows that are not weighed have no weight to
        // commit.
        if (sender is Control { DataContext: BarcodeLabelsPrintRow row } && row.IsWeighed)
        {
            // This is a static call, so it needs no model instance.
            BarcodeLabelsPrintTabViewModel.CommitWeight(row);
        }
    }

    private void OnBestBeforeLostFocus(object? sender, RoutedEventArgs e)
    {
        Model?.CommitBestBefore();
    }

    private void OnClearList(object? sender, RoutedEventArgs e)
    {
        Model?.Clear();
    }

    private void OnAddGoods(object? sender, RoutedEventArgs e)
    {
        // This button sits on a document row, not on a print row like the handlers below.
        if (Model is { } model && sender is Control { DataContext: BarcodeLabelsDocumentRow row })
        {
            model.AddGoodsReceived(row);
        }
    }

    private void OnRemoveRow(object? sender, RoutedEventArgs e)
    {
        if (Model is { } model && sender is Control { DataContext: BarcodeLabelsPrintRow row })
        {
            model.Remove(row);
        }
    }

    private void OnRowDecrease(object? sender, RoutedEventArgs e)
    {
        // The model is required here even though the call is static, so counts do not change while
        // the tab has no model.
        if (Model is not null && sender is Control { DataContext: BarcodeLabelsPrintRow row })
        {
            BarcodeLabelsPrintTabViewModel.Decrease(row);
        }
    }

    private void OnRowIncrease(object? sender, RoutedEventArgs e)
    {
        if (Model is not null && sender is Control { DataContext: BarcodeLabelsPrintRow row })
        {
            BarcodeLabelsPrintTabViewModel.Increase(row);
        }
    }

    private void OnUseSku(object? sender, RoutedEventArgs e)
    {
        if (Model is { } model && sender is Control { DataContext: BarcodeLabelsPrintRow row })
        {
            model.UseSku(row);
        }
    }

    private void OnEditDesign(object? sender, RoutedEventArgs e)
    {
        Model?.EditDesign();
    }

    private void OnLabelChosen(object? sender, RoutedEventArgs e)
    {
        // Reads the label picked in the sheet picture at the time of the event.
        Model?.ChooseStartLabel(SheetPicture.ChosenLabel);
    }

    private void OnPreviousPage(object? sender, RoutedEventArgs e)
    {
        // Moves one page back; the next handler moves one page forward.
        Model?.StepPage(-1);
    }

    private void OnNextPage(object? sender, RoutedEventArgs e)
    {
        Model?.StepPage(1);
    }

    private void OnPreviousLabel(object? sender, RoutedEventArgs e)
    {
        Model?.Step(-1);
    }

    private void OnNextLabel(object? sender, RoutedEventArgs e)
    {
        Model?.Step(1);
    }

    private void OnTestOne(object? sender, RoutedEventArgs e)
    {
        if (Model is { } model)
        {
            Observe(model.TestOneAsync());
        }
    }

    private void OnTestSheet(object? sender, RoutedEventArgs e)
    {
        if (Model is { } model)
        {
            Observe(model.PrintTestSheetAsync());
        }
    }

    private void OnPrint(object? sender, RoutedEventArgs e)
    {
        if (Model is { } model)
        {
            Observe(model.PrintAsync());
        }
    }

    private void OnDismiss(object? sender, RoutedEventArgs e)
    {
        // Dismiss and DismissClick share one action.
        Model?.Dismiss();
    }

    private void OnDismissClick(object? sender, RoutedEventArgs e)
    {
        Model?.Dismiss();
    }

    private void OnAddTickedDevices(object? sender, RoutedEventArgs e)
    {
        // Does nothing unless the model reports that ticked devices can be added.
        if (Model is { CanAddTickedDevices: true } model)
        {
            Observe(model.AddTickedDevicesAsync());
        }
    }

    private void OnAddAllDevices(object? sender, RoutedEventArgs e)
    {
        if (Model is { } model)
        {
            Observe(model.AddAllDevicesAsync());
        }
    }

    private void OnPrintAgain(object? sender, RoutedEventArgs e)
    {
        if (Model is { } model)
        {
            Observe(model.PrintAgainAsync());
        }
    }

    /// <summary>
    /// All started tasks pass through this one place.
    /// </summary>
    private static void Observe(System.Threading.Tasks.Task running)
    {
        ViewTasks.Observe(running);
    }

    /// <summary>
    /// One tickable row of the device list: a check box, the name with an optional detail line,
    /// and an optional note beside a bold figure.
    /// </summary>
    private static Control BuildDeviceRow()
    {
        // Every binding below uses a relative path, so the row works for any DataContext that
        // exposes IsTicked, Name, Detail, HasDetail, Note, HasNote and Figure.
        var row = new Border { MinHeight = 48 };
        row.Classes.Add("dz-row");
        // The "on" class follows IsTicked, so the row's look changes with its tick.
        row.BindClass("on", new Binding("IsTicked"), null);

        // Column 0 holds the check box, column 1 the text block that takes the spare width, and
        // column 2 the note and figure.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            ColumnSpacing = 12,
        };
        row.Child = grid;

        var tick = new CheckBox { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(tick, 0);
        // TwoWay writes a tick back to IsTicked, which also switches the row's "on" class.
        tick.Bind(ToggleButton.IsCheckedProperty, new Binding("IsTicked") { Mode = BindingMode.TwoWay });
        // The check box has no content of its own, so the device name supplies its accessible
        // name.
        tick.Bind(AutomationProperties.NameProperty, new Binding("Name"));
        grid.Children.Add(tick);

        var texts = new StackPanel { Spacing = 1, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(texts, 1);
        grid.Children.Add(texts);

        // Left-to-right flow keeps names in that order whatever the surrounding flow direction is.
        var title = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            FlowDirection = FlowDirection.LeftToRight,
            LetterSpacing = 0.6,
        };
        title.Bind(TextBlock.TextProperty, new Binding("Name"));
        texts.Children.Add(title);

        var detail = new TextBlock { FlowDirection = FlowDirection.LeftToRight };
        detail.Bind(TextBlock.TextProperty, new Binding("Detail"));
        detail.Classes.Add("dz-line");
        // The detail line is hidden when HasDetail is false, so the title centres alone.
        detail.Bind(Visual.IsVisibleProperty, new Binding("HasDetail"));
        texts.Children.Add(detail);

        var side = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 14,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(side, 2);
        grid.Children.Add(side);

        var note = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        note.Bind(TextBlock.TextProperty, new Binding("Note"));
        note.Classes.Add("dz-line");
        // The note shows only when HasNote is true; the figure beside it is always shown.
        note.Bind(Visual.IsVisibleProperty, new Binding("HasNote"));
        side.Children.Add(note);

        var figure = new TextBlock { FontWeight = FontWeight.Bold };
        figure.Bind(TextBlock.TextProperty, new Binding("Figure"));
        figure.Classes.Add("figure");
        side.Children.Add(figure);

        return row;
    }
}
