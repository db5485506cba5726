using System.Collections;
using System.Collections.Specialized;
using System.ComponentModel;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using TalroVia.Application.Interchange;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Metadata;
using Avalonia.Threading;
using Avalonia.VisualTree;

namespace TalroVia.Presentation.Views;

/// <summary>
/// The shared data table. The caller defines the columns. The table draws a
/// header, a body and an optional totals row on shared column tracks. It sorts
/// locally or leaves sorting to the screen, and it offers paging, selection
/// and export requests.
/// </summary>
public partial class BrarivanTable : TemplatedControl
{
    /// <summary>Rows measured by an ordinary fit.</summary>
    private const int FitRowLimit = 30;

    /// <summary>Rows measured when a column is auto-fitted on request.</summary>
    private const int ExactRowLimit = 60;

    /// <summary>
    /// How many of the widest values per column the body samples when it measures its rows for a
    /// fit.
    /// </summary>
    const int WidestSamples = 3;
    INotifyCollectionChanged? watched;
    bool isEmpty;

    Border? tableBar;
    Grid? tableBarGrid;
    TextBlock? caption;
    Panel? exportGroup;
    StackPanel? selectionGroup;
    TextBlock? selectedCount;
    ITableSelection? watchedSelection;
    TextBlock? exportPdfText;
    TextBlock? exportExcelText;
    TextBlock? exportCsvText;
    Border? pager;
    Panel? pagerButtons;
    TextBlock? pagerCaption;
    bool sortsLocally;
    bool rebuildPending;

    IEnumerable? displayItems;

    BrarivanTableRowPanel? header;
    BrarivanTableBody? body;
    ScrollViewer? bodyScroller;
    Border? headerRow;
    ScrollViewer? pageScroller;
    ContentControl? totals;
    readonly HashSet<int> draggedColumns;
    bool fitted;
    bool fitPending;
    int fitRetries;

    /// <summary>
    /// The columns, in order (design-system 10.1.3). Every column but the last
    /// is pixels; the last takes what remains.
    /// </summary>
    [Content]
    public AvaloniaList<BrarivanTableColumn> Columns { get; }

    public IEnumerable? ItemsSource
    {
        get => GetValue(ItemsSourceProperty);
        set => SetValue(ItemsSourceProperty, value);
    }

    /// <summary>
    /// One total row, apart from the header and the body, drawn with the same
    /// columns as every other row. Null hides it.
    /// </summary>
    public object? TotalsItem
    {
        get => GetValue(TotalsItemProperty);
        set => SetValue(TotalsItemProperty, value);
    }

    public TableChromeText? Chrome
    {
        get => GetValue(ChromeProperty);
        set => SetValue(ChromeProperty, value);
    }

    public ITableSelection? Selection
    {
        get => GetValue(SelectionProperty);
        set => SetValue(SelectionProperty, value);
    }

    public string? SortColumn
    {
        get => GetValue(SortColumnProperty);
        set => SetValue(SortColumnProperty, value);
    }

    public ListSortDirection SortDirection
    {
        get => GetValue(SortDirectionProperty);
        set => SetValue(SortDirectionProperty, value);
    }

    public bool IsExportAvailable
    {
        get => GetValue(IsExportAvailableProperty);
        set => SetValue(IsExportAvailableProperty, value);
    }

    public string? Caption
    {
        get => GetValue(CaptionProperty);
        set => SetValue(CaptionProperty, value);
    }

    public string? EmptyText
    {
        get => GetValue(EmptyTextProperty);
        set => SetValue(EmptyTextProperty, value);
    }

    public static readonly StyledProperty<IEnumerable?> ItemsSourceProperty =
        AvaloniaProperty.Register<BrarivanTable, IEnumerable?>(nameof(ItemsSource));

    public static readonly StyledProperty<object?> TotalsItemProperty =
        AvaloniaProperty.Register<BrarivanTable, object?>(nameof(TotalsItem));

    public static readonly StyledProperty<TableChromeText?> ChromeProperty =
        AvaloniaProperty.Register<BrarivanTable, TableChromeText?>(nameof(Chrome));

    public static readonly StyledProperty<ITableSelection?> SelectionProperty =
        AvaloniaProperty.Register<BrarivanTable, ITableSelection?>(nameof(Selection));

    public static readonly DirectProperty<BrarivanTable, IEnumerable?> DisplayItemsProperty =
        AvaloniaProperty.RegisterDirect<BrarivanTable, IEnumerable?>(nameof(DisplayItems), table => table.DisplayItems);

    public static readonly RoutedEvent<BrarivanTableSortRequestedEventArgs> SortRequestedEvent =
        RoutedEvent.Register<BrarivanTable, BrarivanTableSortRequestedEventArgs>(nameof(SortRequested), RoutingStrategies.Bubble);

