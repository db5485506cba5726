/*
 * Builds the table's visual parts in code and keeps them in step with its state. The constructor
 * installs a template whose factory calls BuildParts, which creates the bar, header, body, empty
 * text, totals and pager, stores them in fields, then fills them through Rebuild and the Show
 * methods. Each Show method does nothing until BuildParts has set its part, so it can be called
 * before the template is applied. Attaching subscribes to the items source and selection, and
 * detaching unsubscribes. Taps, double taps and keys in the body reach handlers that can raise
 * ItemInvoked for a row.
 */
using System.Collections.Specialized;
using System.ComponentModel;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.VisualTree;

namespace TalroVia.Presentation.Views;

/// <summary>
/// The table's own parts: the bar above it (caption, selection, export), the column header, the body, the totals
/// row and the pager, built in code so every screen's table looks and behaves alike.
/// </summary>
public partial class BrarivanTable
{
    public BrarivanTable()
    {
        // The column list exists from construction, so columns declared in markup are collected
        // and their changes reach OnColumnsChanged before any part is built.
        Columns = new AvaloniaList<BrarivanTableColumn>();
        Columns.CollectionChanged += OnColumnsChanged;
        draggedColumns = [];
        // The parts are built whenever the template is applied, and BuildParts overwrites the part
        // fields, so later updates always go to the newest parts.
        Template = new FuncControlTemplate<BrarivanTable>((table, _) => table.BuildParts());
    }

    protected override void OnAttachedToLogicalTree(LogicalTreeAttachmentEventArgs e)
    {
        base.OnAttachedToLogicalTree(e);
        // Subscriptions live only while attached; re-watching re-subscribes to the current ones.
        Watch(ItemsSource);
        WatchSelection(Selection);
        ApplyBodyScroll();
    }

    protected override void OnDetachedFromLogicalTree(LogicalTreeAttachmentEventArgs e)
    {
        base.OnDetachedFromLogicalTree(e);
        // Only the handlers are removed here; the watched references stay so the next attach can
        // re-subscribe, and a detached table stops reacting to source or selection changes.
        if (watched is not null)
            watched.CollectionChanged -= OnSourceChanged;
        if (watchedSelection is not null)
            watchedSelection.PropertyChanged -= OnSelectionMoved;
    }

    private Control BuildParts()
    {
        caption = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        caption.Classes.Add("sellytable-caption");

        selectedCount = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        selectionGroup = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        selectionGroup.Children.Add(selectedCount);
        // The order page, all, deselect must match ShowSelectionState, which labels these buttons
        // by position and treats the last one as deselect.
        selectionGroup.Children.Add(LinkButton(OnSelectPage, out _));
        selectionGroup.Children.Add(LinkButton(OnSelectAll, out _));
        selectionGroup.Children.Add(LinkButton(OnDeselect, out _));

        exportGroup = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        // The export buttons hand back their text blocks so ShowTableBar can relabel them, while
        // the selection and pager buttons have their content replaced instead.
        exportGroup.Children.Add(LinkButton(OnExportPdf, out exportPdfText));
        exportGroup.Children.Add(LinkButton(OnExportExcel, out exportExcelText));
        exportGroup.Children.Add(LinkButton(OnExportCsv, out exportCsvText));

        // The caption takes the remaining width, and the selection and export groups size to their
        // content on the right.
        tableBarGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"), ColumnSpacing = 16 };
        Grid.SetColumn(selectionGroup, 1);
        Grid.SetColumn(exportGroup, 2);
        tableBarGrid.Children.Add(caption);
        tableBarGrid.Children.Add(selectionGroup);
        tableBarGrid.Children.Add(exportGroup);
        tableBar = new Border { Child = tableBarGrid };
        tableBar.Classes.Add("sellytable-bar");
        DockPanel.SetDock(tableBar, Dock.Top);

        header = new BrarivanTableRowPanel();
        headerRow = new Border { Child = header };
        headerRow.Classes.Add("sellytable-header");
        DockPanel.SetDock(headerRow, Dock.Top);

        pagerCaption = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        pagerButtons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        // Previous must stay first and Next second, because ShowPager addresses them as steps[0]
        // and steps[1].
        pagerButtons.Children.Add(LinkButton(OnPrevious, out _));
        pagerButtons.Children.Add(LinkButton(OnNext, out _));
        var pagerGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        Grid.SetColumn(pagerButtons, 1);
        pagerGrid.Children.Add(pagerCaption);
        pagerGrid.Children.Add(pagerButtons);
        pager = new Border { Child = pagerGrid };
        pager.Classes.Add("sellytable-pager");
        DockPanel.SetDock(pager, Dock.Bottom);

        totals = new ContentControl();
        // The totals row follows the table's TotalsItem through a binding, so it changes without a
        // rebuild.
        totals.Bind(ContentControl.ContentProperty, new Avalonia.Data.Binding(nameof(TotalsItem)) { Source = this });
        DockPanel.SetDock(totals, Dock.Bottom);

        // IsStriped and DisplayItems are read once here, when the body is built.
        body = new BrarivanTableBody { IsStriped = IsStriped, ItemsSource = DisplayItems };
        body.SelectionChanged += OnBodySelectionChanged;
        body.DoubleTapped += OnBodyDoubleTapped;
        body.Tapped += OnBodyTapped;
        // The list takes Enter to select the focused row; the row then opens on that same Enter.
        body.AddHandler(KeyDownEvent, OnBodyKeyDown, handledEventsToo: true);

        var empty = new TextBlock { HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 24) };
        empty.Classes.Add("sellytable-empty");
        empty.Bind(TextBlock.TextProperty, new Avalonia.Data.Binding(nameof(EmptyText)) { Source = this });
        // The empty text shares a Panel with the body, so it is drawn over the rows area while
        // IsEmpty is true.
        empty.Bind(IsVisibleProperty, new Avalonia.Data.Binding(nameof(IsEmpty)) { Source = this });

