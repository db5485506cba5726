/*
 * Shows an account's movements by wrapping a BrarivanTable in a Border and building seven columns:
 * plain bindings for When and By, and cell templates for the rest. Each styled property here is
 * fed into the inner table through a one-way observable binding. The inner table's page index is
 * copied back by hand. Sorting runs the other way: a header click only flips NewestFirst, and the
 * change handler then sets the table's sort direction. Column headers and the empty message are
 * rewritten whenever Text changes.
 */
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using TalroVia.Application.Interchange;
using TalroVia.Presentation.Localisation;

namespace TalroVia.Presentation.Views;

/// <summary>
/// The account's movements: when, what, document, by, money in, money out
/// and the balance after each one. What and Document cannot be sorted;
/// the table sorts by When only.
/// </summary>
public sealed partial class MovementsTable : Border
{
    public static readonly StyledProperty<IEnumerable<MovementRow>?> RowsProperty =
        AvaloniaProperty.Register<MovementsTable, IEnumerable<MovementRow>?>(nameof(Rows));

    public static readonly StyledProperty<MovementsTableText?> TextProperty =
        AvaloniaProperty.Register<MovementsTable, MovementsTableText?>(nameof(Text));

    public static readonly StyledProperty<TableChromeText?> ChromeProperty =
        AvaloniaProperty.Register<MovementsTable, TableChromeText?>(nameof(Chrome));

    /// <summary>
    /// Two-way by default so a page change the user makes in the inner table, copied back in the
    /// constructor, reaches whatever is bound here.
    /// </summary>
    public static readonly StyledProperty<int> PageIndexProperty =
        AvaloniaProperty.Register<MovementsTable, int>(nameof(PageIndex), 0, defaultBindingMode: BindingMode.TwoWay);

    /// <summary>
    /// Starts at one page and 25 rows per page until a binding supplies real values.
    /// </summary>
    public static readonly StyledProperty<int> PageCountProperty =
        AvaloniaProperty.Register<MovementsTable, int>(nameof(PageCount), 1);

    public static readonly StyledProperty<int> PageSizeProperty =
        AvaloniaProperty.Register<MovementsTable, int>(nameof(PageSize), 25);

    public static readonly StyledProperty<int> TotalRowsProperty =
        AvaloniaProperty.Register<MovementsTable, int>(nameof(TotalRows));

    public static readonly StyledProperty<bool> ScrollsWithPageProperty =
        AvaloniaProperty.Register<MovementsTable, bool>(nameof(ScrollsWithPage));

    /// <summary>
    /// The ordering by <see cref="MovementRow.SortAt"/>: the table starts
    /// newest first and its own <see cref="BrarivanTable.SortColumn"/> chrome
    /// agrees; a header click reports its direction back here.
    /// </summary>
    public static readonly StyledProperty<bool> NewestFirstProperty =
        AvaloniaProperty.Register<MovementsTable, bool>(nameof(NewestFirst), true, defaultBindingMode: BindingMode.TwoWay);

    /// <summary>
    /// The only child of this border; its columns are fixed once in the constructor.
    /// </summary>
    private readonly BrarivanTable table = new();
    /// <summary>
    /// Shows the When text but sorts by SortAt, so ordering follows the underlying value rather
    /// than the displayed string.
    /// </summary>
    private readonly BrarivanTableColumn when = new()
    {
        Width = new GridLength(160),
        Kind = TableCellKind.DateTime,
        SortMemberPath = nameof(MovementRow.SortAt),
    };
    private readonly BrarivanTableColumn what = new() { Width = new GridLength(290), IsSortable = false };
    private readonly BrarivanTableColumn document = new() { Width = new GridLength(125), IsSortable = false };
    private readonly BrarivanTableColumn by = new() { Width = new GridLength(100), IsSortable = false };
    private readonly BrarivanTableColumn moneyIn = new() { Width = new GridLength(98), Kind = TableCellKind.Figure, IsSortable = false };
    private readonly BrarivanTableColumn moneyOut = new() { Width = new GridLength(98), Kind = TableCellKind.Figure, IsSortable = false };
    /// <summary>
    /// Star width gives the balance column whatever space the six fixed pixel widths leave.
    /// </summary>
    private readonly BrarivanTableColumn balance = new() { Width = new GridLength(1, GridUnitType.Star), Kind = TableCellKind.Figure, IsSortable = false };

