using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using TalroVia.Core.Editions;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.Licensing;

[EditionFeature(Feature.LicenceActivation)]
public partial class ConfirmComputerSurface : ModalSurface
{
    public ConfirmComputerSurface()
    {
        InitializeComponent();
    }

    /// <summary>
    /// A null model throws here; the parameterless constructor exists for the XAML loader and
    /// leaves DataContext unset.
    /// </summary>
    public ConfirmComputerSurface(ConfirmComputerViewModel model) : this()
    {
        ArgumentNullException.ThrowIfNull(model);
        DataContext = model;
        AddHandler(ModalHost.DismissRequestedEvent, OnDismissRequested);
    }

    private ConfirmComputerViewModel? Model => DataContext as ConfirmComputerViewModel;

    /// <summary>
    /// Escape and other dismiss requests close through the model, and marking the event handled
    /// stops the host from closing the surface a second time.
    /// </summary>
    private void OnDismissRequested(object? sender, RoutedEventArgs e)
    {
        Model?.Close();
        e.Handled = true;
    }

    private async void OnSignIn(object? sender, RoutedEventArgs e)
    {
        // Without a model there is nothing to confirm, so the click is ignored. The model disables
        // the button and shows its waiting line for as long as the sign-in runs.
        if (Model is null) return;
        await Model.ConfirmAsync().ConfigureAwait(true);
    }

    private void OnClose(object? sender, RoutedEventArgs e)
    {
        Model?.Close();
    }
}
