/*
 * Builds the return-history detail page entirely in code and forwards its button clicks to the
 * return view model. The constructor loads the XAML and then replaces its content with a tree
 * assembled by the Build* methods. Every bound value resolves by reflection against the view's
 * DataContext through the Bound helper. Handlers read the view model lazily through the ViewModel
 * property, so a missing or replaced context turns each action into a no-op. The correction and
 * void forms are registered by name, because their confirm handlers look up the reason text boxes
 * with FindControl.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using FluentIcons.Avalonia;
using FluentIcons.Common;
using TalroVia.Application.Interchange;
using TalroVia.Presentation.Navigation;
using TalroVia.Presentation.Sales;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Views;

public sealed partial class ReturnsHistoryView : UserControl, IPageViewLifecycle
{
    public ReturnsHistoryView()
    {
        // The XAML load runs first, and its content is then overwritten by the code-built tree;
        // RegisterName looks up whatever name scope exists on this control after loading.
        AvaloniaXamlLoader.Load(this);
        Content = BuildReturnDetail();
    }

    /// <summary>
    /// Prefers a ReturnHistoryViewModel set directly as DataContext and otherwise falls back to
    /// GetSharedDataContext; it is re-read on every access, so handlers always act on the current
    /// context or do nothing when it is null.
    /// </summary>
    private ReturnHistoryViewModel? ViewModel
        => DataContext as ReturnHistoryViewModel ?? this.GetSharedDataContext<ReturnHistoryViewModel>();

    private void OnBack(object? sender, RoutedEventArgs e)
        => ViewModel?.Workspace.RememberForReturn();

    private void OnCorrect(object? sender, RoutedEventArgs e) => ViewModel?.BeginCorrection();

    /// <summary>
    /// The reason is read from the named text box rather than from the view model, and falls back
    /// to an empty string when the box is not found or its text is null; the same box is also
    /// two-way bound to CorrectionReason.
    /// </summary>
    private void OnCorrectConfirm(object? sender, RoutedEventArgs e)
        => ViewModel?.SubmitCorrection(this.FindControl<TextBox>("CorrectionReasonBox")?.Text ?? "");

    private void OnCorrectCancel(object? sender, RoutedEventArgs e) => ViewModel?.CancelCorrection();

    /// <summary>
    /// The task is discarded and given CancellationToken.None, so the reprint cannot be cancelled
    /// from this view and the handler returns before it finishes.
    /// </summary>
    private void OnReprint(object? sender, RoutedEventArgs e)
        => _ = ViewModel?.ReprintAsync(CancellationToken.None);

    private void OnVoid(object? sender, RoutedEventArgs e) => ViewModel?.BeginVoid();

    private void OnVoidConfirm(object? sender, RoutedEventArgs e)
        => ViewModel?.SubmitVoid(this.FindControl<TextBox>("VoidReasonBox")?.Text ?? "");

    private void OnVoidCancel(object? sender, RoutedEventArgs e) => ViewModel?.CancelVoid();

    private void OnInvoice(object? sender, RoutedEventArgs e)
        => _ = ViewModel?.GenerateInvoiceAsync(CancellationToken.None);

    /// <summary>
    /// The view model is captured once so the check and the navigation use the same instance;
    /// navigation happens only when HasReplacementSale is true on it and Navigator is non-null.
    /// </summary>
    private void OnReplacementSale(object? sender, RoutedEventArgs e)
    {
        var viewModel = ViewModel;
        if (viewModel is not { HasReplacementSale: true }) return;
        Navigator?.Navigate(AppPages.Sales, AppModuleIds.Sales,
            this.FindControl<Control>("ReplacementPageHost"));
    }

    private void OnOriginalSale(object? sender, RoutedEventArgs e)
    {
        var viewModel = ViewModel;
        if (viewModel is not { HasOriginalSale: true }) return;
        Navigator?.Navigate(AppPages.Sales, AppModuleIds.Sales,
            this.FindControl<Control>("OriginalPageHost"));
    }

    /// <summary>
    /// Focus moves to the back link first and then a refresh starts; neither async result is
    /// awaited, so the page shows existing bindings until the refresh updates them.
    /// </summary>
    public void OnViewOpened()
    {
        this.FindControl<BackLink>("ReturnBackLink")?.FocusActionAsync();
        _ = ViewModel?.RefreshAsync(CancellationToken.None);
    }

    public void OnViewClosed()
    {
        // The DataContext is cleared only when its ToString text equals that full type name, which
        // by default is what object.ToString returns for that view model; any other context is
        // left in place.
        if (DataContext?.ToString() == "TalroVia.Presentation.ViewModels.ReturnHistoryViewModel")
            DataContext = null;
    }

    /// <summary>
    /// Lays out the page top to bottom: back link, header card, three message notices, then a
    /// two-column body, all wrapped in a ScrollViewer so the long page can scroll vertically.
    /// </summary>
    private Control BuildReturnDetail()
    {
        var page = new StackPanel { Margin = new Thickness(24), Spacing = 16 };

        var backLink = new BackLink();
        backLink.Bind(BackLink.TextProperty, Bound("Labels.Back"));
        // Subscribes via AddHandler on BackLink.ClickEvent rather than a CLR event, so OnBack
        // receives the routed click raised by the BackLink control.
        backLink.AddHandler(BackLink.ClickEvent, new EventHandler<RoutedEventArgs>(OnBack));
        page.Children.Add(backLink);

        page.Children.Add(BuildHeaderCard());
        page.Children.Add(Notice("ErrorMessage"));
        page.Children.Add(Notice("StatusMessage"));
        page.Children.Add(Notice("InvoiceMessage"));

        // The main column takes all remaining width and the side card is fixed at 320 pixels; the
        // side card is moved to column 1 while the main column stays in the default column 0.
        var body = new Grid { ColumnDefinitions = new ColumnDefinitions("*,320"), ColumnSpacing = 16 };
        body.Children.Add(BuildMainColumn());
        var side = BuildSideCard();
        Grid.SetColumn(side, 1);
        body.Children.Add(side);
        page.Children.Add(body);

        return new ScrollViewer { Content = page };
    }

    private Control BuildHeaderCard()
    {
        // Five columns: number, status pill, outcome pill, reprint, invoice. The star column lets
        // the left-aligned outcome pill sit beside the status while the slack pushes both buttons
        // to the right edge.
        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*,Auto,Auto"),
            ColumnSpacing = 12,
            Margin = new Thickness(20, 16),
        };

        var number = BoundText("Document.Number", "tabular");
        // The font size follows the BrarivanFontTitle resource through an observable, so it
        // updates if that resource changes.
        number.Bind(TextBlock.FontSizeProperty, number.GetResourceObservable("BrarivanFontTitle"));
        number.FontWeight = FontWeight.Bold;
        number.VerticalAlignment = VerticalAlignment.Center;
        header.Children.Add(number);

        var status = new StatusPill();
        Grid.SetColumn(status, 1);
        status.Bind(StatusPill.TextProperty, Bound("Document.StatusText"));
        status.Bind(StatusPill.ToneProperty, Bound("Document.StatusTone"));
        header.Children.Add(status);

        var outcome = new StatusPill();
        Grid.SetColumn(outcome, 2);
        outcome.Bind(StatusPill.TextProperty, Bound("Document.OutcomeText"));
        outcome.Bind(StatusPill.ToneProperty, Bound("Document.OutcomeTone"));
        outcome.HorizontalAlignment = HorizontalAlignment.Left;
        // The outcome pill is hidden unless the document reports HasOutcome, leaving the star
        // column empty.
        outcome.Bind(IsVisibleProperty, Bound("Document.HasOutcome"));
        header.Children.Add(outcome);

        var reprint = IconButton(Symbol.Print, "BrarivanFontBody", "Labels.Reprint", "secondary", "compact");
        Grid.SetColumn(reprint, 3);
        reprint.Bind(IsVisibleProperty, Bound("CanReprint"));
        // Reprint and invoice are shown by their Can* flags but clickable only while IsIdle, so
        // they grey out during any running operation instead of disappearing.
        reprint.Bind(IsEnabledProperty, Bound("IsIdle"));
        reprint.Click += OnReprint;
        header.Children.Add(reprint);

        var invoice = IconButton(Symbol.Receipt, "BrarivanFontBody", "Labels.Invoice", "secondary", "compact");
        Grid.SetColumn(invoice, 4);
        invoice.Bind(IsVisibleProperty, Bound("CanGenerateInvoice"));
        invoice.Bind(IsEnabledProperty, Bound("IsIdle"));
        invoice.Click += OnInvoice;
        header.Children.Add(invoice);

        var identity = new IdentityStrip();
        identity.Bind(ItemsControl.ItemsSourceProperty, Bound("Document.IdentityFields"));

        var content = new StackPanel();
        content.Children.Add(header);
        content.Children.Add(Rule(identity));

        var card = Card(content);
        // Padding is removed because the header grid supplies its own margin, letting the identity
        // strip's top rule span the full card width; clipping keeps children within the card's
        // bounds.
        card.Padding = new Thickness(0);
        card.ClipToBounds = true;
        return card;
    }

    private Control BuildMainColumn()
    {
        var column = new StackPanel { Spacing = 12 };

        // Widths are 210, 52, 92 and 96 pixels with the reason column taking the rest. Item and
        // reason use custom cell templates; the other three bind a property path and set a cell
        // kind for quantity or money formatting.
        var lines = new BrarivanTable();
        lines.Bind(BrarivanTable.ItemsSourceProperty, Bound("Document.Lines"));
        lines.Bind(BrarivanTable.ChromeProperty, Bound("TableChrome"));
        var itemColumn = Column("Labels.Item", new GridLength(210));
        // The template ignores its item argument and builds a fresh cell for each row; the cell's
        // bindings resolve against the row's ReturnHistoryLineViewModel as its data context.
        itemColumn.CellTemplate = new FuncDataTemplate<ReturnHistoryLineViewModel>((_, _) => BuildLineItemCell());
        lines.Columns.Add(itemColumn);
        lines.Columns.Add(Column("Labels.Quantity", new GridLength(52), "Quantity", TableCellKind.Quantity));
        lines.Columns.Add(Column("Labels.UnitPrice", new GridLength(92), "UnitPrice", TableCellKind.Money));
        lines.Columns.Add(Column("Labels.Amount", new GridLength(96), "Amount", TableCellKind.Money));
        var reasonColumn = Column("Labels.Reason", new GridLength(1, GridUnitType.Star));
        reasonColumn.CellTemplate = new FuncDataTemplate<ReturnHistoryLineViewModel>((_, _) => BuildLineReasonCell());
        lines.Columns.Add(reasonColumn);
        column.Children.Add(lines);

        var summary = new DocumentSummary();
        summary.Bind(DocumentSummary.RowsProperty, Bound("Document.SummaryRows"));
        summary.Bind(DocumentSummary.TotalLabelProperty, Bound("Labels.Total"));
        summary.Bind(DocumentSummary.TotalTextProperty, Bound("Document.TotalText"));
        column.Children.Add(summary);

        // The replacement card, correction panel and void panel each manage their own visibility
        // through bindings, so they can all be added unconditionally.
        column.Children.Add(BuildReplacementCard());
        column.Children.Add(BuildCorrectionPanel());
        column.Children.Add(BuildVoidPanel());

        var policyText = BoundText("Labels.ReturnPolicyNotice");
        policyText.TextWrapping = TextWrapping.Wrap;
        var policy = new Border { Child = policyText };
        policy.Classes.Add("notice");
        column.Children.Add(policy);

        var history = new StackPanel { Spacing = 8 };
        var historyTitle = BoundText("Labels.History");
        historyTitle.FontWeight = FontWeight.Bold;
        history.Children.Add(historyTitle);
        var historyEntries = new ItemsControl();
        historyEntries.Bind(ItemsControl.ItemsSourceProperty, Bound("Document.HistoryEntries"));
        // History entries are plain strings; each gets a control from BuildHistoryEntry.
        historyEntries.ItemTemplate = new FuncDataTemplate<string>((_, _) => BuildHistoryEntry());
        history.Children.Add(historyEntries);
        var noHistory = BoundText("Labels.NoHistory", "hint");
        noHistory.TextWrapping = TextWrapping.Wrap;
        // The leading "!" negates the bound boolean, so the no-history hint appears exactly when
        // HasHistory is false.
        noHistory.Bind(IsVisibleProperty, Bound("!Document.HasHistory"));
        history.Children.Add(noHistory);
        column.Children.Add(Card(history));

        return column;
    }

    private Control BuildReplacementCard()
    {
        var replacement = new StackPanel { Spacing = 12 };

        var title = BoundText("Labels.ReplacementSale");
        title.FontWeight = FontWeight.Bold;
        replacement.Children.Add(title);

        // The link shows the replacement sale number; clicking it goes through OnReplacementSale,
        // which checks HasReplacementSale on the view model itself.
        var link = LinkButton("Document.ReplacementSaleNumber");
        link.Click += OnReplacementSale;
        replacement.Children.Add(link);

        var lines = new BrarivanTable();
        lines.Bind(BrarivanTable.ItemsSourceProperty, Bound("Document.ReplacementLines"));
        lines.Bind(BrarivanTable.ChromeProperty, Bound("TableChrome"));
        lines.Columns.Add(Column("Labels.Item", new GridLength(210), "Item"));
        lines.Columns.Add(Column("Labels.Quantity", new GridLength(60), "Quantity", TableCellKind.Quantity));
        lines.Columns.Add(Column("Labels.Amount", new GridLength(1, GridUnitType.Star), "Amount", TableCellKind.Money));
        replacement.Children.Add(lines);

        var summaryRows = new ItemsControl();
        summaryRows.Bind(ItemsControl.ItemsSourceProperty, Bound("Document.ReplacementSummaryRows"));
        summaryRows.ItemTemplate = new FuncDataTemplate<DocumentSummaryRow>((_, _) => BuildReplacementSummaryRow());
        replacement.Children.Add(summaryRows);

        var card = Card(replacement);
        // The whole card, including its table and summary rows, is hidden unless the document has
        // a replacement sale.
        card.Bind(IsVisibleProperty, Bound("Document.HasReplacementSale"));
        return card;
    }

    private Control BuildCorrectionPanel()
    {
        var correction = new StackPanel { Spacing = 8 };
        // The outer panel appears only when CanCorrect is true; inside it, the button and hint
        // bind !IsCorrecting while the form binds IsCorrecting, so exactly one of the two halves
        // is visible.
        correction.Bind(IsVisibleProperty, Bound("CanCorrect"));

        var correct = IconButton(Symbol.Edit, "BrarivanFontBody", "CorrectLabel", "secondary");
        correct.Bind(IsVisibleProperty, Bound("!IsCorrecting"));
        correct.Click += OnCorrect;
        correct.HorizontalAlignment = HorizontalAlignment.Left;
        correction.Children.Add(correct);

        var hint = BoundText("CorrectHint", "hint");
        hint.TextWrapping = TextWrapping.Wrap;
        hint.Bind(IsVisibleProperty, Bound("!IsCorrecting"));
        correction.Children.Add(hint);

        var form = new StackPanel { Spacing = 8 };
        form.Bind(IsVisibleProperty, Bound("IsCorrecting"));
        var prompt = BoundText("CorrectionReasonPrompt");
        prompt.TextWrapping = TextWrapping.Wrap;
        form.Children.Add(prompt);
        // The reason box is both named, for OnCorrectConfirm's lookup, and two-way bound to
        // CorrectionReason; its accessible name comes from the same prompt text shown above it.
        form.Children.Add(ReasonBox("CorrectionReasonBox", "CorrectionReason", "CorrectionReasonPrompt"));
        form.Children.Add(ConfirmRow("ConfirmCorrectionLabel", OnCorrectConfirm, "CancelCorrectionLabel", OnCorrectCancel));
        correction.Children.Add(form);

        return correction;
    }

    private Control BuildVoidPanel()
    {
        var voiding = new StackPanel { Spacing = 8 };
        voiding.Bind(IsVisibleProperty, Bound("CanVoid"));

        // Same shape as the correction panel, but the icon is sized from the BrarivanIconInline
        // resource instead of BrarivanFontBody.
        var voidButton = IconButton(Symbol.Delete, "BrarivanIconInline", "VoidLabel", "secondary");
        voidButton.Bind(IsVisibleProperty, Bound("!IsVoiding"));
        voidButton.Click += OnVoid;
        voidButton.HorizontalAlignment = HorizontalAlignment.Left;
        voiding.Children.Add(voidButton);

        var hint = BoundText("VoidHint", "hint");
        hint.TextWrapping = TextWrapping.Wrap;
        hint.Bind(IsVisibleProperty, Bound("!IsVoiding"));
        voiding.Children.Add(hint);

        var form = new StackPanel { Spacing = 8 };
        form.Bind(IsVisibleProperty, Bound("IsVoiding"));
        var warnings = new ItemsControl();
        warnings.Bind(ItemsControl.ItemsSourceProperty, Bound("VoidWarnings"));
        // Warnings show only while voiding and only when HasVoidWarnings is true; each string is
        // rendered by BuildVoidWarning.
        warnings.Bind(IsVisibleProperty, Bound("HasVoidWarnings"));
        warnings.ItemTemplate = new FuncDataTemplate<string>((_, _) => BuildVoidWarning());
        form.Children.Add(warnings);
        var prompt = BoundText("VoidReasonPrompt");
        prompt.TextWrapping = TextWrapping.Wrap;
        form.Children.Add(prompt);
        form.Children.Add(ReasonBox("VoidReasonBox", "VoidReason", "VoidReasonPrompt"));
        form.Children.Add(ConfirmRow("ConfirmVoidLabel", OnVoidConfirm, "CancelVoidLabel", OnVoidCancel));
        voiding.Children.Add(form);

        return voiding;
    }

    private Control BuildSideCard()
    {
        var panel = new StackPanel { Spacing = 16 };

        panel.Children.Add(Caption("Labels.Refund"));

        // The label stretches in the star column and the total sits right-aligned in the auto
        // column, e.g. a label on the left and the amount text flush right.
        var refund = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 12 };
        refund.Children.Add(BoundText("Labels.RefundTotal", "hint"));
        var refundTotal = BoundText("Document.RefundTotalText");
        Grid.SetColumn(refundTotal, 1);
        refundTotal.FontWeight = FontWeight.SemiBold;
        refund.Children.Add(refundTotal);
        panel.Children.Add(refund);

        var refundNote = BoundText("Document.RefundNote");
        refundNote.Bind(IsVisibleProperty, Bound("Document.HasRefundNote"));
        refundNote.TextWrapping = TextWrapping.Wrap;
        panel.Children.Add(refundNote);

        panel.Children.Add(BoundText("Labels.Cashier", "hint"));
        var cashier = BoundText("Document.CashierName");
        cashier.FontWeight = FontWeight.SemiBold;
        panel.Children.Add(cashier);

        panel.Children.Add(Rule());
        panel.Children.Add(Caption("Labels.Payments"));
        var payments = new ItemsControl();
        payments.Bind(ItemsControl.ItemsSourceProperty, Bound("Document.Payments"));
        payments.ItemTemplate = new FuncDataTemplate<SalePaymentViewModel>((_, _) => BuildPaymentRow());
        panel.Children.Add(payments);

        panel.Children.Add(Rule());
        panel.Children.Add(Caption("Labels.OriginalSale"));

        // The original-sale area has three elements, each with its own visibility flag: the link
        // for HasOriginalSale, the hint for HasOriginalSaleHint and the no-sale text for
        // HasNoOriginalSale.
        var originalLink = LinkButton("Document.OriginalSaleNumber");
        originalLink.Bind(IsVisibleProperty, Bound("Document.HasOriginalSale"));
        originalLink.Click += OnOriginalSale;
        panel.Children.Add(originalLink);

        var originalHint = BoundText("Labels.OriginalSaleHint");
        originalHint.Bind(IsVisibleProperty, Bound("Document.HasOriginalSaleHint"));
        originalHint.Classes.Add("hint");
        originalHint.TextWrapping = TextWrapping.Wrap;
        panel.Children.Add(originalHint);

        var originalNone = new TextBlock();
        // The no-original-sale text is registered under a name so it can be found with
        // FindControl.
        RegisterName("OriginalNone", originalNone);
        originalNone.Bind(TextBlock.TextProperty, Bound("Labels.NoOriginalSale"));
        originalNone.Bind(IsVisibleProperty, Bound("Document.HasNoOriginalSale"));
        originalNone.Classes.Add("hint");
        originalNone.TextWrapping = TextWrapping.Wrap;
        panel.Children.Add(originalNone);

        var originalRows = new ItemsControl();
        originalRows.Bind(ItemsControl.ItemsSourceProperty, Bound("Document.OriginalSummaryRows"));
        originalRows.ItemTemplate = new FuncDataTemplate<DocumentSummaryRow>((_, _) => BuildOriginalSummaryRow());
        panel.Children.Add(originalRows);

        var card = Card(panel);
        // Top alignment keeps the side card at its natural height instead of stretching to the
        // main column's height.
        card.VerticalAlignment = VerticalAlignment.Top;
        return card;
    }

    /// <summary>
    /// Sets up a reason editor: registered by name for lookup, two-way bound so typing updates the
    /// view model, and given an automation name from the prompt path.
    /// </summary>
    private TextBox ReasonBox(string name, string reasonPath, string promptPath)
    {
        var box = new TextBox();
        RegisterName(name, box);
        box.Bind(TextBox.TextProperty, new ReflectionBinding(reasonPath) { Mode = BindingMode.TwoWay });
        box.Bind(AutomationProperties.NameProperty, Bound(promptPath));
        return box;
    }

    private void RegisterName(string name, Control control)
    {
        control.Name = name;
        // Name is set on the control in every case; registration is skipped when this view has no
        // name scope, in which case FindControl cannot locate the control by that name.
        NameScope.GetNameScope(this)?.Register(name, control);
    }

    /// <summary>
    /// Builds a confirm/cancel pair with primary and secondary styling; the caller supplies both
    /// label paths and both click handlers.
    /// </summary>
    private static StackPanel ConfirmRow(
        string confirmPath, EventHandler<RoutedEventArgs> onConfirm,
        string cancelPath, EventHandler<RoutedEventArgs> onCancel)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };

        var confirm = new Button();
        confirm.Classes.Add("primary");
        confirm.Click += onConfirm;
        confirm.Bind(ContentControl.ContentProperty, Bound(confirmPath));
        row.Children.Add(confirm);

        var cancel = new Button();
        cancel.Classes.Add("secondary");
        cancel.Click += onCancel;
        cancel.Bind(ContentControl.ContentProperty, Bound(cancelPath));
        row.Children.Add(cancel);

        return row;
    }

    private static Button IconButton(Symbol symbol, string iconSizeKey, string textPath, params string[] classes)
    {
        var button = new Button();
        // Extra style classes come from the params array, e.g. "secondary" and "compact" for the
        // header buttons.
        button.Classes.AddRange(classes);

        var icon = new SymbolIcon { Symbol = symbol };
        // The icon size is a resource key so each caller can choose it; the label next to the icon
        // is bound to textPath.
        icon.Bind(SymbolIcon.FontSizeProperty, icon.GetResourceObservable(iconSizeKey));

        var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        content.Children.Add(icon);
        content.Children.Add(BoundText(textPath));
        button.Content = content;
        return button;
    }

    private static Button LinkButton(string contentPath)
    {
        var link = new Button();
        link.Classes.Add("link");
        link.Bind(ContentControl.ContentProperty, Bound(contentPath));
        link.HorizontalAlignment = HorizontalAlignment.Left;
        return link;
    }

    private static BrarivanTableColumn Column(
        string headerPath, GridLength width, string? bindingPath = null, TableCellKind? kind = null)
    {
        var column = new BrarivanTableColumn();
        column.Bind(BrarivanTableColumn.HeaderProperty, Bound(headerPath));
        // The cell kind is set only when supplied, and the binding only when a path is given;
        // columns without a binding are expected to get a CellTemplate from the caller.
        if (kind is { } cellKind)
            column.Kind = cellKind;
        column.Width = width;
        if (bindingPath is not null)
            column.Binding = new ReflectionBinding(bindingPath);
        return column;
    }

    private static Border Notice(string messagePath)
    {
        var notice = new Border();
        notice.Classes.Add("notice");
        // The same path drives both visibility and text, so a notice is hidden when its message is
        // null or empty and shows otherwise.
        notice.Bind(IsVisibleProperty, Bound(messagePath, StringConverters.IsNotNullOrEmpty));

        var text = BoundText(messagePath);
        text.TextWrapping = TextWrapping.Wrap;
        notice.Child = text;
        return notice;
    }

    private static Border Card(Control? child = null)
    {
        var card = new Border { Child = child };
        card.Classes.Add("card");
        return card;
    }

    private static Border Rule(Control? child = null)
    {
        var rule = new Border { Child = child };
        rule.Bind(Border.BorderBrushProperty, rule.GetResourceObservable("BorderSubtleBrush"));
        // Only a 1-pixel top edge is drawn, so the rule acts as a separator above its optional
        // child; the brush follows the BorderSubtleBrush resource.
        rule.BorderThickness = new Thickness(0, 1, 0, 0);
        return rule;
    }

    private static TextBlock Caption(string path)
    {
        var caption = new TextBlock();
        // The text is passed through the CaptionCase.Upper converter before display.
        caption.Bind(TextBlock.TextProperty, Bound(path, CaptionCase.Upper));
        caption.Classes.Add("hint");
        caption.FontWeight = FontWeight.Bold;
        return caption;
    }

    private static TextBlock BoundText(string path, params string[] classes)
    {
        var text = new TextBlock();
        text.Bind(TextBlock.TextProperty, Bound(path));
        text.Classes.AddRange(classes);
        return text;
    }

    /// <summary>
    /// Every binding in the page goes through here: a reflection binding on the given path,
    /// resolved against the DataContext at runtime, with an optional converter.
    /// </summary>
    private static ReflectionBinding Bound(string path, IValueConverter? converter = null)
        => new(path) { Converter = converter };
}
