/*
 * Builds the returns history screen in code and keeps it in step with its ReturnsHistoryViewModel.
 * InitializeComponent assembles the filter card, notices, paged table and detail into one Grid,
 * then puts the linked-sale layer last so it draws over both. Nearly every visibility, label and
 * value is a binding on the data context, and wording comes through Words[key] paths. When the
 * return's detail closes, OnChanged closes the linked layer and gives focus back to the table.
 * CloseLinked undoes what OpenLinkedSaleAsync sets up: it removes the handler, disposes the sale
 * model and re-enables the list and detail. Produced credit notes are saved and opened through
 * RecordFiles.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using TalroVia.Application.Interchange;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Views;

/// <summary>
/// The layout of the returns history, built in code: the filters and the paged table of returns, the detail of the
/// return opened from it, and a layer over both that shows the original sale's history when the clerk opens it.
/// Words come from the view model's <see cref="ReturnsHistoryViewModel.Words"/>.
/// </summary>
public sealed partial class ReturnsHistoryView
{
    /// <summary>
    /// attached lets loading and first focus run on the first attach only. detached becomes true on
    /// detach and stays true, so late async results are dropped. openingLinked blocks a second sale
    /// open while one is awaited.
    /// </summary>
    private bool attached;
    private bool detached;
    private bool openingLinked;
    /// <summary>
    /// The sale history shown in the linked layer. This view subscribes to it and disposes it,
    /// either in CloseLinked or on detach.
    /// </summary>
    private SalesHistoryViewModel? linkedModel;
    private ReturnRowViewModel? opener;

    /// <summary>
    /// These are assigned in InitializeComponent and are null until then, so the constructor wires
    /// their events only after calling it.
    /// </summary>
    private TextBox NumberBox = null!;
    private BrarivanTable table = null!;
    private ContentControl linked = null!;
    private Button clear = null!;
    private Button clearNumber = null!;
    private Button retry = null!;
    private Button cancelRead = null!;
    private Button retryExport = null!;
    private Button cancelExport = null!;

    /// <summary>
    /// The Grid's child order is load-bearing: OpenLinkedSaleAsync and CloseLinked disable and
    /// enable Children[0] (the list) and Children[1] (the detail) by index. The linked layer must
    /// stay last so it covers them.
    /// </summary>
    private void InitializeComponent()
    {
        NumberBox = new TextBox { MinWidth = 160 };
        NumberBox.Bind(TextBox.TextProperty, new Binding("Number") { Mode = BindingMode.TwoWay });
        NumberBox.Bind(TextBox.WatermarkProperty, Word("number_hint"));
        NumberBox.Bind(Avalonia.Automation.AutomationProperties.NameProperty, Word("number"));
        clearNumber = TextButton("clear", "secondary");
        clear = TextButton("clear_all", "secondary");
        retry = TextButton("retry", "secondary");
        cancelRead = TextButton("cancel", "secondary");
        retryExport = TextButton("retry", "secondary");
        cancelExport = TextButton("cancel", "secondary");

        var duration = new DurationPicker();
        duration.Bind(DurationPicker.ViewModelProperty, new Binding("Duration"));
        var filters = new WrapPanel { ItemSpacing = 12, LineSpacing = 12 };
        filters.Children.Add(Field("duration", duration));
        filters.Children.Add(Field("number", new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Children = { NumberBox, clearNumber } }));
        filters.Children.Add(Field("customer", Picker("CustomerOptions", "Customers", "CustomerQuery", "any_customer", "customer", "search_customers")));
        filters.Children.Add(Shown(Field("processor", Picker("ProcessorOptions", "Processors", null, "any_processor", "processor", "search_processors")), "ShowProcessor"));
        filters.Children.Add(Field("reason", Picker("ReasonOptions", "Reasons", null, "any_reason", "reason", "search_reasons")));
        filters.Children.Add(Field("outcome", Picker("OutcomeOptions", "Outcomes", null, "any_outcome", "outcome", "search_outcomes")));
        filters.Children.Add(clear);
        var filterCard = Card(filters);

        var loading = Shown(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Children = { Text(Word("loading")), Shown(cancelRead, "CanCancelRead") },
        }, "ShowLoading");
        var refusal = Shown(Text(new Binding("Refusal")), "IsRefused");
        refusal.Classes.Add("warning");
        var notice = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Children = { Text(new Binding("Notice")), retry },
        };
        notice.Bind(IsVisibleProperty, new Binding("Notice") { Converter = StringConverters.IsNotNullOrEmpty });
        var scope = NonEmpty("ScopeNotice");
        var window = NonEmpty("WindowNotice");
        var exportNotice = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Children = { Text(new Binding("ExportMessage")), Shown(retryExport, "IsExportConfirming"), Shown(cancelExport, "IsExportConfirming") },
        };
        exportNotice.Bind(IsVisibleProperty, new Binding("ExportMessage") { Converter = StringConverters.IsNotNullOrEmpty });

        table = new BrarivanTable { PageSize = ReturnsHistoryViewModel.PageSize };
        table.Bind(BrarivanTable.ItemsSourceProperty, new Binding("Rows"));
        table.Bind(BrarivanTable.ChromeProperty, new Binding("TableChrome"));
        table.Bind(BrarivanTable.CaptionProperty, new Binding("Caption"));
        table.Bind(BrarivanTable.EmptyTextProperty, new Binding("EmptyText"));
        table.Bind(BrarivanTable.PageIndexProperty, new Binding("PageIndex") { Mode = BindingMode.TwoWay });
        table.Bind(BrarivanTable.PageCountProperty, new Binding("PageCount"));
        table.Bind(BrarivanTable.TotalRowsProperty, new Binding("TotalRows"));
        table.Bind(BrarivanTable.IsExportAvailableProperty, new Binding("IsExportAvailable"));
        table.Bind(BrarivanTable.SortColumnProperty, new Binding("SortColumn"));
        table.Bind(BrarivanTable.SortDirectionProperty, new Binding("SortDirection"));
        table.Columns.Add(Column("return", "Number", new GridLength(120), "Number"));
        table.Columns.Add(Column("date", "Date", new GridLength(150), "Date"));
        table.Columns.Add(Column("original_sale", "OriginalSale", new GridLength(120), null));
        table.Columns.Add(Column("customer", "Customer", new GridLength(180), null));
        table.Columns.Add(Column("reason", "Reason", new GridLength(160), null));
        table.Columns.Add(Column("settled_as", "Settlement", new GridLength(130), null));
        table.Columns.Add(Column("value", "Value", new GridLength(110), "Value", TableCellKind.Money));
        var outcome = new BrarivanTableColumn
        {
            Width = new GridLength(1, GridUnitType.Star),
            IsSortable = false,
            CellTemplate = new FuncDataTemplate<ReturnRowViewModel>((_, _) => Pill("Outcome", "Tone")),
        };
        outcome.Bind(BrarivanTableColumn.HeaderProperty, Word("outcome"));
        table.Columns.Add(outcome);

        var list = new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = new StackPanel
            {
                Margin = new Thickness(24),
                Spacing = 12,
                Children = { filterCard, loading, refusal, notice, scope, window, exportNotice, table },
            },
        };
        list.Bind(IsVisibleProperty, new Binding("IsListOpen"));

        var detail = BuildDetail();
        detail.Bind(IsVisibleProperty, new Binding("IsDetailOpen"));

        // The original sale stands on the page's own background, over the return it was opened from.
        linked = new ContentControl { IsVisible = false };
        linked.Bind(BackgroundProperty, linked.GetResourceObservable("SurfacePageBrush"));
        Content = new Grid { Children = { list, detail, linked } };
    }

    /// <summary>The open return: header, lines and figures on the left; the original sale, settlement, documents, correction and void on the right.</summary>
    private Control BuildDetail()
    {
        // Closing through the model sets IsDetailOpen to false, which OnChanged then turns into
        // closing the linked layer and refocusing the table.
        var back = new BackLink();
        back.Bind(BackLink.TextProperty, Word("back"));
        back.AddHandler(BackLink.ClickEvent, new EventHandler<Avalonia.Interactivity.RoutedEventArgs>((_, _) => model.CloseDetail()));

        // Paths starting with Detail. read from the return currently opened on the view model, so
        // the whole detail rebinds when Detail changes.
        var number = Text(new Binding("Detail.Number"));
        number.FontWeight = FontWeight.Bold;
        number.Bind(TextBlock.FontSizeProperty, number.GetResourceObservable("BrarivanFontTitle"));
        // Two pills with separate tones: the document's state uses StateTone, and the return's
        // outcome uses Tone.
        var state = Pill("Detail.Status", "Detail.StateTone");
        var kind = Pill("Detail.Outcome", "Detail.Tone");
        var titleRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, Children = { number, state, kind } };
        var identity = new IdentityStrip();
        identity.Bind(ItemsControl.ItemsSourceProperty, new Binding("Detail.Cells"));
        var header = Card(new StackPanel { Spacing = 12, Children = { titleRow, identity, Text(new Binding("Detail.Approval")) } });

        // None of these columns gets a sort path, so Column leaves them all unsortable. No
        // PageSize is set, unlike the list table.
        var lines = new BrarivanTable();
        lines.Bind(BrarivanTable.ItemsSourceProperty, new Binding("Detail.Lines"));
        lines.Bind(BrarivanTable.ChromeProperty, new Binding("TableChrome"));
        lines.Columns.Add(Column("item", "Item", new GridLength(260), null));
        lines.Columns.Add(Column("qty", "Quantity", new GridLength(70), null, TableCellKind.Quantity));
        lines.Columns.Add(Column("unit_price", "UnitPrice", new GridLength(110), null, TableCellKind.Money));
        lines.Columns.Add(Column("stock", "Stock", new GridLength(120), null));
        lines.Columns.Add(Column("amount", "Amount", new GridLength(1, GridUnitType.Star), null, TableCellKind.Money));
        var summary = new DocumentSummary();
        summary.Bind(DocumentSummary.RowsProperty, new Binding("Detail.Summary"));
        summary.Bind(DocumentSummary.TotalLabelProperty, Word("total"));
        summary.Bind(DocumentSummary.TotalTextProperty, new Binding("Detail.Total"));
        // The note line shows only when the return has one.
        var reason = new StackPanel { Spacing = 4, Children = { Caption("why"), Text(new Binding("Detail.Reason")), Shown(Text(new Binding("Detail.Note")), "Detail.HasNote") } };
        var movements = new ItemsControl { ItemTemplate = TextTemplate };
        movements.Bind(ItemsControl.ItemsSourceProperty, new Binding("Detail.MovementFacts"));
        // The "!" prefix negates the bound flag, so the movement list and the no-movements text
        // show in turn.
        var movementCard = Card(new StackPanel { Spacing = 6, Children = { Caption("movements"), Shown(movements, "Detail.HasMovements"), Shown(Text(Word("no_movements")), "!Detail.HasMovements") } });

        // This card is shown only when Detail.IsExchange is true. It lists the replacement
        // document's lines and the exchange figures.
        var replacementLines = new BrarivanTable();
        replacementLines.Bind(BrarivanTable.ItemsSourceProperty, new Binding("Detail.ReplacementLines"));
        replacementLines.Bind(BrarivanTable.ChromeProperty, new Binding("TableChrome"));
        replacementLines.Columns.Add(Column("item", "Item", new GridLength(260), null));
        replacementLines.Columns.Add(Column("qty", "Quantity", new GridLength(70), null, TableCellKind.Quantity));
        replacementLines.Columns.Add(Column("amount", "Amount", new GridLength(1, GridUnitType.Star), null, TableCellKind.Money));
        var exchangeFigures = new DocumentSummary();
        exchangeFigures.Bind(DocumentSummary.RowsProperty, new Binding("Detail.ExchangeFigures"));
        var replacement = Shown(Card(new StackPanel
        {
            Spacing = 8,
            Children = { Caption("replacement"), Text(new Binding("Detail.ReplacementNumber")), replacementLines, exchangeFigures },
        }), "Detail.IsExchange");

        // The left column holds the lines card, then the replacement card, then the movements
        // card.
        var main = new StackPanel { Spacing = 12, Children = { Card(new StackPanel { Spacing = 12, Children = { lines, summary, reason } }), replacement, movementCard } };

        // The button's caption is the original sale's number. It only appears when
        // Detail.HasOriginal is true.
        var openSale = new Button();
        openSale.Classes.Add("link");
        openSale.Bind(ContentControl.ContentProperty, new Binding("Detail.OriginalNumber"));
        openSale.Click += (_, _) =>
        {
            // The detail is read at click time, so the sale opened is the one behind the return
            // currently shown.
            if (model.Detail is { } shown)
            {
                // The task is discarded because OpenLinkedSaleAsync catches its own failures
                // (except out-of-memory). It also ignores an empty uid, a missing opener or an
                // open already under way.
                _ = OpenLinkedSaleAsync(shown.Source.Header.SaleUid);
            }
        };
        var original = new DocumentSummary();
        original.Bind(DocumentSummary.RowsProperty, new Binding("Detail.Original"));
        // Shows the link and summary when there is an original, plus a text for a return made
        // without an invoice or one whose original is unavailable.
        var originalCard = Card(new StackPanel
        {
            Spacing = 8,
            Children =
            {
                Caption("original_sale"),
                Shown(openSale, "Detail.HasOriginal"),
                Shown(original, "Detail.HasOriginal"),
                Shown(Text(Word("without_invoice")), "Detail.IsWithoutReceipt"),
                Shown(Text(Word("original_unavailable")), "Detail.IsOriginalUnavailable"),
            },
        });

        // Each payment row uses a "*,Auto" grid. The method takes the free width and the amount
        // sits at the right at its own width.
        var settlements = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<SalePaymentViewModel>((_, _) =>
            {
                var method = Text(new Binding("Method"));
                var amount = Text(new Binding("Amount"));
                amount.FontWeight = FontWeight.SemiBold;
                Grid.SetColumn(amount, 1);
                return new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 12, Children = { method, amount } };
            }),
        };
        settlements.Bind(ItemsControl.ItemsSourceProperty, new Binding("Detail.Settlements"));
        var settlementCard = Card(new StackPanel { Spacing = 8, Children = { Caption("settlement"), settlements } });

        // The receipt message is hidden while it is null or empty.
        var message = Text(new Binding("ReceiptMessage"));
        message.Bind(IsVisibleProperty, new Binding("ReceiptMessage") { Converter = StringConverters.IsNotNullOrEmpty });
        // Reprint and PDF appear only when the model allows them. Their tasks go to
        // ViewTasks.Observe rather than being awaited.
        var reprint = Shown(ActionButton(Word("reprint"), () => Observe(model.ReprintAsync())), "CanReprint");
        var pdf = Shown(ActionButton(Word("pdf"), () => Observe(model.OpenInvoiceAsync())), "CanOpenInvoice");
        var documents = Card(new StackPanel { Spacing = 8, Children = { message, reprint, pdf, Text(Word("immutable")) } });

        // Return is not accepted, so Enter does not add a line break to the reason. Long text
        // still wraps.
        var correctionBox = new TextBox { AcceptsReturn = false, TextWrapping = TextWrapping.Wrap };
        correctionBox.Bind(TextBox.TextProperty, new Binding("CorrectionReason") { Mode = BindingMode.TwoWay });
        correctionBox.Bind(Avalonia.Automation.AutomationProperties.NameProperty, new Binding("CorrectReasonLabel"));
        var correction = Shown(Card(new StackPanel
        {
            Spacing = 8,
            Children =
            {
                Shown(ActionButton(new Binding("CorrectLabel"), () =>
                {
                    // BeginCorrecting is expected to flip IsCorrecting, which reveals the reason
                    // box. Focus is posted at Loaded priority so it lands after the box has become
                    // visible.
                    model.BeginCorrecting();
                    Dispatcher.UIThread.Post(() => correctionBox.Focus(), DispatcherPriority.Loaded);
                }), "!IsCorrecting"),
                Shown(Text(new Binding("CorrectNote")), "!IsCorrecting"),
                Shown(new StackPanel
                {
                    Spacing = 8,
                    Children =
                    {
                        Text(new Binding("CorrectReasonLabel")),
                        correctionBox,
                        ActionButton(new Binding("CorrectConfirmLabel"), () => Observe(model.ConfirmCorrectionAsync()), "primary"),
                        ActionButton(new Binding("CorrectCancelLabel"), model.CancelCorrecting),
                    },
                }, "IsCorrecting"),
            },
        }), "CanCorrect");
        // The correction outcome text shows only while CorrectionNotice is non-empty.
        var correctionNotice = NonEmpty("CorrectionNotice");

        var voidBox = new TextBox { TextWrapping = TextWrapping.Wrap };
        voidBox.Bind(TextBox.TextProperty, new Binding("VoidReason") { Mode = BindingMode.TwoWay });
        voidBox.Bind(Avalonia.Automation.AutomationProperties.NameProperty, new Binding("VoidReasonLabel"));
        // Lists what voiding will cause. It is shown inside the voiding panel only when
        // HasVoidConsequences is true.
        var consequences = new ItemsControl { ItemTemplate = TextTemplate };
        consequences.Bind(ItemsControl.ItemsSourceProperty, new Binding("VoidConsequences"));
        var voiding = Shown(Card(new StackPanel
        {
            Spacing = 8,
            Children =
            {
                Shown(ActionButton(new Binding("VoidLabel"), () =>
                {
                    // Same pattern as correcting: the flag change reveals the void reason box, and
                    // the posted focus reaches it once it is laid out.
                    model.BeginVoiding();
                    Dispatcher.UIThread.Post(() => voidBox.Focus(), DispatcherPriority.Loaded);
                }), "!IsVoiding"),
                Shown(Text(new Binding("VoidNote")), "!IsVoiding"),
                Shown(new StackPanel
                {
                    Spacing = 8,
                    Children =
                    {
                        Shown(consequences, "HasVoidConsequences"),
                        Text(new Binding("VoidReasonLabel")),
                        voidBox,
                        ActionButton(new Binding("VoidConfirmLabel"), () => Observe(model.ConfirmVoidAsync()), "primary"),
                        ActionButton(new Binding("VoidCancelLabel"), model.CancelVoiding),
                    },
                }, "IsVoiding"),
            },
        }), "CanVoid");
        var voidNotice = NonEmpty("VoidNotice");

        // The side column is fixed at 360 wide, and the main column takes the remaining width.
        var side = new StackPanel { Spacing = 12, Children = { originalCard, settlementCard, documents, correction, correctionNotice, voiding, voidNotice } };
        Grid.SetColumn(side, 1);
        var columns = new Grid { ColumnDefinitions = new ColumnDefinitions("*,360"), ColumnSpacing = 16, Children = { main, side } };

        return new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = new StackPanel { Margin = new Thickness(24), Spacing = 16, Children = { back, header, columns } },
        };
    }

    /// <summary>
    /// Follows the page: leaving a return puts the keyboard back on the table, where the opened row was.
    /// </summary>
    private void OnChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Acts only when the detail has just closed. It ignores events after detach, other
        // properties, and IsDetailOpen turning true.
        if (detached || e.PropertyName != nameof(ReturnsHistoryViewModel.IsDetailOpen) || model.IsDetailOpen)
        {
            return;
        }

        // The original sale's history closes with the return it was opened over.
        CloseLinked();
        // The list becomes visible again through its binding, so focus waits until layout has
        // caught up.
        Dispatcher.UIThread.Post(() => table.Focus(), DispatcherPriority.Loaded);
    }

    /// <summary>The original sale's history going back to its list closes it and gives the return back.</summary>
    private void OnLinkedChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only the linked history's own detail closing counts. Its other property changes leave
        // the layer open.
        if (e.PropertyName == nameof(SalesHistoryViewModel.IsDetailOpen) && linkedModel is { IsDetailOpen: false })
        {
            CloseLinked();
        }
    }

    private void CloseLinked()
    {
        // With no linked model, it still clears and hides the layer and re-enables the list and
        // detail, so OnChanged can call it every time the detail closes.
        if (linkedModel is not null)
        {
            linkedModel.PropertyChanged -= OnLinkedChanged;
            linkedModel.Dispose();
            linkedModel = null;
        }

        linked.Content = null;
        linked.IsVisible = false;
        ((Grid)Content!).Children[0].IsEnabled = true;
        ((Grid)Content!).Children[1].IsEnabled = true;
    }

    /// <summary>A produced credit note is saved where the clerk chooses and opened; a save that fails is reported.</summary>
    private void OnPdf(object? sender, SaleInvoiceOutcome outcome)
    {
        // Only Produced outcomes with a PDF of at least one byte are saved; any other outcome is
        // ignored here.
        if (outcome is not { Kind: SaleInvoiceKind.Produced, Pdf: { Length: > 0 } pdf })
        {
            return;
        }

        // The outcome's file name without its extension becomes the stem; for example, "R-12.pdf"
        // gives "R-12". An empty name falls back to model.ExportFileStem.
        var stem = outcome.FileName.Length > 0 ? Path.GetFileNameWithoutExtension(outcome.FileName) : model.ExportFileStem;
        Observe(SavePdfAsync(stem, pdf));
    }

    private async Task SavePdfAsync(string stem, byte[] pdf)
    {
        // ConfigureAwait(true) resumes on the UI thread before touching the model. A false result
        // means the save or open did not go through and is reported.
        if (!await RecordFiles.SaveAndOpenPdfAsync(this, stem, model.ExportFormatName(TableExportFormat.Pdf), pdf, default).ConfigureAwait(true))
        {
            model.ReportFileFailure();
        }
    }

    /// <summary>Exports the list in a format; the second pass saves anyway what the format cannot keep.</summary>
    private Task ExportAsync(TableExportFormat format, bool acceptUnrepresentable) =>
        model.ExportAsync(format,
            (bytes, token) => RecordFiles.SaveAsync(this, format, model.ExportFileStem, model.ExportFormatName(format), bytes, token),
            acceptUnrepresentable);

    /// <summary>
    /// Builds an indexer binding such as "Words[back]" against the data context, so the text
    /// follows whatever Words holds.
    /// </summary>
    private static Binding Word(string key) => new($"Words[{key}]");

    private static TextBlock Text(BindingBase binding)
    {
        var text = new TextBlock { TextWrapping = TextWrapping.Wrap };
        text.Bind(TextBlock.TextProperty, binding);
        return text;
    }

    /// <summary>
    /// A wrapped notice line that hides itself while its string is null or empty.
    /// </summary>
    private static TextBlock NonEmpty(string path)
    {
        var text = Text(new Binding(path));
        text.Bind(IsVisibleProperty, new Binding(path) { Converter = StringConverters.IsNotNullOrEmpty });
        text.Classes.Add("notice");
        return text;
    }

    private static TextBlock Caption(string key)
    {
        var caption = Text(Word(key));
        caption.FontWeight = FontWeight.Bold;
        return caption;
    }

    /// <summary>
    /// Binds visibility to a boolean path, which may start with "!" to negate it, and returns the
    /// same control for inline use.
    /// </summary>
    private static T Shown<T>(T control, string path) where T : Control
    {
        control.Bind(IsVisibleProperty, new Binding(path));
        return control;
    }

    private static Border Card(Control child)
    {
        var card = new Border { Child = child };
        card.Classes.Add("card");
        return card;
    }

    /// <summary>
    /// Left-aligned, unlike the centred CreateStatusCell.
    /// </summary>
    private static StatusPill Pill(string textPath, string tonePath)
    {
        var pill = new StatusPill { HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center };
        pill.Bind(StatusPill.TextProperty, new Binding(textPath));
        pill.Bind(StatusPill.ToneProperty, new Binding(tonePath));
        return pill;
    }

    private static Button TextButton(string key, string style)
    {
        var button = new Button();
        button.Classes.Add(style);
        button.Bind(ContentControl.ContentProperty, Word(key));
        return button;
    }

    /// <summary>
    /// Buttons stretch to the side column's width, and each click runs act directly on the UI
    /// thread.
    /// </summary>
    private static Button ActionButton(BindingBase label, Action act, string style = "secondary")
    {
        var button = new Button { HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Center };
        button.Classes.Add(style);
        button.Bind(ContentControl.ContentProperty, label);
        button.Click += (_, _) => act();
        return button;
    }

    private static FilterField Field(string key, Control control)
    {
        var field = new FilterField { Content = control };
        field.Bind(FilterField.LabelProperty, Word(key));
        return field;
    }

    /// <summary>
    /// Without a search path the picker filters its options itself. With one, the search text is
    /// bound both ways, as with CustomerQuery, and is left to the view model.
    /// </summary>
    private static MultiPickerBox Picker(string options, string selected, string? search, string placeholderKey, string nameKey, string searchKey)
    {
        var picker = new MultiPickerBox { FiltersLocally = search is null, MinWidth = 180 };
        picker.Bind(MultiPickerBox.OptionsProperty, new Binding(options));
        picker.Bind(MultiPickerBox.SelectedOptionsProperty, new Binding(selected) { Mode = BindingMode.TwoWay });
        if (search is not null)
        {
            picker.Bind(MultiPickerBox.SearchTextProperty, new Binding(search) { Mode = BindingMode.TwoWay });
        }

        picker.Bind(MultiPickerBox.PlaceholderProperty, Word(placeholderKey));
        picker.Bind(MultiPickerBox.BoxNameProperty, Word(nameKey));
        picker.Bind(MultiPickerBox.SearchPlaceholderProperty, Word(searchKey));
        picker.Bind(MultiPickerBox.ClearLabelProperty, Word("clear"));
        picker.Bind(MultiPickerBox.NoResultsTextProperty, Word("no_matches"));
        return picker;
    }

    /// <summary>
    /// A column is sortable exactly when sortPath is given. For example, ("date", "Date", 150,
    /// "Date") sorts on Date, while a null sortPath gives a fixed column.
    /// </summary>
    private static BrarivanTableColumn Column(string headerKey, string valuePath, GridLength width, string? sortPath, TableCellKind kind = TableCellKind.Text)
    {
        var column = new BrarivanTableColumn
        {
            Kind = kind,
            Width = width,
            Binding = new Binding(valuePath),
            IsSortable = sortPath is not null,
            SortMemberPath = sortPath,
        };
        column.Bind(BrarivanTableColumn.HeaderProperty, Word(headerKey));
        return column;
    }

    /// <summary>
    /// Hands a started task to ViewTasks.Observe, so callers that start async model work do not
    /// await it.
    /// </summary>
    private static void Observe(Task running) => ViewTasks.Observe(running);
}
