/*
 * Connects the Avalonia business-profile setup page to its view model, which it finds through
 * DataContext. Most button handlers call the matching page model method, and do nothing when no
 * page model is set. Saving starts an asynchronous operation and passes its task to
 * ViewTasks.Observe, so the handler does not await it. The logo handlers use the DataContext of
 * the control that raised the event, which is the logo dialog's own view model.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;

namespace TalroVia.Presentation.Setup;

public sealed partial class BusinessProfileSetupPageView : UserControl
{
    public BusinessProfileSetupPageView(BusinessProfileSetupPageViewModel viewModel)
    {
        // The null check runs before InitializeComponent, so no controls are built when the model
        // is missing.
        ArgumentNullException.ThrowIfNull(viewModel);
        InitializeComponent();
        DataContext = viewModel;
    }

    // Parameterless constructor for XAML previewer/tooling.
    public BusinessProfileSetupPageView() => InitializeComponent();

    /// <summary>
    /// This is null when DataContext holds anything else, as under the parameterless constructor,
    /// which makes each handler using it a no-op.
    /// </summary>
    private BusinessProfileSetupPageViewModel? Model => DataContext as BusinessProfileSetupPageViewModel;

    private void OnDismissDialog(object? sender, RoutedEventArgs e) => Model?.DismissDialog();

    private void OnOpenLogo(object? sender, RoutedEventArgs e) => Model?.OpenLogo();

    private void OnRemoveLogo(object? sender, RoutedEventArgs e) => Model?.RemoveLogo();

    private void OnOpenTypeChange(object? sender, RoutedEventArgs e) => Model?.OpenTypeChange();

    private void OnSave(object? sender, RoutedEventArgs e)
    {
        if (Model is { } model)
            ViewTasks.Observe(model.SaveAsync());
    }

    private void OnCancel(object? sender, RoutedEventArgs e) => Model?.Cancel();

    private void OnLogoReadFailed(object? sender, RoutedEventArgs e)
    {
        // The check reads the sender's DataContext rather than Model, because the event comes from
        // inside the logo dialog.
        if (sender is Control c && c.DataContext is BusinessLogoDialogViewModel logo)
        {
            logo.ReadFailed();
        }
    }

    private void OnLogoChosen(object? sender, Views.LogoChosenEventArgs e)
    {
        // Raised inside the logo dialog too: the dialog's command takes the bytes to the shop.
        if (sender is Control { DataContext: BusinessLogoDialogViewModel logo })
        {
            logo.ChosenCommand.Execute(e.File);
            // Marking the event handled stops it from bubbling further up the visual tree.
            e.Handled = true;
        }
    }
}
