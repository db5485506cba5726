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
        // Without a model there is nothing to activate, so the click is ignored.
        if (Model is null) return;

        var button = this.FindControl<GoogleSignInButton>("GoogleButton");

        // Progress and state callbacks are marshalled with Dispatcher.UIThread.Post because the
        // button may only be touched on the UI thread; Post queues without blocking the activation
        // work.
        await Model.SignInAndActivateAsync(
            progress: p => Dispatcher.UIThread.Post(() =>
            {
                // Progress is applied only while the spark is active, so a late progress event
                // after Completed, an error or Cancelled cannot revive the bar.
                if (button is not null && button.IsBindingSparkActive)
                {
                    button.BindingProgressPercent = p.Percent;
                    System.Diagnostics.Debug.WriteLine($"PROGRESS EVENT: Id={button.ProgressId}, State={p.State}, Percent={p.Percent}%");
                }
            }),
            state: s => Dispatcher.UIThread.Post(() =>
            {
                System.Diagnostics.Debug.WriteLine($"STATE EVENT: State={s}, Id={button?.ProgressId}, Percent={button?.BindingProgressPercent}%");
                if (button is not null)
                {
                    switch (s)
                    {
                        case ActivationState.RequestSent:
                        case ActivationState.ResponseReceived:
                            // We are in waiting/processing phase. Start spark looping at 0% to show it's pending.
                            button.BindingProgressPercent = 0;
                            button.ShowBindingSpark();
                            break;
                        
                        case ActivationState.Completed:
                            button.StopBindingSpark();
                            break;
                        
                        case ActivationState.RetryableError:
                        case ActivationState.TerminalError:
                        case ActivationState.Cancelled:
                        // Any state not listed, including ones added later, hides the spark and
                        // restores the button.
                        default:
                            // Failed/Cancelled. Remove spark and restore button.
                            button.HideBindingSpark();
                            break;
                    }
                }
            })).ConfigureAwait(false);
    }

    private void OnClose(object? sender, RoutedEventArgs e)
    {
        Model?.Close();
    }
}
