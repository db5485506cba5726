/*
 * Builds, in code rather than markup, the sale detail page that the view shows in place of its
 * list. BuildDetailPage assembles a scroll page with a header card, a lines-and-totals column and
 * a side card of actions. Every value on the page comes from a ReflectionBinding path, so the
 * whole tree reads from the data context it inherits. Paths under "Detail." reach the sale itself,
 * while bare paths such as "CanReprint" or "IsVoiding" reach the surrounding context. The small
 * static helpers each build one kind of control and wire its binding, visibility or click handler,
 * and the page and both reason boxes are registered in the name scope the caller passes in.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using FluentIcons.Avalonia;
using FluentIcons.Common;
using TalroVia.Application.Interchange;
using TalroVia.Presentation.Sales;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Views;

/// <summary>
/// The Sales History surface: the detail of a sale, opened in place of the list, with the reprint,
/// invoice, correction and void actions.
/// </summary>
public sealed partial class SalesHistoryView : UserControl
{
    /// <summary>
    /// Raw enum values cast to Symbol; the reprint, invoice, correct and void buttons and the
    /// closing note take their glyphs from these.
    /// </summary>
    private const Symbol ReprintSymbol = (Symbol)239;
    private const Symbol InvoiceSymbol = (Symbol)118;
    private const Symbol CorrectSymbol = (Symbol)126;
    private const Symbol VoidSymbol = (Symbol)105;
    private const Symbol NoteSymbol = (Symbol)1080;

    /// <summary>Builds the detail page of the sale being read.</summary>
    private Control BuildDetailPage(INameScope names)
    {
        var page = new ScrollViewer { Name = "DetailPage" };
        // Registered under the same name as the control, so a lookup in the caller's scope finds
        // the page; the reason boxes are registered the same way in ReasonBox.
        names.Register("DetailPage", page);

        var root = new StackPanel { Margin = new Thickness(24), Spacing = 16 };
        page.Content = root;

        var back = new BackLink();
        back.Bind(BackLink.TextProperty, Bound("Detail.BackLabel"));
        // BackLink raises a routed ClickEvent, so the handler is attached with AddHandler rather
        // than through a CLR event as the buttons below are.
        back.AddHandler(BackLink.ClickEvent, new EventHandler<RoutedEventArgs>(OnBack));
        root.Children.Add(back);

        // Header card: number and status, with the identity strip under a hairline.
        var number = new TextBlock { FontWeight = FontWeight.Bold };
        Grid.SetColumn(number, 0);
        number.Bind(TextBlock.TextProperty, Bound("Detail.Receipt"));
        number.Classes.Add("tabular");
        // The font size follows the BrarivanFontTitle resource through an observable, so it tracks
        // that resource rather than copying its value once.
        number.Bind(TextBlock.FontSizeProperty, number.GetResourceObservable("BrarivanFontTitle"));

        var status = new StatusPill();
        Grid.SetColumn(status, 1);
        status.Bind(StatusPill.TextProperty, Bound("Detail.StatusText"));
        status.Bind(StatusPill.ToneProperty, Bound("Detail.StatusTone"));

        // "*,Auto" lets the status pill take only its own width at the right while the receipt
        // number fills whatever remains.
        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new Thickness(20, 16, 20, 16),
            Children = { number, status },
        };

        var identity = new IdentityStrip();
        identity.Bind(ItemsControl.ItemsSourceProperty, Bound("Detail.Cells"));

        // Only the top edge is drawn, which gives the hairline between the header grid and the
        // identity strip; its brush comes from the BorderSubtleBrush resource.
        var identityRow = new Border { BorderThickness = new Thickness(0, 1, 0, 0), Child = identity };
        identityRow.Bind(Border.BorderBrushProperty, identityRow.GetResourceObservable("BorderSubtleBrush"));

        // Padding is zero so the header grid's own margin sets the inset and the identity row's
        // hairline can run edge to edge; ClipToBounds keeps children inside the card's bounds.
        var headerCard = new Border
        {
            Padding = new Thickness(0),
            ClipToBounds = true,
            Child = new StackPanel { Children = { header, identityRow } },
        };
        headerCard.Classes.Add("card");
        root.Children.Add(headerCard);

        // Left column: the sale's lines and its totals.
        var lines = new BrarivanTable();
        lines.Bind(BrarivanTable.ItemsSourceProperty, Bound("Detail.Lines"));
        lines.Bind(BrarivanTable.ChromeProperty, Bound("TableChrome"));
        // The first three columns have fixed widths of 320, 70 and 110, and the amount column
        // takes one star, so it absorbs any width left over in the lines column.
        lines.Columns.Add(Column("Detail.LineItemHeader", TableCellKind.Text, new GridLength(320), "Item"));
        lines.Columns.Add(Column("Detail.LineQuantityHeader", TableCellKind.Quantity, new GridLength(70), "Quantity"));
        lines.Columns.Add(Column("Detail.LineUnitPriceHeader", TableCellKind.Money, new GridLength(110), "UnitPrice"));
        lines.Columns.Add(Column("Detail.LineAmountHeader", TableCellKind.Money, new GridLength(1, GridUnitType.Star), "Amount"));

        var summary = new DocumentSummary();
        summary.Bind(DocumentSummary.RowsProperty, Bound("Detail.SummaryRows"));
        summary.Bind(DocumentSummary.TotalLabelProperty, Bound("Detail.TotalLabel"));
        summary.Bind(DocumentSummary.TotalTextProperty, Bound("Detail.TotalText"));

        var linesColumn = new StackPanel { Spacing = 12, Children = { lines, summary } };
        Grid.SetColumn(linesColumn, 0);

        // Right column: payments, documents, correction, void and the closing note.
        var payments = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<SalePaymentViewModel>((_, _) => BuildPaymentRow()),
        };
        // The template ignores both the item and the name scope and calls BuildPaymentRow for each
        // SalePaymentViewModel; the row then reads that payment through its own data context.
        // Items of another type are not matched by this template.
        payments.Bind(ItemsControl.ItemsSourceProperty, Bound("Detail.Payments"));
        var paymentsSection = new StackPanel { Spacing = 8, Children = { Caption("Detail.PaymentHeading"), payments } };

        var noticeText = new TextBlock { TextWrapping = TextWrapping.Wrap };
        noticeText.Bind(TextBlock.TextProperty, Bound("ReceiptMessage"));
        // The border is shown only while HasReceiptMessage is true, and its text comes from
        // ReceiptMessage; both are bare paths, so they read the outer context, not Detail.
        var notice = ShownWhen(new Border { Child = noticeText }, "HasReceiptMessage");
        notice.Classes.Add("notice");

        var documentsSection = new StackPanel
        {
            Spacing = 8,
            Children =
            {
                Caption("Detail.ReceiptHeading"),
                Hint("Detail.ReceiptNote"),
                notice,
                ShownWhen(ActionButton(OnReprint, ReprintSymbol, "Detail.ReprintLabel"), "CanReprint"),
                ShownWhen(ActionButton(OnInvoice, InvoiceSymbol, "Detail.InvoiceLabel"), "CanOpenInvoice"),
            },
        };

        // This composer and the void one follow one pattern. The whole section shows only while
        // CanCorrect (or CanVoid) is true. Inside it, the "!" path prefix negates the flag, so the
        // action button and its hint are visible exactly while IsCorrecting is false and the
        // composer exactly while it is true. Setting IsCorrecting therefore swaps the button for
        // the reason box and its confirm and cancel buttons in place.
        var correctionComposer = ShownWhen(new StackPanel
        {
            Spacing = 8,
            Children =
            {
                Prompt("Detail.CorrectReasonLabel"),
                ReasonBox("CorrectionReasonBox", "CorrectionReason", "Detail.CorrectReasonLabel"),
                ComposerButton("primary", OnCorrectConfirm, "Detail.CorrectConfirmLabel"),
                ComposerButton("secondary", OnCorrectCancel, "Detail.CorrectCancelLabel"),
            },
        }, "IsCorrecting");

        var correctionSection = ShownWhen(new StackPanel
        {
            Spacing = 8,
            Children =
            {
                ShownWhen(ActionButton(OnCorrect, CorrectSymbol, "Detail.CorrectLabel"), "!IsCorrecting"),
                ShownWhen(Hint("Detail.CorrectNote"), "!IsCorrecting"),
                correctionComposer,
            },
        }, "CanCorrect");

        // Sits outside the correction section, so the trade-in note can show even when CanCorrect
        // is false; it depends only on Detail.ShowsTradeInNote.
        var correctionNote = ShownWhen(Hint("Detail.TradeInCorrectNote"), "Detail.ShowsTradeInNote");

        var voidComposer = ShownWhen(new StackPanel
        {
            Spacing = 8,
            Children =
            {
                Prompt("Detail.VoidReasonLabel"),
                ReasonBox("VoidReasonBox", "VoidReason", "Detail.VoidReasonLabel"),
                ComposerButton("primary", OnVoidConfirm, "Detail.VoidConfirmLabel"),
                ComposerButton("secondary", OnVoidCancel, "Detail.VoidCancelLabel"),
            },
        }, "IsVoiding");

        // Added after correctionNote in the side card, so the void actions come below the
        // correction actions and any trade-in note.
        var voidSection = ShownWhen(new StackPanel
        {
            Spacing = 8,
            Children =
            {
                ShownWhen(ActionButton(OnVoid, VoidSymbol, "Detail.VoidLabel"), "!IsVoiding"),
                ShownWhen(Hint("Detail.VoidNote"), "!IsVoiding"),
                voidComposer,
            },
        }, "CanVoid");

        // The icon sits top-aligned in an "Auto" column beside a wrapping hint, so it stays level
        // with the first line when the note wraps over several lines.
        var noteIcon = Icon(NoteSymbol);
        Grid.SetColumn(noteIcon, 0);
        noteIcon.VerticalAlignment = VerticalAlignment.Top;
        var noteText = Hint("Detail.ImmutableNote");
        Grid.SetColumn(noteText, 1);
        var quietNote = new Border
        {
            Child = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                ColumnSpacing = 8,
                Children = { noteIcon, noteText },
            },
        };
        quietNote.Classes.Add("quiet-note");

        // VerticalAlignment.Top keeps the side card at its content height instead of stretching it
        // to match a taller lines column.
        var sideCard = new Border
        {
            VerticalAlignment = VerticalAlignment.Top,
            Child = new StackPanel
            {
                Spacing = 16,
                Children = { paymentsSection, documentsSection, correctionSection, correctionNote, voidSection, quietNote },
            },
        };
        Grid.SetColumn(sideCard, 1);
        sideCard.Classes.Add("card");

        // The lines column takes whatever width is left after the fixed 360-pixel side card and
        // the 16-pixel gap.
        root.Children.Add(new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,360"),
            ColumnSpacing = 16,
            Children = { linesColumn, sideCard },
        });

        return page;

        // A local function so it can capture names; it registers each box in the same scope as the
        // page.
        TextBox ReasonBox(string name, string textPath, string promptPath)
        {
            var box = new TextBox { Name = name };
            names.Register(name, box);
            // Two-way, so typed text flows back into CorrectionReason or VoidReason. The box's
            // accessible name is bound to the same text as the visible prompt above it.
            box.Bind(TextBox.TextProperty, new ReflectionBinding(textPath) { Mode = BindingMode.TwoWay });
            box.Bind(AutomationProperties.NameProperty, Bound(promptPath));
            return box;
        }
    }

    /// <summary>
    /// Every binding on this page goes through this one helper, so all paths resolve by reflection
    /// against the inherited data context at run time, and a mistyped path only shows up then.
    /// </summary>
    private static ReflectionBinding Bound(string path) => new(path);

    /// <summary>
    /// Returns the same control so a call can wrap a constructor inline in a collection
    /// initializer; prefix the path with "!" to show the control while a flag is false.
    /// </summary>
    private static T ShownWhen<T>(T control, string path) where T : Control
    {
        control.Bind(Visual.IsVisibleProperty, Bound(path));
        return control;
    }

    private static BrarivanTableColumn Column(string headerPath, TableCellKind kind, GridLength width, string valuePath)
    {
        // The value binding is evaluated against each row item, while the header binding below is
        // evaluated against the table's own context, so "Item" and "Detail.LineItemHeader" resolve
        // against different objects.
        var column = new BrarivanTableColumn { Kind = kind, Width = width, Binding = new ReflectionBinding(valuePath) };
        column.Bind(BrarivanTableColumn.HeaderProperty, Bound(headerPath));
        return column;
    }

    /// <summary>
    /// A bold caption whose text goes through the CaptionCase.Upper converter; its size and colour
    /// follow the BrarivanFontCaption and BrarivanText2Brush resources.
    /// </summary>
    private static TextBlock Caption(string path)
    {
        var caption = new TextBlock { FontWeight = FontWeight.Bold };
        caption.Bind(TextBlock.TextProperty, new ReflectionBinding(path) { Converter = CaptionCase.Upper });
        caption.Bind(TextBlock.FontSizeProperty, caption.GetResourceObservable("BrarivanFontCaption"));
        caption.Bind(TextBlock.ForegroundProperty, caption.GetResourceObservable("BrarivanText2Brush"));
        return caption;
    }

    /// <summary>
    /// Wrapping text with the "hint" style class; Prompt below is the same without the class and is
    /// used for the labels above the reason boxes.
    /// </summary>
    private static TextBlock Hint(string path)
    {
        var hint = new TextBlock { TextWrapping = TextWrapping.Wrap };
        hint.Bind(TextBlock.TextProperty, Bound(path));
        hint.Classes.Add("hint");
        return hint;
    }

    private static TextBlock Prompt(string path)
    {
        var prompt = new TextBlock { TextWrapping = TextWrapping.Wrap };
        prompt.Bind(TextBlock.TextProperty, Bound(path));
        return prompt;
    }

    /// <summary>
    /// The icon's size follows the BrarivanIconInline resource, so the action buttons and the
    /// closing note share one inline icon size.
    /// </summary>
    private static SymbolIcon Icon(Symbol symbol)
    {
        var icon = new SymbolIcon { Symbol = symbol };
        icon.Bind(SymbolIcon.FontSizeProperty, icon.GetResourceObservable("BrarivanIconInline"));
        return icon;
    }

    /// <summary>
    /// Every action button gets the "secondary" class and an icon beside its label, and it is
    /// stretched to the card's width with its content centred.
    /// </summary>
    private static Button ActionButton(EventHandler<RoutedEventArgs> onClick, Symbol symbol, string labelPath)
    {
        var label = new TextBlock();
        label.Bind(TextBlock.TextProperty, Bound(labelPath));

        var button = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            Content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                Children = { Icon(symbol), label },
            },
        };
        button.Classes.Add("secondary");
        button.Click += onClick;
        return button;
    }

    /// <summary>
    /// Unlike ActionButton, the caller picks the style class ("primary" for confirm, "secondary"
    /// for cancel), and the bound label string itself becomes the button content, with no icon.
    /// </summary>
    private static Button ComposerButton(string style, EventHandler<RoutedEventArgs> onClick, string labelPath)
    {
        var button = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Center,
        };
        button.Classes.Add(style);
        button.Click += onClick;
        button.Bind(ContentControl.ContentProperty, Bound(labelPath));
        return button;
    }
}
