/*
 * Connects a customer statements page to its view model and builds the balance cell that the page
 * uses. The constructor makes the model the data context, loads the XAML, then sends each button
 * click and the table's sort request to model calls, discarding any returned tasks. The static
 * builders make a captioned balance block that binds to whatever data context the cell receives.
 * Its sizes and brushes come from resource observables.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using FluentIcons.Avalonia;
using TalroVia.Presentation.ViewModels;
using FluentIcons.Common;
using Avalonia.Platform.Storage;
using TalroVia.Core.Editions;
using TalroVia.Presentation.Navigation;
using TalroVia.Presentation.Sales;

namespace TalroVia.Presentation.Views;

public sealed partial class CustomerStatementsView : UserControl, IPageViewLifecycle
{
    public CustomerStatementsView(CustomerStatementsViewModel model)
    {
        ArgumentNullException.ThrowIfNull(model);
        this.model = model;
        // The data context is set before InitializeComponent, so bindings created from the XAML
        // find the model already in place.
        DataContext = model;
        // This must run before the handlers below, because ShowButton, LinesTable and the other
        // named controls are only assigned by it.
        InitializeComponent();
        KeyDown += OnKeyDown;

        ShowButton.Click += (_, _) =>
            _ = model.ShowStatementAsync(default);
        ShareButton.Click += (_, _) =>
            _ = model.ShareAsync(default);
        HistoryButton.Click += (_, _) =>
            model.SeeHistory();
        OfferButton.Click += (_, _) =>
            _ = model.ShowOfferedPeriodAsync(default);
        PdfButton.Click += (_, _) =>
            _ = SavePdfAsync();

        LinesTable.SortRequested += (_, e) =>
        {
            // The model reorders the rows itself, and the request is then marked handled.
            model.SortRows(e.Direction);
            e.Handled = true;
        };

        // The model is disposed once the view leaves the visual tree without a re-attach in the
        // same pass.
        DetachedFromVisualTree += (_, _) =>
            Dispatcher.UIThread.Post(() => { if (!this.IsAttachedToVisualTree()) model.Dispose(); });
    }

    private static Control BuildBalanceCell()
    {
        // Each cell reads Caption, ShowsBalance, Amount, AmountCaption, Direction, ShowsTotal and
        // ShowsBrandTotal from its own data context.
        var caption = new TextBlock();
        caption.Bind(TextBlock.TextProperty, new Binding("Caption") { Converter = CaptionCase.Upper });
        BindResource(caption, TextBlock.FontSizeProperty, "BrarivanFontCaption");
        caption.FontWeight = FontWeight.SemiBold;
        BindResource(caption, TextBlock.ForegroundProperty, "BrarivanText3Brush");
        caption.TextWrapping = TextWrapping.Wrap;

        var balance = new BalanceText();
        balance.Bind(Visual.IsVisibleProperty, new Binding("ShowsBalance"));
        balance.Bind(BalanceText.TextProperty, new Binding("Amount"));
        balance.Bind(BalanceText.CaptionProperty, new Binding("AmountCaption"));
        balance.TextAlignment = TextAlignment.Start;
        BindResource(balance, Avalonia.Controls.Primitives.TemplatedControl.FontSizeProperty, "BrarivanFontSubhead");
        balance.Bind(BalanceText.DirectionProperty, new Binding("Direction") { Converter = StatementDirectionConverter.Instance });

        // Both figures bind the same Amount and differ only in their visibility flag and brush, so
        // the Shows flags decide which amount displays appear.
        var total = BuildFigure("ShowsTotal", null);
        var brandTotal = BuildFigure("ShowsBrandTotal", "BrarivanBrandTextBrush");

        var cell = new Border
        {
            BorderThickness = new Thickness(0, 0, 1, 0),
            Padding = new Thickness(24, 14),
            Child = new StackPanel
            {
                Spacing = 2,
                Children = { caption, balance, total, brandTotal },
            },
        };
        BindResource(cell, Border.BorderBrushProperty, "BorderSubtleBrush");
        return cell;
    }

    private static FitFigure BuildFigure(string visibleWhen, string? foregroundKey)
    {
        var figure = new FitFigure { HorizontalAlignment = HorizontalAlignment.Left };
        figure.Bind(Visual.IsVisibleProperty, new Binding(visibleWhen));

        var text = new TextBlock();
        text.Bind(TextBlock.TextProperty, new Binding("Amount"));
        text.Classes.Add("tabular");
        BindResource(text, TextBlock.FontSizeProperty, "BrarivanFontSubhead");
        text.FontWeight = FontWeight.Bold;
        // A null key leaves the text's foreground unset here.
        if (foregroundKey != null)
            BindResource(text, TextBlock.ForegroundProperty, foregroundKey);
        // Left-to-right is forced so the amount keeps its character order in a right-to-left
        // layout.
        text.FlowDirection = FlowDirection.LeftToRight;

        figure.Child = text;
        return figure;
    }

    private static void BindResource(Control control, AvaloniaProperty property, string key) =>
        control.Bind(property, control.GetResourceObservable(key));
}