    public static readonly StyledProperty<string?> SortColumnProperty =
        AvaloniaProperty.Register<BrarivanTable, string?>(nameof(SortColumn), defaultBindingMode: BindingMode.TwoWay);

    public static readonly StyledProperty<ListSortDirection> SortDirectionProperty =
        AvaloniaProperty.Register<BrarivanTable, ListSortDirection>(nameof(SortDirection), ListSortDirection.Ascending, defaultBindingMode: BindingMode.TwoWay);

    public static readonly StyledProperty<bool> OpensOnDoubleClickProperty =
        AvaloniaProperty.Register<BrarivanTable, bool>(nameof(OpensOnDoubleClick));

    public static readonly RoutedEvent<TableExportRequestedEventArgs> ExportRequestedEvent =
        RoutedEvent.Register<BrarivanTable, TableExportRequestedEventArgs>(nameof(ExportRequested), RoutingStrategies.Bubble);

    public static readonly RoutedEvent<BrarivanTableItemInvokedEventArgs> ItemInvokedEvent =
        RoutedEvent.Register<BrarivanTable, BrarivanTableItemInvokedEventArgs>(nameof(ItemInvoked), RoutingStrategies.Bubble);

    public static readonly StyledProperty<bool> IsExportAvailableProperty =
        AvaloniaProperty.Register<BrarivanTable, bool>(nameof(IsExportAvailable));

    public static readonly StyledProperty<string?> CaptionProperty =
        AvaloniaProperty.Register<BrarivanTable, string?>(nameof(Caption));

    public static readonly StyledProperty<string?> EmptyTextProperty =
        AvaloniaProperty.Register<BrarivanTable, string?>(nameof(EmptyText));

    public static readonly StyledProperty<int> PageIndexProperty =
        AvaloniaProperty.Register<BrarivanTable, int>(nameof(PageIndex), 0, defaultBindingMode: BindingMode.TwoWay);

    public static readonly StyledProperty<int> PageCountProperty =
        AvaloniaProperty.Register<BrarivanTable, int>(nameof(PageCount), 0);

    public static readonly StyledProperty<int> PageSizeProperty =
        AvaloniaProperty.Register<BrarivanTable, int>(nameof(PageSize), 0);

    public static readonly StyledProperty<int> TotalRowsProperty =
        AvaloniaProperty.Register<BrarivanTable, int>(nameof(TotalRows), 0);

    /// <summary>The page the user wants to see.</summary>
    public int PageIndex
    {
        get => GetValue(PageIndexProperty);
        set => SetValue(PageIndexProperty, value);
    }

    /// <summary>How many pages the result set spans.</summary>
    public int PageCount
    {
        get => GetValue(PageCountProperty);
        set => SetValue(PageCountProperty, value);
    }

    /// <summary>How many rows a page holds.</summary>
    public int PageSize
    {
        get => GetValue(PageSizeProperty);
        set => SetValue(PageSizeProperty, value);
    }

    /// <summary>The size of the whole result set, before paging.</summary>
    public int TotalRows
    {
        get => GetValue(TotalRowsProperty);
        set => SetValue(TotalRowsProperty, value);
    }

    /// <summary>The row the selection is on, or null.</summary>
    public object? SelectedItem
    {
        get => body?.SelectedItem;
        set
        {
            if (body is not null)
                body.SelectedItem = value;
        }
    }

    public static readonly StyledProperty<bool> ScrollsWithPageProperty =
        AvaloniaProperty.Register<BrarivanTable, bool>(nameof(ScrollsWithPage));

    public static readonly StyledProperty<Border?> StickyTopProperty =
        AvaloniaProperty.Register<BrarivanTable, Border?>(nameof(StickyTop));

    public static readonly StyledProperty<bool> IsStripedProperty =
        AvaloniaProperty.Register<BrarivanTable, bool>(nameof(IsStriped), true);

    public static readonly StyledProperty<bool> AutoFitColumnsProperty =
        AvaloniaProperty.Register<BrarivanTable, bool>(nameof(AutoFitColumns), true);

    /// <summary>Whether the list has no rows to show.</summary>
    public static readonly DirectProperty<BrarivanTable, bool> IsEmptyProperty =
        AvaloniaProperty.RegisterDirect<BrarivanTable, bool>(nameof(IsEmpty), table => table.IsEmpty);

    /// <summary>Scroll the list with the surrounding page rather than inside
    /// its own scroller. The header then stays in view while the page
    /// scrolls.</summary>
    public bool ScrollsWithPage
    {
        get => GetValue(ScrollsWithPageProperty);
        set => SetValue(ScrollsWithPageProperty, value);
    }

    /// <summary>The border that the stuck header rests against while the page
    /// scrolls. Null means there is none.</summary>
    public Border? StickyTop
    {
        get => GetValue(StickyTopProperty);
        set => SetValue(StickyTopProperty, value);
    }

