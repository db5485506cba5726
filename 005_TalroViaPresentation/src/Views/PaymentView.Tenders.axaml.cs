/*
 * Builds each tender row of the payment view in code and routes its buttons back to the payment
 * view model. The row's text, icon, visibility flags and Id come from bindings on the row's own
 * DataContext, while sizes, brushes, fonts and the corner radius are bound to theme resources by
 * key through BindResource. The edit and remove buttons store the row's Id in their Tag. Their
 * click handlers read that Tag back as an int and pass it to PaymentViewModel: edit goes through
 * Run, and remove calls the view's model directly.
 */
using TalroVia.Presentation.ViewModels;
using Avalonia.Interactivity;
namespace TalroVia.Presentation.Views;

using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using FluentIcons.Avalonia;
using FluentIcons.Common;

public sealed partial class PaymentView : UserControl
{
    // Row shown for each tender applied to the sale.
    private Control BuildTenderRow()
    {
        // The border is the row's root, and it is what BuildTenderRow returns; its brush,
        // background and radius are resource bound rather than fixed.
        var border = new Border
        {
            Padding = new Thickness(14, 12, 14, 12),
            BorderThickness = new Thickness(1),
        };
        BindResource(border, Border.BorderBrushProperty, "BrarivanBorderBrush");
        BindResource(border, Border.BackgroundProperty, "BrarivanSurface1Brush");
        BindResource(border, Border.CornerRadiusProperty, "BrarivanRadiusControl");

        // Row 0 holds the icon, method name, amount and the two buttons, and the star column gives
        // the amount all leftover width. Rows 1 and 2 start at column 1 and span four columns, so
        // the reference and note line up under the method name.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*,Auto,Auto"),
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto"),
            ColumnSpacing = 11,
        };
        border.Child = grid;

        var methodIcon = new SymbolIcon
        {
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(methodIcon, 0);
        // Bindings given only a path resolve against the row's DataContext, so every row shows its
        // own tender.
        methodIcon.Bind(SymbolIcon.SymbolProperty, new Binding("Icon"));
        BindResource(methodIcon, SymbolIcon.FontSizeProperty, "BrarivanIconInline");
        BindResource(methodIcon, SymbolIcon.ForegroundProperty, "BrarivanText2Brush");
        grid.Children.Add(methodIcon);

        var methodText = new TextBlock
        {
            FontWeight = FontWeight.Medium,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        Grid.SetColumn(methodText, 1);
        methodText.Bind(TextBlock.TextProperty, new Binding("MethodName"));
        BindResource(methodText, TextBlock.FontSizeProperty, "BrarivanFontBodyLarge");
        grid.Children.Add(methodText);

        // The amount is forced left to right and kept on one line, so its digits keep their order
        // in a right-to-left layout; it sits inside FitFigure rather than directly in the grid.
        var amountText = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            FlowDirection = FlowDirection.LeftToRight,
            TextWrapping = TextWrapping.NoWrap,
        };
        amountText.Bind(TextBlock.TextProperty, new Binding("AmountDisplay"));
        BindResource(amountText, TextBlock.FontSizeProperty, "BrarivanFontBodyLarge");

        var amountFigure = new FitFigure
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
            Child = amountText,
        };
        Grid.SetColumn(amountFigure, 2);
        grid.Children.Add(amountFigure);

        var editIcon = new SymbolIcon
        {
            Symbol = Symbol.Edit,
        };
        BindResource(editIcon, SymbolIcon.FontSizeProperty, "BrarivanIconInline");

        var editButton = new Button
        {
            MinHeight = 28,
            MinWidth = 28,
            Padding = new Thickness(2),
            Content = editIcon,
        };
        editButton.Classes.Add("icon");
        Grid.SetColumn(editButton, 3);
        // The Tag holds the row's Id, and the click handlers act only when that Tag is an int.
        editButton.Bind(Control.TagProperty, new Binding("Id"));
        // A button hidden by CanEdit takes no layout space, so its Auto column can shrink to
        // nothing and leave more width for the amount.
        editButton.Bind(Visual.IsVisibleProperty, new Binding("CanEdit"));
        editButton.Click += OnEditTender;
        // One EditHint string feeds both the tooltip and the automation name, so the label a
        // screen reader announces matches the hover text.
        editButton.Bind(ToolTip.TipProperty, new Binding("EditHint"));
        editButton.Bind(AutomationProperties.NameProperty, new Binding("EditHint"));
        grid.Children.Add(editButton);

