using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using TalroVia.Core.Editions;
using TalroVia.Presentation.Brand;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Views;

/// <summary>An owned report (<see cref="Feature.Reports"/>): the frame around it — the filter bar with its applied-filter chips, the
/// preset tabs, the notices, the summary tiles, the Figure, the loading blocks, the table and the bounded line. The table columns are
/// the report's own (<see cref="ReportPageViewModel.Columns"/>), so one host serves every report; the trend cell is a sparkline,
/// bound to the row's series.</summary>
[EditionFeature(Feature.Reports)]
public sealed partial class ReportPageView : UserControl
{
    private ReportPageViewModel? watched;

    public ReportPageView() => InitializeComponent();

    /// <summary>The report, off the bound data context; null until one is bound.</summary>
    private ReportPageViewModel? Model => DataContext as ReportPageViewModel;

    /// <summary>Focuses the filter bar's Filters… button.</summary>
    /// <returns>True when the focus request effectively went through.</returns>
    public bool FocusMoreFilters() => Bar.FocusMoreFilters();

    /// <summary>Like <see cref="FocusMoreFilters"/>, focuses Export… .</summary>
    public bool FocusExport() => Bar.FocusExport();

    protected override void OnDataContextChanged(System.EventArgs e)
    {
        base.OnDataContextChanged(e);
        // Detach from the previous report before attaching to the new one, so an old report no
        // longer rebuilds this table or holds a handler to this view.
        if (watched is not null) watched.PropertyChanged -= OnModelChanged;
        watched = Model;
        if (watched is not null) watched.PropertyChanged += OnModelChanged;
        BuildColumns();
    }

    private void OnModelChanged(object? sender, PropertyChangedEventArgs e)
    {
        // A null or empty property name means every property may have changed, so it also triggers
        // a rebuild.
        if (e.PropertyName is null or "" or nameof(ReportPageViewModel.Columns))
        {
            // Change notifications can arrive off the UI thread, and table columns may only be
            // touched on it.
            if (Dispatcher.UIThread.CheckAccess())
            {
                BuildColumns();
                return;
            }
            Dispatcher.UIThread.Post(BuildColumns);
        }
    }

    /// <summary>One table column per the report's own column (header, binding index, kind, date-sort binding, trend cell) — rebuilt when
    /// the report's columns change. The trend column renders the row's <c>Series</c> at the column's position;
    /// every other column binds the row's cell by index.</summary>
    private void BuildColumns()
    {
        IReadOnlyList<ReportColumnView> columns = Model?.Columns ?? System.Array.Empty<ReportColumnView>();
        // Runs before the early return, so a direction change applies even when the columns stay
        // as they are.
        SyncDateSort(columns);
        // Skips the rebuild when headings and date-sortability match, position by position. Kind,
        // width and the trend flag are not compared.
        if (Table.Columns.Count == columns.Count &&
            Table.Columns.Select(column => column.Header).SequenceEqual(columns.Select(column => column.Heading)) &&
            Table.Columns.Select(column => column.CanSort).SequenceEqual(columns.Select(column => column.SortsByDate))) return;
        Table.Columns.Clear();
        for (int c = 0; c < columns.Count; c++)
        {
            ReportColumnView report = columns[c];
            // Copied per iteration because the template lambda runs later, after the loop variable
            // has moved on.
            int position = c;
            // For column 2 the binding path is "Cells[2]", formatted invariantly so the index
            // never picks up culture digits.
            Table.Columns.Add(new BrarivanTableColumn
            {
                Header = report.Heading,
                Kind = report.Kind,
                Width = new GridLength(report.Width),
                IsSortable = report.SortsByDate,
                SortMemberPath = report.SortsByDate ? nameof(ReportRowView.At) : null,
                Binding = report.IsTrend ? null : new Binding(System.FormattableString.Invariant($"{nameof(ReportRowView.Cells)}[{c}]")),
                CellTemplate = report.IsTrend
                    ? new FuncDataTemplate<ReportRowView>((row, _) => TrendLine(row, position))
                    : null,
            });
        }
    }

    /// <summary>Pipes the date-sortable column's direction into the table's own indicator, read off the report's own switch. The
    /// timestamp that sorts is on the row (<see cref="ReportRowView.At"/>), not in a cell.</summary>
    private void SyncDateSort(IReadOnlyList<ReportColumnView> columns)
    {
        bool sortable = columns.Any(column => column.SortsByDate);
        // The sort key is the row's timestamp, not a cell, so the table sorts on At.
        Table.SortColumn = sortable ? nameof(ReportRowView.At) : null;
        // With no report bound, the indicator shows newest first.
        Table.SortDirection = (Model?.DateOldestFirst ?? false) ? ListSortDirection.Ascending : ListSortDirection.Descending;
    }

    private void OnSortRequested(object? sender, BrarivanTableSortRequestedEventArgs e)
    {
        // Only date sorts go to the report. Any other member path is left unhandled for the table.
        if (Model is { } report && e.MemberPath == nameof(ReportRowView.At))
        {
            report.SortByDate(e.Direction == ListSortDirection.Ascending);
            e.Handled = true;
        }
    }

    /// <summary>The trend cell: a sparkline fed the row's series at this column's position.</summary>
    private static global::TalroVia.Presentation.Brand.Sparkline TrendLine(ReportRowView? row, int position)
    {
        var line = new global::TalroVia.Presentation.Brand.Sparkline
        {
            Width = 96,
            Height = 22,
            FlowDirection = FlowDirection.LeftToRight,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
            Values = row is not null && position < row.Series.Count ? row.Series[position] : null,
        };
        // Bound as resources rather than read once, so the brushes follow theme changes.
        line.Bind(global::TalroVia.Presentation.Brand.Sparkline.LineBrushProperty, line.GetResourceObservable("BrandPrimaryBrush", value => value as IBrush));
        line.Bind(global::TalroVia.Presentation.Brand.Sparkline.BaselineBrushProperty, line.GetResourceObservable("BorderSubtleBrush", value => value as IBrush));
        return line;
    }

    private void OnFilterInvoked(object? sender, ReportFrameKeyEventArgs e) => Model?.OpenFilters();

    private void OnMoreFilters(object? sender, RoutedEventArgs e) => Model?.OpenFilters();

    private void OnExport(object? sender, RoutedEventArgs e) => Model?.OpenExport();

    private void OnChipRemoved(object? sender, RoutedEventArgs e)
    {
        if (Model is { } report && (sender as Control)?.Tag is string key) Observe(report.RemoveChipAsync(key));
    }

    private void OnClearAll(object? sender, RoutedEventArgs e)
    {
        if (Model is { } report) Observe(report.ClearAllAsync());
    }

    private void OnShowThisYear(object? sender, RoutedEventArgs e)
    {
        if (Model is { } report) Observe(report.ShowThisYearAsync());
    }

    private void OnTakeOff(object? sender, RoutedEventArgs e)
    {
        if (Model is { } report) Observe(report.TakeOffLastFilterAsync());
    }

    /// <summary>A row's Open trigger: hands the row to the report to open.</summary>
    private void OnRowInvoked(object? sender, BrarivanTableItemInvokedEventArgs e)
    {
        if (Model is { } report && e.Item is ReportRowView row) report.Open(row);
    }

    private void OnReveal(object? sender, RoutedEventArgs e)
    {
        if (Model is { } report) Observe(report.RevealExportAsync());
    }

    private static void Observe(System.Threading.Tasks.Task running) => ViewTasks.Observe(running);
}