    public MovementsTable()
    {
        // The wrapper itself takes no keyboard focus.
        Focusable = false;

        when.Binding = new ReflectionBinding(nameof(MovementRow.When));
        by.Binding = new ReflectionBinding(nameof(MovementRow.By));

        // Recycling is off because each built cell captures its own row in closures, such as the
        // link's click handler; a reused control would still act on the old row.
        document.CellTemplate = new FuncDataTemplate<MovementRow>(
            (row, _) => DocumentCell(row), supportsRecycling: false);

        what.CellTemplate = new FuncDataTemplate<MovementRow>(
            (row, _) => WhatCell(row), supportsRecycling: false);

        moneyIn.CellTemplate = new FuncDataTemplate<MovementRow>(
            (row, _) => FigureCell(row?.MoneyIn, "movement-in"), supportsRecycling: false);

        moneyOut.CellTemplate = new FuncDataTemplate<MovementRow>(
            (row, _) => FigureCell(row?.MoneyOut, "movement-out"), supportsRecycling: false);

        balance.CellTemplate = new FuncDataTemplate<MovementRow>(
            (row, _) => FigureCell(row?.BalanceAfter, "movement-balance", row?.BalanceAfterIsBelowZero ?? false),
            supportsRecycling: false);

        // The order of this list is the left-to-right column order.
        table.Columns.AddRange([when, what, document, by, moneyIn, moneyOut, balance]);

        // Each binding follows this control's property, so setting it here updates the inner
        // table.
        table.Bind(BrarivanTable.ChromeProperty, this.GetObservable(ChromeProperty));
        table.Bind(BrarivanTable.PageIndexProperty, this.GetObservable(PageIndexProperty));
        table.Bind(BrarivanTable.PageCountProperty, this.GetObservable(PageCountProperty));
        table.Bind(BrarivanTable.PageSizeProperty, this.GetObservable(PageSizeProperty));
        table.Bind(BrarivanTable.TotalRowsProperty, this.GetObservable(TotalRowsProperty));
        table.Bind(BrarivanTable.ItemsSourceProperty, this.GetObservable(RowsProperty)!);
        table.Bind(BrarivanTable.ScrollsWithPageProperty, this.GetObservable(ScrollsWithPageProperty));
        // The starting chrome matches NewestFirst's default of true, which means Descending.
        table.SortColumn = nameof(MovementRow.SortAt);
        table.SortDirection = ListSortDirection.Descending;
        // The click is marked handled and turned into NewestFirst: Descending gives true,
        // Ascending gives false. The column's own direction is then set from OnPropertyChanged.
        table.SortRequested += (_, request) =>
        {
            request.Handled = true;
            NewestFirst = request.Direction == ListSortDirection.Descending;
        };
        // Copies the inner index back by hand. The inequality check stops the echo: setting
        // PageIndex flows into the table through the binding, finds it already equal, and ends the
        // cycle.
        table.PropertyChanged += (_, change) =>
        {
            if (change.Property == BrarivanTable.PageIndexProperty && table.PageIndex != PageIndex)
            {
                PageIndex = table.PageIndex;
            }
        };

        Child = table;
    }

    /// <summary>
    /// Styles this control as a plain Border, not as its own type.
    /// </summary>
    protected override Type StyleKeyOverride => typeof(Border);

    public bool NewestFirst
    {
        get => GetValue(NewestFirstProperty);
        set => SetValue(NewestFirstProperty, value);
    }

    public IEnumerable<MovementRow>? Rows
    {
        get => GetValue(RowsProperty);
        set => SetValue(RowsProperty, value);
    }

    public MovementsTableText? Text
    {
        get => GetValue(TextProperty);
        set => SetValue(TextProperty, value);
    }

    public TableChromeText? Chrome
    {
        get => GetValue(ChromeProperty);
        set => SetValue(ChromeProperty, value);
    }

    public int PageIndex
    {
        get => GetValue(PageIndexProperty);
        set => SetValue(PageIndexProperty, value);
    }

    public int PageCount
    {
        get => GetValue(PageCountProperty);
        set => SetValue(PageCountProperty, value);
    }

    public int PageSize
    {
        get => GetValue(PageSizeProperty);
        set => SetValue(PageSizeProperty, value);
    }

    public int TotalRows
    {
        get => GetValue(TotalRowsProperty);
        set => SetValue(TotalRowsProperty, value);
    }

    public bool ScrollsWithPage
    {
        get => GetValue(ScrollsWithPageProperty);
        set => SetValue(ScrollsWithPageProperty, value);
    }

    /// <summary>
    /// Exposes the inner table to callers that need more than the forwarded properties.
    /// </summary>
    public BrarivanTable Table => table;