        var removeIcon = new SymbolIcon
        {
            Symbol = Symbol.Dismiss,
        };
        BindResource(removeIcon, SymbolIcon.FontSizeProperty, "BrarivanIconInline");

        var removeButton = new Button
        {
            MinHeight = 28,
            MinWidth = 28,
            Padding = new Thickness(2),
            Content = removeIcon,
        };
        removeButton.Classes.Add("icon");
        Grid.SetColumn(removeButton, 4);
        removeButton.Bind(Control.TagProperty, new Binding("Id"));
        removeButton.Bind(Visual.IsVisibleProperty, new Binding("CanRemove"));
        removeButton.Click += OnRemoveTender;
        removeButton.Bind(ToolTip.TipProperty, new Binding("RemoveHint"));
        removeButton.Bind(AutomationProperties.NameProperty, new Binding("RemoveHint"));
        grid.Children.Add(removeButton);

        // The reference line is built from three inlines: the label, a literal space, and the
        // value in a semibold mono font. The whole line is trimmed with an ellipsis and shown only
        // when HasReference is true.
        var referenceLabelRun = new Avalonia.Controls.Documents.Run();
        referenceLabelRun.Bind(Avalonia.Controls.Documents.Run.TextProperty, new Binding("ReferenceLabel"));

        var referenceValueRun = new Run
        {
            FontWeight = FontWeight.SemiBold,
        };
        referenceValueRun.Bind(Avalonia.Controls.Documents.Run.TextProperty, new Binding("Reference"));
        BindResource(referenceValueRun, TextElement.FontFamilyProperty, "BrarivanMonoFont");
        BindResource(referenceValueRun, TextElement.ForegroundProperty, "BrarivanText1Brush");

        var referenceText = new TextBlock
        {
            FlowDirection = FlowDirection.LeftToRight,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Inlines = new InlineCollection
            {
                referenceLabelRun,
                new Avalonia.Controls.Documents.Run(" "),
                referenceValueRun,
            },
        };
        Grid.SetRow(referenceText, 1);
        Grid.SetColumn(referenceText, 1);
        Grid.SetColumnSpan(referenceText, 4);
        referenceText.Bind(Visual.IsVisibleProperty, new Binding("HasReference"));
        BindResource(referenceText, TextBlock.FontSizeProperty, "BrarivanFontCaption");
        BindResource(referenceText, TextBlock.ForegroundProperty, "BrarivanText2Brush");
        grid.Children.Add(referenceText);

        // Unlike the reference line, the note wraps instead of trimming, so a long note stays
        // fully readable.
        var noteText = new TextBlock
        {
            FlowDirection = FlowDirection.LeftToRight,
            TextWrapping = TextWrapping.Wrap,
        };
        Grid.SetRow(noteText, 2);
        Grid.SetColumn(noteText, 1);
        Grid.SetColumnSpan(noteText, 4);
        noteText.Bind(Visual.IsVisibleProperty, new Binding("HasNote"));
        noteText.Bind(TextBlock.TextProperty, new Binding("Note"));
        BindResource(noteText, TextBlock.FontSizeProperty, "BrarivanFontCaption");
        BindResource(noteText, TextBlock.ForegroundProperty, "BrarivanBrandTextBrush");
        grid.Children.Add(noteText);

        return border;
    }

    private static void BindResource(StyledElement target, AvaloniaProperty property, string key)
    {
        // GetResourceObservable pushes the value found under the key and pushes it again when the
        // resource changes, for example on a theme switch.
        target.Bind(property, target.GetResourceObservable(key));
    }

    /// <summary>A tender row's edit button: the row's line number (its Tag) opens that trade-in for editing.</summary>
    private void OnEditTender(object? sender, RoutedEventArgs e)
    {
        // The handler ignores the click unless the sender is a Control whose Tag is an int. The
        // edit call is wrapped in Run as a lambda that receives the model.
        if (sender is Control { Tag: int lineNo })
        {
            Run(model => model.EditTradeInAsync(lineNo));
        }
    }

    /// <summary>A tender row's remove button takes that settled line off the payment.</summary>
    private void OnRemoveTender(object? sender, RoutedEventArgs e)
    {
        // DataContext here is the PaymentView's own context, not the row's, so removal also needs
        // that view model; RemoveTender is called synchronously.
        if (sender is Control { Tag: int lineNo } && DataContext is PaymentViewModel model)
        {
            model.RemoveTender(lineNo);
        }
    }
}
