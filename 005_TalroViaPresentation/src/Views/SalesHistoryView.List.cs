/*
 * Builds the sales history list and the sale detail as two pages stacked in one panel; the model's
 * IsListOpen and IsDetailOpen decide which one shows, so the view only switches pages by calling
 * the model. Every binding resolves by path against the SalesHistoryViewModel set as DataContext.
 * Clicks, table events and the Escape key call into the model. Async model calls are handed to
 * Observe rather than awaited. The view's name scope is shared with the detail builder, so
 * FocusSoon can later find the reason boxes by name. Loading starts each time the view is attached
 * to the visual tree.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using TalroVia.Application.Interchange;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Views;

/// <summary>
/// The sales history: the filtered list of sales (period, customers, products, who served, branch, receipt
/// number, total) over a paged table, and the detail of the sale opened from it (built by
/// <see cref="BuildDetailPage"/>), which takes the list's place until the clerk goes back.
/// </summary>
public sealed partial class SalesHistoryView : UserControl
{
    private readonly SalesHistoryViewModel model;
    /// <summary>
    /// BuildDetailPage registers the detail page and both reason boxes in this scope, and FocusSoon
    /// later looks the boxes up in it by name.
    /// </summary>
    private readonly NameScope names = new();

    public SalesHistoryView(SalesHistoryViewModel model)
    {
        ArgumentNullException.ThrowIfNull(model);
        this.model = model;
        // Children inherit this DataContext, so every Bound path in the list, the detail and the
        // templates resolves against the model or, inside templates, against the row item.
        DataContext = model;

        // Both pages are built once and kept in the panel; only their visibility flips, so the
        // list's controls and their state stay in place while the detail is open.
        var list = BuildListPage();
        list.Bind(IsVisibleProperty, Bound("IsListOpen"));
        var detail = BuildDetailPage(names);
        detail.Bind(IsVisibleProperty, Bound("IsDetailOpen"));
        Content = new Panel { Children = { list, detail } };
        // Complete closes the scope to further registrations, so BuildDetailPage, which registers
        // names, has to run before this point.
        NameScope.SetNameScope(this, names);
        names.Complete();

        model.InvoiceReady += OnInvoiceReady;
        // Tunnel routing lets the view see Escape before the focused child, such as a reason box,
        // does.
        AddHandler(KeyDownEvent, OnViewKeyDown, RoutingStrategies.Tunnel);
        // LoadAsync runs on every attach, not only the first one. Its task goes to Observe, so
        // attaching does not wait for the load.
        AttachedToVisualTree += (_, _) => Observe(model.LoadAsync());
        DetachedFromVisualTree += (_, _) => model.InvoiceReady -= OnInvoiceReady;
    }

    private Control BuildListPage()
    {
        // Filters wrap to new lines instead of widening the page, which pairs with the disabled
        // horizontal scroll on the outer viewer.
        var filters = new WrapPanel { Orientation = Orientation.Horizontal, ItemSpacing = 12, LineSpacing = 12 };

        var duration = new DurationPicker();
        duration.Bind(DurationPicker.ViewModelProperty, Bound("Duration"));
        filters.Children.Add(Field("DurationLabel", duration));

        filters.Children.Add(Field("CustomerLabel", MultiPicker("CustomerOptions", "Customers", "CustomerQuery",
            "AnyCustomerLabel", "CustomerLabel", "CustomerSearchLabel", "ClearCustomerLabel")));
        filters.Children.Add(Field("ProductLabel", MultiPicker("ProductOptions", "Products", "ProductQuery",
            "AnyProductLabel", "ProductLabel", "ProductSearchLabel", "ClearProductLabel")));
        // Staff passes no search path, so its picker filters its own options. The whole field is
        // hidden unless ShowStaffFilter is true.
        filters.Children.Add(ShownWhen(Field("StaffLabel", MultiPicker("StaffOptions", "ServedBy", null,
            "AnyStaffLabel", "StaffLabel", "StaffSearchLabel", "ClearStaffLabel")), "ShowStaffFilter"));

        var branch = new PickerBox();
        branch.Bind(PickerBox.OptionsProperty, Bound("BranchOptions"));
        // Two-way binding, so the branch picked here is written back to the model's Branch.
        branch.Bind(PickerBox.SelectedOptionProperty, new ReflectionBinding("Branch") { Mode = BindingMode.TwoWay });
        branch.Bind(PickerBox.PlaceholderProperty, Bound("AllBranchesLabel"));
        branch.Bind(PickerBox.BoxNameProperty, Bound("BranchLabel"));
        branch.Bind(PickerBox.ClearLabelProperty, Bound("ClearBranchLabel"));
        branch.Bind(PickerBox.NoResultsTextProperty, Bound("NoMatchesLabel"));
        filters.Children.Add(ShownWhen(Field("BranchLabel", branch), "ShowBranchFilter"));

        var invoice = new TextBox { MinWidth = 180 };
        invoice.Bind(TextBox.TextProperty, new ReflectionBinding("InvoiceQuery") { Mode = BindingMode.TwoWay });
        invoice.Bind(TextBox.WatermarkProperty, Bound("InvoiceSearchLabel"));
        invoice.Bind(Avalonia.Automation.AutomationProperties.NameProperty, Bound("InvoiceLabel"));
        filters.Children.Add(Field("InvoiceLabel", invoice));

        var totalOperator = new ComboBox
        {
            ItemTemplate = new FuncDataTemplate<SaleTotalOperatorChoice>((choice, _) => new TextBlock { Text = choice?.Display }),
        };
        totalOperator.Bind(ItemsControl.ItemsSourceProperty, Bound("TotalOperators"));
        totalOperator.Bind(Avalonia.Controls.Primitives.SelectingItemsControl.SelectedItemProperty, new ReflectionBinding("TotalOperator") { Mode = BindingMode.TwoWay });
        var totalFrom = new ValidatedTextBox { MinWidth = 110 };
        totalFrom.Bind(ValidatedTextBox.FieldProperty, Bound("TotalFrom"));
        totalFrom.Bind(TextBox.WatermarkProperty, Bound("AmountFromPlaceholder"));
        totalFrom.Bind(Avalonia.Automation.AutomationProperties.NameProperty, Bound("AmountFromName"));
        // ShownWhen returns the same box, so the bindings that follow still apply. The upper bound
        // box shows only while ShowTotalTo is true.
        var totalTo = ShownWhen(new ValidatedTextBox { MinWidth = 110 }, "ShowTotalTo");
        totalTo.Bind(ValidatedTextBox.FieldProperty, Bound("TotalTo"));
        totalTo.Bind(TextBox.WatermarkProperty, Bound("AmountToPlaceholder"));
        totalTo.Bind(Avalonia.Automation.AutomationProperties.NameProperty, Bound("AmountToName"));
        filters.Children.Add(Field("TotalLabel", new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Children = { totalOperator, totalFrom, totalTo },
        }));

        var clearAll = new Button { VerticalAlignment = VerticalAlignment.Bottom };
        clearAll.Classes.Add("secondary");
        clearAll.Bind(ContentControl.ContentProperty, Bound("ClearAllLabel"));
        clearAll.Click += (_, _) => model.ClearAll();
        filters.Children.Add(clearAll);

        var filterCard = new Border { Child = filters };
        filterCard.Classes.Add("card");

        var refusal = ShownWhen(Wrapped("Refusal"), "IsRefused");
        refusal.Classes.Add("warning");
        // Each Wrapped line hides itself when its text is null or empty. The stack as a whole also
        // needs HasNotice, so a notice text alone does not show.
        var notices = ShownWhen(new StackPanel
        {
            Spacing = 4,
            Children = { Wrapped("NarrowedNotice"), Wrapped("WindowNotice"), Wrapped("NotFound"), Wrapped("Failure"), Wrapped("ExportMessage") },
        }, "HasNotice");
        notices.Classes.Add("notice");

        var saveAnyway = new Button();
        saveAnyway.Classes.Add("primary");
        saveAnyway.Bind(ContentControl.ContentProperty, Bound("ExportSaveAnywayLabel"));
        // The table's own export request passes false. This button repeats the pending format with
        // true, for use after the model has asked for confirmation.
        saveAnyway.Click += (_, _) => Export(model.PendingExportFormat, true);
        var cancelExport = new Button();
        cancelExport.Classes.Add("secondary");
        cancelExport.Bind(ContentControl.ContentProperty, Bound("ExportCancelLabel"));
        cancelExport.Click += (_, _) => model.CancelExport();
        var exportConfirm = ShownWhen(new StackPanel
        {
            Spacing = 8,
            Children =
            {
                Wrapped("ExportConfirmText"),
                new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { saveAnyway, cancelExport } },
            },
        }, "IsExportConfirming");
        exportConfirm.Classes.Add("notice");

        // The table takes its page size from the model's constant, so the table's pages and the
        // model's PageIndex and PageCount count the same rows.
        var table = new BrarivanTable { PageSize = SalesHistoryViewModel.PageSize };
        table.Bind(BrarivanTable.ItemsSourceProperty, Bound("Rows"));
        table.Bind(BrarivanTable.ChromeProperty, Bound("TableChrome"));
        table.Bind(BrarivanTable.CaptionProperty, Bound("Caption"));
        table.Bind(BrarivanTable.EmptyTextProperty, Bound("EmptyText"));
        // Two-way binding, so paging in the table writes the new index back to the model.
        table.Bind(BrarivanTable.PageIndexProperty, new ReflectionBinding("PageIndex") { Mode = BindingMode.TwoWay });
        table.Bind(BrarivanTable.PageCountProperty, Bound("PageCount"));
        table.Bind(BrarivanTable.TotalRowsProperty, Bound("TotalRows"));
        table.Bind(BrarivanTable.IsExportAvailableProperty, Bound("IsExportAvailable"));
        table.Bind(BrarivanTable.SortColumnProperty, Bound("SortColumn"));
        table.Bind(BrarivanTable.SortDirectionProperty, Bound("SortDirection"));
        // The sort member can differ from the shown path. For example, the total column shows
        // "TotalText" but asks the model to sort by "Total", so the order does not follow the
        // formatted text.
        table.Columns.Add(Sortable(Column("ColumnReceipt", TableCellKind.Text, new GridLength(120), "Receipt"), "Receipt"));
        table.Columns.Add(Sortable(Column("ColumnDate", TableCellKind.Text, new GridLength(150), "Date"), "Date"));
        table.Columns.Add(Column("ColumnCustomer", TableCellKind.Text, new GridLength(200), "Customer"));
        table.Columns.Add(Column("ColumnPayment", TableCellKind.Text, new GridLength(130), "Payment"));
        table.Columns.Add(Column("ColumnServedBy", TableCellKind.Text, new GridLength(130), "ServedBy"));
        table.Columns.Add(Column("ColumnItems", TableCellKind.Quantity, new GridLength(70), "ItemsText"));
        table.Columns.Add(Sortable(Column("ColumnTotal", TableCellKind.Money, new GridLength(120), "TotalText"), "Total"));
        // Fills the remaining width and is built per row as a status pill bound to that row's
        // StatusText and StatusTone.
        var status = new BrarivanTableColumn
        {
            Width = new GridLength(1, GridUnitType.Star),
            IsSortable = false,
            CellTemplate = new FuncDataTemplate<SaleRowViewModel>((_, _) =>
            {
                var pill = new StatusPill { HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center };
                pill.Bind(StatusPill.TextProperty, Bound("StatusText"));
                pill.Bind(StatusPill.ToneProperty, Bound("StatusTone"));
                return pill;
            }),
        };
        status.Bind(BrarivanTableColumn.HeaderProperty, Bound("ColumnStatus"));
        table.Columns.Add(status);
        table.ItemInvoked += (_, e) =>
        {
            // Only SaleRowViewModel items open a detail; any other invoked item is ignored.
            if (e.Item is SaleRowViewModel row)
            {
                Observe(model.OpenAsync(row.Uid));
            }
        };
        table.SortRequested += (_, e) =>
        {
            // The model sorts and reloads; the table does not sort its page itself.
            e.Handled = true;
            model.SortBy(e.MemberPath, e.Direction);
        };
        // The first export attempt passes false for acceptUnrepresentable.
        table.ExportRequested += (_, e) => Export(e.Format, false);

        // With horizontal scrolling disabled, the content gets the viewport's width, so the wrap
        // panel wraps instead of growing sideways.
        return new ScrollViewer
        {
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            Content = new StackPanel
            {
                Margin = new Thickness(24),
                Spacing = 12,
                Children = { filterCard, refusal, notices, exportConfirm, table },
            },
        };
    }

    /// <summary>A payment of the open sale: the method and its amount on one line, the note (if any) under them.</summary>
    private static Control BuildPaymentRow()
    {
        var method = new TextBlock { TextWrapping = TextWrapping.Wrap };
        method.Bind(TextBlock.TextProperty, Bound("Method"));
        // A fixed left-to-right flow keeps the amount's characters in order even under a
        // right-to-left layout.
        var amount = new TextBlock { FontWeight = FontWeight.SemiBold, FlowDirection = FlowDirection.LeftToRight };
        amount.Classes.Add("tabular");
        amount.Bind(TextBlock.TextProperty, Bound("Amount"));
        Grid.SetColumn(amount, 1);
        // The note line is hidden while HasNote is false.
        var note = ShownWhen(new TextBlock { TextWrapping = TextWrapping.Wrap }, "HasNote");
        note.Classes.Add("hint");
        note.Bind(TextBlock.TextProperty, Bound("Note"));
        return new StackPanel
        {
            Spacing = 2,
            Margin = new Thickness(0, 0, 0, 6),
            Children =
            {
                new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 12, Children = { method, amount } },
                note,
            },
        };
    }

    private void OnBack(object? sender, RoutedEventArgs e) => model.CloseDetail();

    private void OnReprint(object? sender, RoutedEventArgs e) => Observe(model.ReprintAsync());

    private void OnInvoice(object? sender, RoutedEventArgs e) => Observe(model.OpenInvoiceAsync());

    private void OnCorrect(object? sender, RoutedEventArgs e)
    {
        // The model opens the composer first. The focus move is posted, because the box only
        // becomes visible once the binding updates.
        model.BeginCorrecting();
        FocusSoon("CorrectionReasonBox");
    }

    private void OnCorrectConfirm(object? sender, RoutedEventArgs e) => Observe(model.ConfirmCorrectionAsync());

    private void OnCorrectCancel(object? sender, RoutedEventArgs e) => model.CancelCorrecting();

    private void OnVoid(object? sender, RoutedEventArgs e)
    {
        model.BeginVoiding();
        FocusSoon("VoidReasonBox");
    }

    private void OnVoidConfirm(object? sender, RoutedEventArgs e) => Observe(model.ConfirmVoidAsync());

    private void OnVoidCancel(object? sender, RoutedEventArgs e) => model.CancelVoiding();

    /// <summary>Escape steps back: out of an open composer first, then out of the detail.</summary>
    private void OnViewKeyDown(object? sender, KeyEventArgs e)
    {
        // Escape with any modifier, or Escape while the list is showing, is left unhandled and
        // continues to the focused control.
        if (e.Key != Key.Escape || e.KeyModifiers != KeyModifiers.None || !model.IsDetailOpen)
        {
            return;
        }

        // Each Escape steps back one level. For example, while correcting, the first Escape
        // cancels the composer and a second one closes the detail.
        e.Handled = true;
        if (model.IsCorrecting)
        {
            model.CancelCorrecting();
        }
        else if (model.IsVoiding)
        {
            model.CancelVoiding();
        }
        else
        {
            model.CloseDetail();
        }
    }

    /// <summary>A produced invoice is saved where the clerk chooses and opened.</summary>
    private void OnInvoiceReady(object? sender, SaleInvoiceOutcome outcome)
    {
        // Only a Produced outcome with at least one PDF byte is saved. Other kinds and an empty or
        // null Pdf do nothing here.
        if (outcome is { Kind: SaleInvoiceKind.Produced, Pdf: { Length: > 0 } pdf })
        {
            // The file name supplies the stem without its extension; for example "R-1042.pdf"
            // gives "R-1042". An empty name falls back to the model's ExportFileStem.
            var stem = outcome.FileName.Length > 0 ? Path.GetFileNameWithoutExtension(outcome.FileName) : model.ExportFileStem;
            // The default token means this save cannot be cancelled.
            Observe(RecordFiles.SaveAndOpenPdfAsync(this, stem, model.ExportFormatName(TableExportFormat.Pdf), pdf, default));
        }
    }

    /// <summary>
    /// The model produces the bytes and calls back with them and its token. The callback saves them
    /// under the model's stem and format name for the chosen format.
    /// </summary>
    private void Export(TableExportFormat format, bool acceptUnrepresentable) =>
        Observe(model.ExportAsync(format,
            (bytes, token) => RecordFiles.SaveAsync(this, format, model.ExportFileStem, model.ExportFormatName(format), bytes, token),
            acceptUnrepresentable));

    /// <summary>
    /// Loaded priority runs after layout, so a box that has just become visible can take focus. A
    /// name not in the scope finds null, and nothing happens.
    /// </summary>
    private void FocusSoon(string name) =>
        Dispatcher.UIThread.Post(() => names.Find<TextBox>(name)?.Focus(), DispatcherPriority.Loaded);

    private static MultiPickerBox MultiPicker(string options, string selected, string? search, string placeholder,
        string boxName, string searchPlaceholder, string clearLabel)
    {
        // FiltersLocally is set exactly when no search path is given, and only then is SearchText
        // left unbound.
        var picker = new MultiPickerBox { FiltersLocally = search is null, MinWidth = 200 };
        picker.Bind(MultiPickerBox.OptionsProperty, Bound(options));
        picker.Bind(MultiPickerBox.SelectedOptionsProperty, new ReflectionBinding(selected) { Mode = BindingMode.TwoWay });
        // With a search path, the typed text flows two-way into the model's query property.
        if (search is not null)
        {
            picker.Bind(MultiPickerBox.SearchTextProperty, new ReflectionBinding(search) { Mode = BindingMode.TwoWay });
        }

        picker.Bind(MultiPickerBox.PlaceholderProperty, Bound(placeholder));
        picker.Bind(MultiPickerBox.BoxNameProperty, Bound(boxName));
        picker.Bind(MultiPickerBox.SearchPlaceholderProperty, Bound(searchPlaceholder));
        picker.Bind(MultiPickerBox.ClearLabelProperty, Bound(clearLabel));
        picker.Bind(MultiPickerBox.NoResultsTextProperty, Bound("NoMatchesLabel"));
        return picker;
    }

    private static FilterField Field(string labelPath, Control control)
    {
        var field = new FilterField { Content = control };
        field.Bind(FilterField.LabelProperty, Bound(labelPath));
        return field;
    }

    private static TextBlock Wrapped(string path)
    {
        var text = new TextBlock { TextWrapping = TextWrapping.Wrap };
        text.Bind(TextBlock.TextProperty, Bound(path));
        // A second binding on the same path hides the line when its text is null or empty, so an
        // empty message takes no space in its stack.
        text.Bind(IsVisibleProperty, new ReflectionBinding(path) { Converter = Avalonia.Data.Converters.StringConverters.IsNotNullOrEmpty });
        return text;
    }

    private static BrarivanTableColumn Sortable(BrarivanTableColumn column, string memberPath)
    {
        column.IsSortable = true;
        column.SortMemberPath = memberPath;
        return column;
    }

    /// <summary>
    /// Every fire-and-forget model call in this view goes through here instead of being awaited in
    /// a handler.
    /// </summary>
    private static void Observe(Task running) => ViewTasks.Observe(running);
}
