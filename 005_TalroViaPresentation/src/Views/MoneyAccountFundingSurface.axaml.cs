/*
 * Connects a modal funding surface to its view model: keyboard actions, buttons, dismissal and
 * closing all call the model's SubmitAsync or Cancel. Every handler does nothing when the
 * DataContext is not a MoneyAccountFundingViewModel.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;

using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Views;

public partial class MoneyAccountFundingSurface : ModalSurface
{
    public MoneyAccountFundingSurface()
    {
        InitializeComponent();
        // Enter, as the submit button's legend says, reaches the surface as a ModalHost action.
        AddHandler(ModalHost.ActionRequestedEvent, OnActionRequested);
    }

    private void OnActionRequested(object? sender, ModalActionEventArgs e)
    {
        // Other actions, and submits the model does not yet allow, stay unhandled so they keep
        // routing.
        if (e.Action != "FundSubmit" || Model is not { CanSubmit: true }) return;
        OnSubmit(sender, e);
        e.Handled = true;
    }

    private MoneyAccountFundingViewModel? Model => DataContext as MoneyAccountFundingViewModel;

    protected override void OnPropertyChanged(Avalonia.AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);
        // Any change of IsOpen to false cancels the model, whatever closed the surface.
        if (change.Property == IsOpenProperty && change.NewValue is bool open && !open)
            Model?.Cancel();
    }

    private void OnDismissRequested(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        Model?.Cancel();
        e.Handled = true;
    }

    private void OnSubmit(object? sender, RoutedEventArgs e)
    {
        var model = Model;
        // Submission is not awaited here; ViewTasks.Observe receives the running task.
        if (model is not null) ViewTasks.Observe(model.SubmitAsync());
    }

    private void OnCancel(object? sender, RoutedEventArgs e) => Model?.Cancel();
}