    /// <summary>
    /// A movement row's document was opened; nothing here knows what
    /// opening means.
    /// </summary>
    public event EventHandler<MovementRow>? DocumentActivated;

    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);

        // True maps to Descending and false to Ascending, keeping the header chrome in step with
        // the bound ordering.
        if (change.Property == NewestFirstProperty)
        {
            table.SortDirection = NewestFirst ? ListSortDirection.Descending : ListSortDirection.Ascending;
        }

        // Any change other than Text stops here, so headers are only rebuilt when the words
        // change.
        if (change.Property != TextProperty)
        {
            return;
        }

        // A null Text clears every header and the empty message.
        var text = Text;
        this.when.Header = text?.When;
        this.what.Header = text?.What;
        this.document.Header = text?.Document;
        this.by.Header = text?.By;
        this.moneyIn.Header = text?.MoneyIn;
        this.moneyOut.Header = text?.MoneyOut;
        this.balance.Header = text?.BalanceAfter;
        table.EmptyText = text?.Empty;
    }

    /// <summary>
    /// The Document cell: the document's number, as a link that raises <see cref="DocumentActivated"/> when the row's
    /// document can be opened, else as plain text.
    /// </summary>
    private Control DocumentCell(MovementRow? row)
    {
        // A null row or a null Document yields an empty string. Empty text is shown as plain text
        // even when the row is linked, so no blank button appears.
        var text = row?.Document ?? string.Empty;
        // The pattern needs a non-null row whose DocumentLinked is true.
        if (row is not { DocumentLinked: true } || text.Length == 0)
        {
            var plain = new TextBlock
            {
                Text = text,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
                TextWrapping = TextWrapping.NoWrap,
            };
            plain.Classes.Add("sellytable-text");
            return plain;
        }

        var link = new Button
        {
            Content = text,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        link.Classes.Add("link");
        // Uses the row captured when the cell was built, which is why these cells are not
        // recycled.
        link.Click += (_, e) =>
        {
            // Handled so the click opens the document without also invoking the row.
            e.Handled = true;
            DocumentActivated?.Invoke(this, row);
        };
        return link;
    }

    /// <summary>
    /// The What cell: the words, the kind's word, and — for a reversal or
    /// a void — the state's own word.
    /// </summary>
    private DockPanel WhatCell(MovementRow? row)
    {
        // Long text is cut with an ellipsis, so the tooltip carries the full wording.
        var words = new TextBlock
        {
            Text = row?.What,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            TextWrapping = TextWrapping.NoWrap,
        };
        words.Classes.Add("sellytable-text");
        ToolTip.SetTip(words, row?.What);

        // With LastChildFill, the words, added last, take the leftover space. The right-docked
        // pills stack inward in the order they are added.
        var panel = new DockPanel { VerticalAlignment = VerticalAlignment.Center, LastChildFill = true };

        if (row?.IsReversal == true)
        {
            // The Reversal pill is docked first, so it sits farthest right. Its text comes from
            // Text, not from the row.
            panel.Children.Add(Docked(Pill(StatusTone.Positive, words => words?.Reversal)));
        }

        if (row?.IsVoided == true)
        {
            panel.Children.Add(Docked(Pill(StatusTone.Neutral, words => words?.Voided)));
        }

        // The kind pill takes its tone and text from the row itself. Being docked last, it sits
        // nearest the words; for a voided reversal the order is words, kind, Voided, Reversal.
        if (row?.HasKind == true)
        {
            var pill = new StatusPill
            {
                Tone = row.KindTone,
                Text = row.Kind,
                VerticalAlignment = VerticalAlignment.Center,
            };
            DockPanel.SetDock(pill, Dock.Right);
            pill.Margin = new Thickness(8, 0, 0, 0);
            panel.Children.Add(pill);
        }

        panel.Children.Add(words);
        return panel;
    }

    /// <summary>
    /// Docks a pill to the right with an 8-pixel gap toward the cell's text.
    /// </summary>
    private static StatusPill Docked(StatusPill pill)
    {
        DockPanel.SetDock(pill, Dock.Right);
        pill.Margin = new Thickness(8, 0, 0, 0);
        return pill;
    }

    /// <summary>
    /// Builds a state pill whose text follows the chosen word of Text, so it updates when the
    /// language changes.
    /// </summary>
    private StatusPill Pill(StatusTone tone, Func<MovementsTableText?, string?> word)
    {
        var pill = new StatusPill
        {
            Tone = tone,
            VerticalAlignment = VerticalAlignment.Center,
        };

        // Bound at creation and disposed on detach. The ??= rebinds only when the earlier binding
        // was dropped, so the first attach does not bind twice.
        IDisposable? binding = pill.Bind(StatusPill.TextProperty, this.GetObservable(TextProperty, word));
        pill.AttachedToVisualTree += (_, _) => binding ??= pill.Bind(StatusPill.TextProperty, this.GetObservable(TextProperty, word));
        pill.DetachedFromVisualTree += (_, _) => { binding?.Dispose(); binding = null; };

        return pill;
    }

    /// <summary>
    /// A money figure, right-aligned. A row with no figure for the column
    /// leaves the cell empty in the same place.
    /// </summary>
    private static FitFigure FigureCell(string? figure, string role, bool belowZero = false)
    {
        // A null figure leaves an empty block in the same place, so columns stay aligned.
        // Left-to-right flow keeps digits and signs in order inside right-to-left layouts, and
        // trimming is off so a figure is never cut with an ellipsis.
        var text = new TextBlock
        {
            Text = figure,
            VerticalAlignment = VerticalAlignment.Center,
            TextAlignment = TextAlignment.Right,
            TextTrimming = TextTrimming.None,
            TextWrapping = TextWrapping.NoWrap,
            FlowDirection = FlowDirection.LeftToRight,
        };
        text.Classes.Add("sellytable-text");
        text.Classes.Add("movement-figure");
        text.Classes.Add(role);
        // Set adds or removes the "negative" class to match belowZero; only the balance column
        // passes a value other than false.
        text.Classes.Set("negative", belowZero);

        return new FitFigure
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Center,
            Child = text,
        };
    }
}
