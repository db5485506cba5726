using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using TalroVia.Core.Editions;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.Features.PrintPriceLists;

[EditionFeature(Feature.PrintPriceLists)]
public sealed partial class PrintPriceListsView : UserControl
{
    public PrintPriceListsView()
    {
        InitializeComponent();
        // Tunnel phase, so the page's keys are seen even while a field holds
        // the focus.
        AddHandler(KeyDownEvent, OnPageKeyDown, RoutingStrategies.Tunnel);
    }

    /// <summary>
    /// Null while DataContext is unset or of another type, and then every handler does nothing.
    /// </summary>
    private PrintPriceListsViewModel? Model => DataContext as PrintPriceListsViewModel;

    private void OnPageKeyDown(object? sender, KeyEventArgs e)
    {
        var model = Model;
        if (model is null) return;

        // Setting Handled in the tunnel phase keeps the print shortcut from reaching the focused
        // field; it is acted on only while CanCreate holds.
        if (model.PageKeys.Matches(Application.Sales.SalesCommand.PagePrint, e) && model.CanCreate)
        {
            e.Handled = true;
            Observe(model.CreateAsync()); // same command as the button
        }
        else if (e.Key == Key.Escape && e.KeyModifiers == KeyModifiers.None
            && model.IsAnyDialogOpen
            && e.Source is not TextBox)
        {
            // Taken only with no modifier held, a pane open, and the key not from a TextBox;
            // otherwise Escape is left to the focused control.
            e.Handled = true;
            Observe(model.DoneAsync()); // Escape closes the open pane
        }
    }

    // A pane's close button closes it without taking its draft.
    private void OnDismiss(object? sender, RoutedEventArgs e) => Model?.Dismiss();
    private void OnDismissClick(object? sender, RoutedEventArgs e) => Model?.Dismiss();

    // Done or Cancel, whichever the open pane calls for.
    private void OnDone(object? sender, RoutedEventArgs e)
    {
        var model = Model;
        if (model is not null) Observe(model.DoneAsync());
    }

    private void OnSubcategories(object? sender, RoutedEventArgs e) =>
        Model?.OpenSubcategories();

    private void OnChoose(object? sender, RoutedEventArgs e)
    {
        var model = Model;
        if (model is null) return;
        model.OpenChoose();

        // Focus the search field once the pane is laid out.
        Dispatcher.UIThread.Post(() => ChooseSearchBox.FocusInput(),
            Avalonia.Threading.DispatcherPriority.Loaded);
    }

    private void OnChooseSearch(object? sender, RoutedEventArgs e)
    {
        var model = Model;
        if (model is not null) Observe(model.ChooseSearchAsync());
    }

    private void OnSearchCommitted(object? sender, RoutedEventArgs e)
    {
        var model = Model;
        if (model is not null) Observe(model.SearchAsync());
    }

    private void OnPrevious(object? sender, RoutedEventArgs e) => Model?.PreviousPage();

    private void OnNext(object? sender, RoutedEventArgs e) => Model?.NextPage();

    private void OnCreate(object? sender, RoutedEventArgs e)
    {
        var model = Model;
        if (model is not null) Observe(model.CreateAsync());
    }

    // Set aside the products the document cannot print.
    private void OnLeaveOut(object? sender, RoutedEventArgs e)
    {
        var model = Model;
        if (model is not null) Observe(model.LeaveOutUnsupportedAsync());
    }

    // A named setup is kept for the user, so the next time the same document
    // has to be made it does not have to be put down again.
    private void OnSaveSetup(object? sender, RoutedEventArgs e)
    {
        // The flyout closes even when there is no model.
        Model?.SaveSetup();
        SavedSetups.Flyout?.Hide();
    }

    // Put a saved setup down and use the document assembled from it.
    private void OnApplySetup(object? sender, RoutedEventArgs e)
    {
        var model = Model;
        if (model is null) return;
        // A click whose sender carries no PriceListSetupRow is ignored and leaves the flyout open.
        if (sender is Control c && c.DataContext is PriceListSetupRow row)
        {
            SavedSetups.Flyout?.Hide();
            Observe(model.ApplySetupAsync(row));
        }
    }

    private void OnRemoveSetup(object? sender, RoutedEventArgs e)
    {
        var model = Model;
        if (model is null) return;
        // Unlike applying, removing leaves the flyout open.
        if (sender is Control c && c.DataContext is PriceListSetupRow row)
            model.RemoveSetup(row);
    }

    /// <summary>
    /// The handlers are void, so the tasks they start are passed here instead of awaited.
    /// </summary>
    private static void Observe(Task running) => ViewTasks.Observe(running);
}
