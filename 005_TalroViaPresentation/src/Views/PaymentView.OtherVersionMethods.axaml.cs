/*
 * Handles the payment view's trade-in, layaway and payment-method interactions, and builds the
 * rows of the payment method list in code. The menu and button handlers read a PaymentViewModel
 * from the sender's DataContext and pass the action on to it. BuildMethodRow makes a Border whose
 * bindings resolve against each row's own data context, which supplies IsSelected, Option, Label
 * and similar values. Clicking a row sets SelectedMethod on the view's DataContext. Sizes and
 * brushes come from resource observables, so they follow resource changes.
 */
using TalroVia.Presentation.ViewModels;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using FluentIcons.Avalonia;
using FluentIcons.Common;

namespace TalroVia.Presentation.Views;

public sealed partial class PaymentView : UserControl
{

    private async void OnManageTradeInCustomer(object? sender, RoutedEventArgs e)
    {
        // This is an async void handler, so it just returns when the sender is not a MenuItem or
        // its DataContext is not a PaymentViewModel.
        if ((sender as MenuItem)?.DataContext is not PaymentViewModel model) return;
        await model.EditTradeInCustomerAsync();
    }

    private async void OnEditTradeInLine(object? sender, RoutedEventArgs e)
    {
        if ((sender as MenuItem)?.DataContext is not PaymentViewModel model) return;
        // The Tag must be a boxed int line number. A null Tag or any other type skips the edit.
        if ((sender as MenuItem)?.Tag is not int lineNo) return;
        await model.EditTradeInAsync(lineNo);
    }

    private async void OnRemoveTradeInLine(object? sender, RoutedEventArgs e)
    {
        if ((sender as MenuItem)?.DataContext is not PaymentViewModel model) return;
        // Unlike the edit handler, this passes no line number to the view model.
        await model.RemoveTradeInAsync();
    }

    private void OnSelectLayaway(object? sender, RoutedEventArgs e)
    {
        // The command runs with a null parameter.
        if ((sender as Button)?.DataContext is PaymentViewModel model)
            model.SelectLayawayProfileCommand.Execute(null);
    }

    private void OnSelectMethod(object? sender, PointerPressedEventArgs e)
    {
        // The pattern needs the row's Tag to be an option whose IsAvailable is true. Presses on
        // unavailable rows return without marking the event handled.
        if (sender is not Border { Tag: PaymentMethodOption { IsAvailable: true } option }) return;
        // Only a left-button press selects. The view's DataContext is used here because each row's
        // own context is a per-item object.
        if (e.GetCurrentPoint(null).Properties.IsLeftButtonPressed
            && DataContext is PaymentViewModel model)
        {
            model.SelectedMethod = option.Method;
            // Marking the event handled stops it bubbling further once the selection is made.
            e.Handled = true;
        }
    }

    // One row of the payment method list: icon, label with optional reason and account, check mark.
    private Border BuildMethodRow()
    {
        var row = new Border();
        row.Classes.Add("method-row");
        // These bound classes let method-row styles switch between the selected and unavailable
        // looks.
        row.BindClass("selected", new Binding("IsSelected"), null);
        row.BindClass("unavailable", new Binding("IsUnavailable"), null);
        // The Tag carries the Option value that OnSelectMethod pattern-matches on.
        row.Bind(TagProperty, new Binding("Option"));
        // The handler is registered for Bubble as well as Direct, so presses on the icon or text
        // inside the row also reach it.
        row.AddHandler(PointerPressedEvent, OnSelectMethod, RoutingStrategies.Direct | RoutingStrategies.Bubble);

        // The middle star column takes the remaining width, which lets the label and account text
        // trim between the two Auto icon columns.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            ColumnSpacing = 12
        };
        row.Child = grid;

        var icon = new SymbolIcon();
        grid.Children.Add(icon);
        Grid.SetColumn(icon, 0);
        icon.Bind(SymbolIcon.SymbolProperty, new Binding("Icon"));
        icon.Bind(SymbolIcon.FontSizeProperty, icon.GetResourceObservable("BrarivanIconControl"));
        icon.VerticalAlignment = VerticalAlignment.Center;

        var texts = new StackPanel();
        grid.Children.Add(texts);
        Grid.SetColumn(texts, 1);
        texts.Spacing = 0;
        texts.VerticalAlignment = VerticalAlignment.Center;

        var label = new TextBlock();
        texts.Children.Add(label);
        label.Bind(TextBlock.TextProperty, new Binding("Label"));
        // Screen readers get the same text as the visible label.
        label.Bind(AutomationProperties.NameProperty, new Binding("Label"));
        label.Bind(TextBlock.FontSizeProperty, label.GetResourceObservable("BrarivanFontBody"));
        label.FontWeight = FontWeight.SemiBold;
        label.TextTrimming = TextTrimming.CharacterEllipsis;

        var unavailableReason = new TextBlock { Name = "UnavailableReasonText" };
        texts.Children.Add(unavailableReason);
        unavailableReason.Bind(TextBlock.TextProperty, new Binding("UnavailableReason"));
        // A separate flag controls visibility, so the reason line takes no space when it is
        // hidden.
        unavailableReason.Bind(IsVisibleProperty, new Binding("HasUnavailableReason"));
        unavailableReason.Bind(TextBlock.FontSizeProperty, unavailableReason.GetResourceObservable("BrarivanFontMicro"));
        unavailableReason.TextWrapping = TextWrapping.Wrap;

        var accountLabel = new TextBlock { Name = "AccountLabelText" };
        texts.Children.Add(accountLabel);
        accountLabel.Bind(TextBlock.TextProperty, new Binding("AccountLabel"));
        accountLabel.Bind(IsVisibleProperty, new Binding("HasAccountLabel"));
        accountLabel.Bind(TextBlock.FontSizeProperty, accountLabel.GetResourceObservable("BrarivanFontMicro"));
        accountLabel.Bind(TextBlock.ForegroundProperty, accountLabel.GetResourceObservable("BrarivanText2Brush"));
        accountLabel.TextTrimming = TextTrimming.CharacterEllipsis;

        var check = new SymbolIcon();
        grid.Children.Add(check);
        Grid.SetColumn(check, 2);
        check.Symbol = (Symbol)234;
        check.IconVariant = IconVariant.Filled;
        // The check mark shows only for the selected row, matching the selected class bound above.
        check.Bind(IsVisibleProperty, new Binding("IsSelected"));
        check.Bind(SymbolIcon.FontSizeProperty, check.GetResourceObservable("BrarivanIconInline"));
        check.VerticalAlignment = VerticalAlignment.Center;

        return row;
    }
}
