/*
 * Code-behind for a serial-numbers page that rebuilds its table columns from the view model's
 * layout flags and forwards keys, clicks, sorting and search to that view model. Attach follows
 * the current DataContext and subscribes to its LayoutChanged, so every layout change reruns
 * ApplyColumns. ApplyColumns picks an ordered column list, and ReplaceColumns installs it unless
 * the same list is already in place. Column records each column's designed width the first time it
 * is fetched, so later installs can restore it. Async view-model work is passed to Observe rather
 * than awaited.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.XamlIl.Runtime;
using TalroVia.Application.Interchange;
using TalroVia.Application.Sales;
using TalroVia.Core.Editions;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Views;

[EditionFeature(Feature.SerialIMei)]
public sealed partial class SerialNumbersPageView : UserControl
{
    /// <summary>
    /// The view model whose LayoutChanged this view is subscribed to, kept so the handler can be
    /// removed when the DataContext is replaced.
    /// </summary>
    private SerialNumbersPageViewModel? attached;

    /// <summary>
    /// Whether the ordered columns for the current layout are installed yet.
    /// </summary>
    private bool columnsApplied;

    /// <summary>The Designer's own column widths, kept to restore when columns return after a list-only layout.</summary>
    private readonly Dictionary<BrarivanTableColumn, double> openingWidths = new();

    public SerialNumbersPageView()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
        // Every property change on the search field arrives here; OnSearchTextChanged filters down
        // to the Text property.
        Search.PropertyChanged += OnSearchTextChanged;
    }

    private SerialNumbersPageViewModel? Model => DataContext as SerialNumbersPageViewModel;

    private void Attach()
    {
        // Unsubscribe the previous view model first, so a replaced model can no longer rebuild
        // this view's columns.
        if (attached is not null)
        {
            attached.LayoutChanged -= OnLayoutChanged;
        }

        attached = Model;

        if (attached is not null)
        {
            attached.LayoutChanged += OnLayoutChanged;
        }

        // Runs even when the new DataContext is not a SerialNumbersPageViewModel; ApplyColumns
        // then returns and leaves the columns untouched.
        ApplyColumns();
    }

    private void OnLayoutChanged(object? sender, EventArgs e) => ApplyColumns();

    /// <summary>
    /// Install the columns the current layout asks for, in the order it asks, replacing whatever
    /// was there.
    /// </summary>
    private void ApplyColumns()
    {
        var model = Model;

        if (model is null)
        {
            return;
        }

        var wanted = new List<BrarivanTableColumn>();

        // The incomplete layout is a fixed list of seven columns with CompleteColumn last, so
        // CompleteColumn takes the star width.
        if (model.ShowsIncompleteColumns)
        {
            wanted.Add(Column("DeviceColumn"));
            wanted.Add(Column("CodeColumn"));
            wanted.Add(Column("ConditionColumn"));
            wanted.Add(Column("BatteryColumn"));
            wanted.Add(Column("CameInColumn"));
            wanted.Add(Column("LeftColumn"));
            wanted.Add(Column("CompleteColumn"));
            ReplaceColumns(wanted);
            return;
        }

        // With CanSelect and ShowsPta both true the list is Select, Device, Code, Condition,
        // Battery, Pta, CreatedBy, Price (eight columns); with both false it is six, starting at
        // Device.
        if (model.CanSelect)
        {
            wanted.Add(Column("SelectColumn"));
        }

        wanted.Add(Column("DeviceColumn"));
        wanted.Add(Column("CodeColumn"));
        wanted.Add(Column("ConditionColumn"));
        wanted.Add(Column("BatteryColumn"));

        if (model.ShowsPta)
        {
            wanted.Add(Column("PtaColumn"));
        }

        wanted.Add(Column("CreatedByColumn"));
        wanted.Add(Column("PriceColumn"));

        ReplaceColumns(wanted);
    }

    /// <summary>
    /// Install <paramref name="wanted"/>, in order, sizing only the last to the star. A column
    /// returns at its opening width.
    /// </summary>
    private void ReplaceColumns(List<BrarivanTableColumn> wanted)
    {
        // columnsApplied forces the first call to install, even if the table's initial columns
        // already compare equal to the wanted list.
        if (columnsApplied && Units.Columns.SequenceEqual(wanted))
        {
            return;
        }

        foreach (var column in wanted)
        {
            // Only the last entry stretches. Every other column gets its recorded width, or 120 if
            // none was recorded, so a column that was last in an earlier layout loses its star
            // width when it is no longer last.
            column.Width = ReferenceEquals(column, wanted[^1])
                ? GridLength.Star
                : new GridLength(WidthOf(column));
        }

        Units.Columns.Clear();
        Units.Columns.AddRange(wanted);
        columnsApplied = true;
    }

    /// <summary>The opening width of <paramref name="column"/>, falling back when it has none to give.</summary>
    private double WidthOf(BrarivanTableColumn column) => openingWidths.TryGetValue(column, out var width)
        ? width
        : 120d;

    private BrarivanTableColumn Column(string key)
    {
        // The width is recorded only the first time a column is seen and only if it is absolute.
        // Star widths set later by ReplaceColumns therefore never overwrite the designed value.
        var column = (BrarivanTableColumn)this.FindResource(key)!;

        if (!openingWidths.ContainsKey(column) && column.Width.IsAbsolute)
        {
            openingWidths[column] = column.Width.Value;
        }

        return column;
    }

    private void OnPageKeyDown(object? sender, KeyEventArgs e)
    {
        var model = Model;

        if (model is null)
        {
            return;
        }

        // Enter while the unit is open drives its Check device.
        if (model.IsUnit && model.PageKeys.Matches(SalesCommand.DeviceCheck, e)
            && model.Unit.CanCheck && !model.Unit.IsDrawerOpen)
        {
            // Marking the key handled stops it from reaching other handlers.
            e.Handled = true;
            Observe(model.CheckDeviceAsync());
            return;
        }

        if (!model.IsList)
        {
            return;
        }

        if (model.PageKeys.Matches(SalesCommand.PageFind, e))
        {
            e.Handled = true;
            Search.FocusInput();
            return;
        }

        if (model.PageKeys.Matches(SalesCommand.PageNew, e) && model.CanAdd)
        {
            e.Handled = true;
            model.BeginAdd();
        }
    }

    private void OnSearchCommitted(object? sender, RoutedEventArgs e)
    {
        var model = Model;

        if (model is not null)
        {
            Observe(model.SearchAsync());
        }
    }

    private void OnAdd(object? sender, RoutedEventArgs e) => Model?.BeginAdd();

    private void OnFilters(object? sender, RoutedEventArgs e) => Model?.ToggleFilters();

    private void OnPrintLabels(object? sender, RoutedEventArgs e) => Model?.PrintLabels();

    private void OnSortRequested(object? sender, BrarivanTableSortRequestedEventArgs e)
    {
        var model = Model;

        if (model is null)
        {
            return;
        }

        e.Handled = true;
        // Only Descending maps to true; any other direction sorts ascending.
        Observe(model.SortByReceivedAsync(e.Direction == System.ComponentModel.ListSortDirection.Descending));
    }

    private void OnCompleteRow(object? sender, RoutedEventArgs e)
    {
        var model = Model;
        // The row comes from the clicked button's DataContext, which is the row view model it sits
        // in.
        var row = (sender as Control)?.DataContext as SerialRowViewModel;

        if (model is not null && row is not null)
        {
            // The button is a child of the clickable column; keep the click to the button.
            e.Handled = true;
            Observe(model.OpenRowAsync(row));
        }
    }

    private void OnRowInvoked(object? sender, BrarivanTableItemInvokedEventArgs e)
    {
        var model = Model;

        if (model is not null && e.Item is SerialRowViewModel row)
        {
            Observe(model.OpenRowAsync(row));
        }
    }

    /// <summary>
    /// Lets the async view-model calls run without being awaited, handing each task to
    /// ViewTasks.Observe.
    /// </summary>
    internal static void Observe(Task running)
        => ViewTasks.Observe(running);

    private void OnSearchTextChanged(object? sender, AvaloniaPropertyChangedEventArgs change)
    {
        // Acts only when the Text property changes to null or empty; other properties and
        // non-empty text are ignored.
        if (change.Property != SearchField.TextProperty || !string.IsNullOrEmpty(change.GetNewValue<string>()))
        {
            return;
        }

        var model = Model;

        // The IsSearching check keeps a box that was already empty from triggering a reload.
        if (model is not null && model.IsSearching)
        {
            // Clearing the search box brings the full list back.
            model.SearchText = string.Empty;
            Observe(model.SearchAsync());
        }
    }

    /// <summary>
    /// Reruns Attach on every DataContext change, which moves the subscription and reapplies the
    /// columns.
    /// </summary>
    private void OnDataContextChanged(object? sender, EventArgs e) => Attach();
}
