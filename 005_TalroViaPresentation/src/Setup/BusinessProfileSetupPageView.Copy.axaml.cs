/*
 * Forwards the setup page's button events to its view model, doing nothing when the DataContext is
 * not a BusinessProfileSetupPageViewModel. Logo read failures go instead to the dialog view model
 * on the sending control.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace TalroVia.Presentation.Setup;

public sealed partial class BusinessProfileSetupPageView : UserControl
{
    public BusinessProfileSetupPageView(BusinessProfileSetupPageViewModel viewModel)
    {
        ArgumentNullException.ThrowIfNull(viewModel);

        InitializeComponent();
        DataContext = viewModel;
    }

    // Designer/Parameterless Constructor
    public BusinessProfileSetupPageView()
    {
        // DataContext stays unset here, so every handler is a no-op until one is assigned.
        InitializeComponent();
    }

    private BusinessProfileSetupPageViewModel? Model => DataContext as BusinessProfileSetupPageViewModel;

    private void OnDismissDialog(object? sender, RoutedEventArgs e) => Model?.DismissDialog();

    private void OnOpenLogo(object? sender, RoutedEventArgs e) => Model?.OpenLogo();

    private void OnRemoveLogo(object? sender, RoutedEventArgs e) => Model?.RemoveLogo();

    private void OnOpenTypeChange(object? sender, RoutedEventArgs e) => Model?.OpenTypeChange();

    private void OnLogoReadFailed(object? sender, RoutedEventArgs e)
    {
        // Uses the sender's DataContext, not the page's, because the logo dialog control carries
        // its own view model.
        if (sender is Control { DataContext: BusinessLogoDialogViewModel dialog })
        {
            dialog.ReadFailed();
        }
    }
}
