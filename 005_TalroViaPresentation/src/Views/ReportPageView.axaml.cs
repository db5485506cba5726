using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using Avalonia.Media;
using TalroVia.Core.Editions;
using TalroVia.Presentation.Brand;
using TalroVia.Presentation.ViewModels;
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace TalroVia.Presentation.Views;

/// <summary>
/// One report as a page: a filter bar above the result table, whose columns are built from
/// the view model's column list.
/// </summary>
[EditionFeature(Feature.Reports)]
public sealed partial class ReportPageView : UserControl
{
    private ReportPageViewModel? watched;

    public ReportPageView()
    {
        InitializeComponent();
    }

    // Typed for the code-behind below; Avalonia assigns the page's ReportPageViewModel.
    private ReportPageViewModel? Model => DataContext as ReportPageViewModel;

    /// <summary>
    /// Moves focus to the filter bar's More filters control.
    /// </summary>
    public bool FocusMoreFilters()
    {
        return Bar.FocusMoreFilters();
    }

    /// <summary>
    /// Moves focus to the filter bar's Export control, mirroring
    /// <see cref="FocusMoreFilters"/> above.
    /// </summary>
    public bool FocusExport() => Bar.FocusExport();

    /// <summary>
    /// This rebuilds the columns when the view model reports that its column list, or all of its
    /// properties, changed.
    /// </summary>
    private void OnModelChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Columns is the shape; an empty or missing name means everything changed.
        if (e.PropertyName is nameof(ReportPageViewModel.Columns) or "" or null)
        {
            // The change may be raised off the UI thread; the table's columns may only be
            // touched on it.
            if (Dispatcher.UIThread.CheckAccess())
            {
                BuildColumns();
            }
            else
            {
                Dispatcher.UIThread.Post(BuildColumns);
            }
        }
    }

    private void BuildColumns()
    {
        // With no view model there are no columns, so the table is cleared.
        var columns = Model?.Columns ?? Array.Empty<ReportColumnView>();
        // This runs before the early return below, so the sort direction follows the view model
        // even when the columns stay as they are.
        SyncDateSort(columns);

        // Only the headings and the sortability are compared, so a change to a column's kind,
        // width or trend flag alone keeps the columns that are already built.
        if (Table.Columns.Count == columns.Count &&
            Table.Columns.Select(column => column.Header).SequenceEqual(columns.Select(column => column.Heading)) &&
            Table.Columns.Select(column => column.CanSort).SequenceEqual(columns.Select(column => column.SortsByDate)))
        {
            return;
        }

        Table.Columns.Clear();

        for (var at = 0; at < columns.Count; at++)
        {
            var column = columns[at];
            // This is a per-iteration copy for the trend template. The loop's own `at` is one
            // shared variable, and by the time a cell is drawn it equals the column count.
            var position = at;
            Table.Columns.Add(new BrarivanTableColumn
            {
                Header = column.Heading,
                Kind = column.Kind,
                Width = new GridLength(column.Width),
                IsSortable = column.SortsByDate,
                SortMemberPath = column.SortsByDate ? nameof(ReportRowView.At) : null,
                Binding = column.IsTrend ? null : new Binding(FormattableString.Invariant($"{nameof(ReportRowView.Cells)}[{at}]")),
                // A trend column draws the row's series at its position; when the row has no
                // series there, the drawing stays empty.
                CellTemplate = column.IsTrend
                    ? new FuncDataTemplate<ReportRowView>((row, _) => TrendLine(row, position))
                    : null
            });
        }
    }

    // The sort lives in the view model; the table is told of it here so its header shows
    // the direction.
    private void SyncDateSort(IReadOnlyList<ReportColumnView> columns)
    {
        var sorted = columns.Any(column => column.SortsByDate);
        // All date-sortable columns sort by the same member, At, so any one of them marks the
        // table as sorted.
        Table.SortColumn = sorted ? nameof(ReportRowView.At) : null;
        // With no view model, or when DateOldestFirst is false, the header shows descending.
        Table.SortDirection = Model?.DateOldestFirst is true ? ListSortDirection.Ascending : ListSortDirection.Descending;
    }

    private void OnSortRequested(object? sender, BrarivanTableSortRequestedEventArgs e)
    {
        // Only the date member is handled, so a sort request on any other member is left to the
        // table.
        if (Model is { } model && e.MemberPath == nameof(ReportRowView.At))
        {
            // Ascending means oldest first. This is the same mapping SyncDateSort uses in the
            // other direction.
            model.SortByDate(e.Direction == ListSortDirection.Ascending);

            // Handled: the view model sorts, so the table never applies the comparison itself.
            e.Handled = true;
        }
    }

    private static Sparkline TrendLine(ReportRowView? row, int position)
    {
        var line = new Sparkline
        {
            Width = 96,
            Height = 22,
            FlowDirection = FlowDirection.LeftToRight,
            VerticalAlignment = VerticalAlignment.Center,
            Values = row is not null && position < row.Series.Count ? row.Series[position] : null,
        };
        // These are bound to the resource lookup rather than read once, so the brushes change when
        // the resources do.
        line.Bind(Sparkline.LineBrushProperty, line.GetResourceObservable("BrandPrimaryBrush", value => value as IBrush));
        line.Bind(Sparkline.BaselineBrushProperty, line.GetResourceObservable("BorderSubtleBrush", value => value as IBrush));
        return line;
    }

    private void OnFilterInvoked(object? sender, ReportFrameKeyEventArgs e) => Model?.OpenFilters();

    private void OnMoreFilters(object? sender, RoutedEventArgs e) => Model?.OpenFilters();

    private void OnExport(object? sender, RoutedEventArgs e) => Model?.OpenExport();

    private void OnChipRemoved(object? sender, ReportFrameKeyEventArgs e)
    {
        if (Model is { } model)
        {
            // The handler returns without awaiting. The running task is passed to
            // ViewTasks.Observe.
            Observe(model.RemoveChipAsync(e.Key));
        }
    }

    private void OnClearAll(object? sender, RoutedEventArgs e)
    {
        if (Model is { } model)
        {
            Observe(model.ClearAllAsync());
        }
    }

    private void OnShowThisYear(object? sender, RoutedEventArgs e)
    {
        if (Model is { } model)
        {
            Observe(model.ShowThisYearAsync());
        }
    }

    private void OnTakeOff(object? sender, RoutedEventArgs e)
    {
        if (Model is { } model)
        {
            Observe(model.TakeOffLastFilterAsync());
        }
    }

    private void OnRowInvoked(object? sender, BrarivanTableItemInvokedEventArgs e)
    {
        // An invoked item that is not a ReportRowView opens nothing.
        if (Model is { } model && e.Item is ReportRowView row)
        {
            model.Open(row);
        }
    }

    private void OnReveal(object? sender, RoutedEventArgs e)
    {
        if (Model is { } model)
        {
            Observe(model.RevealExportAsync());
        }
    }

    private static void Observe(Task running) => ViewTasks.Observe(running);
}