        var rows = new Panel { Children = { body, empty } };
        // DockPanel docks children in order, so the bar sits above the header, the pager sits at
        // the very bottom with totals above it, and rows, as the last child, fills what is left.
        var root = new DockPanel { LastChildFill = true, Children = { tableBar, headerRow, pager, totals, rows } };

        // Run only after every part field is set, because each of these reads the parts it fills.
        Rebuild();
        ShowTableBar();
        ShowPager();
        ShowSelectionState();
        return root;
    }

    private static Button LinkButton(EventHandler<RoutedEventArgs> click, out TextBlock text)
    {
        text = new TextBlock();
        var button = new Button { Content = text };
        button.Classes.Add("link");
        button.Click += click;
        return button;
    }

    // The header: one title per column on the shared tracks; a sortable title sorts on click.
    void RebuildHeader()
    {
        if (header is null)
            return;

        // The dividers go in first on every rebuild, then one title per column at its own column
        // index.
        header.Children.Clear();
        header.Children.Add(new BrarivanTableDividers());
        for (int index = 0; index < Columns.Count; index++)
        {
            var column = Columns[index];
            var title = new TextBlock
            {
                [!TextBlock.TextProperty] = column[!BrarivanTableColumn.HeaderProperty],
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
                HorizontalAlignment = BrarivanTableCellLayout.AlignmentOf(column.Kind),
            };
            title.Classes.Add("sellytable-heading");
            Control cell = title;
            if (column.IsSortable)
            {
                // The column rides on Tag so ShowSort can find it again among the header's
                // buttons.
                var sort = new Button { Content = title, Tag = column, HorizontalAlignment = HorizontalAlignment.Stretch };
                sort.Classes.Add("sellytable-sort");
                sort.Click += (_, _) => RequestSort(column);
                cell = sort;
            }

            // Every column except the last gets the divided class.
            if (index < Columns.Count - 1)
                cell.Classes.Add("divided");
            cell.Margin = CellMargin;
            BrarivanTableRowPanel.SetColumn(cell, index);
            header.Children.Add(cell);
        }

        ShowSort();
    }

    // Marks the sorted column's title and names every sortable title's state for screen readers.
    void ShowSort()
    {
        if (header is null)
            return;

        foreach (var sort in header.Children.OfType<Button>())
        {
            if (sort.Tag is not BrarivanTableColumn column)
                continue;
            // A column counts as sorted only when its SortMemberPath matches SortColumn exactly;
            // an empty SortColumn marks nothing. With SortColumn "Name" and Descending, the Name
            // button gets sorted-descending and is named its header plus ", " plus the
            // SortedDescending text.
            bool sorted = !string.IsNullOrEmpty(SortColumn) && string.Equals(column.SortMemberPath, SortColumn, StringComparison.Ordinal);
            sort.Classes.Set("sorted-ascending", sorted && SortDirection == ListSortDirection.Ascending);
            sort.Classes.Set("sorted-descending", sorted && SortDirection == ListSortDirection.Descending);
            var state = !sorted ? Chrome?.Sortable
                : SortDirection == ListSortDirection.Ascending ? Chrome?.SortedAscending : Chrome?.SortedDescending;
            // With no Chrome or an empty state word, the accessible name is the header alone.
            Avalonia.Automation.AutomationProperties.SetName(sort, string.IsNullOrEmpty(state) ? column.Header : column.Header + ", " + state);
        }
    }

    // The bar shows while it has something to say: a caption, a selection or export.
    void ShowTableBar()
    {
        if (tableBar is null)
            return;

        caption!.Text = Caption;
        caption.IsVisible = !string.IsNullOrEmpty(Caption);
        exportGroup!.IsVisible = IsExportAvailable;
        exportPdfText!.Text = Chrome?.ExportPdf;
        exportExcelText!.Text = Chrome?.ExportExcel;
        exportCsvText!.Text = Chrome?.ExportCsv;
        Avalonia.Automation.AutomationProperties.SetName(exportGroup, Chrome?.ExportGroup);
        ShowSelectionState();
        // The bar hides when caption, export and selection are all hidden.
        tableBar.IsVisible = caption.IsVisible || exportGroup.IsVisible || selectionGroup!.IsVisible;
    }

    // "N selected" and the page, everything and nothing actions, while the screen lets rows be chosen.
    void ShowSelectionState()
    {
        if (selectionGroup is null)
            return;

        // Without a selection model the count is 0, which also hides the deselect button below.
        int count = Selection?.SelectedCount ?? 0;
        selectionGroup.IsVisible = Selection is { CanSelect: true };
        selectedCount!.Text = Chrome?.SelectedCount(count);
        var words = new[] { Chrome?.SelectPage, Chrome?.SelectAll, Chrome?.Deselect };
        var buttons = selectionGroup.Children.OfType<Button>().ToArray();
        for (int index = 0; index < buttons.Length && index < words.Length; index++)
            buttons[index].Content = words[index];
        // The last button is deselect, shown only while at least one row is chosen.
        buttons[^1].IsVisible = count > 0;
        Avalonia.Automation.AutomationProperties.SetName(selectionGroup, Chrome?.SelectionGroup);
        // Called on its own after a selection change, this recomputes the bar's visibility, since
        // the selection group may have just appeared or gone.
        if (tableBar is not null && caption is not null && exportGroup is not null)
            tableBar.IsVisible = caption.IsVisible || exportGroup.IsVisible || selectionGroup.IsVisible;
    }

    // The pager shows only when there is more than one page: "from–to of total" and the two steps.
    void ShowPager()
    {
        if (pager is null)
            return;

        pager.IsVisible = PageCount > 1;
        // With PageIndex 2, PageSize 25 and TotalRows 60, from is 2 * 25 + 1 = 51 and to is
        // Math.Min(60, 75) = 60, so the last page stops at the real row count. With no pages, from
        // is 0.
        int from = PageCount > 0 ? PageIndex * PageSize + 1 : 0;
        int to = Math.Min(TotalRows, (PageIndex + 1) * PageSize);
        pagerCaption!.Text = Chrome?.PagerCaption(from, to, TotalRows);
        var steps = pagerButtons!.Children.OfType<Button>().ToArray();
        steps[0].Content = Chrome?.PagerPrevious;
        // Previous works on every page but the first, and Next on every page but the last.
        steps[0].IsEnabled = PageIndex > 0;
        steps[1].Content = Chrome?.PagerNext;
        steps[1].IsEnabled = PageIndex < PageCount - 1;
    }

    // Opens the row under a tap: the row item is raised as ItemInvoked. A tap on a button or tick box in a cell is
    // that control's own and opens nothing.
    void OpenRowAt(TappedEventArgs e)
    {
        // The tap must come from a visual with no Button at or above it, inside a ListBoxItem with
        // a non-null DataContext; that DataContext is the item raised.
        if (e.Source is Visual source && source.FindAncestorOfType<Button>(includeSelf: true) is null
            && source.FindAncestorOfType<ListBoxItem>(includeSelf: true)?.DataContext is { } item)
        {
            RaiseEvent(new BrarivanTableItemInvokedEventArgs(ItemInvokedEvent, item));
        }
    }
}