    /// <summary>Whether alternate rows carry the faint stripe.</summary>
    public bool IsStriped
    {
        get => GetValue(IsStripedProperty);
        set => SetValue(IsStripedProperty, value);
    }

    /// <summary>Whether columns are measured to fit what they show. Off keeps
    /// every column at its declared width.</summary>
    public bool AutoFitColumns
    {
        get => GetValue(AutoFitColumnsProperty);
        set => SetValue(AutoFitColumnsProperty, value);
    }

    /// <summary>How many rows the body is keeping realised right now.</summary>
    public int RealisedRowCount => body?.RealisedRowCount ?? 0;

    /// <summary>One row's height in DIPs.</summary>
    public double RowHeight => body?.RowHeight ?? 0;

    /// <summary>The bounds of one cell in this control's own coordinates. Null
    /// when the list is not showing that row or column.</summary>
    public Rect? CellBounds(object? item, int column)
    {
        // Null when the body has no bounds for that item and column, or when the point cannot be
        // translated into this control's coordinates.
        if (body?.CellBoundsOf(item, column) is not { } bounds
            || body.TranslatePoint(bounds.TopLeft, this) is not { } origin)
            return null;
        return new Rect(origin, bounds.Size);
    }

    /// <summary>What a screen reader announces for one row.</summary>
    public string AccessibleName(object? item) => body?.DescribeItem(item) ?? string.Empty;

    public event EventHandler<TableExportRequestedEventArgs> ExportRequested
    {
        add => AddHandler(ExportRequestedEvent, value);
        remove => RemoveHandler(ExportRequestedEvent, value);
    }

    /// <summary>Whether a row is opened by a double click rather than a single
    /// one.</summary>
    public bool OpensOnDoubleClick
    {
        get => GetValue(OpensOnDoubleClickProperty);
        set => SetValue(OpensOnDoubleClickProperty, value);
    }

    /// <summary>
    /// Raised when the user opens a row. A row opens on a click or on a double
    /// click (see <see cref="OpensOnDoubleClick"/>), or on Enter. The event
    /// bubbles.
    /// </summary>
    public event EventHandler<BrarivanTableItemInvokedEventArgs> ItemInvoked
    {
        add => AddHandler(ItemInvokedEvent, value);
        remove => RemoveHandler(ItemInvokedEvent, value);
    }

    /// <summary>Raised when the body's selection changes.</summary>
    public event EventHandler? SelectionChanged;

    /// <summary>Raised when the user asks for a sort. By then
    /// <see cref="SortColumn"/> and <see cref="SortDirection"/> are already
    /// written. Setting
    /// <see cref="BrarivanTableSortRequestedEventArgs.Handled"/> leaves the sort
    /// to the screen. Otherwise the table sorts the rows it has locally.</summary>
    public event EventHandler<BrarivanTableSortRequestedEventArgs> SortRequested
    {
        add => AddHandler(SortRequestedEvent, value);
        remove => RemoveHandler(SortRequestedEvent, value);
    }

    /// <summary>
    /// What the table renders: <see cref="ItemsSource"/>, reordered by the
    /// local sort when there is one. Read-only.
    /// </summary>
    public IEnumerable? DisplayItems
    {
        get => displayItems;
        private set => SetAndRaise(DisplayItemsProperty, ref displayItems, value);
    }

    // MARK: - Reusable-control contract

    /// <summary>Whether there are no rows to show.</summary>
    public bool IsEmpty
    {
        get => isEmpty;
        private set => SetAndRaise(IsEmptyProperty, ref isEmpty, value);
    }

    /// <summary>
    /// Hides the body's own vertical scrollbar when the list scrolls with the
    /// page, and follows the page's scroller.
    /// </summary>
    void ApplyBodyScroll()
    {
        // With the page doing the scrolling, the body's own vertical scrolling is disabled.
        // Otherwise the body still scrolls itself, with its bar hidden.
        bodyScroller?.SetValue(ScrollViewer.VerticalScrollBarVisibilityProperty, ScrollsWithPage ? ScrollBarVisibility.Disabled : ScrollBarVisibility.Hidden);
        WatchPageScroll();
    }

    /// <summary>
    /// Drops the old page scroller before looking for a new one, so toggling ScrollsWithPage or
    /// re-running never leaves two ScrollChanged handlers attached.
    /// </summary>
    void WatchPageScroll()
    {
        if (pageScroller is not null)
        {
            pageScroller.ScrollChanged -= OnPageScrolled;
            pageScroller = null;
        }

        // Takes the nearest ScrollViewer above the table as the page. The header is then placed
        // again, or released when there is none.
        if (ScrollsWithPage && this.FindAncestorOfType<ScrollViewer>() is { } scroller)
        {
            pageScroller = scroller;
            pageScroller.ScrollChanged += OnPageScrolled;
        }

        StickHeader();
    }

    void OnPageScrolled(object? sender, ScrollChangedEventArgs e) => StickHeader();

    /// <summary>
    /// Keeps the column header in place as the page scrolls. The header is
    /// released when no page scroller or body holds it.
    /// </summary>
    void StickHeader()
    {
        if (headerRow is null)
            return;

        // Without a page scroller, a body, or a header that is in the visual tree, there is
        // nothing to hold the header against, so any hold is let go.
        if (pageScroller is null || body is null || headerRow.Parent is not Visual)
        {
            ScrollHold.Release(pageScroller, this, StickyTop, tableBar, headerRow);
            return;
        }

        // The body's height is passed along with the bars, so the hold can take the body's extent
        // into account as the page scrolls.
        ScrollHold.Update(pageScroller, this, StickyTop, tableBar, headerRow, body.Bounds.Height);
    }

    /// <summary>
    /// Realises the row for <paramref name="item"/> in the body and returns it.
    /// Returns null when there is no body.
    /// </summary>
    public Control? RealiseItem(object item)
    {
        // A null item throws here, even when there is no body.
        ArgumentNullException.ThrowIfNull(item);
        return body?.RealiseItem(item);
    }

    /// <summary>
    /// Marks <paramref name="item"/> as the row the user is working with. A
    /// null item clears the mark.
    /// </summary>
    public void HighlightItem(object? item) => body?.HighlightItem(item);

    /// <summary>
    /// Gives the table the keyboard on <paramref name="item"/>'s row. Returns
    /// false when there is no such row.
    /// </summary>
    public bool FocusItem(object? item) => body?.FocusItem(item) ?? false;

    // MARK: - Export

    void OnExportPdf(object? sender, RoutedEventArgs e) => RequestExport(TableExportFormat.Pdf);
    void OnExportExcel(object? sender, RoutedEventArgs e) => RequestExport(TableExportFormat.Xlsx);
    void OnExportCsv(object? sender, RoutedEventArgs e) => RequestExport(TableExportFormat.Csv);

    void RequestExport(TableExportFormat format)
        => RaiseEvent(new TableExportRequestedEventArgs(ExportRequestedEvent, format));

    void OnBodySelectionChanged(object? sender, EventArgs e)
        => SelectionChanged?.Invoke(this, EventArgs.Empty);

    void OnBodyDoubleTapped(object? sender, TappedEventArgs e)
    {
        if (OpensOnDoubleClick)
            OpenRowAt(e);
    }

    void OnBodyTapped(object? sender, TappedEventArgs e)
    {
        if (!OpensOnDoubleClick)
            OpenRowAt(e);
    }

    // Enter opens the selected row. With nothing selected, the key is left to
    // other handlers.
    void OnBodyKeyDown(object? sender, KeyEventArgs e)
    {
        // Only the selected row opens. Enter with no selection is not marked handled, and one the
        // list took opens only when it was pressed on the row itself.
        if (e.Key == Key.Enter && body?.SelectedItem is { } selected && (!e.Handled || e.Source is ListBoxItem))
        {
            RaiseEvent(new BrarivanTableItemInvokedEventArgs(ItemInvokedEvent, selected));
            e.Handled = true;
        }
    }

    void OnPrevious(object? sender, RoutedEventArgs e)
    {
        // Stays on the first page. Writes the current value so a two-way binding carries it back
        // to the screen.
        if (PageIndex > 0)
            SetCurrentValue(PageIndexProperty, PageIndex - 1);
    }

    void OnNext(object? sender, RoutedEventArgs e)
    {
        // With PageCount 0 or 1 this never moves. For example, with PageCount 5 the last reachable
        // index is 4.
        if (PageIndex < PageCount - 1)
            SetCurrentValue(PageIndexProperty, PageIndex + 1);
    }

    void Watch(IEnumerable? source)
    {
        // Unhooks the previous source first, so replacing ItemsSource never leaves the old
        // collection raising into this table.
        if (watched is not null)
            watched.CollectionChanged -= OnSourceChanged;

        // The source is remembered even when the table is detached, although only an attached
        // table subscribes to it.
        watched = source as INotifyCollectionChanged;

        // Only while attached to the logical tree.
        if (watched is not null && ((ILogical)this).IsAttachedToLogicalTree)
            watched.CollectionChanged += OnSourceChanged;
    }

    // A change to the rows can change what the columns need.
    void OnSourceChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        ScheduleFit();

        // A local sort shows a sorted copy, which does not follow the source, so the copy is
        // rebuilt. Otherwise DisplayItems is the source itself and only emptiness needs
        // recomputing.
        if (sortsLocally)
            ShowRows(); // re-sort the changed list
        else
            IsEmpty = DisplayItems is null || !DisplayItems.Cast<object>().Any();
    }

    // MARK: - Selection

    void WatchSelection(ITableSelection? source)
    {
        // Unhooks the previous selection before taking the new one, for the same reason as Watch.
        if (watchedSelection is not null)
            watchedSelection.PropertyChanged -= OnSelectionMoved;

        watchedSelection = source;

        // As with the rows, the selection is only listened to while the table is attached.
        if (watchedSelection is not null && ((ILogical)this).IsAttachedToLogicalTree)
            watchedSelection.PropertyChanged += OnSelectionMoved;
    }

    void OnSelectionMoved(object? sender, PropertyChangedEventArgs e) => ShowSelectionState();

    void OnSelectPage(object? sender, RoutedEventArgs e) => Selection?.SelectThisPage();
    void OnSelectAll(object? sender, RoutedEventArgs e) => Selection?.SelectAll();
    void OnDeselect(object? sender, RoutedEventArgs e) => Selection?.Deselect();

    /// <summary>
    /// Passes each property change on to the part of the table it affects.
    /// </summary>
    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);

        // A new source is watched before the rows are shown, so changes made right after the swap
        // are seen.
        if (change.Property == ItemsSourceProperty)
        {
            Watch(ItemsSource);
            ShowRows();
        }
        else if (change.Property == DisplayItemsProperty || change.Property == AutoFitColumnsProperty)
        {
            // The body shows the new ordering, and the fit is measured on the
            // rows the user will actually see.
            if (change.Property == DisplayItemsProperty && body is not null)
                body.ItemsSource = DisplayItems;

            ScheduleFit();
        }
        else if (change.Property == IsStripedProperty)
        {
            if (body is not null)
                body.IsStriped = IsStriped;
        }
        else if (change.Property == TotalsItemProperty) ShowTotals();
        else if (change.Property == ScrollsWithPageProperty)
        {
            ApplyBodyScroll();
        }
        else if (change.Property == StickyTopProperty)
        {
            // The retired border is released and undressed before the new one is dressed, so the
            // header is never held against two bars.
            if (change.GetOldValue<Border?>() is { } retired)
            {
                ScrollHold.ReleaseRow(retired, this);
                ScrollHold.Undress(retired);
            }

            if (change.GetNewValue<Border?>() is { } chosen)
                ScrollHold.Dress(chosen);

            StickHeader();
        }
        else if (change.Property == IsVisibleProperty)
            StickHeader(); // a hidden list must not leave its header behind on screen
        else if (change.Property == IsExportAvailableProperty || change.Property == CaptionProperty)
            ShowTableBar();
        else if (change.Property == SelectionProperty)
        {
            WatchSelection(Selection);
            ShowTableBar();
        }
        else if (change.Property == PageIndexProperty
                 || change.Property == PageCountProperty
                 || change.Property == PageSizeProperty
                 || change.Property == TotalRowsProperty)
            ShowPager();
        else if (change.Property == SortColumnProperty || change.Property == SortDirectionProperty)
        {
            // The sort marks are updated first. ShowRows then reorders only when the table is
            // already sorting locally.
            ShowSort();
            ShowRows();
        }
        else if (change.Property == ChromeProperty)
        {
            // New chrome text can change the header labels and the bar and pager wording, so all
            // three are rebuilt.
            RebuildHeader();
            ShowTableBar();
            ShowPager();
        }
    }

    // MARK: - Auto fit, manual resize, reset

    /// <summary>
    /// Widens or narrows one leading column by the drag's horizontal travel and
    /// leaves every other width untouched. The column then counts as pinned by
    /// the user.
    /// </summary>
    public void ResizeColumn(int column, double delta)
    {
        // The last column cannot be dragged: it fills what remains, and its width is only a
        // minimum.
        if (BrarivanTableRowPanel.GetColumnWidths(this) is not { } widths
            || column < 0
            || column >= widths.Count - 1)
            return;

        // All leading widths are copied, so the widths object is replaced whole rather than
        // changed in place.
        double[] values = new double[widths.Count - 1];
        for (int index = 0; index < values.Length; index++)
            values[index] = widths.Leading(index);

        // The drag is clamped at the column's minimum. For example, 120 wide with a delta of -100
        // and a MinWidth of 48 gives 48.
        values[column] = Math.Max(Columns[column].MinWidth, values[column] + delta);
        // A dragged column is pinned. Later automatic fits keep its width until an explicit
        // AutoFitColumn or a rebuild.
        draggedColumns.Add(column);

        BrarivanTableRowPanel.SetColumnWidths(this, new BrarivanTableColumnWidths(values, widths.LastMinWidth));
    }

    /// <summary>
    /// Sets one column to the width its content needs and unpins it.
    /// </summary>
    public void AutoFitColumn(int column)
    {
        if (BrarivanTableRowPanel.GetColumnWidths(this) is not { } current
            || column < 0
            || column >= current.Count - 1)
            return;

        // An explicit fit measures up to ExactRowLimit rows rather than FitRowLimit. Nothing
        // measurable leaves the widths as they are.
        if (MeasureNatural(exact: true) is not { Length: > 0 } natural)
            return;

        double[] values = new double[current.Count - 1];
        for (int index = 0; index < values.Length; index++)
            values[index] = current.Leading(index);

        // The measured width replaces the current one, so this can narrow a column, which a later
        // automatic fit never does.
        values[column] = natural[column];

        // Fitting a column unpins it, so later fits may change it again.
        draggedColumns.Remove(column);

        BrarivanTableRowPanel.SetColumnWidths(this, new BrarivanTableColumnWidths(values, current.LastMinWidth));
    }

    /// <summary>
    /// Merges fit requests into one and runs it outside the layout pass.
    /// Measuring during layout would invalidate the layout.
    /// </summary>
    void ScheduleFit()
    {
        // A fit already queued absorbs further requests. With AutoFitColumns off, nothing is
        // queued.
        if (!AutoFitColumns || fitPending)
            return;

        fitPending = true;
        // Each fresh request gets its own retry budget.
        fitRetries = 0;
        // Runs at Loaded priority, after the current layout has settled.
        Dispatcher.UIThread.Post(FitColumns, DispatcherPriority.Loaded);
    }

    void FitColumns()
    {
        // Cleared first, so any request raised during this fit queues a new one.
        fitPending = false;

        if (!AutoFitColumns || BrarivanTableRowPanel.GetColumnWidths(this) is not { } current)
            return;

        // A table hidden with its page measures nothing true, so the fit waits until it shows.
        if (!IsEffectivelyVisible)
        {
            LayoutUpdated -= FitWhenShown;
            LayoutUpdated += FitWhenShown;
            return;
        }

        if (MeasureNatural() is not { Length: > 0 } natural)
        {
            // There is nothing to measure yet, but the list is not empty. Try
            // again a few times.
            if (!IsEmpty && fitRetries++ < 3)
            {
                fitPending = true;
                Dispatcher.UIThread.Post(FitColumns, DispatcherPriority.Loaded);
            }

            return;
        }

        double[] widths = new double[current.Count - 1];
        bool changed = false;

        for (int index = 0; index < widths.Length; index++)
        {
            // The first fit takes what was measured. Later fits only widen a
            // column, and a column the user dragged keeps its width.
            double measured = fitted
                ? Math.Max(current.Leading(index), natural[index])
                : natural[index];

            widths[index] = draggedColumns.Contains(index) ? current.Leading(index) : measured;
            // Differences under 0.01 DIP count as unchanged, so rounding noise does not replace
            // the widths and trigger another layout.
            changed |= Math.Abs(widths[index] - current.Leading(index)) > 0.01;
        }

        // The last column's minimum follows the same rule as the leading columns: taken on the
        // first fit, only widened afterwards.
        double last = fitted
            ? Math.Max(current.LastMinWidth, natural[natural.Length - 1])
            : natural[natural.Length - 1];

        changed |= Math.Abs(last - current.LastMinWidth) > 0.01;
        // Set even when nothing changed, so every fit after the first only widens.
        fitted = true;

        if (changed)
            BrarivanTableRowPanel.SetColumnWidths(this, new BrarivanTableColumnWidths(widths, last));
    }

    void FitWhenShown(object? sender, EventArgs e)
    {
        if (!IsEffectivelyVisible)
            return;
        LayoutUpdated -= FitWhenShown;
        ScheduleFit();
    }

    /// <summary>
    /// What each column needs to show its widest value. It takes the largest
    /// of the header, the totals row and the measured body rows, then clamps
    /// that between the column's minimum and its automatic maximum. Figure
    /// columns have no maximum.
    /// </summary>
    double[] MeasureNatural(bool exact = false)
    {
        if (header is null || body is null || Columns.Count == 0)
            return [];

        // The totals row is measured too, so a total wider than every body value still fits.
        BrarivanTableRowPanel[] anchors = totals is null
            ? []
            : totals.GetVisualDescendants().OfType<BrarivanTableRowPanel>().ToArray();

        // An empty array tells callers there is nothing to measure yet.
        if (body.Count + anchors.Length == 0)
            return [];

        // The header's widths are the baseline, so a column is never narrower than its title
        // needs.
        double[] widths = header.NaturalWidths(Columns.Count);

        foreach (var anchor in anchors)
        {
            double[] anchored = anchor.NaturalWidths(Columns.Count);
            for (int index = 0; index < widths.Length; index++)
                widths[index] = Math.Max(widths[index], anchored[index]);
        }

        double[] measured = body.NaturalWidths(
            exact,
            WidestSamples,
            exact ? ExactRowLimit : FitRowLimit);

        // The body may report fewer columns than declared. The columns it omits keep the header
        // and totals width.
        for (int index = 0; index < widths.Length && index < measured.Length; index++)
            widths[index] = Math.Max(widths[index], measured[index]);

        for (int index = 0; index < widths.Length; index++)
        {
            double minimum = Columns[index].MinWidth;
            double maximum = Columns[index].Kind == TableCellKind.Tabular
                ? double.PositiveInfinity
                : Columns[index].MaxAutoWidth;

            // The width is rounded up to whole DIPs before clamping, so text is not cut by a
            // fraction. For example, 101.3 becomes 102.
            widths[index] = Math.Clamp(
                Math.Ceiling(widths[index]),
                minimum,
                Math.Max(minimum, maximum));
        }

        return widths;
    }

    // MARK: - Cells

    /// <summary>
    /// One cell of a column. It uses the column's template when there is one.
    /// Otherwise it is a text block bound as the column says, or a stamp for
    /// warning columns.
    /// </summary>
    internal static Control Cell(BrarivanTableColumn column, int index, bool isLast)
    {
        Control cell;

        if (column.CellTemplate is { } template)
        {
            var presenter = new ContentPresenter
            {
                ContentTemplate = template,
                HorizontalAlignment = AlignmentOf(column.Kind),
                VerticalAlignment = VerticalAlignment.Center,
                ClipToBounds = true,
            };
            // Binds the presenter's content to its own DataContext, so the template receives the
            // row item.
            presenter[!ContentPresenter.ContentProperty] = presenter[!DataContextProperty];
            cell = presenter;
        }
        else
        {
            var text = column.Kind == TableCellKind.Warning
                ? new StampText()
                : new TextBlock();
            text.HorizontalAlignment = AlignmentOf(column.Kind);
            text.TextAlignment = TextAlignmentOf(column.Kind);
            text.VerticalAlignment = VerticalAlignment.Center;
            text.TextTrimming = TextTrimming.CharacterEllipsis;
            text.TextWrapping = TextWrapping.NoWrap;
            text.Classes.Add("sellytable-text");

            if (column.Kind == TableCellKind.Tabular)
                text.Classes.Add("tabular");

            if (column.Binding is { } binding)
                text.Bind(text is StampText ? StampText.StampProperty : TextBlock.TextProperty, binding);

            cell = text;

            // Figures are wrapped in FitFigure inside a stretching border, and trimming is turned
            // off so a number is never shown with an ellipsis.
            if (column.Kind == TableCellKind.Tabular)
            {
                // A figure is shown whole, never trimmed.
                text.TextTrimming = TextTrimming.None;

                var figure = new Border
                {
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    VerticalAlignment = VerticalAlignment.Stretch,
                    Child = new FitFigure { HorizontalAlignment = AlignmentOf(column.Kind), VerticalAlignment = VerticalAlignment.Center, Child = text },
                };
                
                cell = figure;
            }
        }

        cell.Classes.Add("sellytable-cell");
        // A gap on each side, so neighbouring figures and words never run together.
        cell.Margin = CellMargin;

        // Every cell but the last gets the divider class, so no divider is drawn after the last
        // column.
        if (!isLast)
            cell.Classes.Add("divided");

        BrarivanTableRowPanel.SetColumn(cell, index);
        return cell;
    }

    /// <summary>The gap each cell and heading keeps from its column's edges.</summary>
    internal static readonly Thickness CellMargin = new(6, 0);

    /// <summary>
    /// How the cell box lines its content up.
    /// </summary>
    static HorizontalAlignment AlignmentOf(TableCellKind kind) =>
        BrarivanTableCellLayout.AlignmentOf(kind);

    /// <summary>
    /// How the text sits inside the cell box.
    /// </summary>
    static TextAlignment TextAlignmentOf(TableCellKind kind) => kind switch
    {
        TableCellKind.Tabular => TextAlignment.Right,
        TableCellKind.Rate or TableCellKind.Date => TextAlignment.Center,
        _ => TextAlignment.Left,
    };

    // MARK: - Column collection

    void OnColumnsChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // Columns are kept as logical children, so they share the table's logical context.
        foreach (var column in e.OldItems?.OfType<BrarivanTableColumn>() ?? [])
            LogicalChildren.Remove(column);

        foreach (var column in e.NewItems?.OfType<BrarivanTableColumn>() ?? [])
            LogicalChildren.Add(column);

        // A reset reports neither the old nor the new items, so drop every
        // column that is no longer in Columns.
        if (e.Action == NotifyCollectionChangedAction.Reset)
            foreach (var stale in LogicalChildren.OfType<BrarivanTableColumn>().Except(Columns).ToList())
                LogicalChildren.Remove(stale);

        // Widths are reset at once from the declared columns, while the costly rebuild waits.
        BrarivanTableRowPanel.SetColumnWidths(this, InitialWidths());

        // Rebuild once for each burst of changes, after layout.
        if (body is not null && !rebuildPending)
        {
            // Many column edits in one burst lead to a single rebuild.
            rebuildPending = true;
            Dispatcher.UIThread.Post(RebuildIfPending, DispatcherPriority.Loaded);
        }
    }

    void RebuildIfPending()
    {
        // A Rebuild that has already run in between clears the flag, and the posted call then does
        // nothing.
        if (rebuildPending)
            Rebuild();
    }

    /// <summary>
    /// Reissues the columns' cells into the header, body and totals row. It
    /// also starts the widths afresh.
    /// </summary>
    void Rebuild()
    {
        rebuildPending = false;
        BrarivanTableRowPanel.SetColumnWidths(this, InitialWidths());
        // A rebuild forgets the earlier fit and every pinned drag, so the next fit measures from
        // scratch.
        fitted = false;
        draggedColumns.Clear();

        RebuildHeader();
        body?.SetColumns(Columns);

        if (totals is not null)
        {
            // The template captures a snapshot of the columns, so later edits to Columns reach the
            // totals row only through the next rebuild.
            var columns = Columns.ToArray();
            totals.ContentTemplate = new FuncDataTemplate<object?>((_, _) => Row(columns, isTotals: true));
        }

        ShowTotals();
    }

    void ShowTotals()
    {
        // The totals row is hidden without an item, and also when there are no columns to lay it
        // on.
        if (totals is not null)
            totals.IsVisible = TotalsItem is not null && Columns.Count > 0;
    }

    // MARK: - Sorting

    void RequestSort(BrarivanTableColumn column)
    {
        string path = column.SortMemberPath;

        // Ordinal match on the sort path. Clicking the current ascending column flips it to
        // descending. Anything else starts at ascending.
        var direction = string.Equals(SortColumn, path, StringComparison.Ordinal)
            && SortDirection == ListSortDirection.Ascending
            ? ListSortDirection.Descending
            : ListSortDirection.Ascending;

        // Written before the event is raised, so handlers already see the new column and
        // direction.
        SetCurrentValue(SortColumnProperty, path);
        SetCurrentValue(SortDirectionProperty, direction);

        var requested = new BrarivanTableSortRequestedEventArgs(SortRequestedEvent, column, path, direction);
        RaiseEvent(requested);

        // When no handler claims the sort, the table switches to sorting locally and reorders at
        // once.
        if (!requested.Handled)
        {
            sortsLocally = true;
            ShowRows();
        }
    }

    /// <summary>
    /// Points the body at the ordering that applies: the source as given, or
    /// a locally sorted copy of it.
    /// </summary>
    void ShowRows()
    {
        // Without a local sort or a sort column, DisplayItems is the very same ItemsSource object.
        DisplayItems = ItemsSource is { } source && sortsLocally && !string.IsNullOrEmpty(SortColumn)
            ? BrarivanTableSort.Sort(source, SortColumn, SortDirection)
            : ItemsSource;
        IsEmpty = DisplayItems is null || !DisplayItems.Cast<object>().Any();
    }

    BrarivanTableColumnWidths? InitialWidths()
    {
        // No columns means no widths at all. The panel then has nothing to lay out.
        if (Columns.Count == 0)
            return null;

        double[] widths = new double[Columns.Count - 1];

        for (int index = 0; index < widths.Length; index++)
        {
            var width = Columns[index].Width;

            // Only the last column may be star or auto. Any other kind of width throws here, when
            // the columns are set or rebuilt.
            if (!width.IsAbsolute)
                throw new InvalidOperationException(FormattableString.Invariant(
                    $"Column {index} of a {nameof(BrarivanTable)} has a {width.GridUnitType} width. Only the last column fills what remains; every other column is pixels (design-system 10.1.3)."));

            // Never below the column's own minimum.
            widths[index] = Math.Max(Columns[index].MinWidth, width.Value);
        }

        // The last column's declared width is ignored. Only its MinWidth is carried.
        return new BrarivanTableColumnWidths(widths, Columns[^1].MinWidth);
    }

    // MARK: - Row layout

    /// <summary>
    /// One row made of cells on the shared tracks, so its values line up with
    /// the header's columns.
    /// </summary>
    internal static Border Row(BrarivanTableColumn[] columns, bool isTotals = false)
    {
        var panel = new BrarivanTableRowPanel();
        // The dividers come first among the children, so the cells are drawn over them.
        panel.Children.Add(new BrarivanTableDividers());
        for (int index = 0; index < columns.Length; index++)
            panel.Children.Add(Cell(columns[index], index, index == columns.Length - 1));

        var row = new Border { Child = panel };
        row.Classes.Add("sellytable-row");

        if (isTotals)
            row.Classes.Add("sellytable-totals");

        // Each time the row's item changes, the row asks that item whether it
        // is tinted and whether it carries the warning. An item that does not
        // declare these clears the classes.
        row.DataContextChanged += (_, _) =>
        {
            // Both classes are set again on every item change, so a reused row never keeps another
            // item's tint or warning.
            row.Classes.Set("tinted", row.DataContext is IBrarivanTableRowTint { IsTinted: true });
            row.Classes.Set("warned", row.DataContext is IBrarivanTableRowWarning { IsWarned: true });
        };

        return row;
    }
}
